// The README's example: a client program of the update manager. "--publish DIR" writes a signed
// update site into DIR (version file, meta-manifest, manifest and one file) with a key of its
// own, and names that key in this program's .config; without arguments the program checks the
// site on http://127.0.0.1:8000/ for an update and runs it through the BDTM service, printing
// each event.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.BITSInterop;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;

/// <summary>
/// Runs either as the publisher of a signed update site or as a client of that site, chosen by the
/// arguments. With "--publish DIR", publish writes a payload file, then a manifest describing it, a
/// meta-manifest linking to the manifest and a version file, each passed through sign with the one
/// static RSA key. It then stores the three URLs in an AUMConfiguration and the key's public half
/// in this program's own config. Otherwise Main initializes an AUM and registers this one Program
/// object as all three listeners, so the check, download and deployment events are printed as they
/// arrive.
/// </summary>
class Program : IUpdateEventsListener, IDownloadEventsListener, IDeploymentEventsListener
{
	const string SITE = "http://127.0.0.1:8000/";

	static int Main(string[] args)
	{
		// BasicConfigurator attaches a console appender, and the Off threshold then silences it,
		// so only the program's own lines reach the console.
		log4net.Config.BasicConfigurator.Configure();
		log4net.LogManager.GetRepository().Threshold = log4net.Core.Level.Off;
		// Only exactly two arguments with the flag first select publishing; "--publish" alone or
		// with extra arguments falls through to the update client.
		if (args.Length == 2 && args[0] == "--publish")
		{
			publish(args[1]);
			return 0;
		}

		AUM aum = new AUM();
		aum.initialize();
		Program listener = new Program();
		// The listeners are registered before checkForUpdateWithStatus and update are called, so
		// the events of those calls reach the callbacks below.
		aum.registerUpdateListener(listener);
		aum.registerDownloadListener(listener);
		aum.registerDeploymentListener(listener);
		Console.WriteLine("Installed version " + aum.InstalledManifest.Version);
		Console.WriteLine("Check for updates: " + aum.checkForUpdateWithStatus());
		aum.update();
		Console.WriteLine("Installation verified: " + aum.verifyInstallation());
		aum.Dispose();
		return 0;
	}

	public void OnUpdateRetrievedStatus(AUMUpdateStatus status) { Console.WriteLine("Update status " + status); }
	public void OnUpdateEnteringForegroundMode() { Console.WriteLine("Entering foreground mode"); }
	public void OnUpdateProgressMessage(string message) { Console.WriteLine("  " + message); }
	public void OnUpdateSetTopmost() {}
	public void OnUpdateFinishedSuccessfully(ApplicationVersion newVersion) { Console.WriteLine("Update finished, version " + newVersion); }
	public void OnDownloadStarted(Manifest manifest, ActiveDownload download) { Console.WriteLine("Download started " + download.File.Name); }
	public void OnDownloadProgress(Manifest manifest, ActiveDownload download, BG_JOB_STATE state, DownloadPosition position)
	{
		Console.WriteLine("Download progress " + download.File.Name + " " + position.BytesTransferred + " bytes");
	}
	public void OnDownloadCompleted(Manifest manifest, ActiveDownload download) { Console.WriteLine("Download completed " + download.File.Name); }
	public void OnDownloadCancelled(Manifest manifest, ActiveDownload download) { Console.WriteLine("Download cancelled " + download.File.Name); }
	public void OnDownloadError(Manifest manifest, ActiveDownload download, DownloadException e) { Console.WriteLine("Download error " + e.Message); }
	/// <summary>
	/// Deployment start, progress and cancellation print nothing; completion prints only the
	/// command's class name, for example "Deployed InstallFiles".
	/// </summary>
	public void OnDeploymentStarted(Manifest manifest, DeploymentCommand command) {}
	public void OnDeploymentProgress(Manifest manifest, DeploymentCommand command, CommandProgress progress) {}
	public void OnDeploymentCompleted(Manifest manifest, DeploymentCommand command) { Console.WriteLine("Deployed " + command.GetType().Name); }
	public void OnDeploymentCancelled(Manifest manifest, DeploymentCommand command) {}
	public void OnDeploymentError(Manifest manifest, DeploymentCommand command, DeploymentException e) { Console.WriteLine("Deployment error " + e.Message); }

