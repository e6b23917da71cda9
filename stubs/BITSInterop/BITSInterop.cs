// Stand-in for Windows BITS (Background Intelligent Transfer Service, a COM service that is not
// on this platform). It keeps the part of BITS that BDTM uses: download jobs with an id, a state
// and a priority, kept across restarts in an XML file; real HTTP transfers into a temporary file
// with resume; Complete() moves the file into place. Written from BDTM's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.bdtm.BITSInterop
{
	/// <summary>Job states, with the values BITS gives them.</summary>
	public enum BG_JOB_STATE
	{
		BG_JOB_STATE_QUEUED = 0,
		BG_JOB_STATE_CONNECTING = 1,
		BG_JOB_STATE_TRANSFERRING = 2,
		BG_JOB_STATE_SUSPENDED = 3,
		BG_JOB_STATE_ERROR = 4,
		BG_JOB_STATE_TRANSIENT_ERROR = 5,
		BG_JOB_STATE_TRANSFERRED = 6,
		BG_JOB_STATE_ACKNOWLEDGED = 7,
		BG_JOB_STATE_CANCELLED = 8
	}

	/// <summary>Job priorities, with the values BITS gives them; lower runs first.</summary>
	public enum BG_JOB_PRIORITY
	{
		BG_JOB_PRIORITY_FOREGROUND = 0,
		BG_JOB_PRIORITY_HIGH = 1,
		BG_JOB_PRIORITY_NORMAL = 2,
		BG_JOB_PRIORITY_LOW = 3
	}

	/// <summary>One download job.</summary>
	[Serializable]
	public class BackgroundCopyJob
	{
		public Guid JobId;
		public string RemoteName;
		public string LocalName;
		/// <summary>Free text kept with the job (BDTM keeps the expected hash here).</summary>
		public string Description;
		public string Proxy;
		public BG_JOB_PRIORITY Priority;
		public BG_JOB_STATE State;
		public long BytesTransferred;
		public long BytesTotal = -1;
		public string ErrorText;
		[XmlIgnore]
		public DateTime RetryAfter = DateTime.MinValue;
	}

	/// <summary>Raised on the transfer thread when a job changes state or makes progress.</summary>
	public delegate void JobChangedHandler(BackgroundCopyJob job);

	/// <summary>The job manager: one transfer thread, highest priority first.</summary>
	public class BackgroundCopyManager
	{
		private const string JOB_FILE = "jobs.xml";
		private readonly string myDirectory;
		private readonly List<BackgroundCopyJob> myJobs = new List<BackgroundCopyJob>();
		private readonly AutoResetEvent myWake = new AutoResetEvent(false);
		private Thread myWorker;
		private volatile bool myRunning;

		/// <summary>Time a job waits after a transient error before it is tried again.</summary>
		public TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

		/// <summary>Time between two progress reports of a running transfer.</summary>
		public TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

		public event JobChangedHandler JobModification;

		/// <summary>Loads the jobs kept in directory and starts the transfer thread.</summary>
		public BackgroundCopyManager(string directory)
		{
			myDirectory = directory;
			Directory.CreateDirectory(directory);
			string file = Path.Combine(directory, JOB_FILE);
			if (File.Exists(file))
			{
				using (FileStream stream = File.OpenRead(file))
					myJobs.AddRange((List<BackgroundCopyJob>)new XmlSerializer(typeof(List<BackgroundCopyJob>)).Deserialize(stream));
				foreach (BackgroundCopyJob job in myJobs)
				{
					if (job.State == BG_JOB_STATE.BG_JOB_STATE_CONNECTING || job.State == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING
						|| job.State == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
						job.State = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
				}
			}
			myRunning = true;
			myWorker = new Thread(transferLoop);
			myWorker.IsBackground = true;
			myWorker.Name = "BITS transfer";
			myWorker.Start();
		}

		/// <summary>Creates a job for url and queues it.</summary>
		public BackgroundCopyJob CreateJob(string url, string description, BG_JOB_PRIORITY priority, string proxy)
		{
			BackgroundCopyJob job = new BackgroundCopyJob();
			job.JobId = Guid.NewGuid();
			job.RemoteName = new Uri(url).AbsoluteUri;
			job.LocalName = Path.Combine(myDirectory, job.JobId.ToString("N") + ".tmp");
			job.Description = description;
			job.Priority = priority;
			job.Proxy = proxy;
			job.State = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
			lock (myJobs)
			{
				myJobs.Add(job);
				save();
			}
			myWake.Set();
			return job;
		}

		/// <summary>The job, or null when there is none with that id.</summary>
		public BackgroundCopyJob GetJob(Guid id)
		{
			lock (myJobs)
				return myJobs.Find(j => j.JobId == id);
		}

		public BackgroundCopyJob[] Jobs
		{
			get { lock (myJobs) return myJobs.ToArray(); }
		}

		public bool SetPriority(Guid id, BG_JOB_PRIORITY priority)
		{
			return change(id, job => { job.Priority = priority; return true; });
		}

		/// <summary>Queues a suspended or failed job again.</summary>
		public bool Resume(Guid id)
		{
			return change(id, job =>
			{
				if (job.State == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED || job.State == BG_JOB_STATE.BG_JOB_STATE_ERROR
					|| job.State == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)
				{
					job.State = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
					job.RetryAfter = DateTime.MinValue;
				}
				return true;
			});
		}

		/// <summary>Puts a job in the error state with a reason.</summary>
		public bool Fail(Guid id, string reason)
		{
			bool found = change(id, job => { job.State = BG_JOB_STATE.BG_JOB_STATE_ERROR; job.ErrorText = reason; return true; });
			if (found)
				raise(GetJob(id));
			return found;
		}

		/// <summary>Ends the job and deletes what it downloaded.</summary>
		public bool Cancel(Guid id)
		{
			BackgroundCopyJob job = remove(id);
			if (job == null)
				return false;
			job.State = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
			deleteTemporary(job);
			return true;
		}

		/// <summary>Moves a transferred file to destination, making its folders, and ends the job.</summary>
		public bool Complete(Guid id, string destination)
		{
			BackgroundCopyJob job = GetJob(id);
			if (job == null || job.State != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
				return false;
			string folder = Path.GetDirectoryName(Path.GetFullPath(destination));
			Directory.CreateDirectory(folder);
			if (File.Exists(destination))
				File.Delete(destination);
			File.Move(job.LocalName, destination);
			remove(id);
			job.State = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
			return true;
		}

		/// <summary>Stops the transfer thread; the jobs stay on disk.</summary>
		public void Shutdown()
		{
			myRunning = false;
			myWake.Set();
			myWorker.Join(5000);
		}

		private bool change(Guid id, Func<BackgroundCopyJob, bool> action)
		{
			lock (myJobs)
			{
				BackgroundCopyJob job = myJobs.Find(j => j.JobId == id);
				if (job == null)
					return false;
				bool result = action(job);
				save();
				myWake.Set();
				return result;
			}
		}

		private BackgroundCopyJob remove(Guid id)
		{
			lock (myJobs)
			{
				BackgroundCopyJob job = myJobs.Find(j => j.JobId == id);
				if (job != null)
				{
					myJobs.Remove(job);
					save();
				}
				return job;
			}
		}

		private void save()
		{
			string file = Path.Combine(myDirectory, JOB_FILE);
			using (FileStream stream = new FileStream(file + ".new", FileMode.Create))
				new XmlSerializer(typeof(List<BackgroundCopyJob>)).Serialize(stream, myJobs);
			if (File.Exists(file))
				File.Delete(file);
			File.Move(file + ".new", file);
		}

		private static void deleteTemporary(BackgroundCopyJob job)
		{
			try { if (File.Exists(job.LocalName)) File.Delete(job.LocalName); }
			catch (IOException) {}
		}

		private void raise(BackgroundCopyJob job)
		{
			JobChangedHandler handler = JobModification;
			if (handler != null && job != null)
			{
				try { handler(job); }
				catch (Exception) {}
			}
		}

		/// <summary>The queued job of highest priority, oldest first; null when none is due.</summary>
		private BackgroundCopyJob next()
		{
			BackgroundCopyJob best = null;
			lock (myJobs)
			{
				foreach (BackgroundCopyJob job in myJobs)
				{
					bool due = job.State == BG_JOB_STATE.BG_JOB_STATE_QUEUED
						|| (job.State == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR && DateTime.Now >= job.RetryAfter);
					if (due && (best == null || job.Priority < best.Priority))
						best = job;
				}
			}
			return best;
		}

		private void transferLoop()
		{
			while (myRunning)
			{
				BackgroundCopyJob job = next();
				if (job == null)
				{
					myWake.WaitOne(250);
					continue;
				}
				transfer(job);
			}
		}

		private bool stillCurrent(BackgroundCopyJob job)
		{
			return myRunning && GetJob(job.JobId) == job && job.State != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
		}

		private void setState(BackgroundCopyJob job, BG_JOB_STATE state)
		{
			lock (myJobs)
			{
				if (GetJob(job.JobId) != job)
					return;
				job.State = state;
				save();
			}
			raise(job);
		}

		private void transfer(BackgroundCopyJob job)
		{
			setState(job, BG_JOB_STATE.BG_JOB_STATE_CONNECTING);
			try
			{
				long offset = File.Exists(job.LocalName) ? new FileInfo(job.LocalName).Length : 0;
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(job.RemoteName);
				if (!string.IsNullOrEmpty(job.Proxy))
					request.Proxy = new WebProxy(job.Proxy);
				if (offset > 0)
					request.AddRange(offset);
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
					if (response.StatusCode != HttpStatusCode.PartialContent)
						offset = 0;
					job.BytesTotal = response.ContentLength < 0 ? -1 : offset + response.ContentLength;
					job.BytesTransferred = offset;
					setState(job, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING);
					using (Stream input = response.GetResponseStream())
					using (FileStream output = new FileStream(job.LocalName, offset > 0 ? FileMode.Append : FileMode.Create))
					{
						byte[] buffer = new byte[65536];
						DateTime lastReport = DateTime.Now;
						int read;
						while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, read);
							job.BytesTransferred += read;
							if (!stillCurrent(job))
								return;
							if (DateTime.Now - lastReport >= ProgressInterval)
							{
								lastReport = DateTime.Now;
								raise(job);
							}
							BackgroundCopyJob waiting = next();
							if (waiting != null && waiting.Priority < job.Priority)
							{
								// A job of higher priority waits: give way and resume later.
								setState(job, BG_JOB_STATE.BG_JOB_STATE_QUEUED);
								return;
							}
						}
					}
				}
				if (job.BytesTotal < 0)
					job.BytesTotal = job.BytesTransferred;
				raise(job);
				setState(job, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
			}
			catch (WebException e)
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				job.ErrorText = e.Message;
				if (response != null && (int)response.StatusCode == 416)
				{
					// The partial file is already whole or no longer fits: start again from 0.
					deleteTemporary(job);
					setState(job, BG_JOB_STATE.BG_JOB_STATE_QUEUED);
				}
				else if (response != null && (int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
				{
					setState(job, BG_JOB_STATE.BG_JOB_STATE_ERROR);
				}
				else
				{
					job.RetryAfter = DateTime.Now + RetryDelay;
					setState(job, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR);
				}
			}
			catch (Exception e)
			{
				job.ErrorText = e.Message;
				job.RetryAfter = DateTime.Now + RetryDelay;
				setState(job, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR);
			}
		}
	}
}
