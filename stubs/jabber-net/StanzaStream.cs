// Replacement for jabber-net's client connection (not to be had here): XMPP over a plain TCP
// socket. Connect() opens the stream on a thread of its own, logs in (SASL PLAIN with resource
// binding when the server offers it, else jabber:iq:auth) when AutoLogin or Login() asks, and
// raises every event from that thread; an exception thrown by a handler goes to OnError.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using bedrock;
using jabber.protocol;
using jabber.protocol.client;

namespace bedrock.net
{
	/// <summary>Reads the elements of an XML stream that arrives over a socket, one at a time.</summary>
	public class XmlStreamReader
	{
		private readonly XmlReader myReader;

		public XmlStreamReader(System.IO.Stream stream)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.CloseInput = false;
			// Over a TextReader the parser takes what has arrived; over the stream itself it
			// would wait for a full buffer.
			myReader = XmlReader.Create(new System.IO.StreamReader(stream, new UTF8Encoding(false), false), settings);
		}

		/// <summary>Reads up to the stream's opening tag and returns it, attributes only.</summary>
		public XmlElement ReadHeader(XmlDocument doc)
		{
			while (myReader.Read())
			{
				if (myReader.NodeType == XmlNodeType.Element)
				{
					XmlElement header = doc.CreateElement(myReader.Prefix, myReader.LocalName, myReader.NamespaceURI);
					while (myReader.MoveToNextAttribute())
						if (myReader.Prefix != "xmlns" && myReader.Name != "xmlns")
							header.SetAttribute(myReader.LocalName, myReader.Value);
					return header;
				}
			}
			return null;
		}

		/// <summary>The next element of the stream, or null when the stream has ended.</summary>
		public XmlElement ReadElement(XmlDocument doc)
		{
			while (myReader.Read())
			{
				if (myReader.NodeType == XmlNodeType.Element)
					return build(doc);
				if (myReader.NodeType == XmlNodeType.EndElement)
					return null;
			}
			return null;
		}

		/// <summary>
		/// Builds the element the reader stands on, reading no further than its end tag (the
		/// document's own ReadNode reads on, and would wait for the next stanza).
		/// </summary>
		private XmlElement build(XmlDocument doc)
		{
			XmlElement root = null, current = null;
			do
			{
				switch (myReader.NodeType)
				{
					case XmlNodeType.Element:
						XmlElement element = doc.CreateElement(myReader.Prefix, myReader.LocalName, myReader.NamespaceURI);
						bool empty = myReader.IsEmptyElement;
						while (myReader.MoveToNextAttribute())
						{
							XmlAttribute attribute = doc.CreateAttribute(myReader.Prefix, myReader.LocalName, myReader.NamespaceURI);
							attribute.Value = myReader.Value;
							element.Attributes.Append(attribute);
						}
						if (current == null) root = element; else current.AppendChild(element);
						if (!empty) current = element;
						else if (current == null) return root;
						break;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.Whitespace:
					case XmlNodeType.SignificantWhitespace:
						current.AppendChild(doc.CreateTextNode(myReader.Value));
						break;
					case XmlNodeType.EndElement:
						if (current == root) return root;
						current = (XmlElement)current.ParentNode;
						break;
				}
			} while (myReader.Read());
			return null;
		}
	}
}

namespace jabber.connection
{
	public delegate void StanzaStreamHandler(object sender, StanzaStream stream);
	public delegate void StreamHandler(object sender, ElementStream stream);

	/// <summary>An XMPP client stream over TCP.</summary>
	public class StanzaStream : System.ComponentModel.Component
	{
		private const string STREAM_NS = "http://etherx.jabber.org/streams";
		private const string SASL_NS = "urn:ietf:params:xml:ns:xmpp-sasl";
		private const string BIND_NS = "urn:ietf:params:xml:ns:xmpp-bind";

		private readonly StanzaDocument myDocument = new StanzaDocument();
		private TcpClient mySocket = null;
		private System.IO.Stream myStream = null;
		private Thread myReader = null;
		private volatile bool myAuthenticated = false;
		private volatile bool myLoginRequested = false;
		private bool myLoginStarted = false;
		private XmlElement myFeatures = null;
		private readonly object myWriteLock = new object();

		/// <summary>Watchers of the stream (roster, presence, publish-subscribe) that see each stanza before the events do.</summary>
		internal readonly List<Action<XmlElement>> Watchers = new List<Action<XmlElement>>();

