using System;
using System.Xml.Serialization;
using org.fentetix.lorretix.bdtm.utilities;
//
//  LORRETIX.AUM.DeploymentManager.MetaManifest
//
namespace org.fentetix.lorretix.aum.dm
{
    ///<summary>
    /// This class represents the top-level manifest document.
    /// It contains a list of links, each of which points to a manifest.
    ///</summary>
	[Serializable]
	public class MetaManifest
	{
        /// <summary>ApplicationVersion - the current version of the application.</summary>
        [XmlElement("currentVersion")]
        public ApplicationVersion CurrentVersion = new ApplicationVersion(0, 0, 0, 0);
        /// <summary>ApplicationVersion - the minimum supported version of the current application.</summary>
        [XmlElement("minimumVersion")]
		public ApplicationVersion MinimumVersion = new ApplicationVersion(0, 0, 0, 0);
        /// <summary>ApplicationVersion - the maximum supported version of the current application.</summary>
        [XmlElement("maximumVersion")]
		public ApplicationVersion MaximumVersion = new ApplicationVersion(0, 0, 0, 0);
        /// <summary>ManifestLinkList - a list of links to possible manifests for updating the current application.</summary>
        [XmlElement("manifestList")]
        public ManifestLinkList LinkList = new ManifestLinkList();
        /// <summary>Returns the manifest link that points to the manifest for the entire current application.</summary>
        /// <returns>ManifestLink - the manifest link of the entire package.</returns>
        public ManifestLink getCurrentManifest()
        {
            foreach (ManifestLink ml in this.LinkList)
            {
				// check to see if this link describes the entire application
                if (ml.Version == this.CurrentVersion)
                {
					// return it, as the current download link
                    return ml;
                }
            }
			// no entire app download link found
            return null;
        }
    }
}
