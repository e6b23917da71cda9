/*
 * Event payload for network probes. GetNetConnectionSpeed fills it with the ping result, which is
 * negative when the host is unreachable, and with whether the link just came back;
 * FireSlowConnectionEvent reuses it with the reconnected flag always false.
 */
using bedrock;

namespace org.fentetix.lorretix.cmm
{
    public partial class NetworkConnectionStatusEventArgs : System.EventArgs
    {
        private ConnectionStatus myConnectionStatus;
        private long mySpeed;
        private bool myReconnected;

        public NetworkConnectionStatusEventArgs(ConnectionStatus status, long speed, bool reconnected)
        {
            myConnectionStatus = status;
            mySpeed = speed;
            myReconnected = reconnected;
            RoundTripTime = speed;
            Reconnected = reconnected;
        }

        public ConnectionStatus Status
        {
            get { return myConnectionStatus; }
        }

        public long Speed
        {
            get { return mySpeed; }
        }

        public bool IsReconnected 
        {
            get { return myReconnected; }
        }
    }

}