		public string Server { get; set; }
		public string NetworkHost { get; set; }
		public int Port { get; set; } = 5222;
		public string User { get; set; }
		public string Password { get; set; }
		public string Resource { get; set; }
		public bool AutoLogin { get; set; } = true;
		public bool PlaintextAuth { get; set; }
		public bool AutoPresence { get; set; } = true;
		public bool AutoRoster { get; set; } = true;
		public bool RequiresSASL { get; set; }
		public bool SSL { get; set; }
		public bool AutoStartTLS { get; set; }
		public bool AutoStartCompression { get; set; }
		/// <summary>Seconds before reconnecting; negative for never. This replacement never reconnects.</summary>
		public float AutoReconnect { get; set; } = -1;

		public XmlDocument Document { get { return myDocument; } }

		/// <summary>True once logged in; setting it true after a login of the program's own raises OnAuthenticate.</summary>
		public bool IsAuthenticated
		{
			get { return myAuthenticated; }
			set
			{
				bool was = myAuthenticated;
				myAuthenticated = value;
				if (value && !was)
					raise(OnAuthenticate, h => h(this));
			}
		}

		public event ObjectHandler OnAuthenticate;
		public event ObjectHandler OnLoginRequired;
		public event ObjectHandler OnDisconnect;
		public event ProtocolHandler OnAuthError;
		public event ProtocolHandler OnProtocol;
		public event ProtocolHandler OnStreamError;
		public event ProtocolHandler OnStreamHeader;
		public event StanzaStreamHandler OnConnect;
		public event StreamHandler OnStreamInit;
		public event ExceptionHandler OnError;
		public event TextHandler OnReadText;
		public event TextHandler OnWriteText;

		/// <summary>Calls the handlers of an event; what a handler throws goes to OnError.</summary>
		protected void raise<T>(T handlers, Action<T> call) where T : class
		{
			Delegate all = handlers as Delegate;
			if (all == null)
				return;
			foreach (Delegate handler in all.GetInvocationList())
			{
				try
				{
					call(handler as T);
				}
				catch (Exception e)
				{
					if (OnError != null && !ReferenceEquals(handlers, OnError))
					{
						try { OnError(this, e); } catch (Exception) {}
					}
				}
			}
		}

		/// <summary>Opens the connection and the stream; the rest happens on the stream's own thread.</summary>
		public void Connect()
		{
			myAuthenticated = false;
			myLoginStarted = false;
			myReader = new Thread(run);
			myReader.IsBackground = true;
			myReader.Name = "XMPP " + User + "@" + Server;
			myReader.Start();
		}

		/// <summary>Logs in as soon as the stream allows it.</summary>
		public void Login()
		{
			myLoginRequested = true;
			lock (myWriteLock)
			{
				if (myFeatures != null && !myLoginStarted)
					startLogin();
			}
		}

		public void Write(XmlElement element)
		{
			Write(element.OuterXml);
		}

		public void Write(string xml)
		{
			lock (myWriteLock)
			{
				if (myStream == null)
					throw new InvalidOperationException("The stream is not connected.");
				byte[] data = Encoding.UTF8.GetBytes(xml);
				myStream.Write(data, 0, data.Length);
				myStream.Flush();
			}
			raise(OnWriteText, h => h(this, xml));
		}

