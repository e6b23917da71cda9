/*
 * Holds a snapshot of an installation for later analysis: the bootstrap's manifest, the client's
 * installed manifest and, for each of the two directories, a list of the files found on disk with
 * their hash, size, version and times. DiagnosticFactory.generateDump fills every property. The
 * XmlElement names set the element names when the object is serialised as XML.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using org.fentetix.lorretix.aum.dm;

namespace org.fentetix.lorretix.aum.diagnostics
{
	/// <summary>
	/// This class is intended to capture a moment in time for postmortem analysis of how/why client got messed up.
	/// </summary>
	[Serializable()]
	public class DiagnosticDump
	{
		/// <summary>
		/// Both manifests start null and are set by generateDump. When the bootstrap manifest
		/// cannot be loaded there, an empty Manifest is assigned rather than null.
		/// </summary>
		private Manifest myBootstrapManifest   = null;
		private Manifest myInstalledManifest   = null;
		/// <summary>
		/// The file lists start empty, not null, so generateDump can call Add on them straight
		/// away.
		/// </summary>
		private InstalledFileInfoList myInstalledFilesList = new InstalledFileInfoList();
        private InstalledFileInfoList myInstalledBootstrapFileList = new InstalledFileInfoList();
		
		public DiagnosticDump()
		{
		}

        [XmlElement("bootstrapManifest")]
        public Manifest BootstrapManifest
        {
            get
            {
                return myBootstrapManifest;
            }

            set
            {
                myBootstrapManifest = value;
            }
        }



        [XmlElement("installedBootstrapFileList")]
        public InstalledFileInfoList InstalledBootstrapFileList
        {
            get
            {
                return myInstalledBootstrapFileList;
            }
            set
            {
                myInstalledBootstrapFileList = value;
            }
        }

        [XmlElement("installedManifest")]
        public Manifest InstalledManifest
        {
            get
            {
                return myInstalledManifest;
            }

            set
            {
                myInstalledManifest = value;
            }
        }
        [XmlElement("installedFileList")]
        public InstalledFileInfoList InstalledFileList
        {
            get
            {
                return myInstalledFilesList;
            }

            set
            {
                myInstalledFilesList = value;
            }
        }
	}
}
