using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Backend.Tests.support;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;
using Xunit;

namespace Backend.Tests.aum
{
    /// <summary>The client program's listener: it records the update manager's events.</summary>
    class UpdateListener : IUpdateEventsListener, IDownloadEventsListener, IDeploymentEventsListener
    {
        /// <summary>
        /// Each event is stored as one string, such as "status UpdateMandatory" or "download
        /// completed lib/lib.bin", so tests can assert on membership without caring about order.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// Stays null until a successful finish, which is how the cancellation test shows that no
        /// update completed.
        /// </summary>
        public ApplicationVersion Finished;
        /// <summary>
        /// Callbacks can arrive on the thread that runs update, as in the cancellation test, so
        /// every write takes the list's lock.
        /// </summary>
        void Add(string e) { lock (Events) Events.Add(e); }
        public void OnUpdateRetrievedStatus(AUMUpdateStatus status) { Add("status " + status); }
        public void OnUpdateEnteringForegroundMode() { Add("foreground"); }
        /// <summary>
        /// Progress, topmost, cancellation and deployment start callbacks record nothing, so no
        /// test can assert on them.
        /// </summary>
        public void OnUpdateProgressMessage(string message) { }
        public void OnUpdateSetTopmost() { }
        public void OnUpdateFinishedSuccessfully(ApplicationVersion newVersion) { Finished = newVersion; Add("finished " + newVersion); }
        /// <summary>
        /// The file name is the path relative to the base location, so a nested file shows as
        /// "lib/lib.bin".
        /// </summary>
        public void OnDownloadStarted(Manifest m, ActiveDownload d) { Add("download started " + d.File.Name); }
        public void OnDownloadProgress(Manifest m, ActiveDownload d, BG_JOB_STATE s, DownloadPosition p) { }
        public void OnDownloadCompleted(Manifest m, ActiveDownload d) { Add("download completed " + d.File.Name); }
        public void OnDownloadCancelled(Manifest m, ActiveDownload d) { }
        public void OnDownloadError(Manifest m, ActiveDownload d, DownloadException e) { Add("download error " + d.File.Name); }
        public void OnDeploymentStarted(Manifest m, DeploymentCommand c) { }
        public void OnDeploymentProgress(Manifest m, DeploymentCommand c, CommandProgress p) { }
        /// <summary>
        /// Deployment events are named by the command's type, giving strings such as "deployed
        /// InstallFiles".
        /// </summary>
        public void OnDeploymentCompleted(Manifest m, DeploymentCommand c) { Add("deployed " + c.GetType().Name); }
        public void OnDeploymentCancelled(Manifest m, DeploymentCommand c) { }
        public void OnDeploymentError(Manifest m, DeploymentCommand c, DeploymentException e) { Add("deployment error " + c.GetType().Name); }
    }

    /// <summary>A client program's update window: it hears every event and answers questions.</summary>
    class GuiForm : UpdateListener, IAUMGUIInterface
    {
        /// <summary>
        /// Both overloads answer OK at once, so any question the update manager asks is accepted
        /// without blocking the test.
        /// </summary>
        public System.Windows.Forms.DialogResult GetUserResponse(string question) { return System.Windows.Forms.DialogResult.OK; }
        public System.Windows.Forms.DialogResult GetUserResponse(string question, string caption) { return System.Windows.Forms.DialogResult.OK; }
    }

    [Collection("BDTM service")]
    public class AUMTests : IDisposable
    {
        /// <summary>
        /// V1 is the version every test starts with installed, and V2 is the one most tests offer.
        /// </summary>
        static readonly ApplicationVersion V1 = new ApplicationVersion(1, 0, 0, 0), V2 = new ApplicationVersion(2, 0, 0, 0);
        static readonly ApplicationVersion NONE = ApplicationVersion.NULL_VERSION;
        /// <summary>
        /// The three contents differ in bytes and length, so a file comparison shows exactly which
        /// version ended up installed.
        /// </summary>
        static readonly byte[] OldApp = { 1, 1, 1 }, NewApp = { 2, 2, 2, 2 }, Lib = { 7, 8, 9 };

        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own site.
        /// </summary>
        readonly UpdateSite mySite = new UpdateSite();

