using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for ContactOnlineStatusEventArgs.
	/// </summary>
	public class ContactOnlineStatusEventArgs : EventArgs
	{
		public readonly string UserId;
		public readonly ContactOnlineStatus OnlineStatus;
		public readonly string Resource;
		public readonly string ExtraUserInfo;

		/// <summary>
		/// Holds one presence change for a contact; resource and extraInfo are stored exactly as
		/// the caller passes them.
		/// </summary>
		public ContactOnlineStatusEventArgs(string userId, ContactOnlineStatus status, string resource, string extraInfo)
		{
			UserId = userId;
			OnlineStatus = status;
			Resource = resource;
			ExtraUserInfo = extraInfo;
		}

	}
}
