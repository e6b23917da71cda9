// Stand-in for the room archive component jpc.fentetix (no XMPP server has one): an external
// component (XEP-0114) of the prosody of stubs/prosody. For each archive query
// (org:fentetix:jabber:roomarchive, roomJid) it joins the room, takes the messages the room
// keeps as its history, answers with them as msg elements (msgIndex, fromJid, sentDate in epoch
// milliseconds) and leaves the room again.
//   RoomArchive.exe [HOST PORT COMPONENT SECRET]   default 127.0.0.1 5347 jpc.fentetix archive-secret
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

class RoomArchive
{
	const string ARCHIVE_NS = "org:fentetix:jabber:roomarchive";
	static NetworkStream myStream;
	static string myComponent;
	static readonly object myRoomLock = new object();
	static List<XmlElement> myHistory;
	static string myJoining;
	static readonly AutoResetEvent myJoined = new AutoResetEvent(false);

	static void Main(string[] args)
	{
		string host = args.Length > 0 ? args[0] : "127.0.0.1";
		int port = args.Length > 1 ? int.Parse(args[1]) : 5347;
		myComponent = args.Length > 2 ? args[2] : "jpc.fentetix";
		string secret = args.Length > 3 ? args[3] : "archive-secret";

		TcpClient socket = new TcpClient(host, port);
		myStream = socket.GetStream();
		send("<stream:stream xmlns='jabber:component:accept' xmlns:stream='http://etherx.jabber.org/streams' to='" + myComponent + "'>");
		XmlDocument doc = new XmlDocument();
		bedrock.net.XmlStreamReader reader = new bedrock.net.XmlStreamReader(myStream);
		XmlElement header = reader.ReadHeader(doc);
		byte[] digest = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(header.GetAttribute("id") + secret));
		send("<handshake>" + BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant() + "</handshake>");
		XmlElement stanza;
		while ((stanza = reader.ReadElement(doc)) != null)
		{
			if (stanza.LocalName == "handshake")
				Console.WriteLine("Room archive " + myComponent + " connected");
			else if (stanza.LocalName == "iq")
			{
				XmlElement iq = stanza;
				new Thread(() => answer(iq)) { IsBackground = true }.Start();
			}
			else if (stanza.LocalName == "message" || stanza.LocalName == "presence")
				roomStanza(stanza);
		}
	}

	static void send(string xml)
	{
		byte[] data = Encoding.UTF8.GetBytes(xml);
		lock (myStream) myStream.Write(data, 0, data.Length);
	}

	static string esc(string s) { return SecurityElement.Escape(s ?? ""); }

	/// <summary>Collects the history of the room being joined; the room's subject ends it.</summary>
	static void roomStanza(XmlElement stanza)
	{
		lock (myRoomLock)
		{
			if (myJoining == null || !stanza.GetAttribute("from").StartsWith(myJoining + "/"))
				return;
			if (stanza.LocalName == "message" && stanza["subject"] != null)
				myJoined.Set();
			else if (stanza.LocalName == "message" && stanza["body"] != null)
				myHistory.Add(stanza);
		}
	}

	static void answer(XmlElement iq)
	{
		XmlElement query = iq.FirstChild as XmlElement;
		string id = esc(iq.GetAttribute("id")), from = esc(iq.GetAttribute("from"));
		if (iq.GetAttribute("type") != "get" || query == null || query.NamespaceURI != ARCHIVE_NS)
		{
			if (iq.GetAttribute("type") == "get" || iq.GetAttribute("type") == "set")
				send("<iq type='error' id='" + id + "' to='" + from + "' from='" + myComponent + "'><error type='cancel'>" +
					"<feature-not-implemented xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
			return;
		}
		string room = query.GetAttribute("roomJid");
		int start, count;
		if (!int.TryParse(query.GetAttribute("startingRecordNum"), out start)) start = 0;
		if (!int.TryParse(query.GetAttribute("numMsgs"), out count)) count = int.MaxValue;

		List<XmlElement> history;
		lock (typeof(RoomArchive))
		{
			lock (myRoomLock)
			{
				myJoining = room;
				myHistory = new List<XmlElement>();
			}
			string occupant = esc(room) + "/archive-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			send("<presence from='archive@" + myComponent + "/x' to='" + occupant + "'><x xmlns='http://jabber.org/protocol/muc'>" +
				"<history maxstanzas='1000'/></x></presence>");
			// The room sends its subject after its history, and the subject ends this wait; if no
			// subject comes within three seconds, the answer holds only the history that arrived
			// by then, and never more than the 1000 stanzas asked for, however much the room
			// keeps.
			myJoined.WaitOne(3000);
			lock (myRoomLock)
			{
				history = myHistory;
				myJoining = null;
			}
			send("<presence type='unavailable' from='archive@" + myComponent + "/x' to='" + occupant + "'/>");
		}

		StringBuilder reply = new StringBuilder("<iq type='result' id='" + id + "' to='" + from + "' from='" + myComponent + "'><query xmlns='" +
			ARCHIVE_NS + "' roomJid='" + esc(room) + "'>");
		for (int i = start; i < history.Count && i - start < count; i++)
		{
			XmlElement message = history[i];
			string nick = message.GetAttribute("from").Substring(room.Length + 1);
			long sent = 0;
			foreach (XmlNode child in message.ChildNodes)
				if (child.LocalName == "delay")
					sent = (long)(DateTime.Parse(((XmlElement)child).GetAttribute("stamp"), CultureInfo.InvariantCulture,
						DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) - new DateTime(1970, 1, 1)).TotalMilliseconds;
			reply.Append("<msg xmlns='' msgIndex='" + i + "' fromJid='" + esc(nick) + "@" + esc(room.Substring(room.IndexOf('@') + 1)) +
				"' sentDate='" + sent + "'>" + esc(message["body"].InnerText) + "</msg>");
		}
		send(reply.Append("</query></iq>").ToString());
	}
}
