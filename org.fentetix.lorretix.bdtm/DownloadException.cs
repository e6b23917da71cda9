using System;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>A download that did not succeed.</summary>
	[Serializable]
	public class DownloadException : Exception
	{
		public DownloadException(string message, Exception innerException) : base(message, innerException) {}
	}
}
