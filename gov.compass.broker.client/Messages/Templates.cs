using System.IO;
using System.Reflection;

namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// The XML templates of the broker messages, kept as resources of this assembly. Each is one
    /// root element with no declaration or comment around it, since the serialized message goes
    /// into a message stanza and its root must be the first node there.
    /// </summary>
    public class Templates
    {
        private static string load(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("gov.compass.broker.client.Messages.Templates." + name))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The driver's-licence message (LicenseQuery.xml, NIEM 2.0 and the CoMPASS barcode
        /// namespace): every element DriversLicense reads or writes, the street line twice.
        /// </summary>
        public static string LicenseQuery
        {
            get { return load("LicenseQuery.xml"); }
        }

        /// <summary>
        /// The barcode scanner command (BarcodeCommand.xml): the compbar:Command attribute, and two
        /// children so that it reads as a node item whose second child names the type.
        /// </summary>
        public static string BarcodeCommand
        {
            get { return load("BarcodeCommand.xml"); }
        }
    }
}
