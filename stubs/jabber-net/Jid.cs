// Replacement for the jabber-net XMPP library (not to be had here), written from the calls of
// the CMM (both versions) and the broker client: addresses, handler types and the names that
// these parts use. See StanzaStream.cs for the connection.
using System;

namespace stringprep.steps
{
	/// <summary>A character that may not stand in the part of an address it was found in.</summary>
	public class ProhibitedCharacterException : Exception
	{
		public ProhibitedCharacterException(string message) : base(message) {}
	}
}

namespace bedrock
{
	public delegate void ObjectHandler(object sender);
	public delegate void ExceptionHandler(object sender, Exception ex);
	public delegate void TextHandler(object sender, string txt);
}

namespace jabber
{
	/// <summary>An address that cannot be read as user@server/resource.</summary>
	public class JIDFormatException : Exception
	{
		public JIDFormatException(string message) : base(message) {}
	}

	/// <summary>An XMPP address, user@server/resource; user and server are kept in lower case.</summary>
	public class JID : IComparable
	{
		private const string PROHIBITED_IN_USER = " \"&'/:<>@";
		private string myUser, myServer, myResource;

		public JID(string jid)
		{
			if (jid == null)
				throw new JIDFormatException("No address given.");
			string rest = jid;
			int slash = rest.IndexOf('/');
			if (slash >= 0)
			{
				myResource = rest.Substring(slash + 1);
				rest = rest.Substring(0, slash);
			}
			int at = rest.IndexOf('@');
			if (at >= 0)
			{
				myUser = prepareUser(rest.Substring(0, at));
				rest = rest.Substring(at + 1);
			}
			myServer = prepareServer(rest);
		}

		public JID(string user, string server, string resource)
		{
			myUser = user == null ? null : prepareUser(user);
			myServer = prepareServer(server);
			myResource = resource;
		}

		private static string prepareUser(string user)
		{
			foreach (char c in user)
				if (PROHIBITED_IN_USER.IndexOf(c) >= 0 || char.IsControl(c))
					throw new stringprep.steps.ProhibitedCharacterException("Character '" + c + "' is not allowed in the user part of an address.");
			return user.ToLowerInvariant();
		}

		private static string prepareServer(string server)
		{
			if (server == null || server.Length == 0)
				throw new JIDFormatException("An address needs a server.");
			foreach (char c in server)
				if (char.IsWhiteSpace(c) || c == '@' || c == '/')
					throw new JIDFormatException("Not a server name: " + server);
			return server.ToLowerInvariant();
		}

		public string User { get { return myUser; } set { myUser = value == null ? null : prepareUser(value); } }
		public string Server { get { return myServer; } set { myServer = prepareServer(value); } }
		public string Resource { get { return myResource; } set { myResource = value; } }

		/// <summary>The address without its resource.</summary>
		public string Bare
		{
			get { return myUser == null ? myServer : myUser + "@" + myServer; }
		}

		public override string ToString()
		{
			return myResource == null ? Bare : Bare + "/" + myResource;
		}

		public override bool Equals(object obj)
		{
			JID other = obj as JID;
			if (other == null && obj is string)
				other = new JID((string)obj);
			return other != null && other.ToString() == ToString();
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public int CompareTo(object obj)
		{
			return string.CompareOrdinal(ToString(), obj == null ? null : obj.ToString());
		}

		public static implicit operator JID(string jid)
		{
			return jid == null ? null : new JID(jid);
		}

		public static implicit operator string(JID jid)
		{
			return jid == null ? null : jid.ToString();
		}

		public static bool operator ==(JID a, JID b)
		{
			if ((object)a == null)
				return (object)b == null;
			return a.Equals(b);
		}

		public static bool operator !=(JID a, JID b)
		{
			return !(a == b);
		}
	}
}
