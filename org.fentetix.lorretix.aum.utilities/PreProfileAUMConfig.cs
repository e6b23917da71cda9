using System;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>The older configuration file, from before update profiles: one set of URLs.</summary>
	[Serializable]
	public class PreProfileAUMConfig
	{
		public string MetaManifestURL = string.Empty;
		public string ManifestURL = string.Empty;
		public string VersionURL = string.Empty;
		public string MaintenancePage = string.Empty;
	}
}
