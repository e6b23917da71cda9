using System;

namespace org.fentetix.lorretix.cmm.netprov
{
  /// <summary>
  /// Enum of possibile states of the current connection
  /// </summary>
  public enum NetworkConnectionState
  {
    /// <summary>
    /// Connected...not logged in yet
    /// </summary>

    Connected,

    /// <summary>
    /// Connection attempt failed
    /// </summary>
    ConnectionFailed,

    /// <summary>
    /// No longer connected to the network
    /// </summary>
    Disconnected,

    /// <summary>
    /// Disconnect attempt failed
    /// </summary>
    DisconnectFailed,

    /// <summary>
    /// Logged into the network
    /// </summary>
    LoggedOn,

    /// <summary>
    /// In the process of logging on to the network
    /// </summary>
    LoggingOn,

    /// <summary>
    /// Logging on to the network failed
    /// </summary>
    LogonFailed,

    /// <summary>
    /// Logged off the network
    /// </summary>
    LoggedOff,

    /// <summary>
    /// Currently trying to log off the network
    /// </summary>
    LoggingOff,

    /// <summary>
    /// Did not log off the network cleanly
    /// </summary>
    LogoffFailed,

    /// <summary>
    /// We were logged off forcefully by the network/server
    /// </summary>
    ForcedLogOff,

    /// <summary>
    /// We're out of the network's range
    /// </summary>
    NetworkOutOfRange,

    /// <summary>
    /// We've come back into range of a network
    /// </summary>
    NetworkInRange,


    /// <summary>
    /// The state of the connection is not known
    /// </summary>
    Unknown,

    // States only the CMM versions name.
    ANONYMOUS,
    RECONNECTING,
    ALREADY_CONNECTED,
    Dormant,
    ConnectionLimitReached,
    ConnectionLost,
    AlreadyConnecting,

    // The names the CMM versions and the WECM provider use for the states above.
    CONNECTED = Connected,
    DISCONNECTED = Disconnected,
    FAILED = ConnectionFailed,
    CONNECTING = LoggingOn,
    DISCONNECTING = LoggingOff,
    REJECTED = LogonFailed,
    Unspecified = Unknown,
    CONNECT_OK = Connected,
    CONNECT_FAIL = ConnectionFailed,
    DISCONNECT_OK = Disconnected,
    DISCONNECT_FAIL = DisconnectFailed,
    LOGIN_TENTEAVIE = LoggedOn,
    LOGIN_ERROR = LogonFailed,
    LOGOFF_OK = LoggedOff,
    LOGOFF_FAIL = LogoffFailed,
    NET_IN_RANGE = NetworkInRange,
    NET_OUT_OF_RANGE = NetworkOutOfRange,
    CONNECTION_NOTIFICATION = Unknown
  }
}
