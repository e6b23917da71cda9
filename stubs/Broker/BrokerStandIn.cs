// Stand-in for the CoMPASS broker (a server that cannot be had): a small XMPP endpoint on
// 127.0.0.1 for the broker client. It accepts the plain jabber:iq:auth login, keeps the
// node subscriptions of its clients, answers subscribe and items requests of the publish-subscribe
// service broker@broker.compass.gov, and passes each message a client sends to the broker to the
// subscribers of the node named by the message's root element, as an item event. Messages to a
// logged-in client's address are passed on to it; manager@broker.compass.gov answers the info query.
//   BrokerStandIn.exe PORT
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

class BrokerStandIn
{
	const string BROKER = "broker@broker.compass.gov";
	const string MANAGER = "manager@broker.compass.gov";
	const string PUBSUB = "http://jabber.org/protocol/pubsub";

	class Client
	{
		public NetworkStream Stream;
		public string Jid;
		public readonly HashSet<string> Nodes = new HashSet<string>();

		public void Send(string xml)
		{
			byte[] data = Encoding.UTF8.GetBytes(xml);
			lock (this) Stream.Write(data, 0, data.Length);
		}
	}

	static readonly List<Client> myClients = new List<Client>();
	static readonly Dictionary<string, string> myLastItems = new Dictionary<string, string>();
	static int myPort;

	static void Main(string[] args)
	{
		myPort = int.Parse(args[0]);
		TcpListener listener = new TcpListener(IPAddress.Loopback, myPort);
		listener.Start();
		Console.WriteLine("Broker stand-in listening on 127.0.0.1:" + myPort);
		while (true)
		{
			TcpClient socket = listener.AcceptTcpClient();
			new Thread(() => serve(socket)) { IsBackground = true }.Start();
		}
	}

	static string esc(string s) { return SecurityElement.Escape(s ?? ""); }

	static void serve(TcpClient socket)
	{
		Client client = new Client { Stream = socket.GetStream() };
		try
		{
			XmlDocument doc = new XmlDocument();
			bedrock.net.XmlStreamReader reader = new bedrock.net.XmlStreamReader(client.Stream);
			if (reader.ReadHeader(doc) == null)
				return;
			client.Send("<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' " +
				"from='127.0.0.1' id='" + Guid.NewGuid().ToString("N") + "' version='1.0'><stream:features>" +
				"<auth xmlns='http://jabber.org/features/iq-auth'/></stream:features>");
			lock (myClients) myClients.Add(client);
			XmlElement stanza;
			while ((stanza = reader.ReadElement(doc)) != null)
			{
				if (stanza.LocalName == "iq") iq(client, stanza);
				else if (stanza.LocalName == "message") message(client, stanza);
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("Client " + client.Jid + ": " + e.Message);
		}
		finally
		{
			lock (myClients) myClients.Remove(client);
			socket.Close();
		}
	}

	static void iq(Client client, XmlElement iq)
	{
		string id = esc(iq.GetAttribute("id"));
		XmlElement query = iq.FirstChild as XmlElement;
		// Any non-empty username and password log in, and no account is looked up; an XMPP server
		// that answers jabber:iq:auth checks the password against the user's account and rejects a
		// wrong one.
		if (query != null && query.NamespaceURI == "jabber:iq:auth" && iq.GetAttribute("type") == "set")
		{
			string user = query["username", "jabber:iq:auth"].InnerText, password = query["password", "jabber:iq:auth"].InnerText;
			if (user.Length == 0 || password.Length == 0)
			{
				client.Send("<iq type='error' id='" + id + "'><error code='401' type='auth'><not-authorized xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
				return;
			}
			client.Jid = user.ToLowerInvariant() + "@127.0.0.1/" + query["resource", "jabber:iq:auth"].InnerText;
			client.Send("<iq type='result' id='" + id + "'/>");
			return;
		}
		XmlElement request = query == null || query.NamespaceURI != PUBSUB ? null : query.FirstChild as XmlElement;
		if (request != null && request.LocalName == "subscribe")
		{
			string node = request.GetAttribute("node");
			lock (client.Nodes) client.Nodes.Add(node);
			client.Send("<iq type='result' id='" + id + "' from='" + BROKER + "'><pubsub xmlns='" + PUBSUB + "'><subscription node='" + esc(node) +
				"' jid='" + esc(request.GetAttribute("jid")) + "' subscription='subscribed'/></pubsub></iq>");
		}
		else if (request != null && request.LocalName == "items")
		{
			string node = request.GetAttribute("node"), last;
			lock (myLastItems) myLastItems.TryGetValue(node, out last);
			client.Send("<iq type='result' id='" + id + "' from='" + BROKER + "'><pubsub xmlns='" + PUBSUB + "'><items node='" + esc(node) + "'>" +
				(last ?? "") + "</items></pubsub></iq>");
		}
		else
		{
			// Every other iq gets feature-not-implemented, unsubscribe included, so a subscription
			// lasts until the connection closes; a XEP-0060 publish-subscribe service answers
			// unsubscribe requests.
			client.Send("<iq type='error' id='" + id + "'><error type='cancel'><feature-not-implemented xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
		}
	}

	static void message(Client sender, XmlElement message)
	{
		string to = message.GetAttribute("to");
		XmlElement payload = null;
		foreach (XmlNode child in message.ChildNodes)
			if (child is XmlElement) { payload = (XmlElement)child; break; }
		if (payload == null)
			return;
		if (to == BROKER)
		{
			string node = payload.LocalName;
			string item = "<item id='" + Guid.NewGuid().ToString("N") + "'>" + payload.OuterXml + "</item>";
			lock (myLastItems) myLastItems[node] = item;
			foreach (Client client in snapshot())
				lock (client.Nodes)
					if (client.Nodes.Contains(node))
						client.Send("<message from='" + BROKER + "' to='" + esc(client.Jid) + "'><event xmlns='" + PUBSUB + "#event'><items node='" +
							esc(node) + "'>" + item + "</items></event></message>");
		}
		else if (to == MANAGER)
		{
			sender.Send("<message from='" + MANAGER + "' to='" + esc(sender.Jid) + "'><ManagerInfo xmlns='http://compass.gov/broker/1' port='" +
				myPort + "' clients='" + snapshot().Count + "'/></message>");
		}
		else
		{
			foreach (Client client in snapshot())
				if (client.Jid != null && client.Jid.Split('/')[0] == to.Split('/')[0].ToLowerInvariant())
					client.Send("<message from='" + esc(sender.Jid) + "' to='" + esc(client.Jid) + "'>" + message.InnerXml + "</message>");
		}
	}

	static List<Client> snapshot()
	{
		lock (myClients) return new List<Client>(myClients);
	}
}
