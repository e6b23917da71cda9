/*
 * Exception whose only payload is an error string, set once by the constructor.
 */
using System;

namespace org.fentetix.lorretix.exceptions
{
    public class ExpiredPasswordException : Exception
    {
        public readonly string ErrorMessage;

        /// <summary>
        /// Message stays the Exception default; the text lives in ErrorMessage.
        /// </summary>
        public ExpiredPasswordException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
