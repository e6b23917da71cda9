using jabber.client;
using System.ComponentModel;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Roster manager that tracks whether it has been initialized.
	/// </summary>
	public class JabberRosterManager : RosterManager
	{
		/// <summary>
		/// Only the setter takes the lock; reads of this bool are unsynchronized.
		/// </summary>
		private bool myIsInitialized = false;

		/// <summary>
		/// Private object so we can lock statement block because of mult-thread access into and out of
		/// the cache.
		/// </summary>		
		private object myLockObject = new object ();

		public JabberRosterManager ()
		{
		}

		public JabberRosterManager (IContainer container) : base(container)
		{
		}

		public bool IsInitialized {
			get {
				return myIsInitialized;
			}
			set {
				lock (myLockObject) {
					myIsInitialized = value;
				}
			}
		}
	}
}
