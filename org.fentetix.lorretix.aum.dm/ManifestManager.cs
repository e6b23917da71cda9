using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using org.fentetix.lorretix.bdtm.utilities;
using log4net;
//
//  LORRETIX.AUM.DeploymentManager.ManifestManager
//
namespace org.fentetix.lorretix.aum.dm
{
    /// <summary>Provides a means for getting a manifest from a file or a URL.</summary>
    public class ManifestManager
    {
        /// <summary>Retrieves the current version.</summary>
        /// <param name="URL">string - URL to an ApplicationVersion file.</param>
        /// <returns>The current version indicated by the file at the URL.</returns>
        public static ApplicationVersion retrieveCurrentVersion(string URL)
        {
			ApplicationVersion myVersion = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme ==  Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
				WebRequest request = WebRequest.Create(uri);
				// retrieve the contents of the version file
				using(WebResponse response = request.GetResponse())
				{
					// deserialize the file into a version
					myVersion = (ApplicationVersion)Serializer.DeSerializeObj(response.GetResponseStream(), typeof(ApplicationVersion), SerializationMethod.UTF8);
				}
				// return with the new version retrieved from the web
				return myVersion;
			}
			else
			{
				throw new FormatException("URL of version file to retrieve must be either http or https format.");
			}
        }
        /// <summary>Retrieves the current version.</summary>
        /// <param name="URL">string - URL to an ApplicationVersion file.</param>
        /// <param name="bar">ProgressBar - reference to a progress bar to update.</param>
        /// <param name="chunkSize">int - size of block to read at a time in order to update progress bar.</param>
        /// <returns>The current version indicated by the file at the URL.</returns>
		public static ApplicationVersion retrieveCurrentVersion(string URL, ProgressBar bar, int chunkSize)
		{
			ApplicationVersion myVersion = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
				WebRequest request = WebRequest.Create(uri);
				// retrieve the contents of the version file
				using(WebResponse response = request.GetResponse())
				{
					// setup
					Stream stream = response.GetResponseStream();
					MemoryStream data = new MemoryStream();
					long total = response.ContentLength;
					long bytesRead = 0;
					byte[] buffer = new byte[chunkSize];
					double interval = (double)bar.Width / total;
					bar.Minimum = 0;
					bar.Maximum = bar.Width;
					bar.Value = 0;
					int count;
					while((count = stream.Read(buffer, 0, chunkSize)) != 0)
					{
						data.Write(buffer, 0, count);
						bytesRead += count;
						bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, bytesRead * interval));
					}
					bar.Value = bar.Maximum;
					data.Seek(0, SeekOrigin.Begin);
					myVersion = (ApplicationVersion)Serializer.DeSerializeObj(data, typeof(ApplicationVersion), SerializationMethod.UTF8);
				}
				// return with the new version retrieved from the web
				return myVersion;
			}
			else
			{
				throw new FormatException("URL of version file to retrieve must be either http or https format.");
			}
		}

        /// <summary>Retrieves a manifest from a URL.</summary>
        /// <param name="URL">string - URL of the manifest.</param>
        /// <returns>Manifest - the manifest retrieved or null if there was some kind of error.</returns>
        public static Manifest retrieveManifest(string URL)
        {
			Manifest myManifest = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
                WebRequest request = WebRequest.Create(uri);
                // retrieve the contents of "manifest" into a byte array
                using (WebResponse response = request.GetResponse())
                {
                    // Retrieve the updates document from the update server and deserialize
                    myManifest = (Manifest)Serializer.DeSerializeObj(response.GetResponseStream(), typeof(Manifest), SerializationMethod.UTF8);
                }
				// return with the new manifest retrieved from the web
				return myManifest;
			}
			else
			{
				throw new FormatException("URL of Manifest to retrieve must be either http or https format.");
			}
        }
        /// <summary>Retrieves a manifest from a URL, and keeps track to update a progress bar.</summary>
        /// <param name="URL">string - URL of the manifest.</param>
        /// <param name="bar">ProgressBar - the progress bar that should be updated to show progress in the download.</param>
        /// <param name="chunkSize">int - size of chunk to use when reading the file, to define how often to update the progress bar.</param>
        /// <returns>Manifest - the manifest retrieved or null if there was some kind of error.</returns>
		public static Manifest retrieveManifest(string URL, ProgressBar bar, int chunkSize)
		{
			Manifest myManifest = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
                WebRequest request = WebRequest.Create(uri);
                // retrieve the contents of "manifest" into a byte array
                using (WebResponse response = request.GetResponse())
                {
					// setup
					Stream stream = response.GetResponseStream();
					MemoryStream data = new MemoryStream();
					long total = response.ContentLength;
					int bytesRead = 0;
					byte[] buffer = new byte[chunkSize];
					double interval = (double)bar.Width / total;
					bar.Minimum = 0;
					bar.Maximum = bar.Width;
					bar.Value = 0;
					int count = 0;
					// read in the chunks of data, updating as you go along
					do
					{
						// get another chunk of data
						count = stream.Read(buffer, 0, chunkSize);
						data.Write(buffer, 0, count);
						bytesRead += count;
						bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, bytesRead * interval));
					}
					while(count != 0);
					// update done
					data.Seek(0, SeekOrigin.Begin);
                    // Retrieve the updates document from the update server and deserialize
                    myManifest = (Manifest)Serializer.DeSerializeObj(data, typeof(Manifest), SerializationMethod.UTF8);
                }
				// return with the new manifest retrieved from the web
				return myManifest;
			}
			else
			{
				throw new FormatException("URL of Manifest to retrieve must be either http or https format.");
			}
		}
        /// <summary>Retrieves a meta manifest from a URL.</summary>
        /// <param name="URL">string - URL of the meta manifest.</param>
        /// <returns>MetaManifest - the meta manifest retrieved.</returns>
        public static MetaManifest retrieveMetaManifest(string URL)
        {
			MetaManifest myMetaManifest = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
                WebRequest request = WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                {
                    // Retrieve the meta manifest document from the update server and deserialize
                    myMetaManifest = (MetaManifest)Serializer.DeSerializeObj(response.GetResponseStream(), typeof(MetaManifest), SerializationMethod.UTF8);
                }
				// return with the new meta manifest retrieved from the web
				return myMetaManifest;
			}
			else
			{
				throw new FormatException("URL of MetaManifest to retrieve must be either http or https format.");
			}
        }
        /// <summary>Retrieves a meta manifest from a URL, and keeps track to update a progress bar.</summary>
        /// <param name="URL">string - URL of the meta manifest.</param>
        /// <param name="bar">ProgressBar - the progress bar that should be updated to show progress in the download.</param>
        /// <param name="chunkSize">int - size of chunk to use when reading the file, to define how often to update the progress bar.</param>
        /// <returns>MetaManifest - the meta manifest retrieved.</returns>
		public static MetaManifest retrieveMetaManifest(string URL, ProgressBar bar, int chunkSize)
		{
			MetaManifest myMetaManifest = null;
			// build a uri
            Uri uri = new Uri(URL);
			// make sure it is actually an http/https request
			if((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps))
			{
				// do this operation based on transfer protocol
                WebRequest request = WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                {
					// setup
					Stream stream = response.GetResponseStream();
					MemoryStream data = new MemoryStream();
					long total = response.ContentLength;
					long bytesRead = 0;
					byte[] buffer = new byte[chunkSize];
					double interval = (double)bar.Width / total;
					bar.Minimum = 0;
					bar.Maximum = bar.Width;
					bar.Value = 0;
					int count = 0;
					// read in the chunks of data, updating as you go along
					do
					{
						// get another chunk of data
						count = stream.Read(buffer, 0, chunkSize);
						data.Write(buffer, 0, count);
						bytesRead += count;
						bar.Value = (int)Math.Min(bar.Maximum, Math.Max(0, bytesRead * interval));
					}
					while(count != 0);
					// update done
					data.Seek(0, SeekOrigin.Begin);
                    // Retrieve the meta manifest document from the update server and deserialize
                    myMetaManifest = (MetaManifest)Serializer.DeSerializeObj(data, typeof(MetaManifest), SerializationMethod.UTF8);
                }
				// return with the new meta manifest retrieved from the web
				return myMetaManifest;
			}
			else
			{
				throw new FormatException("URL of MetaManifest to retrieve must be either http or https format.");
			}
		}
    }
}
