using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for ContactOnlineStatusEventArgs.
	/// </summary>
	public partial class ContactOnlineStatusEventArgs : EventArgs
	{
		public readonly ContactOnlineStatus OnlineStatus;
		public readonly string ExtraUserInfo;

	}
}
