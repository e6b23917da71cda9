using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;
using FILE_PRIORITY = org.fentetix.lorretix.bdtm.manifest.SimplifiedManifest.BG_JOB_PRIORITY;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>
	/// The background download transfer manager: the object BDTMService publishes over remoting.
	/// Clients request files by URL and hash; the transfers run as background copy jobs, each
	/// file's hash is checked before completion is reported, and each job's events go to the
	/// callback object its client named with setNotifyPort.
	/// </summary>
	public class BDTM : MarshalByRefObject
	{
		public const int DEFAULT_BDTM_SERVICE_PORT = 9095;
		public const int DEFAULT_BDTM_PORT_RANGE = 10;

		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private BackgroundCopyManager myManager = null;
		private readonly Dictionary<Guid, int> myNotifyPorts = new Dictionary<Guid, int>();
		private readonly Dictionary<Guid, BG_JOB_STATE> myReportedStates = new Dictionary<Guid, BG_JOB_STATE>();
		private readonly Queue<ThreadStart> myNotifications = new Queue<ThreadStart>();
		private Thread myNotifier = null;
		private volatile bool myRunning = false;

		public BDTM() {}

		/// <summary>Lives as long as the service publishes it.</summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>The folder of BDTM's own files; service updates are installed here.</summary>
		private static string BinDirectory
		{
			get { return Path.GetDirectoryName(typeof(BDTM).Assembly.Location); }
		}

		/// <summary>Loads the jobs kept from the last run and starts transferring.</summary>
		public void start()
		{
			myManager = new BackgroundCopyManager(Path.Combine(BinDirectory, "jobs"));
			myManager.JobModification += new JobChangedHandler(onJobModification);
			myRunning = true;
			myNotifier = new Thread(notifyLoop);
			myNotifier.IsBackground = true;
			myNotifier.Name = "BDTM notifier";
			myNotifier.Start();
			myLog.Info("BDTM started with " + myManager.Jobs.Length + " jobs kept");
		}

		public void stop()
		{
			myRunning = false;
			if (myManager != null)
				myManager.Shutdown();
			lock (myNotifications)
				Monitor.PulseAll(myNotifications);
			myLog.Info("BDTM stopped");
		}

		public bool isAlive()
		{
			return myRunning;
		}

		public bool exists(Guid requestID)
		{
			return myManager.GetJob(requestID) != null;
		}

		public Guid request(string url, string hash, FILE_PRIORITY priority)
		{
			return request(url, hash, priority, string.Empty);
		}

		/// <summary>
		/// Queues a download and starts it. Throws FormatException when the URL is not http(s) or
		/// the hash is not the Base64 text of a SHA-1.
		/// </summary>
		public Guid request(string url, string hash, FILE_PRIORITY priority, string overrideProxy)
		{
			Uri uri = new Uri(url);
			if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
				throw new FormatException("Only http and https downloads are served: " + url);
			if (hash == null || Convert.FromBase64String(hash).Length != 20)
				throw new FormatException("Not a file hash: " + hash);

			BG_JOB_PRIORITY jobPriority = priority == FILE_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED
				? BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL : (BG_JOB_PRIORITY)(int)priority;
			BackgroundCopyJob job = myManager.CreateJob(url, hash, jobPriority, overrideProxy);
			myLog.Info("Queued " + url + " as " + job.JobId);
			return job.JobId;
		}

		/// <summary>
		/// Sends the job's events to the client callback listening on port from now on. A job that
		/// has already ended is reported at once.
		/// </summary>
		public bool setNotifyPort(Guid requestID, int port)
		{
			BackgroundCopyJob job = myManager.GetJob(requestID);
			if (job == null)
				return false;
			lock (myNotifyPorts)
			{
				myNotifyPorts[requestID] = port;
				myReportedStates.Remove(requestID);
			}
			onJobModification(job);
			return true;
		}

		/// <summary>Stops sending the job's events; the job goes on.</summary>
		public void disconnect(Guid requestID)
		{
			lock (myNotifyPorts)
				myNotifyPorts.Remove(requestID);
		}

		public void cancel(Guid requestID)
		{
			if (myManager.Cancel(requestID))
			{
				myLog.Info("Cancelled " + requestID);
				notify(requestID, c => c.OnDownloadCancelled(requestID));
				lock (myNotifyPorts)
					myNotifyPorts.Remove(requestID);
			}
		}

		public bool resume(Guid requestID)
		{
			return myManager.Resume(requestID);
		}

		public void setPriority(Guid requestID, BG_JOB_PRIORITY priority)
		{
			myManager.SetPriority(requestID, priority);
		}

		/// <summary>Moves the downloaded file to destinationFullPath; false when there is no such finished job.</summary>
		public bool complete(Guid requestID, string destinationFullPath)
		{
			lock (myNotifyPorts)
			{
				myNotifyPorts.Remove(requestID);
				myReportedStates.Remove(requestID);
			}
			return myManager.Complete(requestID, destinationFullPath);
		}

		/// <summary>Cancels every job.</summary>
		public void resetBDTM()
		{
			foreach (BackgroundCopyJob job in myManager.Jobs)
				cancel(job.JobId);
			myLog.Info("BDTM reset");
		}

		/// <summary>
		/// Installs the service's files: each file of the manifest's update list found in
		/// directory is copied into BDTM's folder when the one there differs. True when a file
		/// was changed, so the service must restart to use it.
		/// </summary>
		public bool updateBDTMFromDirectory(string manifestPath, string directory)
		{
			SimplifiedManifest manifest = SignedManifestManagerBase.loadLocalSimplifiedManifest(manifestPath);
			bool changed = false;
			foreach (FileEntry file in manifest.UpdateList.Files)
			{
				string source = Path.Combine(directory, file.finalName());
				string destination = Path.Combine(BinDirectory, file.finalName());
				if (!File.Exists(source) || FileHasher.compareHash(destination, file.finalHash()))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(destination));
				File.Copy(source, destination, true);
				myLog.Info("Installed service file " + destination);
				changed = true;
			}
			return changed;
		}

		private void onJobModification(BackgroundCopyJob job)
		{
			Guid id = job.JobId;
			BG_JOB_STATE state = job.State;
			BG_JOB_STATE reported;
			lock (myNotifyPorts)
			{
				if (!myNotifyPorts.ContainsKey(id))
					return;
				if (!myReportedStates.TryGetValue(id, out reported))
					reported = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
				myReportedStates[id] = state;
			}

			if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
			{
				if (reported == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
					return;
				if (!FileHasher.compareHash(job.LocalName, job.Description))
				{
					myLog.Warn("Hash of " + job.RemoteName + " does not match");
					myManager.Fail(id, "The downloaded file does not have the expected hash.");
					return;
				}
				long total = job.BytesTotal;
				if (reported != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
					notify(id, c => c.OnDownloadStarted(id));
				notify(id, c => c.OnDownloadProgress(id, state, total, total));
				notify(id, c => c.OnDownloadCompleted(id));
			}
			else if (state == BG_JOB_STATE.BG_JOB_STATE_ERROR || state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
			{
				BITSDownloadException error = new BITSDownloadException(job.ErrorText + " (" + job.RemoteName + ")", state);
				notify(id, c => c.OnDownloadError(id, error));
			}
			else if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
			{
				if (reported != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
					notify(id, c => c.OnDownloadStarted(id));
				long done = job.BytesTransferred, total = job.BytesTotal;
				notify(id, c => c.OnDownloadProgress(id, state, done, total));
			}
		}

		/// <summary>Queues a call to the job's client callback; calls go out in order on one thread.</summary>
		private void notify(Guid requestID, Action<IBDTMDownloadCallback> call)
		{
			int port;
			lock (myNotifyPorts)
			{
				if (!myNotifyPorts.TryGetValue(requestID, out port))
					return;
			}
			lock (myNotifications)
			{
				myNotifications.Enqueue(delegate
				{
					try
					{
						call(BDTMClientCallback.getRemote(port, requestID));
					}
					catch (Exception e)
					{
						myLog.Warn("Could not notify the client of request " + requestID + ": " + e.Message);
					}
				});
				Monitor.Pulse(myNotifications);
			}
		}

		private void notifyLoop()
		{
			while (true)
			{
				ThreadStart next;
				lock (myNotifications)
				{
					while (myNotifications.Count == 0 && myRunning)
						Monitor.Wait(myNotifications);
					if (myNotifications.Count == 0)
						return;
					next = myNotifications.Dequeue();
				}
				next();
			}
		}
	}
}
