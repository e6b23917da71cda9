using System.IO;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Update command that Verifies that each file in the update list is the corrrect hash and 
	/// is present in the update files directory.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Deployment command that uses the path manager to look for, and verify the hash of, 
	/// all of the files listed in the update files part of the supplied manifest.  The ensures
	/// that that the tools used to download the update did their job and should be able to 
	/// safely install the files.
	/// </para>
	/// </remarks>
	public class VerifyFiles : DeploymentCommand
	{
		public VerifyFiles() : base()
		{
			;
		}

		public VerifyFiles(DeploymentPriority priority)
			: base(priority)
		{
			;
		}

		#region IDeploymentCommand Members

		public override void execute()
		{
			base.execute();
			notify("Starting hash verification");
			foreach(FileEntry entry in myManifest.UpdateList.Files)
			{
				// Entries with no hash are skipped, and they take no progress step, so the steps
				// can total fewer than getNumberOfSteps.
				if(entry.Hash != string.Empty)
				{
					notify("Checking hash for "+entry.Name);
					string sourceFilename = Path.Combine(myPathManager.UpdateDirectory, entry.Name);
					string destFilename = Path.Combine(myPathManager.ClientApplicationRoot, entry.finalName());
					// A missing source file is accepted only when the installed file exists and,
					// with overwrite on, already has the final hash.
					if(!File.Exists(sourceFilename))
					{
						if(!File.Exists(destFilename))
						{
							throwDefaultException("Update file "+entry.Name+" from "+myManifest.UpdateList.FileBaseLocation+" not found at expected location "+sourceFilename+".", null);
						}
						else if( entry.Overwrite && !FileHasher.compareHash(destFilename, entry.finalHash()) )
						{
							throwDefaultException("Update file "+entry.Name+" from "+myManifest.UpdateList.FileBaseLocation+" not found at expected location "+sourceFilename+".  Currently installed file "+entry.Name+" does not match update version.", null);
						}
						else if( !entry.Overwrite )
						{
							myLog.Debug("Skipping hash check of "+entry.Name+" since overwrite is set to false for this file entry.");
						}
					}
					else if( !FileHasher.compareHash(sourceFilename, entry.Hash) )
					{
						if(!File.Exists(destFilename))
						{
							throwDefaultException("Hash of update file "+entry.Name+" from "+myManifest.UpdateList.FileBaseLocation+" at "+sourceFilename+" does not match update version.", null);
						}
						else if( entry.Overwrite && !FileHasher.compareHash(destFilename, entry.finalHash()) )
						{
							throwDefaultException("Hash of update file "+entry.Name+" from "+myManifest.UpdateList.FileBaseLocation+" at "+sourceFilename+" does not match update version.  Currently installed file "+entry.Name+" does not match update version.", null);
						}
						else if( !entry.Overwrite )
						{
							myLog.Debug("Skipping hash check of "+entry.Name+" since overwrite is set to false for this file entry.");
						}
					}

					incStep();
					notify("Finished hash check for "+entry.Name);
				}
			}
			notifyFinished();
		}

		public override void undo()
		{
			base.undo();
		}

		public override void cleanup ()
		{
			base.cleanup();
		}

		public override int getNumberOfSteps()
		{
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
