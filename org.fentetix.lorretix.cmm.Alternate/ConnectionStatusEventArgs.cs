using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Happens when connection status changes, such as Connected, in-process, Disconnected.
	/// </summary>
	public class ConnectionStatusEventArgs : EventArgs
	{
		/// <summary>
		/// One of the ConnectionStatus constants.
		/// </summary>
		public readonly ConnectionStatus Status;

		/// <summary>
		/// JSON String that provides additional details on the ConnectionStatus.
		/// Details could include accounting information of number of retries,
		/// descriptions of failures, etc.
		/// 
		/// JSON will be of the form { "key":"Value","key":"value"}
		/// </summary>
		public readonly string ExtendedInfo;

		/// <summary>
		/// Both values are stored as given; extendedInfo is not parsed or checked here, so
		/// malformed JSON or null reaches handlers unchanged.
		/// </summary>
		public ConnectionStatusEventArgs (ConnectionStatus status, string extendedInfo)
		{
			this.Status = status;
			this.ExtendedInfo = extendedInfo;
		}
	}
}
