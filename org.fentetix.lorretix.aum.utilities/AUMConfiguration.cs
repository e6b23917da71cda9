using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using org.fentetix.lorretix.bdtm.utilities;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>
	/// The update manager's configuration file: named update profiles and the one in use. It
	/// replaces the older single-profile file of the same name (PreProfileAUMConfig).
	/// </summary>
	[Serializable]
	[XmlRoot("AUMConfiguration")]
	public class AUMConfiguration : ConfigurationFile
	{
		public const string DEFAULT_FILENAME = "AUMConfiguration.conf";

		private AUMUrlConfiguration[] myConfigurations = new AUMUrlConfiguration[0];
		private string myCurrentConfiguration = string.Empty;

		public AUMConfiguration() {}

		/// <summary>
		/// Loads the configuration file: fileName, or with an empty string the default file in the
		/// program's folder. A file that is missing or unreadable gives one empty profile.
		/// </summary>
		public AUMConfiguration(string fileName)
		{
			if (fileName == null || fileName.Length == 0)
				fileName = DEFAULT_FILENAME;
			if (!Path.IsPathRooted(fileName))
				fileName = Path.Combine(Application.StartupPath, fileName);
			setFileName(fileName);
			try
			{
				AUMConfiguration saved = (AUMConfiguration)Serializer.DeSerializeObj(fileName, typeof(AUMConfiguration), SerializationMethod.XmlSerializer);
				myConfigurations = saved.myConfigurations;
				myCurrentConfiguration = saved.myCurrentConfiguration;
			}
			catch (Exception)
			{
				myConfigurations = new AUMUrlConfiguration[0];
			}
			if (myConfigurations.Length == 0)
				AddConfiguration(new AUMUrlConfiguration("Default"));
		}

		[XmlElement("configuration")]
		public AUMUrlConfiguration[] Configurations
		{
			get { return myConfigurations; }
			set { myConfigurations = value == null ? new AUMUrlConfiguration[0] : value; }
		}

		[XmlAttribute("current")]
		public string CurrentConfiguration
		{
			get { return myCurrentConfiguration; }
			set { myCurrentConfiguration = value; }
		}

		/// <summary>The profile in use: the current one, else the first.</summary>
		[XmlIgnore]
		public AUMUrlConfiguration SelectedConfiguration
		{
			get
			{
				foreach (AUMUrlConfiguration config in myConfigurations)
					if (config.Name == myCurrentConfiguration)
						return config;
				return myConfigurations[0];
			}
		}

		/// <summary>Adds a profile, replacing one of the same name.</summary>
		public void AddConfiguration(AUMUrlConfiguration config)
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			foreach (AUMUrlConfiguration existing in myConfigurations)
				if (existing.Name != config.Name)
					list.Add(existing);
			list.Add(config);
			myConfigurations = (AUMUrlConfiguration[])list.ToArray(typeof(AUMUrlConfiguration));
		}

		public void SetCurrentConfiguration(string name)
		{
			myCurrentConfiguration = name;
		}

		[XmlIgnore]
		public string VersionURL { get { return SelectedConfiguration.VersionURL; } }

		[XmlIgnore]
		public string MetaManifestURL { get { return SelectedConfiguration.MetaManifestURL; } }

		[XmlIgnore]
		public string ManifestURL { get { return SelectedConfiguration.ManifestURL; } }

		[XmlIgnore]
		public string MaintenancePage { get { return SelectedConfiguration.MaintenancePage; } }
	}
}
