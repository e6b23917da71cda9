using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for NetworkConnectionStatusEventArgs.
	/// </summary>
	public partial class NetworkConnectionStatusEventArgs : EventArgs
	{
		public readonly long RoundTripTime;
		public readonly bool Reconnected;
	}
}
