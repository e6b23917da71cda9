/*
 * Holds the description of one network connection provider: its name, the assembly file it comes
 * from, the provider interface loaded from it, and an Initialized flag. The flag changes only when
 * a caller sets it.
 */
using org.fentetix.lorretix.cmm.netprov;
using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Describes a network connection provider and its loaded interface.
	/// </summary>
	internal class NetworkProvider
	{
		public string Name
		{
			get
			{
				return this.myName;
			}
			set
			{
				this.myName = value;
			}
		}
		private string myName;

		public string AssemblyFileName
		{
			get
			{
				return this.myAssemblyFileName;
			}
			set
			{
				this.myAssemblyFileName = value;
			}
		}
		private string myAssemblyFileName;

		public bool Initialized
		{
			get
			{
				return this.myInitialized;
			}
			set
			{
				this.myInitialized = value;
			}
		}
		/// <summary>
		/// Starts false. Assigning NetworkProviderInterface does not change it, so callers set the
		/// two separately.
		/// </summary>
		private bool myInitialized = false;

		public INetworkConnectionProvider NetworkProviderInterface
		{
			get
			{
				return this.myNetworkProvider;
			}
			set
			{
				this.myNetworkProvider = value;
			}
		}
		private INetworkConnectionProvider myNetworkProvider;

		public NetworkProvider()
		{
		}
	}
}
