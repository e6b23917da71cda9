/*
 * Describes one file in a download manifest: a source name, hash and size, an optional destination
 * with its own hash and size, temporary and overwrite flags, a download priority and two
 * timestamps. Every property maps to an XML attribute, so XmlSerializer writes an entry as a
 * single element. The final helpers pick destination values when they are set and source values
 * otherwise, and Clone copies all fields into a new instance.
 */
using System;
using org.fentetix.lorretix.bdtm.utilities;
namespace org.fentetix.lorretix.bdtm.manifest
{
	[Serializable()]
	public class FileEntry : ICloneable
	{
		private string myName = string.Empty;
		private string myHash = string.Empty;
		private long mySize = -1;
		/// <summary>
		/// An empty string means no destination; finalName and finalHash compare against
		/// string.Empty, so a null here counts as a destination and is returned.
		/// </summary>
		private string myDestination = string.Empty;
		private string myDestinationHash = string.Empty;
		/// <summary>
		/// -1 means no destination size; finalSize falls back to Size while this stays -1.
		/// </summary>
		private long myDestinationSize = -1;
		private bool myIsTemporary = false;
		private bool myOverwrite = true;
		private SimplifiedManifest.BG_JOB_PRIORITY myDownloadPriority
			= SimplifiedManifest.BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED;
		/// <summary>
		/// DateTime.MinValue is the default until a time is assigned.
		/// </summary>
		private DateTime myCreationTime = DateTime.MinValue;
		private DateTime myLastModificationTime = DateTime.MinValue;


		#region Constructors

		/// <summary>
		/// XmlSerializer needs this parameterless constructor; fields keep their initializer
		/// defaults.
		/// </summary>
		public FileEntry() {}

		public FileEntry(string name, string hash, long size,
			string dest, string destHash, long destSize,
			bool temporary, bool overwrite)
		{
			myName = name;
			myHash = hash;
			mySize = size;
			myDestination = dest;
			myDestinationHash = destHash;
			myDestinationSize = destSize;
			myIsTemporary = temporary;
			myOverwrite = overwrite;
		}

		/// <summary>
		/// Runs the eight-argument constructor first, then sets the priority; entries built without
		/// it keep BG_JOB_PRIOIRTY_UNSPECIFIED.
		/// </summary>
		public FileEntry(string name, string hash, long size,
			string dest, string destHash, long destSize,
			bool temporary, bool overwrite, SimplifiedManifest.BG_JOB_PRIORITY priority):this(name, hash, size, dest, destHash, destSize, temporary, overwrite)
		{
			myDownloadPriority = priority;
		}

        #endregion

        #region Properties

        [System.Xml.Serialization.XmlAttribute("name")]
		public string Name
		{
			get{return myName;}
			set{myName = value;}
		}

		[System.Xml.Serialization.XmlAttribute("hash")]
		public string Hash
		{
			get{return myHash;}
			set{myHash = value;}
		}


		[System.Xml.Serialization.XmlAttribute("size")]
		public long Size
		{
			get{
				return mySize;
			}
			set{
				mySize = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute("destination")]
		public string Destination
		{
			get{return myDestination;}
			set{myDestination = value;}
		}

		[System.Xml.Serialization.XmlAttribute("destinationHash")]
		public string DestinationHash
		{
			get{return myDestinationHash;}
			set{myDestinationHash = value;}
		}

		[System.Xml.Serialization.XmlAttribute("destinationSize")]
		public long DestinationSize
		{
			get{return myDestinationSize;}
			set{myDestinationSize = value;}
		}

		[System.Xml.Serialization.XmlAttribute("isTemporary")]
		public bool IsTemporary
		{
			get{return myIsTemporary;}
			set{myIsTemporary = value;}
		}

		[System.Xml.Serialization.XmlAttribute("overwrite")]
		public bool Overwrite
		{
			get{return myOverwrite;}
			set{myOverwrite = value;}
		}

		[System.Xml.Serialization.XmlAttribute("priority")]
		public SimplifiedManifest.BG_JOB_PRIORITY DownloadPriority
		{
			get{return myDownloadPriority;}
			set{myDownloadPriority = value;}
		}

		[System.Xml.Serialization.XmlAttribute("creationTime")]
		public DateTime CreationTime
		{
			get
			{
				return myCreationTime;
			}
			set
			{
				myCreationTime = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute("lastModTime")]
		public DateTime LastModificationTime
		{
			get
			{
				return myLastModificationTime;
			}
			set
			{
				myLastModificationTime = value;
			}
		}
		#endregion

		#region Utilities
		/// <summary>
		/// Example: Name "a.dll" with Destination "bin/a.dll" gives "bin/a.dll"; with Destination
		/// empty it gives "a.dll".
		/// </summary>
		public string finalName()
		{
			if(Destination != string.Empty) return Destination;
			return Name;
		}

		/// <summary>
		/// Tests Destination, not DestinationHash, so an entry with a destination but an empty
		/// DestinationHash returns an empty string.
		/// </summary>
		public string finalHash()
		{
			if(Destination != string.Empty) return DestinationHash;
			return Hash;
		}

		/// <summary>
		/// Tests the size sentinel rather than Destination: Size 100 with DestinationSize -1 gives
		/// 100, with DestinationSize 80 gives 80.
		/// </summary>
		public long finalSize()
		{
			if(DestinationSize != -1)return DestinationSize;
			return Size;
		}
		#endregion

		#region ICloneable implementation
		/// <summary>
		/// The timestamps are copied after construction because no constructor takes them; every
		/// field is a value type or a string, so the copy shares no mutable state.
		/// </summary>
		public object Clone()
		{
			FileEntry newEntry = new FileEntry(Name, Hash, Size, Destination, DestinationHash, DestinationSize, IsTemporary, Overwrite, DownloadPriority);
			newEntry.CreationTime = CreationTime;
			newEntry.LastModificationTime = LastModificationTime;
			return newEntry;
		}
		#endregion
	}
}
