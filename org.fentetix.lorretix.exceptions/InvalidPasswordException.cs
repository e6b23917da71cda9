/*
 * Exception that stores a caller-given error string in a read-only public field.
 */
using System;

namespace org.fentetix.lorretix.exceptions
{
    public class InvalidPasswordException : Exception
    {
        public readonly string ErrorMessage;

        /// <summary>
        /// No text reaches the base Exception; use ErrorMessage.
        /// </summary>
        public InvalidPasswordException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
