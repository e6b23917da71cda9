using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using log4net;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>The form of a DownloadMonitor's journal on disk.</summary>
	[Serializable]
	[XmlRoot("downloads")]
	public class DownloadJournal
	{
		[XmlElement("download")]
		public ActiveDownload[] Downloads = new ActiveDownload[0];
		[XmlElement("completed")]
		public Guid[] Completed = new Guid[0];
		[XmlAttribute("totalBytes")]
		public long TotalBytes;
		[XmlAttribute("totalTransferredBytes")]
		public long TotalTransferredBytes;
	}

	/// <summary>
	/// A queue of downloads that the BDTM service runs for the update manager, in the order they
	/// were queued, with the ones finished and not yet collected in CompletedDownloads. With a
	/// journal file it is saved after every change and loaded again on creation, so that the
	/// update manager can reattach to its jobs after a restart.
	/// </summary>
	public class DownloadMonitor : ICollection
	{
		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private readonly string myJournalPath = null;
		private readonly ArrayList myDownloads = new ArrayList();
		private readonly ActiveDownloadsList myCompletedDownloads = new ActiveDownloadsList();
		private long myTotalBytes = 0;
		private long myTotalTransferredBytes = 0;

		/// <summary>A queue kept in memory only.</summary>
		public DownloadMonitor() {}

		/// <summary>A queue kept in the journal file journalPath, loaded from it when it exists.</summary>
		public DownloadMonitor(string journalPath)
		{
			myJournalPath = journalPath;
			if (!File.Exists(journalPath))
				return;
			try
			{
				DownloadJournal journal;
				using (FileStream stream = File.OpenRead(journalPath))
					journal = (DownloadJournal)new XmlSerializer(typeof(DownloadJournal)).Deserialize(stream);
				myDownloads.AddRange(journal.Downloads);
				foreach (ActiveDownload download in journal.Downloads)
					if (Array.IndexOf(journal.Completed, download.RequestID) >= 0)
						myCompletedDownloads.Add(download);
				myTotalBytes = journal.TotalBytes;
				myTotalTransferredBytes = journal.TotalTransferredBytes;
			}
			catch (Exception e)
			{
				myLog.Warn("Could not read download journal " + journalPath + "; starting with an empty queue.", e);
			}
		}

		private void save()
		{
			if (myJournalPath == null)
				return;
			DownloadJournal journal = new DownloadJournal();
			journal.Downloads = (ActiveDownload[])myDownloads.ToArray(typeof(ActiveDownload));
			Guid[] completed = new Guid[myCompletedDownloads.Count];
			for (int i = 0; i < completed.Length; i++)
				completed[i] = myCompletedDownloads[i].RequestID;
			journal.Completed = completed;
			journal.TotalBytes = myTotalBytes;
			journal.TotalTransferredBytes = myTotalTransferredBytes;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(myJournalPath)));
				using (FileStream stream = new FileStream(myJournalPath, FileMode.Create, FileAccess.Write))
					new XmlSerializer(typeof(DownloadJournal)).Serialize(stream, journal);
			}
			catch (Exception e)
			{
				myLog.Error("Could not save download journal " + myJournalPath, e);
			}
		}

		#region ICollection

		public int Count
		{
			get { lock (SyncRoot) return myDownloads.Count; }
		}

		public object SyncRoot
		{
			get { return myDownloads; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public void CopyTo(Array array, int index)
		{
			lock (SyncRoot) myDownloads.CopyTo(array, index);
		}

		/// <summary>Enumerates a copy, so that downloads may be removed meanwhile.</summary>
		public IEnumerator GetEnumerator()
		{
			lock (SyncRoot) return ((ArrayList)myDownloads.Clone()).GetEnumerator();
		}

		#endregion

		/// <summary>The first download of the queue, or null when it is empty.</summary>
		public ActiveDownload Head
		{
			get { lock (SyncRoot) return myDownloads.Count == 0 ? null : (ActiveDownload)myDownloads[0]; }
		}

		public ActiveDownloadsList CompletedDownloads
		{
			get { return myCompletedDownloads; }
		}

		/// <summary>Bytes of all downloads queued since the queue was last empty.</summary>
		public long TotalBytes
		{
			get { return myTotalBytes; }
		}

		/// <summary>Bytes of those downloads transferred so far.</summary>
		public long TotalTransferredBytes
		{
			get { return myTotalTransferredBytes; }
		}

		public void addDownload(FileEntry file, Guid requestID, long size, BDTMClientCallback listener)
		{
			lock (SyncRoot)
			{
				if (myDownloads.Count == 0)
				{
					myTotalBytes = 0;
					myTotalTransferredBytes = 0;
				}
				ActiveDownload download = new ActiveDownload(file, requestID, size, new DownloadProgress(), listener);
				download.Progress.TotalBytes = size;
				myDownloads.Add(download);
				if (size > 0)
					myTotalBytes += size;
				save();
			}
		}

		/// <summary>The download of file, matched by name and hash; null when it is not queued.</summary>
		public ActiveDownload getDownload(FileEntry file)
		{
			lock (SyncRoot)
			{
				foreach (ActiveDownload download in myDownloads)
					if (download.File.Name == file.Name && download.File.Hash == file.Hash)
						return download;
				return null;
			}
		}

		public ActiveDownload getDownload(Guid requestID)
		{
			lock (SyncRoot)
			{
				foreach (ActiveDownload download in myDownloads)
					if (download.RequestID == requestID)
						return download;
				return null;
			}
		}

		public bool isDownloading(FileEntry file)
		{
			return getDownload(file) != null;
		}

		/// <summary>Drops the download from the queue and from the completed ones; the totals stay.</summary>
		public void removeDownload(Guid requestID)
		{
			lock (SyncRoot)
			{
				ActiveDownload download = getDownload(requestID);
				if (download == null)
					return;
				myDownloads.Remove(download);
				myCompletedDownloads.Remove(download);
				save();
			}
		}

		/// <summary>Takes a download's size and transferred bytes off the totals.</summary>
		public void subtractFilesize(Guid requestID)
		{
			lock (SyncRoot)
			{
				ActiveDownload download = getDownload(requestID);
				if (download == null)
					return;
				if (download.FileSize > 0)
					myTotalBytes -= download.FileSize;
				myTotalTransferredBytes -= download.Progress.BytesTransferred;
				save();
			}
		}

		public void OnDownloadStarted(Manifest manifest, ActiveDownload download)
		{
			lock (SyncRoot)
			{
				download.State = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
				save();
			}
		}

		public void OnDownloadProgress(Manifest manifest, ActiveDownload download, BG_JOB_STATE state, DownloadPosition position)
		{
			lock (SyncRoot)
			{
				download.State = state;
				long delta = position.BytesTransferred - download.Progress.BytesTransferred;
				if (delta > 0)
					myTotalTransferredBytes += delta;
				download.Progress.BytesTransferred = position.BytesTransferred;
				save();
			}
		}

		public void OnDownloadCompleted(Manifest manifest, ActiveDownload download)
		{
			lock (SyncRoot)
			{
				download.State = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
				if (!myCompletedDownloads.Contains(download))
					myCompletedDownloads.Add(download);
				save();
			}
		}

		public void OnDownloadCancelled(Manifest manifest, ActiveDownload download)
		{
			lock (SyncRoot)
			{
				download.State = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
				save();
			}
		}

		public void OnDownloadError(Manifest manifest, ActiveDownload download, DownloadException error)
		{
			lock (SyncRoot)
			{
				download.State = BG_JOB_STATE.BG_JOB_STATE_ERROR;
				save();
			}
		}
	}
}