	/// <summary>
	/// One key per process, created when the class loads and shared by sign and publish; its
	/// private half is never saved, so each publish run signs with a new key and writes that key's
	/// public half to the config.
	/// </summary>
	static RSA myKey = RSA.Create();

	static void publish(string dir)
	{
		ApplicationVersion version = new ApplicationVersion(2, 0, 0, 0);
		Directory.CreateDirectory(Path.Combine(dir, "2.0.0.0"));
		// The hash and the length in the FileEntry are computed from this same array, so they
		// match the file written next.
		byte[] data = Encoding.UTF8.GetBytes("Installed by the update manager.\n");
		File.WriteAllBytes(Path.Combine(dir, "2.0.0.0/readme.txt"), data);

		Manifest manifest = new Manifest();
		manifest.Version = version;
		manifest.UpdateList.FileBaseLocation = SITE + "2.0.0.0/";
		FileEntry file = new FileEntry("readme.txt", Convert.ToBase64String(SHA1.Create().ComputeHash(data)), data.Length,
			string.Empty, string.Empty, -1, false, true);
		file.LastModificationTime = DateTime.Now;
		manifest.UpdateList.Files.Add(file);
		manifest.Commands.Add(new VerifyFiles(DeploymentPriority.CancelOnError));
		manifest.Commands.Add(new InstallFiles(DeploymentPriority.CancelOnError));
		// The manifest is written before the meta-manifest, which refers to it only by URL and
		// version string.
		sign(manifest, Path.Combine(dir, "manifest.xml"));

		MetaManifest meta = new MetaManifest();
		meta.CurrentVersion = version;
		meta.LinkList.Add(new ManifestLink(SITE + "manifest.xml", version.ToString(), "version 2"));
		sign(meta, Path.Combine(dir, "meta.xml"));
		// The version object itself is serialized and signed as the version file.
		sign(version, Path.Combine(dir, "version.xml"));

		AUMConfiguration config = new AUMConfiguration(string.Empty);
		config.SelectedConfiguration.VersionURL = SITE + "version.xml";
		config.SelectedConfiguration.MetaManifestURL = SITE + "meta.xml";
		config.SelectedConfiguration.ManifestURL = SITE + "manifest.xml";
		config.save();

		Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
		// The old entry is removed first so that the setting holds only this run's public key;
		// adding to an existing key would not replace its value.
		exeConfig.AppSettings.Settings.Remove("manifestPublicKey");
		// ToXmlString(false) exports only the public modulus and exponent, so no private key
		// material goes into the config.
		exeConfig.AppSettings.Settings.Add("manifestPublicKey", myKey.ToXmlString(false));
		exeConfig.Save();
		Console.WriteLine("Published version " + version + " in " + dir + "; configured " + config.getFileName());
	}

	static void sign(object value, string path)
	{
		StringWriter text = new StringWriter();
		new XmlSerializer(value.GetType()).Serialize(text, value);
		XmlDocument doc = new XmlDocument();
		// Whitespace is preserved so that the saved file keeps exactly the text the digest was
		// computed over; reformatting on load or save could change that text and break
		// verification.
		doc.PreserveWhitespace = true;
		doc.LoadXml(text.ToString());
		SignedXml signed = new SignedXml(doc);
		signed.SigningKey = myKey;
		// The empty URI references the whole document, and the enveloped transform leaves the
		// Signature element out of the digest, which is why it can be appended inside the root
		// afterwards.
		Reference reference = new Reference("");
		reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
		signed.AddReference(reference);
		signed.ComputeSignature();
		// GetXml returns an element that belongs to another document, so it is imported before it
		// is appended as the root's last child.
		doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
		doc.Save(path);
	}
}
