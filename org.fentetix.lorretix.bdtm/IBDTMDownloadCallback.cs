using System;
using org.fentetix.lorretix.bdtm.BITSInterop;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>The events of one download job, sent from the service to its client.</summary>
	public interface IBDTMDownloadCallback
	{
		void OnDownloadStarted(Guid requestID);
		void OnDownloadProgress(Guid requestID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal);
		void OnDownloadCompleted(Guid requestID);
		void OnDownloadCancelled(Guid requestID);
		void OnDownloadError(Guid requestID, BITSDownloadException downloadException);
	}
}
