using System;
using System.IO;
using System.Security.Cryptography;

namespace org.fentetix.lorretix.bdtm.utilities
{
	/// <summary>
	/// File hashes as the manifests carry them: the Base64 text of the file's SHA-1.
	/// </summary>
	public class FileHasher
	{
		public static string hashFile(string path)
		{
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (SHA1 sha = SHA1.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(stream));
			}
		}

		/// <summary>True when the file exists and its hash is the expected one.</summary>
		public static bool compareHash(string path, string expectedHash)
		{
			if (!File.Exists(path))
				return false;
			return hashFile(path) == expectedHash;
		}
	}
}
