using System;

using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Happens when connection status changes, such as Connected, in-process, Disconnected.
	/// </summary>
	public class NetworkConnectionStatusEventArgs : EventArgs
	{
		/// <summary>
		/// One of the ConnectionStatus constants.
		/// </summary>
		public readonly ConnectionStatus Status;
		
		/// <summary>
		/// Response time in ms.
		/// </summary>
		public readonly long RoundTripTime;

		/// <summary>
		/// true, if reconnected to a new address.
		/// </summary>
		public readonly bool Reconnected;

		/// <summary>
		/// roundTripTime is in milliseconds; callers elsewhere use -1 when no reply arrived.
		/// </summary>
		public NetworkConnectionStatusEventArgs (ConnectionStatus status, long roundTripTime, bool reconnected)
		{
			this.Status = status;
			this.RoundTripTime = roundTripTime;
			this.Reconnected = reconnected;
		}
	}
}
