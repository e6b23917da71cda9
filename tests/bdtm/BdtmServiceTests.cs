/*
 * Drives the background download service through its remoting interface. Jobs are requested by URL
 * and expected hash against a local HttpFileServer, and a Listener follows each job's callbacks.
 * The tests then check completion into place, error reporting, refusal of bad input, cancellation
 * and jobs surviving a service restart. Listener turns each callback into an "id event" string and
 * lets a test block until a given string appears. SignedManifestTests cover manifest signing and
 * version comparison without the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml;
using Backend.Tests.support;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;
using Xunit;
using PRIORITY = org.fentetix.lorretix.bdtm.manifest.SimplifiedManifest.BG_JOB_PRIORITY;

namespace Backend.Tests.bdtm
{
    /// <summary>A download client as the update manager is one: it records each job's events.</summary>
    class Listener : IBDTMDownloadCallback
    {
        /// <summary>
        /// Guarded by its own lock, which WaitFor also uses as the monitor that Add pulses.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public readonly Dictionary<Guid, BITSDownloadException> Errors = new Dictionary<Guid, BITSDownloadException>();
        /// <summary>
        /// Holds each job's callback object, keyed by job id.
        /// </summary>
        readonly Dictionary<Guid, BDTMClientCallback> myCallbacks = new Dictionary<Guid, BDTMClientCallback>();

        /// <summary>
        /// Registers this listener for the job on a new callback and then gives the service that
        /// callback's port. Both steps must succeed, or the test fails here.
        /// </summary>
        public void Follow(Guid id)
        {
            var callback = new BDTMClientCallback();
            Assert.True(callback.registerClient(this, id));
            myCallbacks[id] = callback;
            Assert.True(BDTMRemotingInterface.getInterface().setNotifyPort(id, callback.Port));
        }

        /// <summary>
        /// Appends under the lock and pulses every waiter, so each blocked WaitFor rechecks the
        /// list.
        /// </summary>
        void Add(Guid id, string what) { lock (Events) { Events.Add(id + " " + what); Monitor.PulseAll(Events); } }

        /// <summary>
        /// Monitor.Wait releases the lock while sleeping and the remaining time is recomputed after
        /// each wake. With the default of 20000 ms, a wake at 19000 ms waits only about 1000 ms
        /// more, and the method returns false once the deadline passes.
        /// </summary>
        public bool WaitFor(Guid id, string what, int ms = 20000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            lock (Events)
            {
                while (!Events.Contains(id + " " + what))
                {
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(Events, left);
                }
                return true;
            }
        }

        public void OnDownloadStarted(Guid id) { Add(id, "started"); }
        public void OnDownloadProgress(Guid id, BG_JOB_STATE state, long done, long total) { Add(id, "progress " + done + "/" + total); }
        public void OnDownloadCompleted(Guid id) { Add(id, "completed"); }
        public void OnDownloadCancelled(Guid id) { Add(id, "cancelled"); }
        /// <summary>
        /// The error is stored before the event is added, so a test woken by "error" finds its
        /// entry in Errors.
        /// </summary>
        public void OnDownloadError(Guid id, BITSDownloadException e) { lock (Events) Errors[id] = e; Add(id, "error"); }
    }

    [Collection("BDTM service")]
    public class BdtmServiceTests : IDisposable
    {
        /// <summary>
        /// The shared service fixture, which the restart test stops and starts.
        /// </summary>
        readonly BdtmService myService;
        readonly HttpFileServer myServer = new HttpFileServer();
        /// <summary>
        /// A fresh temporary folder for each test instance, so completed files from different tests
        /// never collide.
        /// </summary>
        readonly string myTarget = Path.Combine(Path.GetTempPath(), "bdtm-target-" + Guid.NewGuid().ToString("N"));

        public BdtmServiceTests(BdtmService service) { myService = service; }

        public void Dispose() { myServer.Dispose(); }

        /// <summary>
        /// A fixed seed gives the same bytes on every run, while different seeds give different
        /// contents.
        /// </summary>
        static byte[] Bytes(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        [Fact]
        public void TwoFilesDownloadAndCompleteIntoPlace()
        {
            var bdtm = BDTMRemotingInterface.getInterface();
            var listener = new Listener();
            byte[] a = Bytes(300000, 1), b = Bytes(1234, 2);
            myServer.Put("v2/a.bin", a);
            myServer.Put("v2/b.bin", b);
            Guid ida = bdtm.request(myServer.Url("v2/a.bin"), Signing.Hash(a), PRIORITY.BG_JOB_PRIORITY_NORMAL);
            // The second job uses the unspecified priority and the longer request overload, and
            // must still complete like the first.
            Guid idb = bdtm.request(myServer.Url("v2/b.bin"), Signing.Hash(b), PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED, string.Empty);
            listener.Follow(ida);
            listener.Follow(idb);

            Assert.True(listener.WaitFor(ida, "completed"));
            Assert.True(listener.WaitFor(idb, "completed"));
            // For each job, "started" must come before its full progress report (done equal to
            // total) and that before "completed". InRange also fails if "started" is missing,
            // because IndexOf then gives -1.
            foreach (var (id, size) in new[] { (ida, a.Length), (idb, b.Length) })
            {
                int started = listener.Events.IndexOf(id + " started");
                int progress = listener.Events.IndexOf(id + " progress " + size + "/" + size);
                Assert.InRange(started, 0, progress);
                Assert.True(progress < listener.Events.IndexOf(id + " completed"));
            }
            Assert.True(bdtm.exists(ida));

            // The "sub" folder does not exist yet, so complete must create it when moving the file
            // into place.
            string destA = Path.Combine(myTarget, "sub", "a.bin"), destB = Path.Combine(myTarget, "b.bin");
            Assert.True(bdtm.complete(ida, destA));
            Assert.True(bdtm.complete(idb, destB));
            Assert.Equal(a, File.ReadAllBytes(destA));
            Assert.Equal(b, File.ReadAllBytes(destB));
            Assert.False(bdtm.exists(ida));
            // After complete, the job no longer exists, so completing it a second time returns
            // false.
            Assert.False(bdtm.complete(ida, destA));
        }

        [Fact]
        public void WrongHashAndMissingFileEndInTheErrorCallback()
        {
            var bdtm = BDTMRemotingInterface.getInterface();
            var listener = new Listener();
            byte[] a = Bytes(5000, 3);
            myServer.Put("bad.bin", a);
            // The expected hash is of other bytes, so the download must end in an error and not
            // complete.
            Guid wrong = bdtm.request(myServer.Url("bad.bin"), Signing.Hash(Bytes(10, 4)), PRIORITY.BG_JOB_PRIORITY_HIGH);
            Guid missing = bdtm.request(myServer.Url("nothing-here.bin"), Signing.Hash(a), PRIORITY.BG_JOB_PRIORITY_HIGH);
            listener.Follow(wrong);
            listener.Follow(missing);

            Assert.True(listener.WaitFor(wrong, "error"));
            Assert.True(listener.WaitFor(missing, "error"));
            Assert.DoesNotContain(wrong + " completed", listener.Events);
            Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_ERROR, listener.Errors[wrong].ErrorState);
            Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_ERROR, listener.Errors[missing].ErrorState);
            Assert.False(bdtm.complete(wrong, Path.Combine(myTarget, "bad.bin")));
        }

        [Fact]
        public void BadUrlOrHashIsRefused()
        {
            var bdtm = BDTMRemotingInterface.getInterface();
            // A non-URL, a malformed hash and a non-HTTP scheme are each expected to be refused
            // with a FormatException.
            Assert.ThrowsAny<FormatException>(() => bdtm.request("not a url", Signing.Hash(new byte[1]), PRIORITY.BG_JOB_PRIORITY_LOW));
            Assert.ThrowsAny<FormatException>(() => bdtm.request(myServer.Url("x"), "not-a-hash", PRIORITY.BG_JOB_PRIORITY_LOW));
            Assert.ThrowsAny<FormatException>(() => bdtm.request("ftp://127.0.0.1/x", Signing.Hash(new byte[1]), PRIORITY.BG_JOB_PRIORITY_LOW));
        }

        [Fact]
        public void CancelEndsAJobAndJobsOutliveARestart()
        {
            var bdtm = BDTMRemotingInterface.getInterface();
            var listener = new Listener();
            // An unreachable server keeps the jobs waiting to be retried.
            string url = "http://127.0.0.1:1/never.bin";
            Guid kept = bdtm.request(url, Signing.Hash(new byte[1]), PRIORITY.BG_JOB_PRIORITY_LOW);
            Guid cancelled = bdtm.request(url, Signing.Hash(new byte[1]), PRIORITY.BG_JOB_PRIORITY_LOW);
            listener.Follow(cancelled);
            Assert.True(listener.WaitFor(cancelled, "error"));
            Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR, listener.Errors[cancelled].ErrorState);

            bdtm.cancel(cancelled);
            Assert.True(listener.WaitFor(cancelled, "cancelled"));
            Assert.False(bdtm.exists(cancelled));

            // After a restart, the interface is fetched again. The kept job must still exist,
            // while the cancelled one stays gone.
            myService.Stop();
            myService.Start();
            bdtm = BDTMRemotingInterface.getInterface();
            Assert.True(bdtm.exists(kept));
            Assert.False(bdtm.exists(cancelled));
            bdtm.cancel(kept);
        }
    }

    /// <summary>Reads signed manifests through the manifest classes themselves.</summary>
    class ManifestReader : SignedManifestManagerBase
    {
        /// <summary>
        /// Exposes the protected parser so tests can feed it raw signed bytes.
        /// </summary>
        public static SimplifiedManifest Parse(byte[] data) { return parseSimplifiedManifest(data); }
    }

    public class SignedManifestTests
    {
        static SimplifiedManifest Sample()
        {
            var manifest = new SimplifiedManifest();
            manifest.Version = new ApplicationVersion(1, 2, 0, 0);
            manifest.UpdateList.FileBaseLocation = "http://127.0.0.1/v2/";
            manifest.UpdateList.Files.Add(new FileEntry { Name = "app.exe", Hash = Signing.Hash(new byte[] { 1 }), Size = 1 });
            return manifest;
        }

        [Fact]
        public void SignedManifestLoadsAndTamperedOneIsRefused()
        {
            byte[] signed = Signing.SignObject(Sample());
            SimplifiedManifest loaded = ManifestReader.Parse(signed);
            Assert.Equal(new ApplicationVersion(1, 2, 0, 0), loaded.Version);
            Assert.Equal("app.exe", loaded.UpdateList.Files[0].Name);

            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, signed);
            Assert.Equal("app.exe", SignedManifestManagerBase.loadLocalSimplifiedManifest(file).UpdateList.Files[0].Name);

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(signed));
            ((XmlElement)doc.GetElementsByTagName("files")[0]).SetAttribute("name", "bad.exe");
            var tampered = new MemoryStream();
            doc.Save(tampered);
            Assert.Throws<SecurityException>(() => ManifestReader.Parse(tampered.ToArray()));

            // The same manifest serialised without a signature is also refused.
            var unsigned = new MemoryStream();
            new System.Xml.Serialization.XmlSerializer(typeof(SimplifiedManifest)).Serialize(unsigned, Sample());
            Assert.Throws<SecurityException>(() => ManifestReader.Parse(unsigned.ToArray()));
        }

        [Fact]
        public void VersionsCompareByValue()
        {
            Assert.True(new ApplicationVersion("1.2.0.0") == new ApplicationVersion(1, 2, 0, 0));
            // Parts compare as numbers, not as text, so 10 in the minor part beats 9.
            Assert.True(new ApplicationVersion(1, 10, 0, 0) > new ApplicationVersion(1, 9, 9, 9));
            Assert.True(new ApplicationVersion(1, 2, 0, 3) < new ApplicationVersion(1, 2, 1, 0));
            Assert.True(ApplicationVersion.NULL_VERSION != new ApplicationVersion(0, 0, 0, 1));
        }
    }
}
