using System;
using System.IO;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>A settings object kept as XML in a file of its own.</summary>
	public class ConfigurationFile
	{
		private string myFileName = string.Empty;

		public string getFileName()
		{
			return myFileName;
		}

		protected void setFileName(string fileName)
		{
			myFileName = fileName;
		}

		/// <summary>Writes this object to its file.</summary>
		public void save()
		{
			using (FileStream stream = new FileStream(myFileName, FileMode.Create, FileAccess.Write))
			{
				new XmlSerializer(GetType()).Serialize(stream, this);
			}
		}
	}
}
