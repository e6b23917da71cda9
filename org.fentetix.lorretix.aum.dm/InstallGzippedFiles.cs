/*
 * Installs a manifest's update files from the update directory into the application root,
 * decompressing entries whose name is the final name plus ".gz". configure picks a fresh
 * GUID-named backup directory under the application root. execute first backs up each existing
 * file that will be overwritten and records changed and added entries, then installs every entry,
 * checking free disk space before each write. undo uses those two lists to restore backups and
 * delete new files. cleanup removes verified source files only after a completed install, then
 * deletes the backup directory in either case.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using log4net;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Update command that reads update files from a directory with a .gz extension 
	/// and saves them come uncompressed in their final location with the final name.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This deployment command expects all files that it is given to have been compressed 
	/// using the GZip compression format and to have the extension .gz.
	/// </para>
	/// </remarks>
	[Serializable]
	public class InstallGzippedFiles : DeploymentCommand
	{
		/// <summary>
		/// Set in configure; a backup keeps the file's final relative path inside this directory,
		/// so undo can find it again with the same Path.Combine.
		/// </summary>
		private string	myBackupDir		= null;
		/// <summary>
		/// myChangedFiles holds entries whose existing file was backed up before being overwritten;
		/// myAddedFiles holds entries with no existing destination file or directory. undo restores
		/// the first list and deletes the second.
		/// </summary>
		private ArrayList	myChangedFiles	= null,
							myAddedFiles	= null;
		/// <summary>
		/// Set only at the very end of execute and cleared by undo; cleanup deletes source files
		/// only while it is true.
		/// </summary>
		private bool		mySuccessfulInstall = false;

		public InstallGzippedFiles() : base()
		{
			;
		}

		public InstallGzippedFiles(DeploymentPriority priority)
			: base(priority)
		{
			;
		}

		#region IDeploymentCommand Members

		public override void configure(org.fentetix.lorretix.aum.utilities.AUMPathManager pathManager, Manifest manifest, byte[] manifestData, org.fentetix.lorretix.aum.gui.interfaces.IInteractiveInterface guiForm)
		{
			base.configure (pathManager, manifest, manifestData, guiForm);
			try
			{
				// The loop runs at least once because the field starts null, and it repeats until
				// it finds a GUID path that does not exist yet.
				while(myBackupDir == null || Directory.Exists(myBackupDir))
				{
					myBackupDir = Path.Combine(myPathManager.ClientApplicationRoot, Guid.NewGuid().ToString());
				}
				Directory.CreateDirectory(myBackupDir);
				FileUtilities.setFileAttribute(myBackupDir, FileAttributes.Hidden, false);
			}
			catch(Exception ex)
			{
				// Any failure to create the directory is wrapped, so configure fails before any
				// file has been touched.
				this.throwDefaultException("Could not create installation backup directory.", ex);
			}
		}

		public override void execute()
		{
			base.execute ();

			// The lists are rebuilt on each execute, so undo only sees entries from the latest
			// run.
			myChangedFiles = new ArrayList();
			myAddedFiles = new ArrayList();

			long bytesFree, bytesTotal, totalBytesFree;
			bytesFree = bytesTotal = totalBytesFree = 0;

			notify("Starting update installation");

			foreach(FileEntry entry in myManifest.UpdateList.Files)
			{
				string finalName = entry.finalName();
				string sourceFilename = Path.Combine(myPathManager.UpdateDirectory, entry.Name);
				string destFilename = Path.Combine(myPathManager.ClientApplicationRoot, finalName);
				string destDir = (new FileInfo(destFilename)).DirectoryName;
				string backupFilename = Path.Combine(myBackupDir, finalName);
				string backupDir = (new FileInfo(backupFilename)).DirectoryName;

				// Changed so that not started in installation folder cannot be backed up and will not overwrite anything
				try
				{
					// An entry whose source file is missing is skipped in this pass and goes into
					// neither list, so undo leaves it alone.
					if(File.Exists(sourceFilename))
					{
						// An existing file with Overwrite false is neither backed up nor recorded.
						// The else branch covers a missing directory or a missing file, and both
						// count as added.
						if(Directory.Exists(destDir) && File.Exists(destFilename))
						{
							myLog.Debug("Overwrite for " + entry.Name + " is set to " + entry.Overwrite);
							if(entry.Overwrite)
							{
								// Back up original
								if(!Directory.Exists(backupDir))
								{
									Directory.CreateDirectory(backupDir);
								}
								
								// The backup directory sits under the application root, so the
								// size of the file being backed up is compared with the free bytes
								// on that drive. For example, a 5 MB file with 3 MB free fails
								// here.
								FileUtilities.getFreeDiskSpace(myPathManager.ClientApplicationRoot, out bytesFree, out bytesTotal, out totalBytesFree);
								FileInfo destFileInfo = new FileInfo(destFilename);
								if(destFileInfo.Length > bytesFree)
								{
									string driveName = Path.GetPathRoot(myPathManager.ClientApplicationRoot);
									throwDefaultException("Could not install file "+finalName+".  Out of space on destination drive "+driveName+".", new Exception("Not enough space on drive, "+StringFormatting.formatSize(destFileInfo.Length)+" needed, "+StringFormatting.formatSize(bytesFree)+" available."));
								}

								// The backup copy can overwrite an earlier copy, so running
								// execute again leaves the latest copy of the original in the
								// backup directory.
								File.Copy(destFilename, backupFilename, true);
								myChangedFiles.Add(entry);
							}

						}
						else
						{
							myAddedFiles.Add(entry);
						}
					}
				}
				catch(DeploymentException)
				{
					// A DeploymentException, such as the out-of-space one above, is rethrown as is
					// so the generic handler below does not wrap it a second time.
					throw;
				}
				catch(Exception ex)
				{
					// The first pass backs up every file before any file is replaced, so a failure
					// here leaves the installed files unchanged.
					this.throwDefaultException("Could not backup file "+finalName+" in preparation for install.", ex);
				}
			}

			// One GZipFile is reused, and Open is called on it for each compressed entry.
			GZipFile zipFile = new GZipFile();
			foreach(FileEntry entry in myManifest.UpdateList.Files)
			{
				string finalName = entry.finalName();
				notify("Installing "+finalName);
				string sourceFilename = Path.Combine(myPathManager.UpdateDirectory, entry.Name);
				string destFilename = Path.Combine(myPathManager.ClientApplicationRoot, finalName);
				string destDir = (new FileInfo(destFilename)).DirectoryName;
				try
				{
					// Missing destination directories are created even when the source file is
					// absent.
					if(!Directory.Exists(destDir))
					{
						Directory.CreateDirectory(destDir);
					}
					if(File.Exists(sourceFilename))
					{
						// An existing file is left untouched when Overwrite is false.
						if(!File.Exists(destFilename) || entry.Overwrite)
						{
							if(File.Exists(destFilename))
							{
								myLog.Debug("Overwriting "+finalName);
								// The old file is deleted before the new one is written; the copy
								// from the first pass is what undo restores.
								FileUtilities.deleteFileAggressive(destFilename);
							}
							else
							{
								myLog.Debug("Copying "+finalName+" to installation.");
							}
							// An entry is decompressed only when it has a Destination and its Name
							// is the final name plus ".gz". For example, "app.dll.gz" with the
							// final name "app.dll" is extracted, while a Name equal to its final
							// name is copied as is.
							if(entry.Destination != string.Empty && entry.Name == finalName+".gz")
							{
								myLog.Debug("Found gzip file "+entry.Name+" to decompress.");
								zipFile.Open(sourceFilename);

								FileUtilities.getFreeDiskSpace(myPathManager.ClientApplicationRoot, out bytesFree, out bytesTotal, out totalBytesFree);
								// The space check uses the uncompressed length, not the size of
								// the .gz file.
								if(zipFile.UncompressedLength > bytesFree)
								{
									string driveName = Path.GetPathRoot(myPathManager.ClientApplicationRoot);
									throwDefaultException("Could not install file "+finalName+".", new Exception("Not enough space on drive, "+StringFormatting.formatSize(zipFile.UncompressedLength)+" needed, "+StringFormatting.formatSize(bytesFree)+" available."));
								}

								myLog.Debug(" extracting file "+destFilename+"...");
								zipFile.Extract(destFilename);
								myLog.Debug(" done.");

								FileInfo destFileInfo = new FileInfo(Path.Combine(myPathManager.ClientApplicationRoot, destFilename));
								// The ReadOnly bit is cleared only on extracted files; the plain
								// copy branch keeps the source file's attributes.
								if((destFileInfo.Attributes & System.IO.FileAttributes.ReadOnly) != 0)
								{
									myLog.Debug("Removing readonly status from "+destFilename);
									destFileInfo.Attributes = destFileInfo.Attributes & ~System.IO.FileAttributes.ReadOnly;
								}
							}
							else
							{
								FileUtilities.getFreeDiskSpace(myPathManager.ClientApplicationRoot, out bytesFree, out bytesTotal, out totalBytesFree);
								long sizeNeeded = (new FileInfo(sourceFilename)).Length;
								if(sizeNeeded > bytesFree)
								{
									string driveName = Path.GetPathRoot(myPathManager.ClientApplicationRoot);
									throwDefaultException("Could not install file "+finalName+".", new Exception("Not enough space on drive, "+StringFormatting.formatSize(sizeNeeded)+" needed, "+StringFormatting.formatSize(bytesFree)+" available."));
								}
								File.Copy(sourceFilename, destFilename, true);
							}
						}
					}
					else
					{
						// A missing source is accepted only when an installed file exists and, if
						// Overwrite is set, its hash matches finalHash. A missing source with no
						// installed file always fails.
						if(!File.Exists(destFilename))
						{
							throwDefaultException("Failed to install file "+finalName+".  Source file not found and existing file does not match hash.", null);
						}
						else if( entry.Overwrite && !FileHasher.compareHash(destFilename, entry.finalHash()) )
						{
							throwDefaultException("Failed to install file "+finalName+".  Source file not found and currently installed file does not match update version.", null);
						}
					}

					if(File.Exists(destFilename) && entry.Overwrite)
					{
						// DateTime.MinValue means the manifest gave no time. Each setter failure
						// is only logged as a warning, so a timestamp never fails the install.
						if(entry.CreationTime != DateTime.MinValue || entry.LastModificationTime != DateTime.MinValue)
						{
							myLog.Debug("Setting date information for "+finalName);
							FileInfo fileToUpdate = new FileInfo(destFilename);
							if(entry.CreationTime != DateTime.MinValue)
							{
								try
								{
									fileToUpdate.CreationTime = entry.CreationTime;
								}
								catch(Exception setExc)
								{
									myLog.Warn("Failed to set creation timestamp on existing file.", setExc);
								}
							}
							if(entry.LastModificationTime != DateTime.MinValue)
							{
								try
								{
									fileToUpdate.LastWriteTime = entry.LastModificationTime;
								}
								catch(Exception setExc)
								{
									myLog.Warn("Failed to set last write timestamp on existing file.", setExc);
								}
							}
						}
					}
				}
				catch(DeploymentException)
				{
					throw;
				}
				catch(Exception ex)
				{
					this.throwDefaultException("Could not install file "+finalName+".", ex);
				}
				// One step per entry, matching getNumberOfSteps.
				incStep();
			}

			// Reached only when every entry was installed without an exception.
			mySuccessfulInstall = true;
			notifyFinished();
		}

		public override void undo()
		{
			base.undo();
			mySuccessfulInstall = false;
			myLog.Debug("Undoing command of type " + this.GetType().Name);

			// Each changed file is restored first, then the added files are deleted, all from the
			// lists built by the latest execute.
			foreach(FileEntry entry in myChangedFiles)
			{
				string finalName = entry.finalName();
				string backupFilename = Path.Combine(myBackupDir, finalName);
				string destFilename = Path.Combine(myPathManager.ClientApplicationRoot, finalName);
				FileInfo dirInfo = new FileInfo(destFilename);

				if(Directory.Exists(dirInfo.DirectoryName))
				{
					try
					{
						// If no backup exists for an entry, nothing is done for it.
						if(File.Exists(backupFilename))
						{
							FileUtilities.deleteFileAggressive(destFilename);
							File.Move(backupFilename, destFilename);
						}
					}
					catch(Exception ex)
					{
						// After a failed restore, the destination is compared with the backup by
						// hash. If they match, the original is taken as intact, the backup is
						// deleted and undo goes on; otherwise a FatalDeploymentException stops
						// undo.
						if(!FileHasher.compareHash(destFilename, FileHasher.hashFile(backupFilename)))
						{
							throw new FatalDeploymentException("Could not uninstall file "+finalName+".  Original installation possibly destroyed.  Please close and restart application.", ex);
						}
						else
						{
							FileUtilities.deleteFileAggressive(backupFilename);
							myLog.Warn("Failed to copy back "+finalName+" from temporary backup, but looks like it never got overwritten, so continuing.");
						}
					}
				}
				else
				{
					// A missing directory is only logged, and the entry is skipped.
					myLog.Info("Failed to find directory for file to clean up "+dirInfo.FullName);
				}
			}
			foreach(FileEntry entry in myAddedFiles)
			{
				string finalName = entry.finalName();
				string destFilename = Path.Combine(myPathManager.ClientApplicationRoot, finalName);
				FileInfo dirInfo = new FileInfo(destFilename);

				if(Directory.Exists(dirInfo.DirectoryName))
				{
					try
					{
						if(File.Exists(destFilename))
						{
							FileUtilities.deleteFileAggressive(destFilename);
						}
					}
					catch(Exception ex)
					{
						// Any failure to delete an added file is fatal and stops undo.
						throw new FatalDeploymentException("Could not uninstall file "+finalName+".", ex);
					}
				}
				else
				{
					myLog.Info("Failed to find directory for file to clean up "+dirInfo.FullName);
				}
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="Stick-out method with exception handling code that makes it overly complex")]
		public override void cleanup()
		{
			// Source files are removed only after a successful execute, and only when the entry
			// has no Hash or the file's hash matches it. Failures are logged and never thrown.
			if( mySuccessfulInstall )
			{
				// delete source installation files from the update directory
				foreach(FileEntry entry in myManifest.UpdateList.Files)
				{
					string sourceFilename = Path.Combine(myPathManager.UpdateDirectory, entry.Name);
					try
					{
						if(File.Exists(sourceFilename) 
							&& (entry.Hash == string.Empty || FileHasher.compareHash(sourceFilename, entry.Hash)))
						{
							FileUtilities.deleteFileAggressive(sourceFilename);
						}
					}
					catch(Exception ex)
					{
						myLog.Warn("Failed to remove source installation file "+sourceFilename+".");
						myLog.Debug(ex);
					}
				}
			}

			myLog.Debug("Aggressively deleting backup directory "+myBackupDir);
			// The backup directory is deleted whether or not the install succeeded, so undo must
			// run before cleanup to restore anything.
			FileUtilities.deleteAggressive(myBackupDir);
		}

		public override int getNumberOfSteps()
		{
			// Before a manifest is set, one step is reported so progress has a nonzero total.
			if(myManifest == null)
			{
				return 1;
			}
			else
			{
				return myManifest.UpdateList.Files.Count;
			}
		}

		#endregion
	}
}
