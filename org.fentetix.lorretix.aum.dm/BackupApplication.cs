using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.aum.utilities;
using System.IO;
using org.fentetix.lorretix.bdtm.utilities;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Summary description for BackupApplication.
	/// </summary>
	public class BackupApplication:DeploymentCommand
	{
		public BackupApplication()
		{
		}

		/// <summary>
		/// Copies the installed manifest and every non-temporary manifest file into a hidden backup
		/// folder under the application root.
		/// </summary>
		public override void execute()
		{
			base.execute();
			notify("Starting update backup process");

			if( !Directory.Exists(myPathManager.ClientApplicationRoot) )
				{
				throwDefaultException("Could not find application folder:  " + myPathManager.ClientApplicationRoot, null);
			}

			string appPath = myPathManager.ClientApplicationRoot;
			string backupPath = Path.Combine(myPathManager.ClientApplicationRoot, "backup");

			// Any earlier backup is removed first, whether it exists as a folder or as a plain
			// file.
			if( Directory.Exists(backupPath) )
			{
				FileUtilities.deleteAggressive(backupPath);
			}
			else if( File.Exists(backupPath) )
			{
				// File.Delete fails on read-only files, so the attribute is cleared first.
				File.SetAttributes( backupPath, File.GetAttributes(backupPath) & ~FileAttributes.ReadOnly );
				File.Delete(backupPath);
			}

			//now, we are reset to a backup folder
			incStep();
			notify("Creating backup directory");
			Directory.CreateDirectory(backupPath);
			// Hidden so the backup folder is not shown among the application files.
			File.SetAttributes(backupPath, File.GetAttributes(backupPath) | FileAttributes.Hidden);

			//make a backup copy of installed manifest
			notify("Backing up manifest");
			string filename = Path.Combine(appPath, AUMConstants.INSTALLED_MANIFEST_FILENAME);
			string backupFileName = Path.Combine(backupPath, AUMConstants.INSTALLED_MANIFEST_FILENAME);
			if( !File.Exists(filename) )
				throwDefaultException("Could not find manifest for installed version.  Excepted to find manifest file at " + filename, null);

			// Copying over a read-only target fails, so an existing backup copy is made writable
			// first.
			if( File.Exists(backupFileName) )
				File.SetAttributes(backupFileName, File.GetAttributes(backupFileName) & ~FileAttributes.ReadOnly);
			File.Copy(filename, backupFileName, true);
			// Backup copies are left read-only to guard them against accidental change.
			File.SetAttributes(backupFileName, File.GetAttributes(backupFileName) | FileAttributes.ReadOnly);

			//iterate over the files in the manifest and copy them as-is
			foreach(FileEntry entry in myManifest.UpdateList.Files)
			{
				if(!entry.IsTemporary)
				{
					notify("Backing up " + entry.finalName());

					string currFile = Path.Combine(appPath, entry.finalName() );
					string backupFile = Path.Combine(backupPath, entry.finalName() );
					string directory = Path.GetDirectoryName(backupFile);
					if( !Directory.Exists(directory) )
						Directory.CreateDirectory(directory);
					//don't worry about file not existing - it could be a new file in the manifest thus can't be backed up - just skip it.
					if( File.Exists(currFile) )
					{
						if( File.Exists(backupFile) )
							File.SetAttributes(backupFile, File.GetAttributes(backupFile) & ~FileAttributes.ReadOnly);
						File.Copy(currFile, backupFile, true);
						File.SetAttributes(backupFile, File.GetAttributes(backupFile) | FileAttributes.ReadOnly);
					}
				}

				// Steps advance for every entry, temporary ones included, to match the count from
				// getNumberOfSteps.
				incStep();
			}

			notifyFinished();



		}
		/// <summary>
		/// Deletes only the backup copies of manifest files. Anything else in the backup folder is
		/// left in place.
		/// </summary>
		public override void undo()
		{
			base.undo();

			string backupPath = Path.Combine(myPathManager.ClientApplicationRoot, "backup");
			if( !Directory.Exists(backupPath) )
				return;		//could be we're in the middle of update command stack - just fail out silently. let other command handle the undo for application.

			foreach(FileEntry entry in myManifest.UpdateList.Files)
			{
				if(!entry.IsTemporary)
				{
					string backupFile = Path.Combine(backupPath, entry.finalName() );
					if( File.Exists(backupFile) )
					{
						File.SetAttributes(backupFile, File.GetAttributes(backupFile) & ~FileAttributes.ReadOnly);
						File.Delete(backupFile);
					}
				}

			}

		}
		public override void cleanup()
		{
			base.cleanup();
		}

		/// <summary>
		/// One step for creating the backup folder plus one per manifest file. For example, 12
		/// files give 13 steps.
		/// </summary>
		public override int getNumberOfSteps()
		{
			if(myManifest != null)
				return myManifest.UpdateList.Files.Count + 1;
			else 
				return 1;
		}
	}
}
