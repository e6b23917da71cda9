using System;
using System.Collections.Generic;

namespace org.fentetix.lorretix.cmm.netprov
{
  /// <summary>
  /// Method signature for network status event handler
  /// </summary>
  public delegate void ConnectionStatusEventHandler(
    object sender, ConnectionProviderStatusEventArgs e);

  /// <summary>
  /// Event handler for when the network activity icon is to
  /// be flashed
  /// </summary>
  public delegate void NetworkActivityEventHandler();

  ///  <summary>
  /// Prototype for INetworkProvider Implementations
  ///  </summary>
  public interface INetworkConnectionProvider
  {

    /// <summary>
    /// Event for sending the connection status to a caller
    /// </summary>
    event ConnectionStatusEventHandler ConnectionStatusChanged;

    /// <summary>
    /// An event that occurs when network activity should
    /// be flashed on the various networks
    /// </summary>
    event NetworkActivityEventHandler NetworkActivityOccured;

    /// <summary>
    /// When implemented shall do any initialization needed by the 
    /// NetworkProvider.  MUST BE CALLED BY THE CONSUMER AFTER THE CONSTRUCTOR
    /// </summary>
    void Initialize();

    /// <summary>
    ///  When implemented shall shut down and perform any clean-up
    ///  operations needed by the network provider prior to shutdown
    /// </summary>
    void Shutdown();

    /// <summary>
    /// Returns an array of connection names.  These must match the available
    /// names in Logon or the Logon call will fail.
    /// </summary>
    /// <returns>A list of available connections</returns>
    List<NetworkProviderConfig> GetConnectionConfigNames();

    /// <summary>
    /// Attempt to logon to the specified connection.  This was not placed in the
    /// constructor for obvious reasons.  The extraParams are provider implementation
    /// specific.  They may be as few as none or as many as four to be determined.
    /// </summary>
    void Logon(String connectionName, String userName, String password, String extraParams);

    /// <summary>
    /// When implemented shall attempt to logoff/disconnect from the previously
    /// connected network.
    /// </summary>
    void Logoff();

    /// <summary>
    /// When implemented shall modify the stored credentials associated with
    /// the network.
    /// </summary>
    void SetCredentials(String connectionName, String userName, String password);

    /// <summary>
    /// How long should we wait before timing out a connection
    /// </summary>
    int Timeout { get; set; }

    /// <summary>
    /// ToString'ify
    /// </summary>
    String ToString();
  }
}
