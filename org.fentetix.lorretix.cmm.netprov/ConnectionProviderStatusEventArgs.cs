using System;

namespace org.fentetix.lorretix.cmm.netprov
{
  /// <summary>
  /// Event when the connection status changes
  /// </summary>
  public class ConnectionProviderStatusEventArgs : EventArgs
  {
    /// <summary>
    /// The status of the current connection
    /// </summary>
    public readonly NetworkConnectionState Status;

    /// <summary>
    /// Any additional information that may be in the form of an exception
    /// or status code
    /// </summary>
    public readonly String ExtendedInfo;

    ///  <summary>
    /// Class for sending connection status to the main form
    /// </summary>
    public ConnectionProviderStatusEventArgs(NetworkConnectionState status, String extendedInfo)
    {
      // Both fields are readonly, so each status change needs a new instance.
      this.Status = status;
      // May be null or empty when a provider has nothing more to report.
      this.ExtendedInfo = extendedInfo;
    }
  }
}
