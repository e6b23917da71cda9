using System;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>The position of one download and of all downloads of the queue it is in.</summary>
	public class DownloadPosition
	{
		private readonly long myBytesTransferred, myFileSize, myTotalTransferred, myTotalBytes;

		public DownloadPosition(long bytesTransferred, long fileSize, long totalTransferred, long totalBytes)
		{
			myBytesTransferred = bytesTransferred;
			myFileSize = fileSize;
			myTotalTransferred = totalTransferred;
			myTotalBytes = totalBytes;
		}

		public long BytesTransferred { get { return myBytesTransferred; } }
		public long FileSize { get { return myFileSize; } }
		public long TotalTransferred { get { return myTotalTransferred; } }
		public long TotalBytes { get { return myTotalBytes; } }
	}
}
