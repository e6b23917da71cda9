/*
 * Defines the contract each network connection provider class must meet, covering its start and
 * stop, logging on and off with credentials, a settable Timeout and the listing of its connection
 * configurations. Providers report progress through ConnectionStatusChanged, whose arguments carry
 * a NetworkConnectionState value, and signal traffic through the parameterless
 * NetworkActivityOccured event.
 */
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace org.fentetix.lorretix.cmm.netprov
{
    public delegate void ConnectionStatusEventHandler(object sender, ConnectionProviderStatusEventArgs e);
    public delegate void NetworkActivityEventHandler();

    /// <summary>
    /// State messages from network provider.
    /// </summary>
    public enum NetworkConnectionState
    {
        Connected,
        ConnectionFailed,
        Disconnected,
        DisconnectFailed,
        LoggedOn,
        LoggingOn,
        LogonFailed,
        LoggedOff,
        LoggingOff,
        LogoffFailed,
        ForcedLogOff,
        NetworkOutOfRange,
        NetworkInRange,
        Unknown
    }

    public interface INetworkConnectionProvider
    {
        void Initialize();
        void Shutdown();

        List<NetworkProviderConfig> GetConnectionConfigNames();
                
        void Logon(string connectionName, string userName, string password, string extraParams);
        void Logoff();
        void SetCredentials(string connectionName, string userName, string password);

        int Timeout { get; set; }

        /// <summary>
        /// Any class meets this member through object.ToString, so implementers need not write it.
        /// </summary>
        string ToString();
        event ConnectionStatusEventHandler ConnectionStatusChanged;
        event NetworkActivityEventHandler NetworkActivityOccured;
    }
}
