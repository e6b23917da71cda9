/*
 * Drives the update manager's deployment engine against a temporary application folder and the
 * shared BDTM service. Each test starts from its own root, which holds app.txt with the old bytes
 * and a signed installed manifest that lists it. A test builds a manifest of commands and file
 * entries, places the update files, and deploys through Deploy, which reads the manifest back from
 * its signed form. The assertions then check files on disk, finished commands, questions asked and
 * service state; the last test runs the diagnostic dump in a separate program and inspects the XML
 * it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Backend.Tests.support;
using Org.Mentalis.Utilities;
using org.fentetix.lorretix.aum.diagnostics;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;
using Xunit;

namespace Backend.Tests.deployment
{
    /// <summary>The update manager's side of a deployment: it hears the commands and answers questions.</summary>
    class Recipient : IDeploymentCallback, IInteractiveInterface
    {
        /// <summary>
        /// Returned for every question, so a test can choose how the user answers.
        /// </summary>
        public DialogResult Answer = DialogResult.OK;
        public readonly List<string> Questions = new List<string>();
        public readonly List<string> Finished = new List<string>();
        public void OnDeployCmdProgress(DeploymentCommand c, Manifest m, CommandProgress p) { }
        /// <summary>
        /// Records the command's type name, so a test can see which commands completed.
        /// </summary>
        public void OnDeployCmdFinished(DeploymentCommand c, Manifest m) { Finished.Add(c.GetType().Name); }
        public void OnDeployCmdError(DeploymentCommand c, Manifest m, DeploymentException e) { }
        public DialogResult GetUserResponse(string question) { Questions.Add(question); return Answer; }
        public DialogResult GetUserResponse(string question, string caption) { Questions.Add(question); return Answer; }
    }

    /// <summary>
    /// The collection fixture shares one BDTM service among these tests, and xUnit runs the tests
    /// of one collection one at a time, so the service's stop and restart cannot overlap another
    /// test.
    /// </summary>
    [Collection("BDTM service")]
    public class DeploymentTests
    {
        readonly BdtmService myService;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh root named with a
        /// new GUID.
        /// </summary>
        readonly string myRoot = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid().ToString("N"));
        readonly AUMPathManager myPaths;
        static readonly byte[] OldApp = { 1, 1, 1 }, NewApp = { 2, 2, 2, 2 };

        public DeploymentTests(BdtmService service)
        {
            myService = service;
            myPaths = new AUMPathManager(myRoot, null);
            Directory.CreateDirectory(myPaths.UpdateDirectory);
            File.WriteAllBytes(Path.Combine(myRoot, "app.txt"), OldApp);
            var installed = new Manifest();
            installed.UpdateList.Files.Add(Entry("app.txt", OldApp));
            // The signed installed manifest lists app.txt with the hash and length of the old
            // bytes; the dump test relies on this to report app.txt as in the manifest with a
            // matching hash.
            File.WriteAllBytes(Path.Combine(myRoot, AUMConstants.INSTALLED_MANIFEST_FILENAME), Signing.SignObject(installed));
        }

        static FileEntry Entry(string name, byte[] data, string destination = "", byte[] destinationData = null)
        {
            // Hash and length of data describe the file as shipped. When destination data is
            // given, they also describe the file it unpacks to; otherwise an empty hash and a
            // length of −1 stand for none. A gzipped entry, for example, carries the compressed
            // bytes' hash plus NewApp's hash for app.txt.
            return new FileEntry(name, Signing.Hash(data), data.Length, destination,
                destinationData == null ? string.Empty : Signing.Hash(destinationData), destinationData == null ? -1 : destinationData.Length, false, true);
        }

        /// <summary>Puts the files in the update folder and deploys the manifest as the update manager does, read back from its signed XML.</summary>
        DeploymentManager Deploy(Manifest manifest, Recipient recipient, params (string name, byte[] data)[] files)
        {
            // Files go under the update folder by their relative names, and any subfolders are
            // created first.
            foreach (var (name, data) in files)
            {
                string path = Path.Combine(myPaths.UpdateDirectory, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            // The manifest is signed and parsed back, so the deployment works on the object read
            // from the signed bytes and is also given those bytes.
            byte[] signed = Signing.SignObject(manifest);
            Manifest parsed = SignedManifestManager.parseManifest(signed);
            var manager = new DeploymentManager(recipient);
            manager.setGuiForm(recipient);
            manager.setConfiguration(myPaths, parsed, signed);
            manager.deploy();
            return manager;
        }

        string At(string name) { return Path.Combine(myRoot, name); }

        static byte[] Gzip(byte[] data)
        {
            var output = new MemoryStream();
            // Disposing the GZipStream writes the trailer before the bytes are taken;
            // MemoryStream.ToArray still works after the stream is closed.
            using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            var output = new MemoryStream();
            // The archive's central directory is written when the ZipArchive is disposed, so
            // ToArray comes after the using block.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (var stream = zip.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
            return output.ToArray();
        }

        static byte[] Cab(string name, byte[] data)
        {
            string folder = Path.Combine(Path.GetTempPath(), "cab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), data);
            // Runs the gcab tool in a scratch folder to build out.cab from the one file, and waits
            // for it to exit before the result is read.
            var gcab = Process.Start(new ProcessStartInfo("gcab", "-c -n out.cab " + name) { WorkingDirectory = folder, UseShellExecute = false });
            gcab.WaitForExit();
            return File.ReadAllBytes(Path.Combine(folder, "out.cab"));
        }

        static Manifest With(params DeploymentCommand[] commands)
        {
            var manifest = new Manifest();
            foreach (var command in commands) manifest.Commands.Add(command);
            return manifest;
        }

        [Fact]
        public void CompressedFilesLandDecompressed()
        {
            byte[] tool = { 3, 4, 5, 6 }, doc = { 9, 9 }, table = { 42, 43, 44 };

            // VerifyFiles runs first, then InstallGzippedFiles unpacks app.txt.gz over app.txt;
            // the check compares the installed file with NewApp's hash.
            var gz = With(new VerifyFiles(DeploymentPriority.CancelOnError), new InstallGzippedFiles(DeploymentPriority.CancelOnError));
            gz.UpdateList.Files.Add(Entry("app.txt.gz", Gzip(NewApp), "app.txt", NewApp));
            Deploy(gz, new Recipient(), ("app.txt.gz", Gzip(NewApp)));
            Assert.True(FileHasher.compareHash(At("app.txt"), Signing.Hash(NewApp)));

            byte[] zip = Zip(("tool.bin", tool), ("docs/readme.txt", doc));
            var zipped = With(new InstallFiles(DeploymentPriority.CancelOnError));
            // Only tool.bin is named as the destination, yet both archive entries land,
            // docs/readme.txt in a subfolder.
            zipped.UpdateList.Files.Add(Entry("tool.bin.zip", zip, "tool.bin", tool));
            Deploy(zipped, new Recipient(), ("tool.bin.zip", zip));
            Assert.Equal(tool, File.ReadAllBytes(At("tool.bin")));
            Assert.Equal(doc, File.ReadAllBytes(At("docs/readme.txt")));

            byte[] cab = Cab("table.dat", table);
            var cabbed = With(new DecompressFile("table.cab"));
            cabbed.UpdateList.Files.Add(Entry("table.cab", cab, "data/table.dat", table));
            var recipient = new Recipient();
            // The destination's folder is made first. Afterwards, Finished holds one name, for the
            // single command in this manifest.
            Directory.CreateDirectory(At("data"));
            Deploy(cabbed, recipient, ("table.cab", cab));
            Assert.Equal(table, File.ReadAllBytes(At("data/table.dat")));
            Assert.Equal(new[] { "DecompressFile" }, recipient.Finished);
        }

        [Fact]
        public void BackupHoldsTheApplication()
        {
            var manifest = With(new BackupApplication());
            manifest.UpdateList.Files.Add(Entry("app.txt", NewApp));
            Deploy(manifest, new Recipient());
            // The backup copies what is installed, which is the old bytes and the installed
            // manifest; no command in this manifest installs NewApp.
            Assert.Equal(OldApp, File.ReadAllBytes(At("backup/app.txt")));
            Assert.True(File.Exists(At("backup/" + AUMConstants.INSTALLED_MANIFEST_FILENAME)));
        }

        [Fact]
        public void FatalErrorUndoesTheCommandsBeforeIt()
        {
            var manifest = With(new InstallFiles(DeploymentPriority.CancelOnError), new ThrowExceptionCommand(DeploymentPriority.CancelOnError));
            manifest.UpdateList.Files.Add(Entry("app.txt", NewApp));
            manifest.UpdateList.Files.Add(Entry("new.txt", NewApp));
            // InstallFiles succeeds and ThrowExceptionCommand then fails. The deployment throws
            // FatalDeploymentException and undoes the install, so app.txt gets its old bytes back
            // and new.txt, which did not exist before, is deleted.
            Assert.Throws<FatalDeploymentException>(() => Deploy(manifest, new Recipient(), ("app.txt", NewApp), ("new.txt", NewApp)));
            Assert.Equal(OldApp, File.ReadAllBytes(At("app.txt")));
            Assert.False(File.Exists(At("new.txt")));

            // A command failing with an ordinary exception undoes and cleans up the same way.
            manifest = With(new InstallFiles(DeploymentPriority.CancelOnError),
                new ServiceControlCommand("NoSuchService", ServiceControllerCommands.Start, DeploymentPriority.CancelOnError));
            manifest.UpdateList.Files.Add(Entry("app.txt", NewApp));
            Assert.Throws<FatalDeploymentException>(() => Deploy(manifest, new Recipient(), ("app.txt", NewApp)));
            Assert.Equal(OldApp, File.ReadAllBytes(At("app.txt")));
            // Starting a service that does not exist also surfaces as FatalDeploymentException;
            // after the rollback, the updater root holds no folder but the update folder.
            Assert.Equal(new[] { myPaths.UpdateDirectory }, Directory.GetDirectories(myPaths.UpdaterRoot));
        }

        [Fact]
        public void ServiceControlStopsAndStartsTheService()
        {
            var stop = new ServiceControlCommand("BDTMService", ServiceControllerCommands.Stop, DeploymentPriority.CancelOnError);
            Deploy(With(stop), new Recipient());
            Assert.ThrowsAny<Exception>(() => BDTMRemotingInterface.getInterface());

            var start = new ServiceControlCommand("BDTMService", ServiceControllerCommands.Start, DeploymentPriority.CancelOnError);
            Deploy(With(start), new Recipient());
            // Polls isAlive every 200 ms for up to 20 s, treating exceptions as not ready yet, and
            // fails only if the service never answers. Ending with the service running leaves it
            // usable for the other tests in the collection.
            var until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until)
            {
                try { if (BDTMRemotingInterface.getInterface().isAlive()) return; } catch (Exception) { }
                System.Threading.Thread.Sleep(200);
            }
            Assert.Fail("the service did not come back");
        }

        [Fact]
        public void ServiceFilesGoToTheServiceAndTheUserIsAskedToReboot()
        {
            byte[] extra = { 5, 5, 5 };
            // The service files are staged in svcupdate under the application root, which is the
            // folder InstallServiceFiles is given.
            string temp = At("svcupdate");
            Directory.CreateDirectory(temp);
            File.WriteAllBytes(Path.Combine(temp, "extra.dat"), extra);
            var manifest = With(new InstallServiceFiles("svcupdate"));
            manifest.UpdateList.Files.Add(Entry("extra.dat", extra));
            var recipient = new Recipient { Answer = DialogResult.OK };
            // Cleared first, so the assertion below sees only the request made by this deployment.
            WindowsController.LastRequest = null;

            DeploymentManager manager = Deploy(manifest, recipient);
            Assert.Equal(extra, File.ReadAllBytes(Path.Combine(myService.Folder, "extra.dat")));
            // One question is asked and answered OK, which leads to a reboot request and to
            // RebootingNow being set.
            Assert.Single(recipient.Questions);
            Assert.Equal(RestartOptions.Reboot, WindowsController.LastRequest);
            Assert.True(manager.RebootingNow);

            // With no interface to ask, InterfaceAdapter answers Cancel.
            Assert.Equal(DialogResult.Cancel, InterfaceAdapter.GetUserResponse(null, "Reboot now?", "Reboot"));
        }

        [Fact]
        public void DumpListsBothManifestsAndExtraFiles()
        {
            // The launcher's folder, with the bootstrap's manifest, and the application's.
            string launcher = ClientHostRun.NewFolder();
            // The bootstrap manifest lists ClientHost.exe with its current bytes, so its hash
            // matches; the launcher's ClientHost.exe.config is left out of it.
            var bootstrap = new Manifest();
            bootstrap.UpdateList.Files.Add(Entry("ClientHost.exe", File.ReadAllBytes(Path.Combine(launcher, "ClientHost.exe"))));
            File.WriteAllBytes(Path.Combine(launcher, AUMConstants.INSTALLED_MANIFEST_FILENAME), Signing.SignObject(bootstrap));
            // Ten zero bytes in the application folder that no manifest lists.
            File.WriteAllBytes(At("stray.log"), new byte[10]);

            // The dump program gets the application root and a configuration path, and prints XML
            // that deserializes into DiagnosticDump.
            string xml = ClientHostRun.Run(launcher, "dump " + myRoot + " " + At("aum.conf")).output;
            var dump = (DiagnosticDump)new XmlSerializer(typeof(DiagnosticDump)).Deserialize(new StringReader(xml));

            var boot = dump.InstalledBootstrapFileList.Cast<InstalledFileInfo>().ToDictionary(f => f.Name);
            Assert.True(boot["ClientHost.exe"].InManifest);
            Assert.True(boot["ClientHost.exe"].HashMatches);
            Assert.False(boot["ClientHost.exe.config"].InManifest);

            var app = dump.InstalledFileList.Cast<InstalledFileInfo>().ToDictionary(f => f.Name);
            InstalledFileInfo appTxt = app["app.txt"], stray = app["stray.log"];
            Assert.Equal(Signing.Hash(OldApp), appTxt.Hash);
            Assert.Equal(3, appTxt.FileSize);
            Assert.True(appTxt.InManifest && appTxt.HashMatches);
            // The list-view row starts with the name, the hash, a True flag and the size, and has
            // seven columns in all.
            Assert.Equal(new[] { "app.txt", Signing.Hash(OldApp), "True", "3" }, appTxt.getLVEntry().Take(4));
            Assert.Equal(7, appTxt.getLVEntry().Length);
            // A file missing from the manifest has no hash match to report, so it shows N/a.
            Assert.Equal("N/a", stray.getMatchesString());
            Assert.Equal("app.txt " + appTxt.Hash + " 3 0.0.0.0 " + appTxt.CreationTime + " " + appTxt.LastModificationTime + " Overwrite True", appTxt.ToString());

            using (var form = new Form())
            {
                var list = new ListView { View = View.Details };
                form.Controls.Add(list);
                form.Show();
                foreach (var info in new[] { stray, appTxt })
                    list.Items.Add(new ListViewItem(info.getLVEntry()) { Tag = info });
                // Rows start in the order stray.log, app.txt. Sorting by size with true puts
                // app.txt (3 bytes) ahead of stray.log (10 bytes); sorting by file name with false
                // puts stray.log ahead of app.txt.
                list.ListViewItemSorter = new InstalledFilesLVComparer("Size", true);
                list.Sort();
                Assert.Same(appTxt, list.Items[0].Tag);
                list.ListViewItemSorter = new InstalledFilesLVComparer("Filename", false);
                list.Sort();
                Assert.Same(stray, list.Items[0].Tag);
            }
        }
    }
}
