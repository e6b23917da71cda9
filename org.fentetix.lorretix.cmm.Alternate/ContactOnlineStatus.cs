namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Identifies actual status of another user.
	/// </summary>
	public enum ContactOnlineStatus
	{ 
		/// <summary>
		/// User is offline.
		/// </summary>
		Offline = 0,
		/// <summary>
		/// User is online.
		/// </summary>
		Online = 1,
		/// <summary>
		/// User is notated as away.
		/// </summary>
		Away = 2,
		/// <summary>
		/// User is notated has extended away.
		/// </summary>		
		ExtendedAway = 3,
		/// <summary>
		/// User status is unknown.
		/// </summary>		
		Unknown = 4,
		/// <summary>
		/// An unsubscribe is on its way, but is not here yet.
		/// </summary>
		Removing = 5,
		/// <summary>
		/// An subscribe request is on the way, but it is not here yet
		/// </summary>
		Adding = 6

	}
}
