using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for NetworkConnectionStatusEventArgs.
	/// </summary>
	public class NetworkConnectionStatusEventArgs : EventArgs
	{
		public readonly ConnectionStatus Status;
		public readonly long RoundTripTime;
		public readonly bool Reconnected;

		public NetworkConnectionStatusEventArgs(ConnectionStatus status, long roundTripTime, bool reconnected)
		{
			Status = status;
			RoundTripTime = roundTripTime;
			Reconnected = reconnected;
		}
	}
}
