/*
 * Exception that keeps the error text passed to its constructor in ErrorMessage.
 */
using System;

namespace org.fentetix.lorretix.exceptions
{
    public class InvalidSecurityTokenException : Exception
    {
        public readonly string ErrorMessage;

        /// <summary>
        /// The text is not passed to the base Exception, so Message keeps its default.
        /// </summary>
        public InvalidSecurityTokenException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
