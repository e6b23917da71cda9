using System;
using System.Runtime.Serialization;
using org.fentetix.lorretix.bdtm.BITSInterop;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>
	/// A download job's failure, sent from the service to its client. ErrorState
	/// BG_JOB_STATE_ERROR means the job cannot succeed; any other state is transient.
	/// </summary>
	[Serializable]
	public class BITSDownloadException : Exception
	{
		private BG_JOB_STATE myErrorState;

		public BITSDownloadException(string message, BG_JOB_STATE errorState) : base(message)
		{
			myErrorState = errorState;
		}

		protected BITSDownloadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			myErrorState = (BG_JOB_STATE)info.GetInt32("ErrorState");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ErrorState", (int)myErrorState);
		}

		public BG_JOB_STATE ErrorState
		{
			get { return myErrorState; }
		}
	}
}
