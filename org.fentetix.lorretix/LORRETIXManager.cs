using org.fentetix.lorretix.cmm;
using org.fentetix.lorretix.dwm;

namespace org.fentetix.lorretix
{
	/// <summary>The client's one communications manager and one work-item queue.</summary>
	public class LORRETIXManager
	{
		/// <summary>
		/// Built once on first use of the class; GetInstance always returns it, so all callers
		/// share one CMM and one queue.
		/// </summary>
		private static readonly LORRETIXManager myInstance = new LORRETIXManager();
		private readonly CMMController myCMM = new CMMController();
		private readonly WorkItemQueue myWorkItemQueue = new WorkItemQueue();

		public static LORRETIXManager GetInstance()
		{
			return myInstance;
		}

		public CMMController CMM { get { return myCMM; } }

		public WorkItemQueue WorkItemQueue { get { return myWorkItemQueue; } }
	}
}
