/*
 * Reads signed manifests and describes their XML shape. SignedManifestManagerBase holds one shared
 * SignedSerializer whose RSA public key is loaded lazily, and both parse paths, from a file path
 * or from a byte array, load the key before passing data to the serializer's signed
 * deserialization. Raw manifest bytes can also be read from and written to disk unchanged.
 * SimplifiedManifest is the XML root with a version, minimum and maximum versions and two
 * DownloadFilesList sections, update and staging, each holding a base location, a priority and a
 * FileEntryList.
 */
using System;
using org.fentetix.lorretix.bdtm.utilities;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
namespace org.fentetix.lorretix.bdtm.manifest
{
	#region Manifest Classes

	public class SignedManifestManagerBase
	{
		protected SignedManifestManagerBase(){}

		/// <summary>
		/// Static, so every caller and subclass shares one serializer and one key; loadKey and
		/// clearKey change it for all of them.
		/// </summary>
		protected static SignedSerializer mySerializer = new SignedSerializer();
		/// <summary>
		/// Lets loadKey parse the key once until clearKey resets it.
		/// </summary>
		private static bool myKeyLoaded = false;
		/// <summary>
		/// Uses the built-in key unless the setting is non-empty; an empty value is ignored and the
		/// built-in key stays.
		/// </summary>
		protected static void loadKey()
		{
			if(myKeyLoaded == false)
			{
				string pubKey = "<RSAKeyValue>" + 
					"<Modulus>vyuWYgcwVAl9lwpOgua+ND33Xw0DEY6mMhFABIqQIL6NtSweWAd3WG56ten0p89BESO2oCWTZPWyfLl+THbs1KNLx7HqdENAZyVcCcCcYWn49d7MmPXYkGLkK5cNw1HtC35zSuvMCYcbLq8js7HP1Hym7U1PZ0eQsRiK7UU380U=</Modulus>"+ 
					"<Exponent>AQAB</Exponent>"+
					"</RSAKeyValue>";
				// The running program's .config may name the key its manifests are signed with.
				string configuredKey = System.Configuration.ConfigurationManager.AppSettings["manifestPublicKey"];
				if(configuredKey != null && configuredKey.Length > 0)
					pubKey = configuredKey;
				mySerializer.setRSAKeyFromXMLString(pubKey);
				// Set only after setRSAKeyFromXMLString returns, so if that call throws the flag
				// stays false and the next call tries again.
				myKeyLoaded = true;
			}
		}
		/// <summary>
		/// After this the next load call reads the setting and sets the key again.
		/// </summary>
		protected static void clearKey()
		{
			mySerializer.clear();
			myKeyLoaded = false;
		}

		/// <summary>
		/// loadKey must run before deserializing; the cast throws if the result is not a
		/// SimplifiedManifest.
		/// </summary>
		public static SimplifiedManifest loadLocalSimplifiedManifest(string path)
		{
			SimplifiedManifest man = null;
			loadKey();
			man = (SimplifiedManifest)
				mySerializer.SignedDeSerializeObj(
				path, typeof(SimplifiedManifest));
			return man;
		}

		/// <summary>
		/// FileShare.None makes other opens of the file fail while it is being read.
		/// </summary>
		public static byte[] loadLocalManifestData(string path)
		{
			FileStream inStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
			byte[] data;
			try
			{
 				// read everything to memory
				long fileLen = inStream.Length;
				Int32 lastReadLen = 0, bytesRead = 0;
				data = new byte[fileLen];
				do
				{
					// Read may return fewer bytes than asked: if the first call returns 4096 of
					// 10000, the next asks for 5904 at offset 4096; a return of 0 ends the loop,
					// leaving any unread tail as zeros.
					lastReadLen = inStream.Read(data, bytesRead, (Int32)(fileLen - bytesRead));
					bytesRead += lastReadLen;
				}while((lastReadLen != 0) && (bytesRead < fileLen));
			}
			finally
			{
				inStream.Close();
			}
			return data;
		}

		public static void saveLocalManifestData(string path, byte[] data)
		{
			// FileMode.Create truncates an existing file before the bytes are written.
			FileStream outStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			try
			{
				outStream.Write(data, 0, data.Length);
			}
			finally
			{
				outStream.Close();
			}
		}

		/// <summary>
		/// Same path as loadLocalSimplifiedManifest but over in-memory bytes, such as those from
		/// loadLocalManifestData; the stream is closed even when deserialization throws.
		/// </summary>
		public static SimplifiedManifest parseSimplifiedManifest(byte[] data)
		{
			MemoryStream inStream = new MemoryStream(data);
			try
			{
				loadKey();
				return (SimplifiedManifest)
					mySerializer.SignedDeSerializeObj(
					inStream, typeof(SimplifiedManifest));
			}
			finally
			{
				inStream.Close();
			}
		}
	}


