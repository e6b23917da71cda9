/*
 * Holds a four-part version that parses from text, compares part by part and serializes its parts
 * as XML attributes. Equality, hashing and the operators all go through CompareTo, so they order
 * and match versions the same way.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace org.fentetix.lorretix.bdtm.utilities
{
	/// <summary>
	/// A four part version a.b.c.d with value equality and ordering. It is also the root element of
	/// the signed version file.
	/// </summary>
	[Serializable]
	[XmlRoot("ApplicationVersion")]
	public class ApplicationVersion : IComparable
	{
		/// <summary>
		/// 0.0.0.0, the version of nothing installed; as a manifest bound it means "no bound".
		/// </summary>
		public static readonly ApplicationVersion NULL_VERSION = new ApplicationVersion(0, 0, 0, 0);

		private int myMajor, myMinor, myBuild, myRevision;

		/// <summary>
		/// XmlSerializer needs this public parameterless constructor; the parts stay 0 until the
		/// attribute setters fill them.
		/// </summary>
		public ApplicationVersion() {}

		public ApplicationVersion(int major, int minor, int build, int revision)
		{
			myMajor = major;
			myMinor = minor;
			myBuild = build;
			myRevision = revision;
		}

		/// <summary>Parses "a.b.c.d"; missing parts are 0.</summary>
		public ApplicationVersion(string version)
		{
			// An empty or non-numeric part, as in "1..2", makes int.Parse throw.
			string[] parts = version.Trim().Split('.');
			if (parts.Length > 4)
				throw new FormatException("Not a version: " + version);
			// Slots without a part stay 0, so "3.1" becomes 3.1.0.0.
			int[] values = new int[4];
			for (int i = 0; i < parts.Length; i++)
				values[i] = int.Parse(parts[i]);
			myMajor = values[0];
			myMinor = values[1];
			myBuild = values[2];
			myRevision = values[3];
		}

		public ApplicationVersion(FileVersionInfo info)
			: this(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) {}

		[XmlAttribute("major")]
		public int Major { get { return myMajor; } set { myMajor = value; } }

		[XmlAttribute("minor")]
		public int Minor { get { return myMinor; } set { myMinor = value; } }

		[XmlAttribute("build")]
		public int Build { get { return myBuild; } set { myBuild = value; } }

		[XmlAttribute("revision")]
		public int Revision { get { return myRevision; } set { myRevision = value; } }

		public int CompareTo(ApplicationVersion other)
		{
			if ((object)other == null)
				return 1;
			if (myMajor != other.myMajor) return myMajor.CompareTo(other.myMajor);
			if (myMinor != other.myMinor) return myMinor.CompareTo(other.myMinor);
			if (myBuild != other.myBuild) return myBuild.CompareTo(other.myBuild);
			return myRevision.CompareTo(other.myRevision);
		}

		int IComparable.CompareTo(object obj)
		{
			// An object that is not a version becomes null here, so it sorts below this one.
			return CompareTo(obj as ApplicationVersion);
		}

		public override bool Equals(object obj)
		{
			ApplicationVersion other = obj as ApplicationVersion;
			return (object)other != null && CompareTo(other) == 0;
		}

		public override int GetHashCode()
		{
			// All four parts are mixed in, so versions that CompareTo calls equal get equal
			// hashes.
			return ((myMajor * 397 ^ myMinor) * 397 ^ myBuild) * 397 ^ myRevision;
		}

		public override string ToString()
		{
			return myMajor + "." + myMinor + "." + myBuild + "." + myRevision;
		}

		/// <summary>
		/// The casts to object keep these null checks from calling this operator again.
		/// </summary>
		public static bool operator ==(ApplicationVersion a, ApplicationVersion b)
		{
			if ((object)a == null)
				return (object)b == null;
			return a.Equals(b);
		}

		public static bool operator !=(ApplicationVersion a, ApplicationVersion b)
		{
			return !(a == b);
		}

		/// <summary>
		/// The left operand must not be null, because CompareTo is called on it; a null right
		/// operand counts as lower.
		/// </summary>
		public static bool operator <(ApplicationVersion a, ApplicationVersion b)
		{
			return a.CompareTo(b) < 0;
		}

		public static bool operator >(ApplicationVersion a, ApplicationVersion b)
		{
			return a.CompareTo(b) > 0;
		}
	}
}
