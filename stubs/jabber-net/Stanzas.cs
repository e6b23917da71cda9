// Replacement for jabber-net's stanza classes: XmlElements of the jabber:client namespace whose
// ToString() is their XML, with the properties the CMM and the broker client read and set.
using System;
using System.Xml;

namespace jabber.protocol
{
	public delegate void ProtocolHandler(object sender, XmlElement rp);

	/// <summary>Any other element read from a stream; like the stanzas, its ToString() is its XML.</summary>
	public class Element : XmlElement
	{
		public Element(string prefix, string localName, string namespaceURI, XmlDocument doc) : base(prefix, localName, namespaceURI, doc) {}

		public override string ToString()
		{
			return OuterXml;
		}
	}

	/// <summary>The element stream of a connection, handed to OnStreamInit.</summary>
	public class ElementStream
	{
	}

	/// <summary>
	/// A document that builds the stanza classes for the elements read into it, so that a stanza
	/// read from the server is an IQ, a Presence or a Message.
	/// </summary>
	public class StanzaDocument : XmlDocument
	{
		public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
		{
			switch (namespaceURI)
			{
				case client.Packet.CLIENT_NS:
					switch (localName)
					{
						case "iq": return new client.IQ(prefix, this);
						case "presence": return new client.Presence(prefix, this);
						case "message": return new client.Message(prefix, this);
						case "error": return new client.Error(prefix, this);
					}
					break;
				case iq.Item.ROSTER_NS:
					if (localName == "item") return new iq.Item(prefix, this);
					break;
				case iq.PubSubItem.EVENT_NS:
				case iq.PubSubItem.PUBSUB_NS:
					if (localName == "item") return new iq.PubSubItem(prefix, localName, namespaceURI, this);
					break;
			}
			return new Element(prefix, localName, namespaceURI, this);
		}
	}
}

namespace jabber.protocol.client
{
	public enum IQType { get, set, result, error }
	public enum PresenceType { available, unavailable, subscribe, subscribed, unsubscribe, unsubscribed, probe, error }
	public enum MessageType { normal, chat, groupchat, headline, error }

	/// <summary>A stanza: an element of the jabber:client namespace.</summary>
	public class Packet : XmlElement
	{
		public const string CLIENT_NS = "jabber:client";

		protected Packet(string prefix, string localName, XmlDocument doc) : base(prefix, localName, CLIENT_NS, doc) {}

		protected string attribute(string name)
		{
			return HasAttribute(name) ? GetAttribute(name) : null;
		}

		protected void setAttribute(string name, string value)
		{
			if (value == null)
				RemoveAttribute(name);
			else
				SetAttribute(name, value);
		}

		/// <summary>The text of the first child element called name; null when there is none.</summary>
		protected string childText(string name)
		{
			XmlElement child = this[name, CLIENT_NS];
			return child == null ? null : child.InnerText;
		}

		protected void setChildText(string name, string value)
		{
			XmlElement child = this[name, CLIENT_NS];
			if (value == null)
			{
				if (child != null) RemoveChild(child);
				return;
			}
			if (child == null)
			{
				child = OwnerDocument.CreateElement(name, CLIENT_NS);
				AppendChild(child);
			}
			child.InnerText = value;
		}

		public JID To { get { return attribute("to"); } set { setAttribute("to", value); } }
		public JID From { get { return attribute("from"); } set { setAttribute("from", value); } }
		public string ID { get { return attribute("id"); } set { setAttribute("id", value); } }

		/// <summary>The error carried by an error stanza; null when there is none.</summary>
		public Error Error
		{
			get { return this["error", CLIENT_NS] as Error; }
		}

		/// <summary>Adds an element made in any document.</summary>
		public void AddChild(XmlElement child)
		{
			AppendChild(child.OwnerDocument == OwnerDocument ? child : OwnerDocument.ImportNode(child, true));
		}

		public override string ToString()
		{
			return OuterXml;
		}

		private static int myNextId = 0;

		protected static string nextId()
		{
			return "JN_" + System.Threading.Interlocked.Increment(ref myNextId);
		}
	}

	/// <summary>The error element of an error stanza.</summary>
	public class Error : XmlElement
	{
		internal Error(string prefix, XmlDocument doc) : base(prefix, "error", Packet.CLIENT_NS, doc) {}

		/// <summary>The legacy numeric code; 0 when none is given.</summary>
		public int Code
		{
			get
			{
				int code;
				return int.TryParse(GetAttribute("code"), out code) ? code : 0;
			}
		}