	[Serializable]
	[XmlRoot("fileList")]
	public class DownloadFilesList
	{
		#region Fields
		private string myFileBaseLocation = string.Empty;
		private SimplifiedManifest.BG_JOB_PRIORITY myDownloadPriority = SimplifiedManifest.BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED;
		/// <summary>
		/// Created here because Files has no setter.
		/// </summary>
		private FileEntryList myFileList = new FileEntryList();
		#endregion
		#region Attributes
		[System.Xml.Serialization.XmlAttribute("base")]
		public string FileBaseLocation
		{
			get{return myFileBaseLocation;}
			set{myFileBaseLocation = value;}
		}

		[XmlAttribute("downloadPriority")]
		public SimplifiedManifest.BG_JOB_PRIORITY DownloadPriority
		{
			get{return myDownloadPriority;}
			set{myDownloadPriority = value;}
		}
		#endregion

		#region Sub Elements
		/// <summary>
		/// Getter-only, so XmlSerializer fills this existing list through FileEntryList.Add and the
		/// indexer instead of replacing it.
		/// </summary>
		[System.Xml.Serialization.XmlElement("files")]
		public FileEntryList Files
		{
			get{return myFileList;}
		}
		#endregion
	}

	[Serializable()]
	public class FileEntryList: ICollection
	{
		#region Fields
		/// <summary>
		/// Initial capacity 3; the ArrayList grows as entries are added.
		/// </summary>
		private ArrayList myList = new ArrayList(3);
		#endregion
		#region Indexers
		public FileEntry this[int index]
		{
			get{return ((FileEntry) myList[index]);}
		}
		#endregion
		#region ICollection implementation
		public bool IsSynchronized
		{
			get{return false;}
		}

		public int Count
		{
			get{return myList.Count;}
		}

		public void CopyTo(Array array, int index)
		{
			myList.CopyTo(array, index);
		}

		public object SyncRoot
		{
			// The wrapper itself serves as the lock object.
			get{return this;}
		}

		#endregion
		#region IEnumable implementation
		public System.Collections.IEnumerator GetEnumerator()
		{
			return myList.GetEnumerator();
		}
		#endregion
		public void Add(FileEntry newEntry)
		{
			myList.Add(newEntry);
		}

		public bool Contains(FileEntry findEntry)
		{
			return myList.Contains(findEntry);
		}
	}

	[Serializable()]
	[XmlRoot("Manifest")]
	public class SimplifiedManifest
	{
		/// <summary>
		/// BG_JOB_PRIOIRTY_UNSPECIFIED (4) is the default priority for both entries and file lists.
		/// </summary>
		public enum BG_JOB_PRIORITY
		{
			BG_JOB_PRIORITY_FOREGROUND = 0,
			BG_JOB_PRIORITY_HIGH = 1,
			BG_JOB_PRIORITY_NORMAL = 2,
			BG_JOB_PRIORITY_LOW = 3,
			BG_JOB_PRIOIRTY_UNSPECIFIED = 4,
		};


		#region Fields

		private ApplicationVersion myVersion = new ApplicationVersion(0,0,0,0);
		private ApplicationVersion myMinimumVersion = ApplicationVersion.NULL_VERSION;
		private ApplicationVersion myMaximumVersion = ApplicationVersion.NULL_VERSION;
		/// <summary>
		/// Both lists exist from construction, so a manifest without an update or staging element
		/// still yields empty lists.
		/// </summary>
		private DownloadFilesList myUpdateList = new DownloadFilesList();
		private DownloadFilesList myStagingList = new DownloadFilesList();

		#endregion

		public SimplifiedManifest(){}

		#region Sub Properties

		[XmlElement("version")]
		public ApplicationVersion Version
		{
			get{return myVersion;}
			set{myVersion = value;}
		}

		[XmlElement("minimumVersion")]
		public ApplicationVersion MinimumVersion
		{
			get{return myMinimumVersion;}
			set{myMinimumVersion = value;}
		}

		[XmlElement("maximumVersion")]
		public ApplicationVersion MaximumVersion
		{
			get{return myMaximumVersion;}
			set{myMaximumVersion = value;}
		}

		[XmlElement("update")]
		public DownloadFilesList UpdateList
		{
			get{return myUpdateList;}
			set{myUpdateList = value;}
		}

		[XmlElement("staging")]
		public DownloadFilesList StagingList
		{
			get{return myStagingList;}
			set{myStagingList = value;}
		}
		#endregion
	}
	#endregion
}
