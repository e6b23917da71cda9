using System;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Happens when an online status of a contact changes, such as going online, offline, away, etc.
	/// </summary>
	public class ContactOnlineStatusEventArgs : EventArgs
	{
		/// <summary>
		/// User's ID name example: user in "user@usrv"
		/// </summary>
		public readonly string UserId;

		/// <summary>
		/// One of the ContactOnlineStatus constants.
		/// </summary>
		public readonly ContactOnlineStatus OnlineStatus;
		
		/// <summary>
		/// User's connection resource name example: resName in "user@usrv/resName"
		/// </summary>
		public readonly string Resource;

		/// <summary>
		/// Additional Information about the user, like status message text.
		/// </summary>
		public readonly string ExtraUserInfo;

		/// <summary>
		/// Values are stored exactly as passed. userId is the bare user part, and resource may be
		/// null or empty when the presence carries no resource.
		/// </summary>
		public ContactOnlineStatusEventArgs (string userId, ContactOnlineStatus status, string resource, string extraInfo)
		{
			this.UserId= userId;
			this.OnlineStatus = status;
			this.Resource = resource;
			this.ExtraUserInfo = extraInfo;
		}
	}
}
