/*
 * Carries a provider's connection state plus extra text as read-only event data passed to
 * ConnectionStatusChanged handlers.
 */
using System;

namespace org.fentetix.lorretix.cmm.netprov
{
    public class ConnectionProviderStatusEventArgs : EventArgs
    {
        public readonly NetworkConnectionState Status;
        public readonly string ExtendedInfo;

        public ConnectionProviderStatusEventArgs(NetworkConnectionState status, string extendedInfo)
        {
            Status = status;
            ExtendedInfo = extendedInfo;
        }
    }
}
