using System;
using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for ConnectionStatusEventArgs.
	/// </summary>
	public class ConnectionStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Status is the connection state being reported, and ExtendedInfo is free text that goes
		/// with it.
		/// </summary>
		public readonly ConnectionStatus Status;
		public readonly string ExtendedInfo;

		public ConnectionStatusEventArgs(ConnectionStatus status, string extendedInfo)
		{
			Status = status;
			ExtendedInfo = extendedInfo;
		}
	}
}