        public AUMTests(BdtmService service)
        {
            var installed = UpdateSite.Manifest(V1, NONE, NONE);
            // The installed manifest lists app.txt, which lets verifyInstallation later compare
            // the file on disk against its hash.
            installed.UpdateList.Files.Add(mySite.Publish("1.0.0.0", "app.txt", OldApp));
            mySite.Install(installed, OldApp);
        }

        public void Dispose() { mySite.Dispose(); }

        /// <summary>
        /// Each call builds a new AUM that rereads the configuration file, so settings saved since
        /// the last call take effect. When a listener is given, it is registered for update,
        /// download and deployment events alike.
        /// </summary>
        AUM Start(UpdateListener listener = null)
        {
            var aum = new AUM(mySite.Root, mySite.ConfigFile);
            aum.initialize(Path.Combine(mySite.Root, "journal"));
            if (listener != null)
            {
                aum.registerUpdateListener(listener);
                aum.registerDownloadListener(listener);
                aum.registerDeploymentListener(listener);
            }
            return aum;
        }

        /// <summary>
        /// Offers V2 with the given minimum and deployment commands. It publishes a new app.txt and
        /// a lib.bin in a subfolder, so an install must replace one file and create a folder.
        /// </summary>
        Manifest Update(ApplicationVersion minimum, params DeploymentCommand[] commands)
        {
            var manifest = UpdateSite.Manifest(V2, minimum, NONE, commands);
            manifest.UpdateList.Files.Add(mySite.Publish("2.0.0.0", "app.txt", NewApp));
            manifest.UpdateList.Files.Add(mySite.Publish("2.0.0.0", "lib/lib.bin", Lib));
            return manifest;
        }

        string Installed(string name) { return Path.Combine(mySite.Root, name); }

        [Fact]
        public void CheckForUpdatesFollowsTheVersionRules()
        {
            // The signed version file reports V1, the installed version, so checkForUpdates
            // answers NoUpdate even though m.xml offers V2.
            mySite.Server.Put("version.xml", Signing.SignObject(V1));
            mySite.Configure(mySite.Put("m.xml", UpdateSite.Manifest(V2, NONE, NONE)), mySite.Server.Url("version.xml"));
            Assert.Equal(AUMUpdateStatus.NoUpdate, Start().checkForUpdates());

            // Traced against installed V1: minimum V1 is met, so the update is optional; minimum
            // NONE or 1.5 gives mandatory; a 0.9 server gives mandatory with third argument 0.9.5
            // but NoUpdate with V2; and an offered V1 gives NoUpdate.
            var cases = new[]
            {
                (UpdateSite.Manifest(V2, V1, NONE), AUMUpdateStatus.UpdateAvailable),
                (UpdateSite.Manifest(V2, NONE, NONE), AUMUpdateStatus.UpdateMandatory),
                (UpdateSite.Manifest(V2, new ApplicationVersion(1, 5, 0, 0), NONE), AUMUpdateStatus.UpdateMandatory),
                (UpdateSite.Manifest(new ApplicationVersion(0, 9, 0, 0), NONE, new ApplicationVersion(0, 9, 5, 0)), AUMUpdateStatus.UpdateMandatory),
                (UpdateSite.Manifest(new ApplicationVersion(0, 9, 0, 0), NONE, V2), AUMUpdateStatus.NoUpdate),
                (UpdateSite.Manifest(V1, NONE, NONE), AUMUpdateStatus.NoUpdate),
            };
            foreach (var (manifest, expected) in cases)
            {
                // Only the manifest is configured here, so checkForUpdateWithStatus decides from
                // the manifest alone, and a fresh AUM for each case carries no state over.
                mySite.Configure(mySite.Put("m.xml", manifest));
                Assert.Equal(expected, Start().checkForUpdateWithStatus());
            }
        }