		/// <summary>Ends the stream and the connection.</summary>
		public void Close()
		{
			TcpClient socket = mySocket;
			if (socket == null)
				return;
			try { Write("</stream:stream>"); } catch (Exception) {}
			mySocket = null;
			lock (myWriteLock)
				myStream = null;
			myAuthenticated = false;
			try { socket.Close(); } catch (Exception) {}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		private void openStream()
		{
			Write("<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='" + STREAM_NS +
				"' to='" + Server + "' version='1.0'>");
		}

		private void run()
		{
			TcpClient socket = null;
			try
			{
				socket = new TcpClient();
				socket.Connect(string.IsNullOrEmpty(NetworkHost) ? Server : NetworkHost, Port);
				mySocket = socket;
				lock (myWriteLock)
					myStream = socket.GetStream();
				raise(OnConnect, h => h(this, this));
				raise(OnStreamInit, h => h(this, new ElementStream()));
				readStream();
			}
			catch (Exception e)
			{
				if (mySocket == socket && socket != null)
					raise(OnError, h => h(this, e));
			}
			finally
			{
				bool wasOpen = mySocket == socket && socket != null;
				if (wasOpen)
					Close();
				myAuthenticated = false;
				raise(OnDisconnect, h => h(this));
			}
		}

		/// <summary>Reads one stream (a new one begins after SASL success) until it ends.</summary>
		private void readStream()
		{
			while (true)
			{
				openStream();
				bedrock.net.XmlStreamReader reader = new bedrock.net.XmlStreamReader(myStream);
				XmlElement header = reader.ReadHeader(myDocument);
				if (header == null)
					return;
				raise(OnStreamHeader, h => h(this, header));
				bool restart = false;
				XmlElement element;
				while (!restart && (element = reader.ReadElement(myDocument)) != null)
				{
					raise(OnReadText, h => h(this, element.OuterXml));
					restart = dispatch(element);
				}
				if (!restart)
					return;
			}
		}

		/// <summary>Handles one element; true when the stream must begin again.</summary>
		private bool dispatch(XmlElement element)
		{
			if (element.NamespaceURI == STREAM_NS)
			{
				if (element.LocalName == "features")
				{
					lock (myWriteLock)
						myFeatures = element;
					if (myAuthenticated)
						return false;
					if (element["bind", BIND_NS] != null && myLoginStarted)
					{
						IQ bind = new IQ(myDocument);
						bind.Type = IQType.set;
						bind.ID = "bind_1";
						XmlElement query = myDocument.CreateElement("bind", BIND_NS);
						query.AppendChild(myDocument.CreateElement("resource", BIND_NS)).InnerText = Resource ?? "";
						bind.AppendChild(query);
						Write(bind);
					}
					else if (AutoLogin || myLoginRequested)
					{
						lock (myWriteLock)
							if (!myLoginStarted) startLogin();
					}
					else
					{
						raise(OnLoginRequired, h => h(this));
					}
				}
				else if (element.LocalName == "error")
				{
					raise(OnStreamError, h => h(this, element));
				}
				return false;
			}
			if (element.NamespaceURI == SASL_NS)
			{
				if (element.LocalName == "success")
					return true;
				raise(OnAuthError, h => h(this, element));
				return false;
			}

			raise(OnProtocol, h => h(this, element));
			IQ iq = element as IQ;
			if (iq != null && !myAuthenticated && (iq.ID == "auth_1" || iq.ID == "bind_1"))
			{
				if (iq.Type == IQType.result)
					authenticated();
				else
					raise(OnAuthError, h => h(this, iq));
				return false;
			}
			Action<XmlElement>[] watchers;
			lock (Watchers)
				watchers = Watchers.ToArray();
			foreach (Action<XmlElement> watcher in watchers)
			{
				try { watcher(element); }
				catch (Exception e) { raise(OnError, h => h(this, e)); }
			}
			onStanza(element);
			return false;
		}

		/// <summary>Raises the event of a stanza read from the stream.</summary>
		protected virtual void onStanza(XmlElement stanza)
		{
		}

		/// <summary>Starts the login the server allows: SASL PLAIN if offered, else jabber:iq:auth.</summary>
		private void startLogin()
		{
			myLoginStarted = true;
			XmlElement mechanisms = myFeatures == null ? null : myFeatures["mechanisms", SASL_NS];
			bool plain = false;
			if (mechanisms != null)
				foreach (XmlNode mechanism in mechanisms.ChildNodes)
					plain |= mechanism.InnerText == "PLAIN";
			if (plain && PlaintextAuth)
			{
				string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + User + "\0" + Password));
				Write("<auth xmlns='" + SASL_NS + "' mechanism='PLAIN'>" + credentials + "</auth>");
				return;
			}
			IQ auth = new IQ(myDocument);
			auth.Type = IQType.set;
			auth.ID = "auth_1";
			XmlElement query = myDocument.CreateElement("query", "jabber:iq:auth");
			query.AppendChild(myDocument.CreateElement("username", "jabber:iq:auth")).InnerText = User ?? "";
			query.AppendChild(myDocument.CreateElement("password", "jabber:iq:auth")).InnerText = Password ?? "";
			query.AppendChild(myDocument.CreateElement("resource", "jabber:iq:auth")).InnerText = Resource ?? "";
			auth.AppendChild(query);
			Write(auth);
		}

		private void authenticated()
		{
			myAuthenticated = true;
			if (AutoRoster)
				GetRoster();
			if (AutoPresence)
				Write(new Presence(myDocument));
			raise(OnAuthenticate, h => h(this));
		}

		/// <summary>Asks the server for the roster; the result comes as an IQ.</summary>
		public void GetRoster()
		{
			if (!myAuthenticated)
				throw new InvalidOperationException("Not logged in.");
			IQ iq = new IQ(myDocument);
			iq.AppendChild(myDocument.CreateElement("query", "jabber:iq:roster"));
			Write(iq);
		}
	}
}
