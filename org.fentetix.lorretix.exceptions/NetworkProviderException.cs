using System;

namespace org.fentetix.lorretix.exceptions
{
    /// <summary>
    /// Reports a network provider failure as a code plus free text; the text never reaches Message.
    /// </summary>
    public class NetworkProviderException : Exception
    {
        public readonly string ErrorMessage;
        public readonly NetworkProviderErrorCode Code;

        /// <summary>
        /// The code is the reason to branch on; otherMessage may add detail and is kept only in
        /// ErrorMessage.
        /// </summary>
        public NetworkProviderException(NetworkProviderErrorCode code, string otherMessage)
        {
            ErrorMessage = otherMessage;
            Code = code;
        }
    }

    /**
       * This enum is used to represent the errors that can be reported for a network provider.
       */
    public enum NetworkProviderErrorCode
    {
        /** Invalid configuration error.*/
        InvalidConfiguration,

        /** Invalid username error.*/
        InvalidUsername,

        /** Invalid password error.*/
        InvalidPassword,

        /** Connect request timeout error.*/
        Timeout,

        /** SDK is already connected error.*/
        AlreadyConnected,

        /** Core interface not started error.*/
        CoreInterfaceNotStarted,

        /** No active network interface.*/
        NoActiveInterface,

        /** Invalid credentials error.*/
        InvalidCredentials,

        /** Use this error code when no other specific error code matches.*/
        Other,

        /** The provider was initialized already.*/
        AlreadyInitialized,

        // The names the CMM versions and the WECM provider use for the codes above.
        CONNECTION_ALREADY_CONNECTED_ERROR = AlreadyConnected,
        INVALID_CREDENTIALS_ERROR = InvalidCredentials,
        INVALID_USERNAME_ERROR = InvalidUsername,
        INVALID_PASSWORD_ERROR = InvalidPassword,
        INVALID_INPUT_ERROR = InvalidConfiguration,
        OPERATION_FAILED = Other,
        INVALID_PASSWORD = InvalidPassword,
        INVALID_USERNAME = InvalidUsername,
        INVALID_CREDENTIALS = InvalidCredentials,
        SYSTEM_ERROR = Other,
        MANDATORY_PARAMETER_NULL = InvalidConfiguration,
        WECMAPITimedOut = Timeout,
        ConnectionError = Other,
        ExecutionTimeout = Timeout,
        AlreadyConnecting = AlreadyConnected,
        AbsolutelyUnableToExecute = InvalidConfiguration,
        NotConnected = InvalidPassword,
        CurrentlyUnableToExecute = InvalidUsername,
        TimedOut = CoreInterfaceNotStarted,
        TransientUnableToExecute = NoActiveInterface
    }
}