        [Fact]
        public void MandatoryUpdateDownloadsDeploysAndRecordsTheNewVersion()
        {
            var listener = new UpdateListener();
            // The minimum of V2 is above the installed V1, which makes the update mandatory, so
            // update runs without asking.
            mySite.Configure(mySite.Put("m.xml", Update(V2,
                new VerifyFiles(DeploymentPriority.CancelOnError), new InstallFiles(DeploymentPriority.CancelOnError))));
            var aum = Start(listener);
            aum.update();

            Assert.Equal(NewApp, File.ReadAllBytes(Installed("app.txt")));
            Assert.Equal(Lib, File.ReadAllBytes(Installed("lib/lib.bin")));
            Assert.Equal(V2, listener.Finished);
            Assert.Contains("status UpdateMandatory", listener.Events);
            Assert.Contains("download completed lib/lib.bin", listener.Events);
            Assert.Contains("deployed InstallFiles", listener.Events);
            Assert.Equal(V2, aum.InstalledManifest.Version);
            // verifyInstallation holds right after the update, and the test expects it to fail
            // once lib.bin no longer matches the manifest.
            Assert.True(aum.verifyInstallation());

            // A new update manager reads the installed manifest it wrote.
            Assert.Equal(V2, Start().InstalledManifest.Version);

            // Overwriting lib.bin with other bytes breaks its hash, while the installed manifest
            // still lists the original.
            File.WriteAllBytes(Installed("lib/lib.bin"), OldApp);
            Assert.False(aum.verifyInstallation());
        }

        [Fact]
        public void ForcedUpdateThroughTheGuiFormReinstallsTheServersVersion()
        {
            // The server holds the installed version; a forced update installs it all the same.
            var manifest = UpdateSite.Manifest(V1, NONE, NONE, new InstallFiles(DeploymentPriority.CancelOnError));
            manifest.UpdateList.Files.Add(mySite.Publish("1.0.0.0", "app.txt", OldApp));
            mySite.Configure(mySite.Put("m.xml", manifest));
            // app.txt is changed on disk first, so the forced reinstall of OldApp is visible.
            File.WriteAllBytes(Installed("app.txt"), NewApp);
            // A second form replaces the first: only the second hears the update.
            var first = new GuiForm();
            var form = new GuiForm();
            var aum = Start();
            aum.registerGUIForm(first);
            aum.registerGUIForm(form);
            // The server offers the installed version, so a normal check finds nothing, and only
            // forceUpdate installs.
            Assert.Equal(AUMUpdateStatus.NoUpdate, aum.checkForUpdateWithStatus());
            aum.forceUpdate();
            Assert.Contains("status UpdateMandatory", form.Events);
            Assert.Equal(V1, form.Finished);
            Assert.Equal(OldApp, File.ReadAllBytes(Installed("app.txt")));
            Assert.Empty(first.Events);
        }

        [Fact]
        public void ARestartedUpdateManagerKeepsTheDownloadsTheServiceStillHas()
        {
            // An optional update whose files cannot be fetched yet stays queued in the background.
            var manifest = UpdateSite.Manifest(V2, V1, NONE, new InstallFiles(DeploymentPriority.CancelOnError));
            foreach (string name in new[] { "a.bin", "b.bin" })
                manifest.UpdateList.Files.Add(new FileEntry(name, Signing.Hash(new byte[] { 1 }), 1, string.Empty, string.Empty, -1, false, true));
            manifest.UpdateList.FileBaseLocation = "http://127.0.0.1:1/";
            mySite.Server.Put("m.xml", Signing.SignObject(manifest));
            mySite.Configure(mySite.Server.Url("m.xml"));
            var first = Start();
            first.update();
            // Being optional, the update returns with both downloads queued rather than waiting
            // for them.
            Assert.Equal(2, first.UpdateDownloadQueueMonitor.Count);
            Guid gone = first.UpdateDownloadQueueMonitor.Head.RequestID;
            first.Dispose();
            // One job is cancelled directly in the service while no update manager is running, so
            // the restarted manager must discover that it is gone.
            BDTMRemotingInterface.getInterface().cancel(gone);

            var second = Start();
            // The restarted manager's queue is polled rather than read once, giving it time to
            // match its jobs against the service.
            Assert.True(Until(() => second.UpdateDownloadQueueMonitor.Count == 1));
            Assert.Null(second.UpdateDownloadQueueMonitor.getDownload(gone));
            // Clears the remaining queued job, so later tests in the collection don't see it.
            second.resetBDTM();
        }

