using System;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>How far one download has come; kept in the client's download journal.</summary>
	[Serializable]
	public class DownloadProgress
	{
		private long myBytesTransferred = 0;
		private long myTotalBytes = -1;

		public DownloadProgress() {}

		public long BytesTransferred
		{
			get { return myBytesTransferred; }
			set { myBytesTransferred = value; }
		}

		public long TotalBytes
		{
			get { return myTotalBytes; }
			set { myTotalBytes = value; }
		}
	}
}
