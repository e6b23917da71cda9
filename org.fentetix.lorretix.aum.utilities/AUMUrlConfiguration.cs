using System;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>
	/// One update profile: where the version file, meta-manifest and manifest of the application
	/// and of its bootstrap clone are found, and how to reach them. An empty string means not set.
	/// </summary>
	[Serializable]
	public class AUMUrlConfiguration
	{
		private string myName = string.Empty;

		public AUMUrlConfiguration() {}

		public AUMUrlConfiguration(string name)
		{
			myName = name;
		}

		[XmlAttribute("name")]
		public string Name { get { return myName; } set { myName = value; } }

		public string MetaManifestURL = string.Empty;
		public string ManifestURL = string.Empty;
		public string VersionURL = string.Empty;
		public string BootstrapMetaManifestURL = string.Empty;
		public string BootstrapManifestURL = string.Empty;
		public string BootstrapVersionURL = string.Empty;
		public string MaintenancePage = string.Empty;
		/// <summary>Timeout of one web request, in milliseconds.</summary>
		public int TimeoutIntervalInMS = 100000;
		/// <summary>A proxy address to use instead of the system's; empty for none.</summary>
		public string OverrideProxy = string.Empty;
	}
}
