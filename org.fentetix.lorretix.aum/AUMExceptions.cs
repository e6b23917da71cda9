using System;
using org.fentetix.lorretix.bdtm;

namespace org.fentetix.lorretix.aum
{
	/// <summary>The user cancelled the update.</summary>
	public class UserCancelledUpdateException : ApplicationException
	{
		public UserCancelledUpdateException(string message) : base(message) {}
	}

	/// <summary>There is no target manifest to update to; check for updates first.</summary>
	public class NoTargetManifestException : ApplicationException
	{
		public NoTargetManifestException(string message) : base(message) {}
	}

	/// <summary>The update server's version file, meta-manifest or manifest could not be fetched.</summary>
	public class WebResourceUnavailableException : ApplicationException
	{
		public WebResourceUnavailableException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>A document from the update server is not signed with the update key.</summary>
	public class BadManifestSignatureException : ApplicationException
	{
		public BadManifestSignatureException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>The update configuration lacks a setting it needs.</summary>
	public class ConfigurationErrorException : ApplicationException
	{
		public ConfigurationErrorException(string message) : base(message) {}
	}

	/// <summary>A manifest entry cannot be used as it is written.</summary>
	public class ManifestFormatException : ApplicationException
	{
		public ManifestFormatException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>The drive the files go to has not enough room for them.</summary>
	public class DestinationDriveOutOfSpaceException : ApplicationException
	{
		public DestinationDriveOutOfSpaceException(string message) : base(message) {}
	}

	/// <summary>A downloaded file does not have the hash its manifest gives.</summary>
	public class DownloadFailedHashCheckException : DownloadException
	{
		public DownloadFailedHashCheckException(string message, Exception innerException) : base(message, innerException) {}
	}
}
