/*
 * Signs XML with the tests' RSA key and gives back the serialized bytes. It also provides the
 * base64 SHA-1 hash used for manifest file entries.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Backend.Tests.support
{
    /// <summary>Signs documents the way the update server does, with the tests' own key pair.</summary>
    public static class Signing
    {
        public static readonly string KeyFile = Path.Combine(Path.GetDirectoryName(typeof(Signing).Assembly.Location), "data", "TestSigningKey.xml");

        public static byte[] Sign(XmlDocument doc)
        {
            RSA key = RSA.Create();
            key.FromXmlString(File.ReadAllText(KeyFile));
            var signed = new SignedXml(doc) { SigningKey = key };
            // The empty reference covers the whole document. The enveloped transform leaves the
            // signature element out of the digest, so appending it afterwards keeps the signature
            // valid.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            var output = new MemoryStream();
            doc.Save(output);
            return output.ToArray();
        }

        /// <summary>The object as XmlSerializer writes it, signed.</summary>
        public static byte[] SignObject(object value)
        {
            var text = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(text, value);
            // PreserveWhitespace keeps the serializer's whitespace in the signed text, so the
            // bytes saved are the ones the digest covered.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(text.ToString());
            return Sign(doc);
        }

        public static string Hash(byte[] data)
        {
            // UpdateSite.Publish uses this as the hash it records for a published file.
            using (var sha = SHA1.Create()) return System.Convert.ToBase64String(sha.ComputeHash(data));
        }
    }
}
