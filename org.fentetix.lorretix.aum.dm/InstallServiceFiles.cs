using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using Org.Mentalis.Utilities;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.manifest;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Update command which Copies the current manifest and the update files to the 
	/// service so that the service can update itself and BDTM.dll.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This implementation of IDeploymentCommand is utilized only as a part of the service
	/// update cycle.  It is not used directly under any other circumstances.  It copies 
	/// these files to the service using standard .NET Remoting remote procedure calls.
	/// </para>
	/// </remarks>
	[Serializable]
	public class InstallServiceFiles : DeploymentCommand
	{
		private string	myTempDirectoryName	= Guid.NewGuid().ToString();
		private string	myTemporaryInstallionDirectory = null;

		public InstallServiceFiles() : base()
		{
			;
		}

		public InstallServiceFiles(DeploymentPriority priority)
			: base(priority)
		{
			;
		}

		/// <summary>
		/// The name may be relative; configure resolves it against the application root.
		/// </summary>
		public InstallServiceFiles(string tempDirectoryName) : base()
		{
			this.myTempDirectoryName = tempDirectoryName;
		}

		[System.Xml.Serialization.XmlAttribute("tempDirectory")]
		public string TempDirectory
		{
			get { return myTempDirectoryName; }
			set { myTempDirectoryName = value; }
		}

		#region IDeploymentCommand Members

		public override void configure(AUMPathManager pathManager, Manifest manifest, byte[] manifestData, IInteractiveInterface guiForm)
		{
			// An absolute path is used as given, and a relative one is combined with the client
			// application root.
			this.myTemporaryInstallionDirectory = this.myTempDirectoryName;
			if(!Path.IsPathRooted(this.myTemporaryInstallionDirectory))
			{
				// relative path, so convert to full path
				this.myTemporaryInstallionDirectory = Path.Combine(pathManager.ClientApplicationRoot, myTemporaryInstallionDirectory);
			}
			myLog.Debug("Set location of temporary service files directory to "+myTemporaryInstallionDirectory);
			// The base class is configured last here, after the directory is resolved; the other
			// commands call it first.
			base.configure (pathManager, manifest, manifestData, guiForm);
		}

		public override void execute ()
		{
			base.execute ();

			// Copy the files to the service directory
			notify("Saving manifest to service update files directory.");
			string newManifestFile = Path.Combine(myTemporaryInstallionDirectory, AUMConstants.INSTALLED_MANIFEST_FILENAME);
			myLog.Debug("Writing target manifest to output directory "+newManifestFile);
			// The manifest is saved beside the service's update files, because the service is
			// given both the manifest path and the directory.
			SignedManifestManagerBase.saveLocalManifestData(newManifestFile, myManifestData);
			incStep();

			// Call the BDTM service to get it to udpate itself.
			notify("Calling service update command.");
			myLog.Debug("Calling updateBDTMFromDirectory on BDTM service to install files.");
			// True means the service installed new files and a reboot is needed; false means it
			// was already up to date.
			bool fileUpdated = BDTMRemotingInterface.getInterface().updateBDTMFromDirectory(newManifestFile, myTemporaryInstallionDirectory);
			incStep();
			if( fileUpdated )
			{
				myLog.Debug("Service command updateBDTMFromDirectory returned successfully, update complete.");
				notify("Reboot to complete installation.");
				myLog.Debug("Asking user whether to reboot.");
				if( InterfaceAdapter.GetUserResponse(myGuiForm, "You must reboot to complete installation.  Reboot now?", "Reboot Now?") == DialogResult.OK )
				{
					// After the reboot request this exception stops the rest of the deployment
					// from running.
					Org.Mentalis.Utilities.WindowsController.ExitWindows(RestartOptions.Reboot, false);

					throw new RebootingNowException("Rebooting to complete installation.");
				}
			}
			else
			{
				myLog.Debug("Service command updateBDTMFromDirectory returned indicating BDTM is already up to date.");
				notify("Service up to date.");
			}
		}

		public override void undo ()
		{
			// nothing, just let cleanup kill the files
			base.undo ();
		}

		public override void cleanup ()
		{
			base.cleanup();
		}

		public override int getNumberOfSteps ()
		{
			return 2;
		}

		#endregion
	}
}
