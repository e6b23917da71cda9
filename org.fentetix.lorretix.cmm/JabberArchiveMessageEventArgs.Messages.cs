/*
 * Builds the payload for an archive message event: a room JID plus an ordered list of
 * ArchiveMessage records. One constructor wraps a single message passed in directly. The other
 * parses an archive query XML element, reading the room JID and one record per msg element, and
 * converts each millisecond epoch timestamp to local time. A msg element that fails to parse is
 * logged and dropped while the rest are kept, so Messages can hold fewer entries than the XML had.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using jabber;
using log4net;
using System.Reflection;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Event args for a jabber (plugin) archive message event
	/// </summary>
	public partial class JabberArchiveMessageEventArgs : EventArgs {
		/// <summary>
		/// Immutable record of one archived message; its fields are set once in the constructor and
		/// only read through the properties below.
		/// </summary>
		public class ArchiveMessage {
			private int myMessageIndex;
			private string myFromUser;
			private DateTime myTimeStamp;
			private string myMessage;

			public ArchiveMessage(int index, string fromUser, DateTime timeStamp, string message) {
				myMessageIndex = index;
				myFromUser = fromUser;
				myTimeStamp = timeStamp;
				myMessage = message;
			}

			public int MessageIndex {
				get { return myMessageIndex; }
			}
			public string FromUser {
				get { return myFromUser; }
			}
			public DateTime TimeStamp {
				get { return myTimeStamp; }
			}
			public string Message {
				get { return myMessage; }
			}
		}
		
		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		
		private string myRoomJID;
		/// <summary>
		/// Holds ArchiveMessage items in the order they were added or found in the XML; the
		/// Messages property returns this same list.
		/// </summary>
		private ArrayList myMessages = new ArrayList();
		
		public JabberArchiveMessageEventArgs(string roomJID, 
		    string fromUser, int msgIndex, string message, DateTime timeStamp)
		{
			myRoomJID = roomJID;
			myMessages.Add(new ArchiveMessage(msgIndex,
				fromUser, timeStamp, message));
		}
		
		public JabberArchiveMessageEventArgs(XmlElement xmlMessage, string jabberVersion) {
			myIQMessageQueryXml = xmlMessage;
			myJabberVersion = jabberVersion;
			XPathNavigator nav = xmlMessage.CreateNavigator ();
			// When several roomJid attributes match, the loop keeps the last one; when none match,
			// the room JID stays null.
			XPathNodeIterator xpathIterator = nav.Select ("//@roomJid");
			while (xpathIterator.MoveNext ()) {
				myRoomJID = xpathIterator.Current.Value;
			}
			XmlNamespaceManager nsmgr = new XmlNamespaceManager (new NameTable ());
			nsmgr.AddNamespace ("mynamespace", xmlMessage.NamespaceURI);
			string expression = "//msg";
			// Only version "2.7" matches msg elements in the incoming element's namespace. Any
			// other version string matches msg with no namespace, so a mismatched version finds no
			// messages.
			if ("2.7".Equals(jabberVersion)) {
				expression = "//mynamespace:msg";
			}
			XPathExpression expr = nav.Compile (expression);
			expr.SetContext (nsmgr);
			xpathIterator = nav.Select(expr);
			while (xpathIterator.MoveNext ()) {
				try {
					string msgIndexAttribute = "",
						fromJidAttribute = "",
						sentDateAttribute = "";
					string msgIndexAttributeValue = msgIndexAttribute,
						fromJidAttributeValue = fromJidAttribute,
						sentDateAttributeValue = sentDateAttribute,
						longMessageText = msgIndexAttribute;

					// GetAttribute returns an empty string for a missing attribute; that string
					// then fails to parse below, and the default value is used.
					msgIndexAttributeValue = xpathIterator.Current.GetAttribute ("msgIndex", "");
					fromJidAttributeValue = xpathIterator.Current.GetAttribute ("fromJid", "");
					sentDateAttributeValue = xpathIterator.Current.GetAttribute ("sentDate", "");
					longMessageText = xpathIterator.Current.Value;
					// A missing or non-numeric index, such as msgIndex="", makes int.Parse throw,
					// so the record keeps index 1 and a warning is logged.
					int msgIndex = 1;
					try {
						msgIndex = int.Parse (msgIndexAttributeValue);
					} catch (Exception e) {
						myLog.Warn (e.Message, e);
					}
					JID fromJid = new JID (fromJidAttributeValue);
					// An unparsable sentDate leaves 0, which is the epoch instant itself before
					// the shift to local time.
					long sentDate = 0;
					try {
						sentDate = Int64.Parse (sentDateAttributeValue);
					} catch (Exception e) {
						myLog.Warn (e.Message, e);
					}
					
					myLog.Debug ("Archive Message Timestamp: " + sentDate);
					// sentDate is milliseconds since the epoch, in UTC; ToLocalTime applies the offset.
					DateTime sentDateUTC = CMMController.EpochTimeInMSToDateTime (sentDate);
					myLog.Debug ("UTC Archive Message Timestamp: " + sentDateUTC.ToShortDateString () + 
						" " + sentDateUTC.ToShortTimeString ()); 
					DateTime sentDateInLocalTime = TimeZone.CurrentTimeZone.ToLocalTime (sentDateUTC);
					myLog.Debug ("Converted Archive Message Timestamp: " + 
						sentDateInLocalTime.ToShortDateString () + " " + sentDateInLocalTime.ToShortTimeString ()); 


					ArchiveMessage am = new ArchiveMessage (msgIndex, fromJid.User, 
						sentDateInLocalTime, longMessageText);
					myMessages.Add (am);
				} catch (Exception e) {
					// This catch covers one msg element, so a failure such as a bad fromJid skips
					// only that message and the loop continues.
					myLog.Error (e.Message, e);	
				}
			}
		}
		
		public ArrayList Messages {
			get { return myMessages; }
		}
		public string RoomJID {
			get { return myRoomJID; }
		}
	}
}
