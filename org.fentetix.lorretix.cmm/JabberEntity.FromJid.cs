/*
 * Wraps a Jabber address together with the type of message it came with, and exposes its parts and
 * flags for group chat, incident chat and error messages. Username chooses the display name from
 * those flags. Equality and hashing use only the user part of the address.
 */
using System;
using jabber;
using jabber.protocol.client;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Represents the sender or recepient of a Jabber message.
	/// </summary>
	public partial class JabberEntity
	{
		private string myBare;
		private string myName;
		private string myServer;
		private string myResource;
		private bool myIsGroupChat;
		private bool myIsIncidentChat;
		private bool myIsErrorMessage;

		public JabberEntity(JID jid, MessageType messageType)
		{
			myBare = jid.Bare;
			myName = jid.User;
			myServer = jid.Server;
			myResource = jid.Resource;
			myIsGroupChat = (messageType == MessageType.groupchat);
			// An incident chat is a group chat whose bare JID begins with "in", for example a bare
			// JID of "in42@server".
			myIsIncidentChat = (myIsGroupChat) && (myBare.StartsWith("in"));
			myIsErrorMessage = (messageType == MessageType.error);
			myUserName = myName;
		}

		/// <summary>
		/// Builds a local entity with server "localhost", an empty resource and every flag false.
		/// </summary>
		private JabberEntity(string username, bool serverError)
		{
			myBare = username + "@localhost/";
			myName = username;
			myServer = "localhost";
			myResource = "";
			myIsGroupChat = false;
			myIsIncidentChat = false;
			myIsErrorMessage = false;
		}

		public static JabberEntity CreateJabberEntityFromBareJID(string bareJid, bool isGroupChat)
		{
			JID jid = new JID(bareJid);
			MessageType type = MessageType.chat;
			if(isGroupChat)
			{
				type = MessageType.groupchat;
			}
			JabberEntity entity = new JabberEntity(jid, type);
			return entity;
		}

		public static JabberEntity CreateServerErrorJabberEntity()
		{
			JabberEntity entity = new JabberEntity("Messaging Server", true);
			return entity;
		}
		
		/// <summary>
		/// In a group chat the resource part is the sender's name inside the room. Error messages
		/// show "Messaging Server" as the sender. Otherwise the user part is returned.
		/// </summary>
		public string Username
		{
			get
			{
				if(myIsGroupChat)
				{
					return myResource;
				}
				else
				{ 
					if (IsErrorMessage) return "Messaging Server";
					else return myName;
				}
			}
		}

		public string Resource
		{
			get { return myResource; }
		}

		public string Bare
		{
			get { return myBare; }
		}

		public string Server
		{
			get { return myServer; }
		}

		public string UniqueID
		{
			get { return myName; }
		}

		public bool IsGroupChat
		{
			get { return myIsGroupChat; }
		}

		public bool IsIncidentChat
		{
			get { return myIsIncidentChat; }
		}

		public bool IsErrorMessage
		{
			get { return myIsErrorMessage; }
		}

		public string GroupName
		{
			get 
			{
				if(myIsGroupChat)
				{
					return myName; // on a group chat, the "username" is really a group name
				}
				return null;
			}
		}

		/// <summary>
		/// Two entities are equal when their user parts match, whatever their server, resource or
		/// flags. A room and a user with the same user part therefore compare equal.
		/// </summary>
		public override bool Equals(object obj) {
			JabberEntity thatEntity = obj as JabberEntity;
			if(thatEntity == null) {
				return false;
			}
			return thatEntity.UniqueID == this.UniqueID;
		}
		/// <summary>
		/// Hashes the same user part that Equals compares, so hash-based collections stay
		/// consistent with equality.
		/// </summary>
		public override int GetHashCode() {
			return this.UniqueID.GetHashCode();
		}
	}
}