        /// <summary>
        /// Checks the condition every 100 ms and returns true as soon as it holds, or false after
        /// about 15 seconds.
        /// </summary>
        static bool Until(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition()) { if (DateTime.Now > until) return false; Thread.Sleep(100); }
            return true;
        }

        [Fact]
        public void MaintenancePageAndServiceReset()
        {
            var config = new org.fentetix.lorretix.aum.utilities.AUMConfiguration(mySite.ConfigFile);
            mySite.Server.Put("up.html", new byte[] { 1 });
            config.SelectedConfiguration.MaintenancePage = mySite.Server.Url("up.html");
            config.save();
            // The page exists, so the check returns normally. The next check points at a page
            // never put on the server and is expected to throw WebException.
            Start().checkForMaintenancePage();
            config.SelectedConfiguration.MaintenancePage = mySite.Server.Url("down.html");
            config.save();
            Assert.ThrowsAny<WebException>(() => Start().checkForMaintenancePage());

            var bdtm = BDTMRemotingInterface.getInterface();
            // A job aimed at an unreachable address stays in the service until resetBDTM removes
            // it.
            Guid job = bdtm.request("http://127.0.0.1:1/x.bin", Signing.Hash(new byte[1]), SimplifiedManifest.BG_JOB_PRIORITY.BG_JOB_PRIORITY_LOW);
            Assert.True(bdtm.exists(job));
            Start().resetBDTM();
            Assert.False(bdtm.exists(job));
        }

        static byte[] Tampered(byte[] signed)
        {
            // PreserveWhitespace keeps the signed bytes unchanged apart from the one attribute
            // edited below.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(signed));
            // Setting the first major attribute in the document to 9 changes signed content, so
            // the signature no longer matches.
            doc.SelectSingleNode("(//@major)[1]").Value = "9";
            var tampered = new MemoryStream();
            doc.Save(tampered);
            return tampered.ToArray();
        }

        [Fact]
        public void RefusedDocumentsAndAnUnreachableServerAreReported()
        {
            var update = Update(NONE);
            string manifestUrl = mySite.Put("m.xml", update);
            var meta = new MetaManifest { CurrentVersion = V2 };
            meta.LinkList.Add(new ManifestLink(manifestUrl, V2.ToString(), "all"));
            mySite.Server.Put("bad-m.xml", Tampered(Signing.SignObject(update)));
            mySite.Server.Put("bad-v.xml", Tampered(Signing.SignObject(V2)));
            mySite.Server.Put("bad-mm.xml", Tampered(Signing.SignObject(meta)));
            // A refused version file is passed over; a refused manifest or meta-manifest ends the check.
            mySite.Configure(mySite.Server.Url("bad-m.xml"), mySite.Server.Url("bad-v.xml"));
            Assert.Throws<BadManifestSignatureException>(() => Start().checkForUpdates());
            mySite.Configure("", "", mySite.Server.Url("bad-mm.xml"));
            Assert.Throws<BadManifestSignatureException>(() => Start().checkForUpdates());

            // The refusals hold no connection: the mended site answers at once.
            mySite.Server.Put("v.xml", Signing.SignObject(V2));
            mySite.Server.Put("mm.xml", Signing.SignObject(meta));
            mySite.Configure("", mySite.Server.Url("v.xml"), mySite.Server.Url("mm.xml"));
            // If a refused document had left a connection open, the next requests could stall. The
            // 10 second bound makes such a stall fail the test.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(AUMUpdateStatus.UpdateMandatory, Start().checkForUpdates());
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);

