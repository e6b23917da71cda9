using System;
using jabber;
using jabber.client;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.client;
using org.fentetix.lorretix.exceptions;

using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Converts a JID (a XMPP specific identifier) into a simpler structure.
	/// </summary>
	public class JabberEntity
	{
		/// <summary>
		/// Bare user name.
		/// Example: user@server
		/// </summary>
		private string myBare;
		/// <summary>
		/// Short identifier name.
		/// Example: in for incident, user for user
		/// </summary>
		private string myName;
		/// <summary>
		/// Server this user intersects with.
		/// </summary>
		private string myServer;
		/// <summary>
		/// Resource of this particular login.
		/// </summary>
		private string myResource;
		/// <summary>
		/// A boolean to indicate if this is a group chat entity.
		/// If true then user attribute is the name of the group.
		/// </summary>
		private bool myIsGroupChat;

		/// <summary>
		/// A boolean value to indicate if this is an incident group chat room.
		/// Incident chat roomnames will start with 'in'
		/// </summary>
		private bool myIsIncidentChat;

		/// <summary>
		/// exchange error message value mapping
		/// </summary>
		private bool myIsErrorMessage;

		/// <summary>
		/// Constructor to get a object out of a JID and a MessageType.
		/// MessageType is used to discern if we are dealing with a group chat or
		/// individual chat
		/// </summary>
		/// <param name="jid">Bare name of root jabber person</param>
		public JabberEntity (JID jid, MessageType messageType)
		{
			// The user part decides group chat naming. For a group message, Username comes from
			// the resource (the sender's room nick), and GroupName comes from the user part (the
			// room).
			this.myBare = jid.Bare;
			this.myName = jid.User;
			this.myServer = jid.Server;
			this.myResource = jid.Resource;

			// group chat, then type will be MessageType.groupchat
			// one-to-one chat, then type will be MessageType.chat
			// see jabber.protocol.client.MessageType
			this.myIsGroupChat = messageType == MessageType.groupchat;

			// incident chat rooms start with the pattern ^in
			this.myIsIncidentChat = this.myIsGroupChat && this.myBare.StartsWith("in");

			// error message
			this.myIsErrorMessage = messageType == MessageType.error;
		}

		/// <summary>
		/// Builds a placeholder entity on server "localhost" for server-origin errors. Its Bare
		/// ends in "/" because the resource is empty.
		/// </summary>
		private JabberEntity (String username)
		{
			this.myBare = username + "@localhost/";
			this.myName = username;
			this.myServer = "localhost";
			this.myResource = "";
			this.myIsGroupChat = false;
			this.myIsIncidentChat = false;
			myIsErrorMessage = false;
		}

		/// <summary>
		/// Constructor to get a object out of a Bare JID w/o resource
		/// MessageType is used to discern if we are dealing with a group chat or
		/// individual chat.
		/// </summary>
		/// <param name="bareJid">Root jid without resource</param>
		public static JabberEntity CreateJabberEntityFromBareJID (string bareJid, bool isGroupChat)
		{
			// parse it out into it individual parts
			JID jid = new JID (bareJid);

            MessageType messageType = MessageType.chat;
            if (isGroupChat)
            {
                messageType = MessageType.groupchat;
            }

            JabberEntity retVal = new JabberEntity(jid, messageType);

			return retVal;

		}

		public static JabberEntity CreateServerErrorJabberEntity ()
		{
			// The name here matches the literal returned by Username for error messages; keep the
			// two in step.
			JabberEntity retVal = new JabberEntity ("Messaging Server");
			return retVal;
		}

		/// <summary>
		/// The unique id for a person.
		/// </summary>
		public string Username
		{
			get
			{
				// Group chat is checked first, so a group error message reports its resource and
				// not "Messaging Server".
				if (myIsGroupChat)
				{
					return myResource;
				}
				else
				{
					if (IsErrorMessage)
					{
						return "Messaging Server";
					}
					else
					{
						return myName;
					}
				}
			}
		}

		/// <summary>
		/// The person's connected resource (i.e. Laptop, Desktop, Cell, ...)
		/// </summary>
		public string Resource
		{
			get
			{
				return myResource;
			}
		}

		/// <summary>
		/// The bare username.
		/// Example: xxx@yyy.zzz.yyy
		/// </summary>
		public string Bare
		{
			get
			{
				return myBare;
			}
		}

		/// <summary>
		/// The jabber server that this user belongs to.
		/// </summary>
		public string Server
		{
			get
			{
				return myServer;
			}
		}

		public string UniqueID
		{
			get
			{
				return myName;
			}
		}

		/// <summary>
		/// If this is a group message.
		/// </summary>
		public bool IsGroupChat
		{
			get
			{
				return myIsGroupChat;
			}
		}

		/// <summary>
		/// If this is an incident group chat message.
		/// </summary>
		public bool IsIncidentChat
		{
			get
			{
				return myIsIncidentChat;
			}
		}

		/// <summary>
		/// Convienent property to check if a message came from the server, in form of a system message.
		/// </summary>
		public bool IsErrorMessage
		{
			get
			{
				return myIsErrorMessage;
			}
		}

		/// <summary>
		/// The name of the group.
		/// </summary>
		public string GroupName
		{
			get
			{
				if (myIsGroupChat)
				{
					return myName;
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Equality and hashing use only UniqueID, the user part. Two entities on different
		/// servers, or a room and a user with the same name, compare equal. A null user part makes
		/// GetHashCode throw.
		/// </summary>
		public override bool Equals(object obj)
		{
			JabberEntity en = obj as JabberEntity;

			if (en == null)
			{
				return false;
			}

			return en.UniqueID == this.UniqueID;
		}

		public override int GetHashCode()
		{
			return this.UniqueID.GetHashCode ();
		}
	}
}
