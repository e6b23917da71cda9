/*
 * Exception that carries the caller's error text in a read-only field.
 */
using System;

namespace org.fentetix.lorretix.exceptions
{
    public class ConfigInfoMissingException : Exception
    {
        public readonly string ErrorMessage;

        /// <summary>
        /// The base Exception receives no message, so callers must read ErrorMessage.
        /// </summary>
        public ConfigInfoMissingException(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
