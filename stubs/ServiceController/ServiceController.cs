// Stand-in for System.ServiceProcess.ServiceController, which throws NotImplementedException on
// Mono. It acts on services run by mono-service: a service is running while the process named
// in its lock file (<temp>/<name>.exe.lock or <temp>/<name>.lock, mono-service's default) is
// alive. Stop and Continue signal that process; Start runs the service again with the command
// line and folder it last ran with.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public class TimeoutException : SystemException
	{
		public TimeoutException(string message) : base(message) {}
	}

	public class ServiceController
	{
		private readonly string myName;
		private ServiceControllerStatus myStatus = ServiceControllerStatus.Stopped;
		private bool myStarting = false;

		public ServiceController(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("A service name is needed.");
			myName = name;
			Refresh();
		}

		public ServiceControllerStatus Status
		{
			get { return myStatus; }
		}

		private string lastRun
		{
			get { return Path.Combine(Path.GetTempPath(), myName + ".service"); }
		}

		/// <summary>The pid in the service's lock file, or 0 when it has none or it is not running.</summary>
		private int runningPid()
		{
			foreach (string lockName in new string[] { myName + ".exe.lock", myName + ".lock" })
			{
				string lockFile = Path.Combine(Path.GetTempPath(), lockName);
				int pid;
				if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid)
					&& Directory.Exists("/proc/" + pid))
					return pid;
			}
			return 0;
		}

		public void Refresh()
		{
			int pid = runningPid();
			if (pid != 0)
			{
				myStarting = false;
				myStatus = ServiceControllerStatus.Running;
				// Remember how it runs, so that it can be started again once stopped.
				string command = File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0');
				ProcessStartInfo readlink = new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd");
				readlink.UseShellExecute = false;
				readlink.RedirectStandardOutput = true;
				string folder = Process.Start(readlink).StandardOutput.ReadToEnd().Trim();
				File.WriteAllText(lastRun, folder + "\n" + command);
			}
			else
			{
				myStatus = myStarting ? ServiceControllerStatus.StartPending : ServiceControllerStatus.Stopped;
			}
		}

		private void signal(string name)
		{
			int pid = runningPid();
			if (pid == 0)
				throw new InvalidOperationException("Service " + myName + " is not running.");
			Process.Start("kill", "-" + name + " " + pid).WaitForExit();
		}

		public void Stop()
		{
			signal("TERM");
			myStatus = ServiceControllerStatus.StopPending;
		}

		public void Continue()
		{
			signal("USR2");
			myStatus = ServiceControllerStatus.ContinuePending;
		}

		public void Start()
		{
			if (!File.Exists(lastRun))
				throw new InvalidOperationException("Service " + myName + " has not been seen running, so it cannot be started.");
			string[] lines = File.ReadAllText(lastRun).Split(new char[] { '\n' }, 2);
			string[] argv = lines[1].Split('\0');
			string arguments = string.Empty;
			for (int i = 1; i < argv.Length; i++)
				arguments += " '" + argv[i].Replace("'", "'\\''") + "'";
			ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"exec '" + argv[0] + "'" + arguments.Replace("\"", "\\\"") + " </dev/null >/dev/null 2>&1 &\"");
			start.UseShellExecute = false;
			start.WorkingDirectory = lines[0];
			Process.Start(start).WaitForExit();
			myStarting = true;
			myStatus = ServiceControllerStatus.StartPending;
		}

		public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
		{
			DateTime until = DateTime.Now + timeout;
			Refresh();
			while (myStatus != desired)
			{
				if (DateTime.Now > until)
					throw new TimeoutException("Service " + myName + " did not reach " + desired + " in time.");
				Thread.Sleep(200);
				Refresh();
			}
		}
	}
}
