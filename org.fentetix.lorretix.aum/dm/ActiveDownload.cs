/*
 * Holds the state of one download: its file entry, request ID, BITS job state, size, progress and
 * a client callback. The data properties carry XmlSerializer attributes, so they can be saved and
 * reloaded as XML. The callback has no public property, so XmlSerializer does not write it, and
 * setListener attaches it after loading.
 */
using System;
using System.Xml.Serialization;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;

namespace org.fentetix.lorretix.aum.dm {
	[Serializable()]
	public class ActiveDownload {
		private FileEntry myFile = null;

		private Guid myRequestID = Guid.Empty;
		
		private BG_JOB_STATE myState = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
		
		/// <summary>
		/// Stays -1 until a size is passed in or assigned.
		/// </summary>
		private long myFileSize = -1;
		
		private DownloadProgress myProgress = new DownloadProgress();

		private BDTMClientCallback myClient = null;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to rebuild an instance, which then
		/// keeps the field defaults until properties are set.
		/// </summary>
		public ActiveDownload() {}
		
		/// <summary>
		/// Chains to the full constructor with the state fixed at suspended.
		/// </summary>
		public ActiveDownload(FileEntry file, Guid requestID, long fileSize, DownloadProgress progress, BDTMClientCallback client) :
				this(file, requestID, BG_JOB_STATE.BG_JOB_STATE_SUSPENDED, fileSize, progress, client) {}

		public ActiveDownload(FileEntry file, Guid requestID, BG_JOB_STATE state, long fileSize, DownloadProgress progress, BDTMClientCallback client) {
			File = file;
			RequestID = requestID;
			State = state;
			FileSize = fileSize;
			Progress = progress;
			myClient = client;
		}
			
		[XmlElement("file")]
		public FileEntry File {
			get { return myFile; }
			set { myFile = value; }
		}
		
		[XmlAttribute("requestID")]
		public Guid RequestID {
			get { return myRequestID; }
			set { myRequestID = value; }
		}

		[XmlAttribute("state")]
		public BG_JOB_STATE State {
			get { return myState; }
			set { myState = value; }
		}

		[XmlAttribute("fileSize")]
		public long FileSize {
			get { return myFileSize; }
			set { myFileSize = value; }
		}

		[XmlElement("progress")]
		public DownloadProgress Progress {
			get { return myProgress; }
			set { myProgress = value; }
		}
		
		public void setListener(BDTMClientCallback client) {
			myClient = client;
		}

		public BDTMClientCallback getListener() {
			return myClient;
		}
	}
}
