using System;
using System.IO;

namespace org.fentetix.lorretix.bdtm.utilities
{
	public class FileUtilities
	{
		/// <summary>Deletes a file or a whole folder tree, clearing read-only attributes first.</summary>
		public static void deleteAggressive(string path)
		{
			if (Directory.Exists(path))
			{
				foreach (string file in Directory.GetFiles(path))
					deleteFileAggressive(file);
				foreach (string dir in Directory.GetDirectories(path))
					deleteAggressive(dir);
				new DirectoryInfo(path).Attributes = FileAttributes.Normal;
				Directory.Delete(path, false);
			}
			else
			{
				deleteFileAggressive(path);
			}
		}

		/// <summary>Deletes a file even when it is read-only, hidden or system.</summary>
		public static void deleteFileAggressive(string path)
		{
			if (File.Exists(path))
			{
				File.SetAttributes(path, FileAttributes.Normal);
				File.Delete(path);
			}
		}

		/// <summary>Adds attributes to a file, or to a folder and, if recursive, all below it.</summary>
		public static void setFileAttribute(string path, FileAttributes attributes, bool recursive)
		{
			changeAttribute(path, attributes, true, recursive);
		}

		/// <summary>Removes attributes from a file, or from a folder and, if recursive, all below it.</summary>
		public static void removeFileAttribute(string path, FileAttributes attributes, bool recursive)
		{
			changeAttribute(path, attributes, false, recursive);
		}

		private static void changeAttribute(string path, FileAttributes attributes, bool add, bool recursive)
		{
			FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			info.Attributes = add ? (info.Attributes | attributes) : (info.Attributes & ~attributes);
			if (recursive && info is DirectoryInfo)
			{
				foreach (FileSystemInfo child in ((DirectoryInfo)info).GetFileSystemInfos())
					changeAttribute(child.FullName, attributes, add, true);
			}
		}

		/// <summary>Free bytes for this user, total bytes and total free bytes of the drive holding path.</summary>
		public static void getFreeDiskSpace(string path, out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes)
		{
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
			freeBytesAvailable = drive.AvailableFreeSpace;
			totalBytes = drive.TotalSize;
			totalFreeBytes = drive.TotalFreeSpace;
		}
	}
}
