using System;
using System.IO;
using System.IO.Compression;

namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>A .gz file to unpack.</summary>
	public class GZipFile
	{
		private string myPath = null;
		private long myUncompressedLength = 0;

		public GZipFile() {}

		/// <summary>Opens path; its uncompressed length is read from the gzip trailer.</summary>
		public void Open(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				if (stream.Length < 18)
					throw new InvalidDataException(path + " is not a gzip file.");
				stream.Seek(-4, SeekOrigin.End);
				byte[] size = new byte[4];
				stream.Read(size, 0, 4);
				myUncompressedLength = BitConverter.ToUInt32(size, 0);
			}
			myPath = path;
		}

		/// <summary>The size of the unpacked file (modulo 4 GiB, as gzip keeps it).</summary>
		public long UncompressedLength
		{
			get { return myUncompressedLength; }
		}

		/// <summary>Unpacks the open file to destination.</summary>
		public void Extract(string destination)
		{
			using (FileStream input = File.OpenRead(myPath))
			using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
			using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write))
			{
				gzip.CopyTo(output);
			}
		}
	}
}
