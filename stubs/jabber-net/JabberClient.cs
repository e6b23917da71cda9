// Replacement for jabber-net's JabberClient and its roster, presence and publish-subscribe
// managers (not to be had here), with the members that the CMM and the broker client use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using bedrock;
using jabber.connection;
using jabber.protocol.client;
using jabber.protocol.iq;

namespace jabber.client
{
	public delegate void PresenceHandler(object sender, Presence pres);
	public delegate void IQHandler(object sender, IQ iq);
	public delegate void MessageHandler(object sender, Message msg);
	public delegate bool RegisterInfoHandler(object sender, Register register);

	public class JabberClient : StanzaStream
	{
		public event PresenceHandler OnPresence;
		public event IQHandler OnIQ;
		public event IQHandler OnRegistered;
		public event MessageHandler OnMessage;
		public event RegisterInfoHandler OnRegisterInfo;

		public JabberClient() {}

		/// <summary>
		/// Only presence, message and IQ events are raised here; nothing in this stub raises
		/// OnRegistered or OnRegisterInfo, unlike jabber-net, which raises them during in-band
		/// registration.
		/// </summary>
		protected override void onStanza(XmlElement stanza)
		{
			if (stanza is Presence)
				raise(OnPresence, h => h(this, (Presence)stanza));
			else if (stanza is Message)
				raise(OnMessage, h => h(this, (Message)stanza));
			else if (stanza is IQ)
				raise(OnIQ, h => h(this, (IQ)stanza));
		}

		/// <summary>Sends presence; priority is sent for available presence only.</summary>
		public void Presence(PresenceType type, string status, string show, int priority)
		{
			Presence presence = new Presence(Document);
			presence.Type = type;
			if (status != null) presence.Status = status;
			if (show != null) presence.Show = show;
			if (type == PresenceType.available) presence.Priority = priority;
			Write(presence);
		}
	}

	/// <summary>A manager that follows the stanzas of a client stream.</summary>
	public abstract class StreamWatcher : Component
	{
		private StanzaStream myStream = null;

		protected StreamWatcher() {}

		protected StreamWatcher(IContainer container)
		{
			container.Add(this);
		}

		public StanzaStream Stream
		{
			get { return myStream; }
			set
			{
				if (myStream != null)
					lock (myStream.Watchers) myStream.Watchers.Remove(watch);
				myStream = value;
				if (myStream != null)
					lock (myStream.Watchers) myStream.Watchers.Add(watch);
			}
		}

		protected abstract void watch(XmlElement stanza);

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Stream = null;
			base.Dispose(disposing);
		}
	}

	/// <summary>The roster: the items of roster results and pushes, by bare address.</summary>
	public class RosterManager : StreamWatcher
	{
		private readonly Dictionary<string, Item> myItems = new Dictionary<string, Item>();

		public RosterManager() {}

		public RosterManager(IContainer container) : base(container) {}

		public Item this[JID jid]
		{
			get { lock (myItems) { Item item; return myItems.TryGetValue(jid.Bare, out item) ? item : null; } }
		}

		public int Count
		{
			get { lock (myItems) return myItems.Count; }
		}

		protected override void watch(XmlElement stanza)
		{
			IQ iq = stanza as IQ;
			if (iq == null || (iq.Type != IQType.result && iq.Type != IQType.set) || iq.Query == null || iq.Query.NamespaceURI != Item.ROSTER_NS)
				return;
			lock (myItems)
			{
				if (iq.Type == IQType.result)
					myItems.Clear();
				foreach (XmlNode node in iq.Query.ChildNodes)
				{
					Item item = node as Item;
					if (item == null)
						continue;
					if (item.Subscription == Subscription.remove)
						myItems.Remove(item.JID.Bare);
					else
						myItems[item.JID.Bare] = item;
				}
			}
		}
	}

	/// <summary>The presence of every address seen, per resource.</summary>
	public class PresenceManager : StreamWatcher
	{
		private readonly Dictionary<string, Dictionary<string, Presence>> myPresence = new Dictionary<string, Dictionary<string, Presence>>();

		public PresenceManager() {}

		public PresenceManager(IContainer container) : base(container) {}

		/// <summary>True when some resource of the address is available.</summary>
		public bool IsAvailable(JID jid)
		{
			return best(jid, true) != null;
		}

		/// <summary>The available presence of highest priority, else the last one seen; null when none.</summary>
		public Presence this[JID jid]
		{
			get { return best(jid, false); }
		}

		private Presence best(JID jid, bool availableOnly)
		{
			lock (myPresence)
			{
				Dictionary<string, Presence> resources;
				if (!myPresence.TryGetValue(jid.Bare, out resources))
					return null;
				Presence found = null, any = null;
				foreach (Presence p in resources.Values)
				{
					any = p;
					if (p.Type == PresenceType.available && (found == null || p.Priority > found.Priority))
						found = p;
				}
				return found != null || availableOnly ? found : any;
			}
		}

		protected override void watch(XmlElement stanza)
		{
			Presence presence = stanza as Presence;
			if (presence == null || presence.From == null)
				return;
			if (presence.Type != PresenceType.available && presence.Type != PresenceType.unavailable)
				return;
			lock (myPresence)
			{
				Dictionary<string, Presence> resources;
				if (!myPresence.TryGetValue(presence.From.Bare, out resources))
					myPresence[presence.From.Bare] = resources = new Dictionary<string, Presence>();
				resources[presence.From.Resource ?? ""] = presence;
			}
		}
	}
}

