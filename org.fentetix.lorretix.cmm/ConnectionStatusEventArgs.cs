/*
 * Immutable event payload that pairs a ConnectionStatus with a free-text detail; CMMController
 * creates one for each Jabber, provider or web services notification, for example "Login timed
 * out" or a provider state name.
 */
using bedrock;

namespace org.fentetix.lorretix.cmm
{
    public class ConnectionStatusEventArgs : System.EventArgs
    {
        private ConnectionStatus myConnectionStatus;
        private string myExtendedInfo;

        public ConnectionStatusEventArgs(ConnectionStatus status, string extendedInfo)
        {
            myConnectionStatus = status;
            myExtendedInfo = extendedInfo;
        }

        public ConnectionStatus Status
        {
            get { return myConnectionStatus; }
        }

        public string ExtendedInfo
        {
            get { return myExtendedInfo; }
        }
    }

}
