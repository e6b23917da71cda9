using System;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.Reflection;
using org.fentetix.lorretix.bdtm.utilities;
using log4net;
//
//  LORRETIX.AUM.DeploymentManager.ManifestLink
//
namespace org.fentetix.lorretix.aum.dm
{
    /// <summary>This class acts as a link to a single manifest.  Used by MetaManifest classes to build lists of manifests.  It doesn't actually
    /// get the manifest a manifest, until some code asks it where the location string that points to a manifest.  It's just an easy class for
    /// linking together manifests via their location, and supplementary information like version number.</summary>
    [Serializable]
    public class ManifestLink
    {
        #region Public Properties
        /// <summary>string - the location ANY string (usually URL) that points to the associated manifest.</summary>
        [XmlElement("location")]
        public string Location = string.Empty;
        /// <summary>ApplicationVersion - the version of the manifest this link points to.</summary>
        [XmlElement("version")]
        public ApplicationVersion Version = new ApplicationVersion(0, 0, 0, 0);
        /// <summary>string - a description of the manifest this link points to.</summary>
        [XmlElement("description")]
        public string Description = string.Empty;
        #endregion
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. The field initializers supply
        /// the defaults for any missing elements.
        /// </summary>
        public ManifestLink()
        {
        }
        /// <summary>The constructor for a manifest link.</summary>
        /// <param name="location">The location - or really any arbitrary string (usually URL).</param>
        /// <param name="version">The version of the manifest this link will point to, must be representable by an ApplicationVersion.</param>
        /// <param name="description">A description of the manifest this link points to.</param>
        public ManifestLink(string location, string version, string description)
        {
            this.Location = location;
            // The version text must be in a form ApplicationVersion accepts.
            this.Version = new ApplicationVersion(version);
            this.Description = description;
        }
        #region Public Operations
        /// <summary>Downloads the content the manifest the manifest link points to.</summary>
        /// <returns>The content of the manifest, in whatever format it's in (XML presumably).</returns>
        public string getManifestContent()
        {
            // On the client, download the file specified by the URL.
            // Open a network connection to the file.
            Uri uri = new Uri(Location);
            // The Uri constructor above throws UriFormatException for a relative or malformed
            // Location. Nothing here catches it.
            return downloadFile(uri);
        }
        #endregion
        /// <summary>Private helper function to deal with a web request.</summary>
        /// <param name="uri">The URI to use to request the manifest.</param>
        /// <returns>The content of the manifest (presumably in XML).</returns>
        private string downloadFile(Uri uri)
        {
            // WebRequest.Create sits outside the try, so an unsupported URI scheme raises
            // NotSupportedException to the caller.
            System.Net.WebRequest req = WebRequest.Create(uri);
			string ret = string.Empty;
			try
			{
				using (WebResponse wsResp = req.GetResponse())
				{
                    // true lets the reader pick the encoding from a byte order mark. Without one
                    // it reads UTF-8.
                    using (StreamReader reader
                       = new StreamReader(wsResp.GetResponseStream(),
                       true))
					{
						ret = reader.ReadToEnd();
					}
				}
				return ret;
			}
			catch (WebException webEx)
			{
				myLog.Error("Could not download manifest contents " + uri.ToString());
				myLog.Error(webEx.Message);
				myLog.Debug (webEx);
				// A download failure returns an empty string, which callers cannot tell apart from
				// an empty file. Only WebException is caught, so IO errors while reading still
				// propagate.
				return string.Empty;
			}
		}
        /// <summary>
        /// Uses its own logger, separate from DeploymentCommand's.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
