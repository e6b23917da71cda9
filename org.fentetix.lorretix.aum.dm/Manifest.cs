using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using org.fentetix.lorretix.bdtm.utilities;
using org.fentetix.lorretix.bdtm.manifest;
using log4net;

//
//  LORRETIX.AUM.DeploymentManager.Manifest
//

namespace org.fentetix.lorretix.aum.dm
{
	///<summary>
	/// This class represents the xml manifest that describes the set of files and operations to be executed in order to update
	/// an application.
	///</summary>
    [Serializable]
    public class Manifest
    {
        /// <summary>ApplicationVersion - version of the manifest.</summary>
        [XmlElement("version")]
        public ApplicationVersion Version
        {
			get
			{
				return this.myVersion;
			}
			set
			{
				this.myVersion = value;
			}
        }
        /// <summary>ApplicationVersion - minimum version requirement of the manifest.</summary>
		[XmlElement("minimumVersion")]
        public ApplicationVersion MinimumVersion
        {
			get
			{
				return this.myMinimumVersion;
			}
			set
			{
				this.myMinimumVersion = value;
			}
        }
        /// <summary>ApplicationVersion - maximum version requirement of the manifest.</summary>
		[XmlElement("maximumVersion")]
        public ApplicationVersion MaximumVersion
        {
			get
			{
				return this.myMaximumVersion;
			}
			set
			{
				this.myMaximumVersion = value;
			}
        }
		///<summary>DownloadFilesList - list of download update package lists.</summary>
        [XmlElement("update")]
        public DownloadFilesList UpdateList
		{
			get
			{
				return this.myUpdateList;
			}
			set
			{
				this.myUpdateList = value;
			}
		}
		///<summary>DownloadFilesList - list of download staging packages for possible updating.</summary>
        [XmlElement("staging")]
        public DownloadFilesList StagingList
		{
			get
			{
				return this.myStagingList;
			}
			set
			{
				this.myStagingList = value;
			}
		}
        ///<summary>DeploymentCommandList - the list of commands to execute in the order in which to complete an update.</summary>
        [XmlElement("deploymentCommands")]
        public DeploymentCommandList Commands
        {
			get
			{
				return this.myCommands;
			}
			set
			{
				this.myCommands = value;
			}
        }
		/// <summary>
		/// A manifest read with no version element reports 0.0.0.0.
		/// </summary>
		private ApplicationVersion myVersion = new ApplicationVersion(0,0,0,0);
		private ApplicationVersion myMinimumVersion = ApplicationVersion.NULL_VERSION;
		private ApplicationVersion myMaximumVersion = ApplicationVersion.NULL_VERSION;
		/// <summary>
		/// The lists start out empty, so a manifest without these elements yields empty lists
		/// rather than null. The setters still accept null.
		/// </summary>
		private DownloadFilesList myUpdateList = new DownloadFilesList();
		private DownloadFilesList myStagingList = new DownloadFilesList();
		private DeploymentCommandList myCommands = new DeploymentCommandList();

    }
}
