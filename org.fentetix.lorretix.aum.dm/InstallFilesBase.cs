/*
 * Installs update files listed in a manifest from the update directory into a destination
 * directory, with backup and rollback. configure creates a uniquely named backup folder. execute
 * then makes two passes over the manifest's files. The first pass backs up existing files that
 * will be overwritten and records which files are changed or newly added; the second copies or
 * extracts each file and applies manifest timestamps. undo uses the two recorded lists to restore
 * backups and delete added files, cleanup removes staged sources after a successful install and
 * always deletes the backup folder, and a subclass must set InstallDestinationDirectory before
 * execute runs.
 */
namespace org.fentetix.lorretix.aum.dm
{
    using System;
    using System.Collections;
    using System.IO;

    using org.fentetix.lorretix.aum.gui.interfaces;
    using org.fentetix.lorretix.aum.utilities;
    using org.fentetix.lorretix.bdtm.manifest;
    using org.fentetix.lorretix.bdtm.utilities;

    [Serializable]
    public abstract class InstallFilesBase : DeploymentCommand
    {
        public InstallFilesBase()
        {
        }

        public InstallFilesBase(DeploymentPriority priority)
            : base(priority)
        {
        }

        /// <summary>
        /// Runs the base configuration first, then picks a backup folder under UpdaterRoot and
        /// creates it; a failure is passed to throwDefaultException and configure returns without a
        /// created folder.
        /// </summary>
        public override void configure(AUMPathManager pathManager, Manifest manifest, byte[] manifestData, IInteractiveInterface guiForm)
        {
            base.configure(pathManager, manifest, manifestData, guiForm);

            // create backup directory
            try
            {
                // Draws fresh GUID names until one does not already exist, so a leftover folder is
                // never reused; the null test makes the first pass always generate a name.
                while (myBackupDir == null || Directory.Exists(myBackupDir))
                {
                    myBackupDir = Path.Combine(pathManager.UpdaterRoot, Guid.NewGuid().ToString());
                }

                Directory.CreateDirectory(myBackupDir);
                FileUtilities.setFileAttribute(myBackupDir, FileAttributes.Hidden, false);
            }
            catch (Exception e)
            {
                throwDefaultException("Could not create installation backup directory.", e);
                return;
            }
        }

