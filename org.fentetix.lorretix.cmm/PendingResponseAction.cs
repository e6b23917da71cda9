namespace org.fentetix.lorretix.cmm
{
	/// <summary>Where a membership request stands.</summary>
	public enum PendingResponseAction
	{
		Pending,
		Accepted,
		Denied,
		Cancelled
	}
}
