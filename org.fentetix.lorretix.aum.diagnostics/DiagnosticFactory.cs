/*
 * Builds a DiagnosticDump in two passes over two places. It loads the bootstrap manifest from the
 * entry executable's folder and takes the client manifest from the AUM manager, then records the
 * file actually found at each manifest entry's path. After each manifest pass, a recursive
 * directory walk adds any file on disk that no entry named, so the lists show both expected and
 * unexpected files. The manifest pass must run first, because the walk skips any name already in
 * the list.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.bdtm.manifest;

namespace org.fentetix.lorretix.aum.diagnostics
{
	public class DiagnosticFactory
	{
		private   const string bootstrapExcecutableName = "bootstrap.exe";
		private DiagnosticFactory()
		{
		}

		public static DiagnosticDump generateDump(IAUMInterface aumManager, Form appForm)
		{
			DiagnosticDump dump = new DiagnosticDump();
			
			// The bootstrap directory is the folder of the running entry executable, and the
			// bootstrap manifest is read from there.
			string bootstrapDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			string bootstrapExec      = Path.Combine(bootstrapDirectory, bootstrapExcecutableName);
			
		    //load the local bootstrap manifest
			string bsManifestPath = Path.Combine(bootstrapDirectory, AUMConstants.INSTALLED_MANIFEST_FILENAME);
			
			myLog.Debug("Loading bootstrap's manifest.");
	        try
		    {
				dump.BootstrapManifest = SignedManifestManager.loadLocalManifest(bsManifestPath);
			}
			catch(Exception ble)
			{
				myLog.Error("Failed to load bootstrap's manifest in preperation for bootstrap check for updates." + Environment.NewLine + ble.Message);
				myLog.Debug(ble);
				// A missing or unreadable bootstrap manifest does not stop the dump: the user is
				// warned and the dump continues with an empty Manifest.
				MessageBox.Show("Failed to find bootstrap manifest at " + bsManifestPath + ".", "Bootstrap Update Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				myLog.Error("Creating fake manifest from existing directory contents.");
				dump.BootstrapManifest = new Manifest();
			}

			foreach(FileEntry fe in dump.BootstrapManifest.UpdateList.Files)
			{
				//the actual path
				string installedName      = Path.Combine(bootstrapDirectory, fe.finalName());
				// The last argument marks the entry as in the manifest, and the expected hash lets
				// the constructor set HashMatches by hashing the file on disk.
				InstalledFileInfo fi      = new InstalledFileInfo(fe.finalName(), installedName, fe.finalHash(), fe.Overwrite, true);
				dump.InstalledBootstrapFileList.Add(fi);
			}
            //find extra files if any.
			findExtraFiles(dump.InstalledBootstrapFileList, bootstrapDirectory);

			//grab structured copy of client's manifest			
			dump.InstalledManifest = aumManager.InstalledManifest;

			//grab client root
			foreach(FileEntry fe in dump.InstalledManifest.UpdateList.Files)
			{
				//root + relative filename
				string installedName	= Path.Combine(aumManager.PathManager.ClientApplicationRoot, fe.finalName());
				myLog.Debug("Adding manifest file entry " + fe.Name + " overwrite = " + fe.Overwrite);

				InstalledFileInfo fi	= new InstalledFileInfo(fe.finalName(), installedName, fe.finalHash(), fe.Overwrite, true);
				dump.InstalledFileList.Add(fi);		
			}
			
			findExtraFiles(dump.InstalledFileList, aumManager.PathManager.ClientApplicationRoot);
			return dump;	
		}

		
		/// <summary>
		/// A root that does not exist is skipped, leaving the list with manifest entries only;
		/// otherwise the walk starts at the root with an empty relative path.
		/// </summary>
		private static void findExtraFiles(InstalledFileInfoList fileInfoList, string clientRoot)
		{
			myLog.Debug("findExtraFiles() called with root " + clientRoot);
			if(Directory.Exists(clientRoot))
			{
				recursiveFindExtraFiles(fileInfoList, clientRoot, string.Empty);
			}
		}


		/// <summary>
		/// Visits subdirectories depth first, before the files of the current directory, and
		/// carries the path relative to clientRoot so that names line up with manifest names.
		/// Example: subPath bin and file Core.dll give relativeFileName bin\Core.dll, which
		/// Contains still finds if the manifest wrote bin/core.dll.
		/// </summary>
		private static void recursiveFindExtraFiles(InstalledFileInfoList fileInfoList, string clientRoot, string subPath)
		{
			string baseDirectory  = Path.Combine(clientRoot, subPath);
			
			myLog.Debug("recursiveFindExtraFiles() exploring " + baseDirectory);

			DirectoryInfo di      = new DirectoryInfo(baseDirectory);
			foreach (DirectoryInfo element in di.GetDirectories())
			{
				string subdirPath = Path.Combine(subPath, element.Name);
				recursiveFindExtraFiles(fileInfoList, clientRoot, subdirPath);
			}

			foreach (FileInfo element in di.GetFiles())
			{
				string relativeFileName = Path.Combine(subPath, element.Name);

				if(!fileInfoList.Contains(relativeFileName))
				{
					myLog.Debug("Could not find " + relativeFileName + " in existing file list.");
					string fileName  = Path.Combine(clientRoot, relativeFileName);

					//we only grab the file size, hash and timestamp
					InstalledFileInfo fi = new InstalledFileInfo(relativeFileName, fileName, string.Empty, false, false);
					fileInfoList.Add(fi);
					myLog.Debug("Adding " + fi.ToString());
				}
			}
		}

		#region private members
		private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		#endregion
	}
	
}
