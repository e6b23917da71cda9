// Stand-in for ComponentOne C1Zip (a commercial zip library): the members that
// org.fentetix.lorretix.aum.dm.InstallFilesBase calls, handed on to SharpZipLib.
using System;
using System.Collections;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace C1.C1Zip
{
	/// <summary>A zip file opened for reading.</summary>
	public class C1ZipFile
	{
		private ZipFile myZip = null;
		private C1ZipEntryCollection myEntries = null;

		public C1ZipFile() {}

		public void Open(string path)
		{
			Close();
			myZip = new ZipFile(File.OpenRead(path));
			myEntries = new C1ZipEntryCollection(myZip);
		}

		public C1ZipEntryCollection Entries
		{
			get { return myEntries; }
		}

		public void Close()
		{
			if (myZip != null)
				myZip.Close();
			myZip = null;
			myEntries = null;
		}
	}

	/// <summary>The file entries of a zip file (folders are left out).</summary>
	public class C1ZipEntryCollection : IEnumerable
	{
		private readonly ZipFile myZip;

		internal C1ZipEntryCollection(ZipFile zip)
		{
			myZip = zip;
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList entries = new ArrayList();
			foreach (ZipEntry entry in myZip)
				if (entry.IsFile)
					entries.Add(new C1ZipEntry(myZip, entry));
			return entries.GetEnumerator();
		}

		/// <summary>Writes the entry named entryName to destination, making its folder.</summary>
		public void Extract(string entryName, string destination)
		{
			ZipEntry entry = myZip.GetEntry(entryName);
			if (entry == null)
				throw new FileNotFoundException("No entry " + entryName + " in the zip file.");
			string folder = Path.GetDirectoryName(Path.GetFullPath(destination));
			Directory.CreateDirectory(folder);
			using (Stream input = myZip.GetInputStream(entry))
			using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write))
				input.CopyTo(output);
		}
	}

	/// <summary>One file in a zip file.</summary>
	public class C1ZipEntry
	{
		private readonly ZipFile myZip;
		private readonly ZipEntry myEntry;

		internal C1ZipEntry(ZipFile zip, ZipEntry entry)
		{
			myZip = zip;
			myEntry = entry;
		}

		public string FileName
		{
			get { return myEntry.Name; }
		}

		public long SizeUncompressed
		{
			get { return myEntry.Size; }
		}

		/// <summary>Unpacks the entry and checks it against the CRC-32 the zip file keeps for it.</summary>
		public bool CheckCRC32()
		{
			Crc32 crc = new Crc32();
			byte[] buffer = new byte[65536];
			try
			{
				using (Stream input = myZip.GetInputStream(myEntry))
				{
					int read;
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						crc.Update(new ArraySegment<byte>(buffer, 0, read));
				}
			}
			catch (ZipException)
			{
				return false;
			}
			return myEntry.HasCrc && crc.Value == myEntry.Crc;
		}
	}
}