            // Port 1 on the local host does not answer, which is expected to surface as
            // WebResourceUnavailableException.
            mySite.Configure("http://127.0.0.1:1/m.xml");
            Assert.Throws<WebResourceUnavailableException>(() => Start().checkForUpdates());
        }

        [Fact]
        public void ProgressReadsTakeResponsesWithoutALength()
        {
            var meta = new MetaManifest { CurrentVersion = V2 };
            mySite.Server.Put("v.xml", Signing.SignObject(V2));
            mySite.Server.Put("m.xml", Signing.SignObject(UpdateSite.Manifest(V2, NONE, NONE)));
            mySite.Server.Put("mm.xml", Signing.SignObject(meta));
            // Chunked replies carry no content length, so the progress readers must cope with an
            // unknown total.
            mySite.Server.Chunked = true;
            using (var bar = new System.Windows.Forms.ProgressBar { Width = 100 })
            {
                Assert.Equal(V2, SignedManifestManager.retrieveCurrentVersion(mySite.Server.Url("v.xml"), bar, 64));
                Assert.Equal(V2, SignedManifestManager.retrieveManifest(mySite.Server.Url("m.xml"), bar, 64).Version);
                Assert.Equal(V2, SignedManifestManager.retrieveMetaManifest(mySite.Server.Url("mm.xml"), bar, 64).CurrentVersion);
                Assert.Equal(V2, ManifestManager.retrieveCurrentVersion(mySite.Server.Url("v.xml"), bar, 64));
                Assert.Equal(V2, ManifestManager.retrieveManifest(mySite.Server.Url("m.xml"), bar, 64).Version);
                Assert.Equal(V2, ManifestManager.retrieveMetaManifest(mySite.Server.Url("mm.xml"), bar, 64).CurrentVersion);
            }
        }

        [Fact]
        public void CancelStopsAMandatoryUpdate()
        {
            // The minimum of V2 makes the update mandatory, and never.bin is served from port 1,
            // so the download never completes and update keeps waiting until cancelled.
            var manifest = UpdateSite.Manifest(V2, V2, NONE, new InstallFiles(DeploymentPriority.CancelOnError));
            var never = new FileEntry("never.bin", Signing.Hash(new byte[] { 5 }), 1, string.Empty, string.Empty, -1, false, true)
            { LastModificationTime = DateTime.Now };
            manifest.UpdateList.Files.Add(never);
            manifest.UpdateList.FileBaseLocation = "http://127.0.0.1:1/";
            mySite.Server.Put("m.xml", Signing.SignObject(manifest));
            mySite.Configure(mySite.Server.Url("m.xml"));
            var listener = new UpdateListener();
            var aum = Start(listener);

            Exception thrown = null;
            // update blocks, so it runs on its own thread, and any exception it throws is captured
            // for the assertions below.
            var updater = new Thread(() => { try { aum.update(); } catch (Exception e) { thrown = e; } });
            updater.Start();
            var until = DateTime.Now.AddSeconds(20);
            while (!listener.Events.Contains("foreground") && DateTime.Now < until) Thread.Sleep(100);
            Thread.Sleep(1000);
            aum.cancelUpdate();
            Assert.True(updater.Join(20000));
            Assert.IsType<UserCancelledUpdateException>(thrown);
            Assert.Equal(OldApp, File.ReadAllBytes(Installed("app.txt")));
            Assert.Null(listener.Finished);
        }

        [Fact]
        public void RollbackUndoesAStoppedDeployment()
        {
            mySite.Configure(mySite.Put("m.xml", Update(V2,
                new InstallFiles(DeploymentPriority.CancelOnError), new ThrowExceptionCommand(DeploymentPriority.WarnOnError))));
            var aum = Start();
            Assert.Throws<WarningDeploymentException>(() => aum.update());
            Assert.Equal(NewApp, File.ReadAllBytes(Installed("app.txt")));

            // Rollback is expected to restore the old app.txt, remove the added lib.bin and bring
            // the recorded version back to V1.
            aum.rollbackUpdate();
            Assert.Equal(OldApp, File.ReadAllBytes(Installed("app.txt")));
            Assert.False(File.Exists(Installed("lib/lib.bin")));
            Assert.Equal(V1, Start().InstalledManifest.Version);
        }
    }
}
