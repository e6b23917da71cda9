/*
 * Extracts one cabinet archive named in the update manifest and moves the extracted file into the
 * client application folder. execute walks the manifest for entries whose Name equals ArchiveFile.
 * For each match it runs /usr/bin/cabextract into a randomly numbered folder under the system temp
 * path, checks the exit code and the extracted file, optionally verifies a hash, then replaces the
 * target under the application root. The temp folder path is kept in a field so that undo can
 * delete it afterwards.
 */
using System;
using System.IO;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.aum.utilities;
using System.Diagnostics;
using System.Xml.Serialization;
using org.fentetix.lorretix.bdtm.utilities;
using org.fentetix.lorretix.aum;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Summary description for DecompressFile.
	/// </summary>
	public class DecompressFile:DeploymentCommand
	{
		/// <summary>
		/// Exclusive upper bound for the temp folder suffix: Random.Next(1048576) yields 0 to
		/// 1048575, giving names from temp0 to temp1048575.
		/// </summary>
		private const int RANDOM_RANGE = 1048576;
		/// <summary>
		/// Set by execute to the temp folder it created and read by undo; when several entries
		/// match, only the last folder is kept here.
		/// </summary>
		string myTempDestination = null;
		string myArchiveFile = string.Empty;
		
		public DecompressFile()
		{
		}

		public DecompressFile(string archiveFile):base()
		{
			ArchiveFile = archiveFile;
		}


		/// <summary>
		/// Lets XML serialization read and write this value as an archiveFile attribute on the
		/// command element.
		/// </summary>
		[XmlAttribute("archiveFile")]
		public string ArchiveFile
		{
			get
			{
				return myArchiveFile;
			}
			set
			{
				myArchiveFile = value;
			}
		}

		public override void execute()
		{
			base.execute();

			foreach( FileEntry entry in myManifest.UpdateList.Files)
			{
				// Plain string equality, so case matters; entries that don't match are skipped,
				// and if none match nothing is extracted but the step is still counted.
				if( entry.Name == ArchiveFile ) //only expand the archive
				{

					notify("Decompressing " + entry.Name);
					if( entry.Destination == string.Empty )
						throwDefaultException("Decompress command target " + entry.Name + " needs a destination attribute to be decompressed." , null);

					string command = "/usr/bin/cabextract";

					if( !File.Exists(command) )
						throwDefaultException("cabextract not found at expected location ( " + command + " ).", null);

					// Seeded from the current tick count cast to int; an already existing folder
					// with the chosen name is reused rather than replaced.
					Random r = new Random((int) System.DateTime.Now.Ticks);
					string archiveFile = Path.Combine(myPathManager.UpdateDirectory, entry.Name);
					myTempDestination = Path.Combine( Path.GetTempPath(), "temp" + r.Next(RANDOM_RANGE) );
					string finalDestination = Path.Combine( myPathManager.ClientApplicationRoot, entry.Destination);

					if(!Directory.Exists(myTempDestination))//apparently cabinet file does not create parent directories
						Directory.CreateDirectory(myTempDestination);

					Process expand = new Process();
					expand.StartInfo.FileName = command;
					// {1} is the output folder given to -d and {0} is the archive; both are quoted
					// so paths with spaces stay single arguments.
					expand.StartInfo.Arguments = string.Format("-q -d \"{1}\" \"{0}\"" , archiveFile, myTempDestination);
					expand.StartInfo.UseShellExecute = false;
					expand.Start();
					expand.WaitForExit();
					// Only the file-name part of Destination is looked for at the top of the temp
					// folder: a Destination of bin/app.dll expects temp…/app.dll and moves it to
					// root/bin/app.dll.
					string expandedFile = Path.Combine(myTempDestination, Path.GetFileName(entry.Destination));
					if( expand.ExitCode != 0 || !File.Exists(expandedFile) )
						throwDefaultException("Failed to decompress " + entry.Name, null);

					// An empty DestinationHash skips verification entirely.
					if(entry.DestinationHash != string.Empty)
					{
						if(! FileHasher.compareHash(expandedFile, entry.DestinationHash) )
						{
							throwDefaultException("Decompressed file " + entry.Destination + " failed hash check.", null);
						}
					}

					//an existing destination file may be read-only, clear that before replacing it
					if( File.Exists(finalDestination) )
					{
						FileUtilities.removeFileAttribute(finalDestination, FileAttributes.ReadOnly, false);
						File.Delete(finalDestination);
					}

					// The existing target was deleted above because File.Move fails when the
					// destination exists; the destination's folder must already exist.
					File.Move(expandedFile, finalDestination);
				}
			}

			// Incremented once after the loop, matching the single step reported by
			// getNumberOfSteps.
			incStep();

			notifyFinished();



		}

		/// <summary>
		/// Removes only the temporary folder the file was expanded into. A file already moved
		/// into place is not touched.
		/// </summary>
		public override void undo()
		{
			base.undo ();

			if( myTempDestination != null && Directory.Exists(myTempDestination) )
				Directory.Delete(myTempDestination, true);

			// Clearing the field makes a repeated undo do nothing.
			myTempDestination = null;

			
		}
	
		public override void cleanup()
		{
			base.cleanup ();
		}

		public override int getNumberOfSteps()
		{
			return 1;
		}
	}
}
