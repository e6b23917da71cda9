namespace org.fentetix.lorretix.aum.utilities
{
	public class AUMConstants
	{
		/// <summary>The signed manifest of the installed version, in the application's root folder.</summary>
		public const string INSTALLED_MANIFEST_FILENAME = "installedManifest.xml";
	}
}