		public string Message
		{
			get
			{
				foreach (XmlNode child in ChildNodes)
					if (child.LocalName == "text")
						return child.InnerText;
				return InnerText;
			}
		}
	}

	public class IQ : Packet
	{
		/// <summary>A new get with an id of its own.</summary>
		public IQ(XmlDocument doc) : base("", "iq", doc)
		{
			ID = nextId();
			Type = IQType.get;
		}

		internal IQ(string prefix, XmlDocument doc) : base(prefix, "iq", doc) {}

		public IQType Type
		{
			get { string t = attribute("type"); return t == null ? IQType.get : (IQType)Enum.Parse(typeof(IQType), t); }
			set { SetAttribute("type", value.ToString()); }
		}

		/// <summary>The first child element, whatever its name.</summary>
		public XmlElement Query
		{
			get
			{
				foreach (XmlNode child in ChildNodes)
					if (child is XmlElement && !(child is Error))
						return (XmlElement)child;
				return null;
			}
			set
			{
				XmlElement old = Query;
				if (old != null) RemoveChild(old);
				if (value != null) AddChild(value);
			}
		}
	}

	public class Presence : Packet
	{
		public Presence(XmlDocument doc) : base("", "presence", doc) {}

		internal Presence(string prefix, XmlDocument doc) : base(prefix, "presence", doc) {}

		/// <summary>A presence without a type is available.</summary>
		public PresenceType Type
		{
			get { string t = attribute("type"); return t == null ? PresenceType.available : (PresenceType)Enum.Parse(typeof(PresenceType), t); }
			set { setAttribute("type", value == PresenceType.available ? null : value.ToString()); }
		}

		public string Show { get { return childText("show"); } set { setChildText("show", value); } }
		public string Status { get { return childText("status"); } set { setChildText("status", value); } }

		public int Priority
		{
			get { int p; return int.TryParse(childText("priority"), out p) ? p : 0; }
			set { setChildText("priority", value.ToString()); }
		}
	}

	public class Message : Packet
	{
		public Message(XmlDocument doc) : base("", "message", doc) {}

		internal Message(string prefix, XmlDocument doc) : base(prefix, "message", doc) {}

		public MessageType Type
		{
			get { string t = attribute("type"); return t == null ? MessageType.normal : (MessageType)Enum.Parse(typeof(MessageType), t); }
			set { setAttribute("type", value == MessageType.normal ? null : value.ToString()); }
		}

		public string Body { get { return childText("body"); } set { setChildText("body", value); } }

		/// <summary>The first child element called x, in any namespace.</summary>
		public XmlElement X
		{
			get
			{
				foreach (XmlNode child in ChildNodes)
					if (child is XmlElement && child.LocalName == "x")
						return (XmlElement)child;
				return null;
			}
		}
	}
}

namespace jabber.protocol.iq
{
	public enum Subscription { none, to, from, both, remove }
	public enum Ask { none, subscribe, unsubscribe }

	/// <summary>An in-band registration form (registration is not offered by this replacement).</summary>
	public class Register : XmlElement
	{
		public Register(XmlDocument doc) : base("", "query", "jabber:iq:register", doc) {}
	}

	/// <summary>A roster item.</summary>
	public class Item : XmlElement
	{
		public const string ROSTER_NS = "jabber:iq:roster";

		internal Item(string prefix, XmlDocument doc) : base(prefix, "item", ROSTER_NS, doc) {}

		public JID JID { get { return GetAttribute("jid"); } }

		public Subscription Subscription
		{
			get { string s = GetAttribute("subscription"); return s == "" ? Subscription.none : (Subscription)Enum.Parse(typeof(Subscription), s); }
		}

		public Ask Ask
		{
			get { string a = GetAttribute("ask"); return a == "" ? Ask.none : (Ask)Enum.Parse(typeof(Ask), a); }
		}
	}

	/// <summary>An item of a publish-subscribe node.</summary>
	public class PubSubItem : XmlElement
	{
		public const string PUBSUB_NS = "http://jabber.org/protocol/pubsub";
		public const string EVENT_NS = "http://jabber.org/protocol/pubsub#event";

		internal PubSubItem(string prefix, string localName, string ns, XmlDocument doc) : base(prefix, localName, ns, doc) {}

		public string ID { get { return GetAttribute("id"); } }
	}
}
