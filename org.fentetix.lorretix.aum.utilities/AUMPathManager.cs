using System;
using System.IO;
using System.Windows.Forms;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>
	/// The folders of an update: the installed application's root, and below it the updater's
	/// own folder "_aum" (left alone when old downloads are culled) with the downloaded update
	/// and staging files.
	/// </summary>
	public class AUMPathManager
	{
		private readonly string myClientApplicationRoot;

		/// <summary>The application is the running program.</summary>
		public AUMPathManager(AUMConfiguration config) : this(Application.StartupPath, config) {}

		public AUMPathManager(string startPath, AUMConfiguration config)
		{
			myClientApplicationRoot = Path.GetFullPath(startPath);
		}

		public string ClientApplicationRoot
		{
			get { return myClientApplicationRoot; }
		}

		public string UpdaterRoot
		{
			get { return Path.Combine(myClientApplicationRoot, "_aum"); }
		}

		public string UpdateDirectory
		{
			get { return Path.Combine(UpdaterRoot, "updates"); }
		}

		public string StagingDirectory
		{
			get { return Path.Combine(UpdaterRoot, "staging"); }
		}
	}
}
