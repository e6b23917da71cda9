using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;

using jabber;
using org.fentetix.lorretix.exceptions;

using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Encapsulates archive log message(s) from a JabberClient.
	/// </summary>
	public class JabberArchiveMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Private logger instance.
		/// </summary>
		private static readonly ILog myLog = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Room that the archive messages came from
		/// </summary>
		private string myRoomJID = null;

		/// <summary>
		/// List of individual archive messages.
		/// </summary>
		private ArrayList myMessages = new ArrayList();

		/// <summary>
		/// Constructor to create an object with a single archive message as payload.
		/// </summary>
		/// <param name="message">Text of the archive message.</param>
		public JabberArchiveMessageEventArgs (string roomJID, string fromUser,
			int msgIndex, string message, DateTime timeStamp)
		{
			myRoomJID = roomJID;
			myMessages.Add(new ArchiveMessage(msgIndex, fromUser, timeStamp , message));
		}

		/// <summary>
		/// Reads the room JID and every msg element from an archive reply. A msg that fails to
		/// parse is logged and skipped, so Messages may hold fewer entries than the XML.
		/// </summary>
		public JabberArchiveMessageEventArgs (XmlElement xmlMessage, string jabberVersion)
		{
			XPathNavigator xpn = xmlMessage.CreateNavigator();
			
			// go through the nodes with that attribute
			XPathNodeIterator xniRoomJid = xpn.Select("//@roomJid");
			
			// If several roomJid attributes exist, the last one in document order wins; with none,
			// RoomJID stays null.
			while (xniRoomJid.MoveNext())
			{
				myRoomJID = xniRoomJid.Current.Value;
			}
			XmlNamespaceManager mgr = new XmlNamespaceManager(new NameTable());
			mgr.AddNamespace("mynamespace", xmlMessage.NamespaceURI);
			
			string xpath = "//msg";
			// Only version "2.7" matches msg elements in the reply's own namespace; any other
			// version string matches unqualified msg elements.
			if ("2.7".Equals(jabberVersion))
			{
				xpath = "//mynamespace:msg";
			}
			XPathExpression xpe = xpn.Compile(xpath);
			xpe.SetContext(mgr);
			XPathNodeIterator xni = xpn.Select(xpe);
			
			// go to the second node [child node]
			while(xni.MoveNext())
			{
				try
				{
					string strIndex = string.Empty;
					string strDate = strIndex;
					string strGroupId = strIndex;
					string strMsg = strIndex;
					
					strIndex = xni.Current.GetAttribute("msgIndex", string.Empty);
					strGroupId = xni.Current.GetAttribute("fromJid", string.Empty);
					strDate = xni.Current.GetAttribute("sentDate", string.Empty);
					strMsg = xni.Current.Value;
					// A missing or non-numeric msgIndex falls back to 1, so several messages can
					// share index 1.
					int msgIndex = 1;
					try
					{
						msgIndex = Int32.Parse(strIndex);
					}
					catch(Exception e)
					{
						myLog.Warn(e.Message, e);
					}
					
					// create a bogus jid to help us pull out the user name
					JID groupId = new JID(strGroupId);
					
					// now parse out the date
					long epochTimeInMS = 0;
					
					// date returned in epoch millisecond format
					try
					{
						// An unparsable sentDate leaves 0, which becomes the epoch base date and
						// not the send time.
						epochTimeInMS = Int64.Parse(strDate);
					}
					catch(Exception e)
					{
						myLog.Warn(e.Message, e);
					}
					
					myLog.Debug("Archive Message Timestamp: " + epochTimeInMS);
					
					// translate epoch millisecond timestamp to date
					DateTime fromUTCTime = CMMController.EpochTimeInMSToDateTime(epochTimeInMS) + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
					myLog.Debug("UTC Archive Message Timestamp: " + fromUTCTime.ToShortDateString() + " " + fromUTCTime.ToShortTimeString());
					
					// convert the UTC date [from the server] to local datetime
					DateTime timeStamp = TimeZone.CurrentTimeZone.ToLocalTime(
						fromUTCTime
						);
					myLog.Debug("Converted Archive Message Timestamp: " + timeStamp.ToShortDateString() + " " + timeStamp.ToShortTimeString());
					
					// finally save off our deduced message
					ArchiveMessage archiveMessage = new ArchiveMessage(msgIndex, groupId.User, 
						timeStamp, 
						strMsg);
					myMessages.Add(archiveMessage);
				}
				catch (Exception e)
				{
					myLog.Error(e.Message, e);
				}
			}
		}

		/// <summary>
		/// The archive messages.
		/// </summary>
		public ArrayList Messages
		{
			get
			{
				return myMessages;
			}
		}

		/// <summary>
		/// The jabber room that the archive messages came from
		/// </summary>
		public string RoomJID
		{
			get
			{
				return myRoomJID;
			}
		}

		/// <summary>
		/// Immutable record of one archived message, set only through the constructor.
		/// </summary>
		public class ArchiveMessage
		{
			/// <summary>
			/// Index of the message in the list of messages for this particular group
			/// </summary>
			private int myMessageIndex;
			/// <summary>
			/// From user
			/// </summary>
			private string myFromUser;
			/// <summary>
			/// Message sent date
			/// </summary>
			private DateTime myTimeStamp;
			/// <summary>
			/// The message
			/// </summary>
			private string myMessage;

			public int MessageIndex
			{
				get
				{
					return myMessageIndex;
				}
			}

			public string FromUser
			{
				get
				{
					return myFromUser;
				}
			}

			public DateTime TimeStamp
			{
				get
				{
					return myTimeStamp;
				}
			}

			public string Message
			{
				get
				{
					return myMessage;
				}
			}

			public ArchiveMessage(int index, string fromUser, DateTime timeStamp, string message)
			{
				myMessageIndex = index;
				myFromUser = fromUser;
				myTimeStamp = timeStamp;
				myMessage = message;
			}
		}
	}
}
