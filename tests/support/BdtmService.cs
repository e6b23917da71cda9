/*
 * Runs BDTMService as an installed service. Its files and a config are copied into a fresh temp
 * folder, the service is started under mono-service, and the constructor blocks until its remoting
 * interface answers isAlive. xUnit shares one instance across the "BDTM service" collection and
 * calls Dispose at the end, which stops the process through the pid in the lock file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using org.fentetix.lorretix.bdtm;
using Xunit;

namespace Backend.Tests.support
{
    /// <summary>
    /// BDTMService as it is installed: its files copied to a folder of its own, with a .config
    /// naming the tests' manifest key, run under mono-service.
    /// </summary>
    public sealed class BdtmService : IDisposable
    {
        public readonly string Folder;
        readonly string myLock;

        public BdtmService()
        {
            // A new GUID per instance keeps each run's folder separate.
            Folder = Path.Combine(Path.GetTempPath(), "bdtm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string bin = Path.GetDirectoryName(typeof(BdtmService).Assembly.Location);
            foreach (string name in new[] { "BDTMService.exe", "BDTM.dll", "log4net.dll", "logging.xml",
                "org.fentetix.lorretix.bdtm.BITSInterop.dll", "org.fentetix.lorretix.bdtm.manifest.dll", "org.fentetix.lorretix.bdtm.utilities.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(Folder, name));
            // The tests' own config becomes the service's config.
            File.Copy(Path.Combine(bin, "Backend.Tests.dll.config"), Path.Combine(Folder, "BDTMService.exe.config"));
            // mono-service's own default lock file, where ServiceController finds the service.
            myLock = Path.Combine(Path.GetTempPath(), "BDTMService.exe.lock");
            Start();
        }

        public void Start()
        {
            // exec makes mono-service replace the bash process. Output is appended to service.out
            // in Folder.
            var start = new ProcessStartInfo("bash", "-c \"exec mono-service -l:" + myLock + " -d:" + Folder + " BDTMService.exe >>service.out 2>&1\"")
            { UseShellExecute = false, WorkingDirectory = Folder };
            Process.Start(start);
            // Connection errors are ignored for up to 30 s, retrying every 200 ms. After that the
            // last error is rethrown.
            var until = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try { if (BDTMRemotingInterface.getInterface().isAlive()) return; }
                catch (Exception) { if (DateTime.Now > until) throw; }
                Thread.Sleep(200);
            }
        }

        public void Stop()
        {
            // Without a lock file there is no pid to stop.
            if (!File.Exists(myLock)) return;
            int pid = int.Parse(File.ReadAllText(myLock).Trim());
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            // GetProcessById throws ArgumentException when the process has already exited, which
            // counts as stopped.
            try { Process.GetProcessById(pid).WaitForExit(10000); } catch (ArgumentException) { }
            // Removed so a later Stop does not read a pid that no longer exists.
            if (File.Exists(myLock)) File.Delete(myLock);
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Test classes marked with this collection name get one shared BdtmService.
    /// </summary>
    [CollectionDefinition("BDTM service")]
    public class BdtmServiceCollection : ICollectionFixture<BdtmService> { }
}