        public override void execute()
        {
            base.execute();

            // Both lists are rebuilt on every execute and read by undo, so undo has something to
            // restore only after execute has created them.
            this.myChangedFiles = new ArrayList();
            this.myAddedFiles = new ArrayList();

            // Filled by getFreeDiskSpace before each size check; only availableDiskSpace is
            // compared.
            long availableDiskSpace = 0;
            long totalDiskSpace = 0;
            long totalFreeDiskSpace = 0;

            notify("Starting update installation");

            // first pass:  backup all files we have to concern ourselves with
            foreach (FileEntry fChange in myManifest.UpdateList.Files)
            {
                // finalName is the path relative to the destination directory, while Name is the
                // file's name inside the update directory; the two differ, for example, for zipped
                // files.
                string fileDestinationName = fChange.finalName();

                string fileInstallationPath = Path.Combine(myPathManager.UpdateDirectory, fChange.Name);
                string fileInstallationDirectory = new FileInfo(Path.Combine(this.myDestinationDirectory, fileDestinationName)).DirectoryName;

                // The backup mirrors the destination's relative layout, so undo rebuilds the same
                // path from finalName alone.
                string fileBackupPath = Path.Combine(myBackupDir, fileDestinationName);
                string fileBackupDirectory = new FileInfo(fileBackupPath).DirectoryName;

                try
                {
                    // Files with no staged source are left out of both lists, so undo never
                    // touches them.
                    if (File.Exists(fileInstallationPath)) // source found
                    {
                        // if destination found
                        //    if Overwrite flag is set
                        //         backup
                        if (Directory.Exists(fileInstallationDirectory) && File.Exists(Path.Combine(this.myDestinationDirectory, fileDestinationName)))  // both source (new version) and destination (old version to overwrite) exist
                        {
                            myLog.Debug("Overwrite for " + fChange.Name + " is set to " + fChange.Overwrite);
                            // Only files that will actually be overwritten are backed up and
                            // recorded as changed; an existing file without Overwrite is kept and
                            // recorded nowhere.
                            if (fChange.Overwrite)
                            {
                                if (!Directory.Exists(fileBackupDirectory))
                                {
                                    Directory.CreateDirectory(fileBackupDirectory);
                                }

                                #region disk space
                                // Compares free space on the destination drive with the size of
                                // the installed file that is about to be copied into the backup
                                // folder.
                                FileUtilities.getFreeDiskSpace(this.myDestinationDirectory, out availableDiskSpace, out totalDiskSpace, out totalFreeDiskSpace);
                                if (new FileInfo(Path.Combine(this.myDestinationDirectory, fileDestinationName)).Length > availableDiskSpace)
                                {
                                    string driveName = Path.GetPathRoot(this.myDestinationDirectory);
                                    throwDefaultException("Could not install file " + fileDestinationName + ".  Out of space on destination drive " + driveName + ".",
                                        new Exception("Not enough space on drive, " + StringFormatting.formatSize(new FileInfo(Path.Combine(this.myDestinationDirectory, fileDestinationName)).Length) + " needed, " + StringFormatting.formatSize(availableDiskSpace) + " available."));
                                }
                                #endregion
                                // Overwrite is allowed, so a file already sitting at the backup
                                // path is replaced.
                                File.Copy(Path.Combine(this.myDestinationDirectory,
                                    fileDestinationName),
                                    fileBackupPath, true);
                                // Recorded only after the copy succeeds, so undo restores only
                                // files that really have a backup.
                                this.myChangedFiles.Add(fChange);
                            }
                        }
                        else // only the source (new version) exists, we have to add it, and remove it if we rollback
                        {
                            // The destination is missing, so the file is new and undo deletes it.
                            this.myAddedFiles.Add(fChange);
                        }
                    }
                }
                catch (DeploymentException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    // Any other failure during backup goes through throwDefaultException with the
                    // file's name.
                    throwDefaultException("Could not backup file " + fileDestinationName + " in preparation for install.", e);
                }
            }

            // proceed with the update now that we have all our ducks in a row
            foreach (FileEntry fChange in myManifest.UpdateList.Files)
            {
                // Second pass: installs each file in manifest order; every iteration ends with
                // incStep, matching the count from getNumberOfSteps.
                string fileDestinationName = fChange.finalName();

                notify("Installing " + fileDestinationName);

                string fileInstallationPath = Path.Combine(myPathManager.UpdateDirectory, fChange.Name);
                string fileInstallationDirectory = new FileInfo(Path.Combine(this.myDestinationDirectory, fileDestinationName)).DirectoryName;

                try
                {
                    // Destination subfolders are created first, even when the staged source turns
                    // out to be missing.
                    if (!Directory.Exists(fileInstallationDirectory))
                    {
                        Directory.CreateDirectory(fileInstallationDirectory);
                    }

                    if (File.Exists(fileInstallationPath)) // source file found to install from
                    {
                        // Copy when the destination is absent, or when Overwrite permits replacing
                        // it; otherwise the installed file stays unchanged.
                        if (!File.Exists(Path.Combine(this.myDestinationDirectory, fileDestinationName)) || (fChange.Overwrite))
                        {
                            if (File.Exists(Path.Combine(this.myDestinationDirectory, fileDestinationName)))
                            {
                                myLog.Debug("Overwriting " + fileDestinationName);
                                FileUtilities.deleteFileAggressive(Path.Combine(this.myDestinationDirectory, fileDestinationName)); // on overwrite, make sure to remove any weird FS-level flags on the destination file that could interfere with the update
                            }
                            else
                            {
                                myLog.Debug("Copying " + fileDestinationName + " to installation.");
                            }

                            // Zip case: Destination is set and Name is finalName plus .zip.
                            // Example: finalName bin\tool.exe with Name bin\tool.exe.zip; an entry
                            // named tool.exe goes to bin\tool.exe under the destination, and any
                            // other entry goes to its own name under the destination root.
                            if (fChange.Destination != string.Empty && fChange.Name == fileDestinationName + ".zip")
                            {
                                // special case for fixed contents zipfile which will not change file name
                                //   when extracting, instead, contents get extracted to given directory
                                myLog.Debug("Found zip file " + fChange.Name + " to decompress.");
                                C1.C1Zip.C1ZipFile zipFile = new C1.C1Zip.C1ZipFile();

                                zipFile.Open(fileInstallationPath);

                                foreach (C1.C1Zip.C1ZipEntry ze in zipFile.Entries)
                                {
                                    #region disk space
                                    // For each entry, in order: a space check against its
                                    // uncompressed size, a CRC check, then a check that its target
                                    // stays inside the destination, all before it is extracted.
                                    FileUtilities.getFreeDiskSpace(this.myDestinationDirectory, out availableDiskSpace, out totalDiskSpace, out totalFreeDiskSpace);
                                    if (ze.SizeUncompressed > availableDiskSpace)
                                    {
                                        string driveName = Path.GetPathRoot(this.myDestinationDirectory);
                                        throwDefaultException("Could not install file " + fileDestinationName + ".",
                                            new Exception("Not enough space on drive, " + StringFormatting.formatSize(ze.SizeUncompressed) + " needed, " + StringFormatting.formatSize(availableDiskSpace) + " available."));
                                    }
                                    #endregion

                                    #region CRCcheck
                                    if (!ze.CheckCRC32())
                                    {
                                        throwDefaultException("Installation file " + fileInstallationPath + " failed CRC check.", null);
                                    }
                                    #endregion

                                    // Rejects entries whose names resolve outside the destination,
                                    // such as ones made of ..\ segments.
                                    if (!isInsideDirectory(this.myDestinationDirectory, Path.Combine(this.myDestinationDirectory, ze.FileName)))
                                    {
                                        throwDefaultException("Installation file " + fileInstallationPath + " contains entry " + ze.FileName + " outside the installation directory.", null);
                                    }

                                    myLog.Debug(" extracting entry " + ze.FileName + "...");
                                    // Only an entry whose name equals the file part of finalName
                                    // is written to the finalName path.
                                    if (ze.FileName == Path.GetFileName(fileDestinationName))
                                    {

                                        zipFile.Entries.Extract(ze.FileName, Path.Combine(this.myDestinationDirectory, fileDestinationName));

                                    }
                                    else
                                    {
                                        zipFile.Entries.Extract(ze.FileName, Path.Combine(myDestinationDirectory, ze.FileName));
                                    }
                                    myLog.Debug(" done.");

                                    // Picks the same target path as the extraction above, so the
                                    // attribute change hits the file just written.
                                    FileInfo extractedFile = new FileInfo(ze.FileName == Path.GetFileName(fileDestinationName) ? Path.Combine(this.myDestinationDirectory, fileDestinationName) : Path.Combine(this.myDestinationDirectory, ze.FileName));
                                    if ((extractedFile.Attributes & FileAttributes.ReadOnly) != 0)
                                    {
                                        myLog.Debug("Removing readonly status from " + ze.FileName);
                                        // Clears only the ReadOnly bit and keeps every other
                                        // attribute.
                                        extractedFile.Attributes &= ~FileAttributes.ReadOnly;
                                    }
                                }
                                zipFile.Close();
                            }
                            else
                            {
                                #region disk space
                                FileUtilities.getFreeDiskSpace(this.myDestinationDirectory, out availableDiskSpace, out totalDiskSpace, out totalFreeDiskSpace);
                                // Plain copy: the needed space is the staged source's size; for
                                // example, a 5 MB source with 3 MB free fails before anything is
                                // copied.
                                long sourceSize = new FileInfo(Path.Combine(myPathManager.UpdateDirectory, fChange.Name)).Length;
                                if (sourceSize > availableDiskSpace)
                                {
                                    string driveName = Path.GetPathRoot(this.myDestinationDirectory);
                                    throwDefaultException("Could not install file " + fileDestinationName + ".",
                                        new Exception("Not enough space on drive, " + StringFormatting.formatSize(sourceSize) + " needed, " + StringFormatting.formatSize(availableDiskSpace) + " available."));
                                }
                                #endregion
                                // Overwrite true matters only if a file reappeared after the
                                // delete above; for a new file it changes nothing.
                                File.Copy(Path.Combine(myPathManager.UpdateDirectory, fChange.Name), Path.Combine(this.myDestinationDirectory, fileDestinationName), true);
                            }
                        }
                    }
                    else if (!File.Exists(Path.Combine(this.myDestinationDirectory, fileDestinationName))) // source file missing and no destination file installed
                    {
                        // if we can't find the destinaton file and can't overwrite it with the source file, throw an error
                        throwDefaultException("Failed to install file " + fileDestinationName + ".  Source file not found and existing file does not match hash.", null);

                    }
                    else if (fChange.Overwrite && !FileHasher.compareHash(Path.Combine(this.myDestinationDirectory, fileDestinationName), fChange.finalHash())) // check to see that we didn't already update and make sure the current file still matches the new one (some odd cases where we overwrite the wrong execuable.  Who knows why)
                    {
                        // Reached when there is no staged source, a file is installed, Overwrite
                        // is set and its hash differs from finalHash; a matching hash, or no
                        // Overwrite, is accepted as already installed.
                        throwDefaultException("Failed to install file " + fileDestinationName + ".  Source file not found and currently installed file does not match update version.", null);

                    }

                    // Timestamps go only to files that Overwrite governs, including ones left in
                    // place by an earlier successful run.
                    if (File.Exists(Path.Combine(this.myDestinationDirectory, fileDestinationName)) && fChange.Overwrite)
                    {
                        if (fChange.CreationTime != DateTime.MinValue || fChange.LastModificationTime != DateTime.MinValue) // only hit if at least one date is present in manifest to not erase dates on file if update manifest doesn't contain them.
                        { 
                            myLog.Debug("Setting date information for " + fileDestinationName);
                            FileInfo outputFile = new FileInfo(Path.Combine(this.myDestinationDirectory, fileDestinationName));

                            // DateTime.MinValue marks a date absent from the manifest; each date
                            // is set on its own, and a failure only logs a warning.
                            if (fChange.CreationTime != DateTime.MinValue)
                            {
                                try
                                {
                                    outputFile.CreationTime = fChange.CreationTime;
                                }
                                catch (Exception e)
                                {
                                    myLog.Warn("Failed to set creation timestamp on existing file.", e);
                                }
                            }

                            if (fChange.LastModificationTime != DateTime.MinValue)
                            {
                                try
                                {
                                    outputFile.LastWriteTime = fChange.LastModificationTime;
                                }
                                catch (Exception e)
                                {
                                    myLog.Warn("Failed to set last write timestamp on existing file.", e);
                                }
                            }
                        }
                    }
                }
                catch (DeploymentException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    throwDefaultException("Could not install file " + fileDestinationName + ".", e);
                }

                // Counted for every file, whether it was copied, extracted or left alone.
                incStep();
            }

            // Set only when every file has passed; cleanup deletes staged sources only in that
            // case.
            mySuccessfulInstall = true;   // the extent of our undo() link to this command
            notifyFinished();
        }

