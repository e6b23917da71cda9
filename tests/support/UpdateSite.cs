using System;
using System.IO;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm.manifest;
using org.fentetix.lorretix.bdtm.utilities;

namespace Backend.Tests.support
{
    /// <summary>
    /// An installed application in a folder of its own, and an update server on 127.0.0.1 that
    /// serves signed version files and manifests and the files they list.
    /// </summary>
    public sealed class UpdateSite : IDisposable
    {
        public readonly HttpFileServer Server = new HttpFileServer();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "aum-app-" + Guid.NewGuid().ToString("N"));
        public readonly string ConfigFile;

        public UpdateSite()
        {
            Directory.CreateDirectory(Root);
            ConfigFile = Path.Combine(Root, "aum.conf");
        }

        /// <summary>Writes the configuration file with the given URLs (empty for not set).</summary>
        public void Configure(string manifestUrl, string versionUrl = "", string metaManifestUrl = "")
        {
            var config = new AUMConfiguration(ConfigFile);
            config.SelectedConfiguration.ManifestURL = manifestUrl;
            config.SelectedConfiguration.VersionURL = versionUrl;
            config.SelectedConfiguration.MetaManifestURL = metaManifestUrl;
            config.save();
        }

        /// <summary>A manifest entry for data, served from the site and installed under name.</summary>
        public FileEntry Publish(string version, string name, byte[] data)
        {
            Server.Put(version + "/" + name, data);
            return new FileEntry(name, Signing.Hash(data), data.Length, string.Empty, string.Empty, -1, false, true)
            { LastModificationTime = new DateTime(2020, 1, 2, 3, 4, 5) };
        }

        public static Manifest Manifest(ApplicationVersion version, ApplicationVersion minimum, ApplicationVersion maximum, params DeploymentCommand[] commands)
        {
            var manifest = new Manifest { Version = version, MinimumVersion = minimum, MaximumVersion = maximum };
            foreach (var command in commands) manifest.Commands.Add(command);
            return manifest;
        }

        /// <summary>Puts the signed manifest on the server and returns its URL.</summary>
        public string Put(string path, Manifest manifest)
        {
            manifest.UpdateList.FileBaseLocation = Server.Url(manifest.Version.ToString());
            Server.Put(path, Signing.SignObject(manifest));
            return Server.Url(path);
        }

        /// <summary>Installs the files of manifest in the application folder, as a deployment would have.</summary>
        public void Install(Manifest manifest, params byte[][] contents)
        {
            for (int i = 0; i < contents.Length; i++)
            {
                string path = Path.Combine(Root, manifest.UpdateList.Files[i].finalName());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, contents[i]);
            }
            manifest.UpdateList.FileBaseLocation = Server.Url(manifest.Version.ToString());
            File.WriteAllBytes(Path.Combine(Root, AUMConstants.INSTALLED_MANIFEST_FILENAME), Signing.SignObject(manifest));
        }

        public void Dispose() { Server.Dispose(); }
    }
}
