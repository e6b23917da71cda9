using System.Threading;

using log4net;

using org.fentetix.lorretix.exceptions;

namespace org.fentetix.lorretix.dwm
{
	/// <summary>
	/// UpdateExecutingItemsCount treats only Executing and Retrying as occupying a concurrency
	/// slot.
	/// </summary>
	public enum WorkItemStatus 
	{	
		Pending,			// waiting or retry to be excecuted 
		Executing,			// work in progress
		RetryPending,		// waiting to be retried after error or timeout
		Retrying,			// executing a retry
		Complete,			// excecuted without errors
		Canceled,			// canceled before execution has been finished
		/// <summary>
		/// The worker loop has no branch for Suspended, so such an item stays in the queue.
		/// </summary>
		Suspended,			// execution timed out
		Error				// Execution stopped because of unhandled program errors
	}//WorkItemStatus

	/// <summary>
	/// AddWorkItem uses Canceled on queue overflow; the worker loop uses Timeout when retrying.
	/// </summary>
	public enum WorkItemErrorCode 
	{	
		Canceled, //Item canceled before execution completed
		Timeout, //Execution timeout 
		Other
	}//WorkItemErrorCode




}
