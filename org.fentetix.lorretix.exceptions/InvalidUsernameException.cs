/*
 * Exception holding one caller-supplied error string, fixed at construction.
 */
using System;

namespace org.fentetix.lorretix.exceptions
{
    public class InvalidUsernameException : Exception
    {
        public readonly string ErrorMessage;

        /// <summary>
        /// Catchers read ErrorMessage, since the base Exception gets no text.
        /// </summary>
        public InvalidUsernameException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
