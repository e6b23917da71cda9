using System;
using jabber.protocol.client;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Envelopes internal jabber message both one-to-one and group chat.
	/// </summary>
	public class JabberMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Message originator.
		/// </summary>
		private JabberEntity myFromEntity;

		/// <summary>
		/// Text of inbound message.
		/// </summary>
		private string myMessage;

		/// <summary>
		/// Is this a group chat or a one-to-one chat.
		/// </summary>
		private bool myIsGroupChat;

		/// <summary>
		/// A boolean value to indicate if this is an incident group chat room.
		/// Incident chat roomnames will start with 'in'
		/// </summary>
		private bool myIsIncidentChat;

		/// <summary>
		/// Time stamp of message.
		/// Eg. current time.
		/// </summary>
		private DateTime myTimeStamp;

		/// <summary>
		/// true if message came from JabberServer.CheckForMyUserOnServer
		/// </summary>
		private bool myIsMemberListMessage;

		/// <summary>
		/// Constructor to create an object with a JabberMessage as payload.
		/// </summary>
		/// <param name="message">Jabber message being bound to this message object.</param>
		public JabberMessageEventArgs (jabber.JID from, string message, MessageType type, DateTime timeStamp, bool isMemberListMessage)
		{
			// The entity is built from the same type, so its flags match the ones computed below.
			this.myFromEntity = new JabberEntity(from, type);
			this.myMessage = message;

			// group chat, then type will be MessageType.groupchat
			// one-to-one chat, then type will be MessageType.chat
			// see jabber.protocol.client.MessageType
			this.myIsGroupChat = type == MessageType.groupchat;
			
			// incident chat rooms start with the pattern ^in
			this.myIsIncidentChat = this.myIsGroupChat && from.Bare.StartsWith("in");

			this.myTimeStamp = timeStamp;
			this.myIsMemberListMessage = isMemberListMessage;
		}

		/// <summary>
		/// Returns JabberEntity from JabberMessage.
		/// </summary>
		public JabberEntity FromEntity
		{
			get
			{
				return myFromEntity;
			}
		}

		/// <summary>
		/// If the message came from a groupchat, then the value will be from the resource section.
		/// Otherwise, if is a one-to-one chat, then it will return the username.
		/// </summary>
		public string FromUser
		{
			get
			{
				// For group chat this is the sender's room nick. Otherwise it is the user part, or
				// "Messaging Server" for an error message.
				if (myIsGroupChat)
				{
					return myFromEntity.Resource;
				}
				else
				{
					return myFromEntity.Username;
				}
			}
		}

		/// <summary>
		/// Text of the inbound message.
		/// </summary>
		public string Message
		{
			get
			{
				return myMessage;
			}
		}

		/// <summary>
		/// Is this a group chat message?
		/// </summary>
		public bool IsGroupChat
		{
			get
			{
				return myIsGroupChat;
			}
		}

		/// <summary>
		/// Is this an incident group chat message?
		/// </summary>
		public bool IsIncidentChat
		{
			get
			{
				return myIsIncidentChat;
			}
		}

		/// <summary>
		/// Time stamp of the message.
		/// </summary>
		public DateTime TimeStamp
		{
			get
			{
				return myTimeStamp;
			}
		}

		public bool IsMemberListMessage
		{
			get
			{
				return myIsMemberListMessage;
			}
		}
	}
}
