using System;
using System.IO;
using System.Xml;

namespace org.fentetix.client.common
{
	/// <summary>Where a setting belongs: CM is the client's own configuration.</summary>
	public enum SettingType { CM, User }

	/// <summary>
	/// The client's settings, kept as section/key values in an XML file: the file the appSettings
	/// entry clientSettingsFile names, else client-settings.xml in the user's application data.
	/// </summary>
	public class Config
	{
		private static readonly object myLock = new object();

		public static string FileName
		{
			get
			{
				string configured = System.Configuration.ConfigurationManager.AppSettings["clientSettingsFile"];
				if (!string.IsNullOrEmpty(configured)) return configured;
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fentetix", "client-settings.xml");
			}
		}

		private static XmlDocument load()
		{
			XmlDocument doc = new XmlDocument();
			if (File.Exists(FileName)) doc.Load(FileName);
			else doc.AppendChild(doc.CreateElement("settings"));
			return doc;
		}

		private static XmlElement find(XmlDocument doc, string section, string key)
		{
			foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("setting"))
				if (e.GetAttribute("section") == section && e.GetAttribute("key") == key) return e;
			return null;
		}

		/// <summary>The value of section/key; null when it is not set.</summary>
		public static string ReadConfigInfo(string section, string key)
		{
			lock (myLock)
			{
				XmlElement e = find(load(), section, key);
				return e == null ? null : e.GetAttribute("value");
			}
		}

		public static void WriteConfigInfo(string section, string key, string value, SettingType type)
		{
			lock (myLock)
			{
				XmlDocument doc = load();
				XmlElement e = find(doc, section, key);
				if (e == null)
				{
					e = doc.CreateElement("setting");
					e.SetAttribute("section", section);
					e.SetAttribute("key", key);
					doc.DocumentElement.AppendChild(e);
				}
				e.SetAttribute("value", value);
				e.SetAttribute("type", type.ToString());
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
				doc.Save(FileName);
			}
		}
	}

	/// <summary>The client's configuration as the panes read it.</summary>
	public class ClientConfig
	{
		private static readonly ClientConfig myInstance = new ClientConfig();

		public static ClientConfig GetInstance()
		{
			return myInstance;
		}

		/// <summary>The VoIP codec, an IAX_AudioFormats name; read afresh from the settings each time.</summary>
		public string PreferredCodec
		{
			get { return Config.ReadConfigInfo("voip", "preferredCodec") ?? "IAX_FORMAT_ULAW"; }
		}
	}
}
