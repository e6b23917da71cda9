using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.bdtm.utilities
{
	/// <summary>
	/// Reads XML documents that carry an enveloped XML signature (RSA). A document whose
	/// signature is missing or does not verify against the key given to setRSAKeyFromXMLString is
	/// refused with a SecurityException before anything is deserialized. One instance is shared
	/// by several threads, so every member takes the lock.
	/// </summary>
	public class SignedSerializer
	{
		private RSA myKey = null;

		public SignedSerializer() {}

		/// <summary>Sets the verification key, an RSAKeyValue XML string.</summary>
		public void setRSAKeyFromXMLString(string keyXml)
		{
			RSA key = RSA.Create();
			key.FromXmlString(keyXml);
			lock (this)
			{
				myKey = key;
			}
		}

		/// <summary>Forgets the key; nothing verifies until a key is set again.</summary>
		public void clear()
		{
			lock (this)
			{
				myKey = null;
			}
		}

		public object SignedDeSerializeObj(string path, Type type)
		{
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				return SignedDeSerializeObj(stream, type);
			}
		}

		public object SignedDeSerializeObj(Stream stream, Type type)
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.Load(stream);

			XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (signatures.Count != 1)
				throw new SecurityException("The document does not carry exactly one signature.");

			lock (this)
			{
				if (myKey == null)
					throw new SecurityException("No key is set to verify the document with.");
				SignedXml signed = new SignedXml(doc);
				signed.LoadXml((XmlElement)signatures[0]);
				if (!signed.CheckSignature(myKey))
					throw new SecurityException("The document's signature does not verify.");
			}

			XmlNode signature = signatures[0];
			signature.ParentNode.RemoveChild(signature);
			return new XmlSerializer(type).Deserialize(new XmlNodeReader(doc));
		}
	}
}
