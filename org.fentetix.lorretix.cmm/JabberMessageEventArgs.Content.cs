/*
 * Carries one received Jabber message: the sender as a JabberEntity, the text, its timestamp, and
 * flags for group chat, incident chat and member-list messages.
 */
using System;
using jabber;
using jabber.protocol.client;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Event args for a jabber (plugin) message event
	/// </summary>
	public partial class JabberMessageEventArgs : EventArgs
	{
		private JabberEntity myFromEntity;
		private string myMessage;
		private bool myIsGroupChat;
		private bool myIsIncidentChat;
		private bool myIsMemberListMessage;
		
		private DateTime myTimeStamp;

		public JabberMessageEventArgs(JID from, string message, MessageType type, DateTime timeStamp, bool isMemberListMessage)
		{
			myFromEntity = new JabberEntity(from, type);
			myMessage = message;
			myIsGroupChat = (type == MessageType.groupchat);
			// Applies the same rule as JabberEntity: a group chat whose bare JID starts with "in".
			myIsIncidentChat = (myIsGroupChat) && (from.Bare.StartsWith("in")) ;
			myTimeStamp = timeStamp;
			myIsMemberListMessage = isMemberListMessage;
			myFrom = from;
			myMessageType = type;
		}

		public JabberEntity FromEntity
		{
			get { return myFromEntity; }
		}

		/// <summary>
		/// For group chat this returns the room resource, which is also what FromEntity.Username
		/// gives in that case. Otherwise it defers to Username, which also handles the
		/// error-message case.
		/// </summary>
		public string FromUser
		{
			get 
			{ 
				if(myIsGroupChat)
				{
					return myFromEntity.Resource;
				}
				else
				{
					return myFromEntity.Username;
				}
			}
		}

		public string Message
		{
			get { return myMessage; }
		}

		public bool IsGroupChat
		{
			get { return myIsGroupChat; }
		}

		public bool IsIncidentChat
		{
			get { return myIsIncidentChat; }
		}

		public DateTime TimeStamp
		{
			get { return myTimeStamp; }
		}

		public bool IsMemberListMessage
		{
			get { return myIsMemberListMessage; }
		}
	}
}
