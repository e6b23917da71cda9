using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.bdtm.utilities
{
	/// <summary>How an object is written to and read from a stream.</summary>
	public enum SerializationMethod
	{
		/// <summary>XmlSerializer with the stream's own encoding declaration.</summary>
		XmlSerializer,
		/// <summary>XmlSerializer over text read as UTF-8.</summary>
		UTF8
	}

	/// <summary>Reads objects from files and streams written as XML.</summary>
	public class Serializer
	{
		public static object DeSerializeObj(string path, Type type, SerializationMethod method)
		{
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				return DeSerializeObj(stream, type, method);
			}
		}

		public static object DeSerializeObj(Stream stream, Type type, SerializationMethod method)
		{
			XmlSerializer serializer = new XmlSerializer(type);
			if (method == SerializationMethod.UTF8)
			{
				return serializer.Deserialize(new StreamReader(stream, Encoding.UTF8));
			}
			return serializer.Deserialize(stream);
		}
	}
}
