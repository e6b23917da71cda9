/*
 * Holds one network connection provider entry: its name, assembly file name, an initialized flag
 * and the provider interface, all as plain settable properties with no checks.
 */
using org.fentetix.lorretix.cmm.netprov;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for NetworkProvider.
	/// </summary>
	internal class NetworkProvider
	{
		public NetworkProvider()
		{
		}
		private string myName;

		public string Name
		{
			get { return myName; }
			set { myName = value; }
		}
		private string myAssemblyFileName;

		public string AssemblyFileName
		{
			get { return myAssemblyFileName; }
			set { myAssemblyFileName = value; }
		}
		private bool myInitialized;

		public bool Initialized
		{
			get { return myInitialized; }
			set { myInitialized = value; }
		}
		/// <summary>
		/// Stays null until a caller assigns the provider instance; nothing in this class loads it
		/// from AssemblyFileName.
		/// </summary>
		private INetworkConnectionProvider myNetworkProvider;

		public INetworkConnectionProvider NetworkProviderInterface
		{
			get { return myNetworkProvider; }
			set { myNetworkProvider = value; }
		}
	}
}