namespace jabber.connection
{
	public delegate void ItemCB(PubSubNode node, PubSubItem item);

	/// <summary>The publish-subscribe nodes a client follows.</summary>
	public class PubSubManager : jabber.client.StreamWatcher
	{
		private readonly Dictionary<string, PubSubNode> myNodes = new Dictionary<string, PubSubNode>();

		public event ExceptionHandler OnError;

		public PubSubManager() {}

		/// <summary>The node on service; the same object for the same node.</summary>
		public PubSubNode GetNode(JID service, string node, int maxItems)
		{
			lock (myNodes)
			{
				string key = service + "#" + node;
				PubSubNode found;
				if (!myNodes.TryGetValue(key, out found))
					myNodes[key] = found = new PubSubNode(this, service, node, maxItems);
				return found;
			}
		}

		internal void fail(Exception e)
		{
			if (OnError != null)
				OnError(this, e);
		}

		protected override void watch(XmlElement stanza)
		{
			PubSubNode[] nodes;
			lock (myNodes)
				nodes = new List<PubSubNode>(myNodes.Values).ToArray();
			foreach (PubSubNode node in nodes)
				node.receive(stanza);
		}
	}

	/// <summary>One publish-subscribe node: subscribing, and the items it sends.</summary>
	public class PubSubNode
	{
		private readonly PubSubManager myManager;
		private readonly JID myService;
		private readonly string myNode;
		private readonly int myMaxItems;
		private string mySubscribeId = null, myItemsId = null;

		public event ItemCB OnItemAdd;

		internal PubSubNode(PubSubManager manager, JID service, string node, int maxItems)
		{
			myManager = manager;
			myService = service;
			myNode = node;
			myMaxItems = maxItems;
		}

		public string Node { get { return myNode; } }
		public JID Jid { get { return myService; } }

		private IQ request(IQType type, string child)
		{
			XmlDocument doc = myManager.Stream.Document;
			IQ iq = new IQ(doc);
			iq.Type = type;
			iq.To = myService;
			XmlElement pubsub = doc.CreateElement("pubsub", PubSubItem.PUBSUB_NS);
			XmlElement element = doc.CreateElement(child, PubSubItem.PUBSUB_NS);
			element.SetAttribute("node", myNode);
			pubsub.AppendChild(element);
			iq.AppendChild(pubsub);
			return iq;
		}

		/// <summary>Subscribes the client to the node, then asks for the items it holds.</summary>
		public void Subscribe()
		{
			StanzaStream stream = myManager.Stream;
			IQ iq = request(IQType.set, "subscribe");
			((XmlElement)iq.Query.FirstChild).SetAttribute("jid", new JID(stream.User, stream.Server, null).Bare);
			mySubscribeId = iq.ID;
			stream.Write(iq);
		}

		internal void receive(XmlElement stanza)
		{
			IQ iq = stanza as IQ;
			if (iq != null && (iq.ID == mySubscribeId || iq.ID == myItemsId))
			{
				if (iq.Type == IQType.error)
				{
					myManager.fail(new Exception("Publish-subscribe request on node " + myNode + " failed: " +
						(iq.Error == null ? iq.OuterXml : iq.Error.Message)));
					return;
				}
				if (iq.ID == mySubscribeId)
				{
					IQ items = request(IQType.get, "items");
					if (myMaxItems > 0)
						((XmlElement)items.Query.FirstChild).SetAttribute("max_items", myMaxItems.ToString());
					myItemsId = items.ID;
					myManager.Stream.Write(items);
					return;
				}
				raiseItems(iq.Query, PubSubItem.PUBSUB_NS);
				return;
			}
			Message message = stanza as Message;
			if (message != null)
				raiseItems(message["event", PubSubItem.EVENT_NS], PubSubItem.EVENT_NS);
		}

		private void raiseItems(XmlElement container, string ns)
		{
			if (container == null)
				return;
			XmlElement items = container["items", ns];
			if (items == null || items.GetAttribute("node") != myNode)
				return;
			foreach (XmlNode child in items.ChildNodes)
			{
				PubSubItem item = child as PubSubItem;
				if (item != null && OnItemAdd != null)
					OnItemAdd(this, item);
			}
		}
	}
}
