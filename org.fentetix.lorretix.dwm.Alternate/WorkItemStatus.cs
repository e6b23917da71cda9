namespace org.fentetix.lorretix.dwm
{
	/// <summary>
	/// Summary description for WorkItemStatus.
	/// </summary>
	public enum WorkItemStatus
	{
		/// <summary>
		/// Complete, Canceled and Error are the states in which the queue loop removes an item.
		/// </summary>
		Pending, Executing, RetryPending, Retrying, Complete, Canceled, Suspended, Error
	}

	/// <summary>
	/// Summary description for WorkItemErrorCode.
	/// </summary>
	public enum WorkItemErrorCode
	{
		Canceled, Timeout, Other
	}
}