        /// <summary>
        /// Rolls back in two steps: it restores each backed-up file, then deletes each added file.
        /// It needs the lists from execute, and a file whose directory is gone is only logged.
        /// </summary>
        public override void undo()
        {
            base.undo();
            this.mySuccessfulInstall = false;
            myLog.Debug("Undoing command of type " + this.GetType().Name);
            // go through the list of files that were installed
            foreach (FileEntry fChange in myChangedFiles)
            {
                string fileDestinationName = fChange.finalName();

                string fileInstallationBackupPath = Path.Combine(myBackupDir, fileDestinationName);
                string fileInstallationPath = Path.Combine(myDestinationDirectory, fileDestinationName);
                FileInfo fileInstallation = new FileInfo(fileInstallationPath);
                if (Directory.Exists(fileInstallation.DirectoryName) == true)
                {
                    try
                    {
                        if (File.Exists(fileInstallationBackupPath))
                        {
                            // The installed copy is removed first because File.Move does not
                            // replace an existing target.
                            FileUtilities.deleteFileAggressive(fileInstallationPath);
                            File.Move(fileInstallationBackupPath, fileInstallationPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, the installed file is compared with the backup: matching
                        // hashes mean the original is still in place, so the backup is discarded
                        // and undo continues; a mismatch is fatal.
                        if (FileHasher.compareHash(fileInstallationPath, FileHasher.hashFile(fileInstallationBackupPath)) == false)
                        {
                            throw new FatalDeploymentException("Could not uninstall file " + fileDestinationName + ".  Original installation possibly destroyed.  Please close and restart application.", e);
                        }
                        else
                        {
                            FileUtilities.deleteFileAggressive(fileInstallationBackupPath);
                            myLog.Warn("Failed to copy back " + fileDestinationName + " from temporary backup, but looks like it never got overwritten, so continuing.");
                        }
                    }
                }
                else
                {
                    myLog.Info("Failed to find directory for file to clean up " + fileInstallation.FullName);
                }
            }

            // now remove files we added
            foreach (FileEntry fChange in myAddedFiles)
            {
                string fileDestinationName = fChange.finalName();
                string fileInstallationPath = Path.Combine(myDestinationDirectory, fileDestinationName);

                FileInfo fileInstallation = new FileInfo(fileInstallationPath);
                if (Directory.Exists(fileInstallation.DirectoryName) == true)
                {
                    try
                    {
                        if (File.Exists(fileInstallationPath))
                        {
                            FileUtilities.deleteFileAggressive(fileInstallationPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure deleting an added file is fatal to the rollback.
                        throw new FatalDeploymentException("Could not uninstall file " + fileDestinationName + ".", e);
                    }
                }
                else
                {
                    myLog.Info("Failed to find directory for file to clean up " + fileInstallation.FullName);
                }
            }
        }

        public override void cleanup()
        {
            if (mySuccessfulInstall) // if we successfully updated, remove update file
            {
                foreach (FileEntry fChange in myManifest.UpdateList.Files)
                {
                    string fileInstallationPath = Path.Combine(myPathManager.UpdateDirectory, fChange.Name);
                    try
                    {
                        // A staged source is deleted when the manifest has no hash for it or its
                        // hash matches; a mismatching file stays in the update directory.
                        if (File.Exists(fileInstallationPath) && ((fChange.Hash == string.Empty) || FileHasher.compareHash(fileInstallationPath, fChange.Hash)))
                        {
                            FileUtilities.deleteFileAggressive(fileInstallationPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // Removal failures are only logged, so cleanup moves on to the remaining
                        // files.
                        myLog.Warn("Failed to remove source installation file " + fileInstallationPath + ".");
                        myLog.Debug(e);
                    }
                }
            }

            // delete the entire subdirectory
            myLog.Debug("Aggressively deleting backup directory " + this.myBackupDir);
            // Runs whether or not the install succeeded, so after cleanup undo has no backups left
            // to restore.
            FileUtilities.deleteAggressive(this.myBackupDir);
        }

        public override int getNumberOfSteps()
        {
            // Without a manifest, one step is reported; otherwise one step per file, matching the
            // incStep calls in execute.
            if (myManifest == null)
            {
                return 1;
            }
            else
            {
                return myManifest.UpdateList.Files.Count;
            }
        }

        /// <summary>
        /// Normalizes both paths and tests by case-insensitive prefix. The base gets exactly one
        /// trailing separator, so with base C:\App, C:\App\lib\a.dll passes, while C:\AppOld\a.dll
        /// and C:\App\..\x.dll, which resolves to C:\x.dll, both fail.
        /// </summary>
        private static bool isInsideDirectory(string baseDirectory, string path)
        {
            string root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // *** protected functions ***

        protected string InstallDestinationDirectory
        {
            // Backs myDestinationDirectory, the root that execute and undo resolve every finalName
            // against; nothing in this class sets it.
            get { return this.myDestinationDirectory; }
            set { this.myDestinationDirectory = value; }
        }

        /// <summary>
        /// GUID-named folder under UpdaterRoot, created in configure; it holds backups by relative
        /// path and is deleted in cleanup.
        /// </summary>
        private string myBackupDir = null;
        /// <summary>
        /// FileEntry items that were backed up and then overwritten in execute; undo moves their
        /// backups back.
        /// </summary>
        private ArrayList myChangedFiles = null;
        /// <summary>
        /// FileEntry items whose destination did not exist before execute; undo deletes them.
        /// </summary>
        private ArrayList myAddedFiles = null;
        /// <summary>
        /// True only after execute installs every file; undo resets it.
        /// </summary>
        private bool mySuccessfulInstall = false;
        private string myDestinationDirectory = null;
    }
}
