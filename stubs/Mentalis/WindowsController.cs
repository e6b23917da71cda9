// Stand-in for the Mentalis.org WindowsController (ExitWindowsEx through P/Invoke). It records
// the request and logs it; it never restarts or shuts down the machine.
using System;
using System.Reflection;
using log4net;

namespace Org.Mentalis.Utilities
{
	public enum RestartOptions
	{
		LogOff,
		PowerOff,
		Reboot,
		ShutDown,
		Suspend,
		Hibernate
	}

	public class WindowsController
	{
		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private static RestartOptions? myLastRequest = null;

		/// <summary>The last request made, or null when none was.</summary>
		public static RestartOptions? LastRequest
		{
			get { return myLastRequest; }
			set { myLastRequest = value; }
		}

		public static void ExitWindows(RestartOptions how, bool force)
		{
			myLastRequest = how;
			myLog.Warn("Requested " + how + (force ? " (forced)" : "") + "; this stand-in does not carry it out.");
		}
	}
}
