/*
 * Keeps the list of files recorded in a diagnostic dump, with one record per file of what was
 * found on disk. InstalledFileInfoList stores entries in insertion order for indexing and
 * enumeration. It also keys each entry in a hashtable by its normalised name, so lookups ignore
 * case and slash direction. InstalledFileInfo gathers hash, size, version and times when built
 * from a path and decides whether the hash matches what the manifest expected. It formats itself
 * either as a seven-column list-view row or as a single log line.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
namespace org.fentetix.lorretix.aum.diagnostics
{
	[Serializable()]
	[XmlRoot("installedFiles")]
	public class InstalledFileInfoList: ICollection
	{
	    /// <summary>
	    /// The list and the table must stay in step; Add is the only member here that adds entries,
	    /// and it writes to both.
	    /// </summary>
	    private System.Collections.ArrayList myList          =   new System.Collections.ArrayList(3);
		private Hashtable myFileTable  = new Hashtable();

		public InstalledFileInfo this [int index]
		{
			get
			{
			    return (InstalledFileInfo)myList[index];
			}
		}

		#region ICollection Members
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public int Count
		{
			get
			{
				return myList.Count;
			}
		}

		public void CopyTo(Array array, int index)
		{
			myList.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get
			{
				return this;
			}
		}
		#endregion
		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
		  return myList.GetEnumerator();
		}
	    #endregion
		#region very important members
		public void Add(InstalledFileInfo newEntry)
		{
			myList.Add(newEntry);
			// Keys are lower-cased and backslashes become forward slashes, so Bin\App.DLL and
			// bin/app.dll share the key bin/app.dll. Hashtable.Add throws ArgumentException when a
			// second entry has the same key.
			myFileTable.Add(newEntry.Name.ToLower().Replace("\\", "/"), newEntry);
		}

		public bool Contains(InstalledFileInfo findEntry)
		{
			return myFileTable.Contains(findEntry.Name.ToLower().Replace("\\", "/"));
		}

		/// <summary>
		/// Uses the same normalisation as Add, which lets the directory walk's backslash paths
		/// match manifest names written with either slash.
		/// </summary>
		public bool Contains(string filename)
		{
			return myFileTable.Contains(filename.ToLower().Replace("\\", "/"));
		}
		#endregion

	}

	[Serializable()]
	public class InstalledFileInfo
	{
		private   string                    myName = string.Empty;
		private   string                    myHash = string.Empty;
		private   bool                      myInManifest = false;
		private   bool                      myHashMatches = false;
		private   bool                      myOverwrite = true;
		private   long                      myFileSize = 0;
		private   DateTime                  myCreationTime = DateTime.MinValue;
		private   DateTime                  myLastModificationTime = DateTime.MinValue;
		private   org.fentetix.lorretix.bdtm.utilities.ApplicationVersion   myFileVersion  = org.fentetix.lorretix.bdtm.utilities.ApplicationVersion.NULL_VERSION;

		public InstalledFileInfo()
		{
		}

		/// <summary>
		/// Takes data that has already been gathered; fileInfo is read at once for its length and
		/// times, so it must not be null.
		/// </summary>
		public InstalledFileInfo(string name, string hash, System.Diagnostics.FileVersionInfo fvi, System.IO.FileInfo fileInfo, bool matches, bool overwrite, bool inManifest)
		{
			myName            = name;
			myHash            = hash;
			myFileSize        = fileInfo.Length;
			myFileVersion     = new org.fentetix.lorretix.bdtm.utilities.ApplicationVersion(fvi);
			myCreationTime    = fileInfo.CreationTime;
			myLastModificationTime = fileInfo.LastWriteTime;
			myInManifest      = inManifest;
			myHashMatches     = matches;
			myOverwrite       = overwrite;
		}

		/// <summary>
		/// Reads everything from the file at fullFilePath. When the file is absent, the hash stays
		/// empty, the size zero, both times DateTime.MinValue and HashMatches false; getLVEntry
		/// relies on the empty hash to show the row as missing.
		/// </summary>
		public InstalledFileInfo(string name, string fullFilePath, string expectedHash, bool overwrite, bool inManifest)
		{
			myName            = name;
			myOverwrite       = overwrite;
			myInManifest      = inManifest;

			if(File.Exists(fullFilePath))
			{
				try
				{
				  myHash = org.fentetix.lorretix.bdtm.utilities.FileHasher.hashFile(fullFilePath);
				}
				catch(Exception)
				{
					// A hashing failure is recorded as text rather than thrown, so the size,
					// version and times below are still read for a file that exists but cannot be
					// hashed.
					myHash = "Not Readable";
				}

				System.IO.FileInfo fileInfo = new FileInfo(fullFilePath);
				myFileSize                  = fileInfo.Length;
				System.Diagnostics.FileVersionInfo fvi      = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullFilePath);
				myFileVersion               = new org.fentetix.lorretix.bdtm.utilities.ApplicationVersion(fvi);
				myCreationTime              = fileInfo.CreationTime;
				myLastModificationTime      = fileInfo.LastWriteTime;
				
                // An empty expected hash means there is nothing to compare against, which is how
                // the walk for extra files calls this; such a file counts as matching.
                if(expectedHash == string.Empty)
				{
					myHashMatches         = true;
				}
				else
				{
					myHashMatches           = (myHash == expectedHash);
				}
			}
			else
			{
				//anything false and zero length obvious means no data !
			}

		}
		#region public properties
		[XmlAttribute("name")]
		public string Name
		{
			get { return myName; }
			set { myName = value; }
		}
		[XmlAttribute("hash")]
		public string Hash
		{
			get { return myHash; }
			set { myHash = value; }
		}
		[XmlElement("fileSize")]
		public long FileSize
		{
			get { return myFileSize; }
			set { myFileSize = value; }
		}
		[XmlElement("fileVersion")]
		public org.fentetix.lorretix.bdtm.utilities.ApplicationVersion FileVersion
		{
			get { return myFileVersion; }
			set { myFileVersion = value; }
		}

		[XmlElement("creationTime")]
		public DateTime CreationTime
		{
			get { return myCreationTime; }
			set { myCreationTime = value; }
		}
		[XmlElement("lastModTime")]
		public DateTime LastModificationTime
		{
			get { return myLastModificationTime; }
			set { myLastModificationTime = value; }
		}
		[XmlElement("overwrite")]
		public bool Overwrite
		{
			get { return myOverwrite; }
			set { myOverwrite = value; }
		}
		[XmlElement("hashMatches")]
		public bool HashMatches
		{
			get { return myHashMatches; }
			set { myHashMatches = value; }
		}
		[XmlElement("inManifest")]
		public bool InManifest
		{
			get { return myInManifest; }
			set { myInManifest = value; }
		}
		#endregion
		#region public methods

        /// <summary>
        /// For an in-manifest file, gives True when the file matches or is marked not to be
        /// overwritten, otherwise False; files outside the manifest give N/a. Examples: Overwrite
        /// true and HashMatches false give False, while Overwrite false and HashMatches false give
        /// True *, the star marking a file that differs but is not overwritten.
        /// </summary>
        public string getMatchesString()
		{
			string hashed;

			if(myInManifest)
			{
				hashed = ((Overwrite == false) || (HashMatches == true)).ToString();
				
				if(Overwrite == false && HashMatches == false)
				{
					hashed += " *";
				}
			}
			else
			{
				hashed = "N/a";
			}
			
			return hashed;
		}

		/// <summary>
		/// Builds the seven cells Name, Hash, Matches, Size, Version, Created and Modified, in that
		/// order. The Version cell is empty when FileVersion equals NULL_VERSION, and an empty Hash
		/// yields a row reading File Missing with dashes and a zero size.
		/// </summary>
		public string[] getLVEntry() 
		{
			//to accomodate missing data..
			if(Hash != string.Empty)
			{
				if(FileVersion != org.fentetix.lorretix.bdtm.utilities.ApplicationVersion.NULL_VERSION)
				{
					return new string[] { Name,
											Hash,
											getMatchesString(),
											FileSize.ToString(),
											FileVersion.ToString(),
											CreationTime.ToShortDateString() + " " + CreationTime.ToShortTimeString(),
											LastModificationTime.ToShortDateString() + " " + LastModificationTime.ToShortTimeString()}; 
				}
				else
				{
					return new string[] { Name,
											Hash,
											getMatchesString(),
											FileSize.ToString(),
											string.Empty, 
											CreationTime.ToShortDateString() + " " + CreationTime.ToShortTimeString(),
											LastModificationTime.ToShortDateString() + " " + LastModificationTime.ToShortTimeString()}; 
				}
			}
			else
			{
				return new string[] { Name,
										" File Missing",
										"-",
										"0",
										"-", 
										"-",
										"-"} ; 
			}
		}

		/// <summary>
		/// Builds a space-separated log line; the word Overwrite appears only when Overwrite is
		/// true, and the matches text comes last.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(Name);
			sb.Append(" ");
			sb.Append(Hash);
			sb.Append(" ");
			sb.Append(FileSize.ToString());
			sb.Append(" ");
			sb.Append(FileVersion.ToString());
			sb.Append(" ");
			sb.Append(CreationTime.ToString());
			sb.Append(" ");
			sb.Append(LastModificationTime.ToString());
			if(Overwrite == true)
			{
				sb.Append(" ");
				sb.Append("Overwrite");
			}
			sb.Append(" ");
			sb.Append(getMatchesString());
			return sb.ToString();
		}
		#endregion
	}
}
