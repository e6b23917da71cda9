/*
 * Extends the jabber roster manager with an IsInitialized flag; writes to the flag take a private
 * lock and reads do not.
 */
using System.ComponentModel;
using jabber.client;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for JabberRosterManager.
	/// </summary>
	public class JabberRosterManager : RosterManager
	{
		private bool myIsInitialized = false;
		private object myLockObject = new object();
		public JabberRosterManager()
		{
		}

		public JabberRosterManager(IContainer container) : base(container)
		{
		}

		public bool IsInitialized
		{
            set
            {
                // Writes serialize on myLockObject, which is used for nothing else in this class.
                lock(myLockObject)
                {
                    myIsInitialized = value;
                }
            }
			get
			{
				return myIsInitialized;
			}
		}
	}
}
