/*
 * Declares shared enums and structures for connection type, contact status, connection status and
 * publish-subscribe data. It also declares XMPPController, which owns the JabberClient used to
 * talk to the server. RequestNodeSubscriptions builds a pubsub subscriptions query and writes it
 * through that client. FirePubSubIQ passes incoming pubsub IQ stanzas to subscribers, moving the
 * call onto a control's UI thread when a subscriber is a Windows Forms control.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using jabber;
using jabber.protocol.client;
using jabber.client;

using log4net;
using System.Reflection;

namespace org.fentetix.lorretix.cmm
{
	public enum ConnProviderConnectionType
	{
		Auto,
		Manual
	}

	/// <summary>
	/// Namespaces of the publish-subscribe and ping elements.
	/// </summary>
	public struct PubSubConstants
	{
		/// <summary>
		/// Same namespace as the one written literally into subscription requests in
		/// RequestNodeSubscriptions.
		/// </summary>
		public const string PUBSUB_URI = "http://jabber.org/protocol/pubsub";
		public const string PING_URI = "urn:xmpp:ping";
	}

	public partial struct PubSubData
	{
		public bool OfflineMessage;

		public System.Collections.ArrayList AffectedIncidentIDsArrayList;
		public System.Collections.ArrayList AffectedIncidentsArrayList;

		public PubSubLogEntry[] LogEntryArray;
	}

	public struct PubSubLogEntry
	{
		public string ID;
		public string Type;
		public string ReceivedDate;
		public string SourceDate;
		public string SourceType;
		public string User;
		public string Text;
	}

	public enum ContactOnlineStatus
	{
		Offline,
		Online,
		Away,
		ExtendedAway,
		Unknown,
		Removing,
		Adding
	}

	public enum ConnectionStatus
	{ 
		Connected, 
		Disconnected, 
		Connecting 
	}

    /// <summary>
    /// Responsible for all communications over Jabber, and protocol translations.
    /// </summary>
    public class XMPPController
    {
        #region Private Members & Events
        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public delegate void PubSubIQEventHandler(object sender, XmlNode iq);
        public event PubSubIQEventHandler PubSubIQ;

        /// <summary>
        /// Created in the constructor and replaceable through the internal JabberClient property;
        /// requests go through whichever client is set when they are sent.
        /// </summary>
        private JabberClient myJabberClient;
        private CMMController myCMM;
        #endregion

        #region Constructors

        public XMPPController(CMMController cmm)
        {
            myCMM = cmm;
            myJabberClient = new JabberClient();
        }
        #endregion

        #region Public and Internal Methods & Properties
        internal JabberClient JabberClient {
            get { return myJabberClient; }
            set { myJabberClient = value; }
        }

        public void RequestNodeSubscriptions(string id, string node)
        {
            XmlDocument doc = new XmlDocument();

            IQ iq = new IQ(doc);
            iq.ID = id;
            // The pubsub service is addressed as the "pubsub." subdomain of the configured server;
            // for a server named "example" the target is "pubsub.example".
            iq.To = new JID("pubsub." + myCMM.JabberServerName);
            iq.Type = IQType.get;
            // From is the full JID built from the controller's username, server name and resource
            // name.
            iq.From = new JID(myCMM.Username, myCMM.JabberServerName,
                myCMM.ResourceName);

            // The request body is a subscriptions element with a node attribute inside a pubsub
            // element, both in the pubsub namespace. The caller's id lets the reply IQ be matched
            // to this request.
            System.Xml.XmlElement query = doc.CreateElement("pubsub", "http://jabber.org/protocol/pubsub");
            XmlElement rootElement = doc.CreateElement("subscriptions", "http://jabber.org/protocol/pubsub");
            rootElement.SetAttribute("node", node);
            query.AppendChild(rootElement);
            iq.AppendChild(query);
            myJabberClient.Write(iq);
        }

        #endregion
        internal void FirePubSubIQ(jabber.protocol.client.IQ iq)
        {
            if (PubSubIQ != null)
            {
                // Handlers are called one at a time from the invocation list, so a handler that
                // throws is logged and the remaining handlers still run.
                System.Delegate[] invkList = PubSubIQ.GetInvocationList();
                foreach (System.Delegate del in invkList)
                {
                    PubSubIQEventHandler handler =
                        (PubSubIQEventHandler)del;
                    try
                    {
                        if (handler.Target is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control ctlTarget =
                                handler.Target as System.Windows.Forms.Control;
                            // The handler is skipped on every event while the control has no
                            // handle; after the handle is created, later events reach it.
                            if (!ctlTarget.IsHandleCreated)
                            {
                                // Do not fire this event as the owner is not 
                                //   intialized, but if this is the only registered
                                //   handler for the event, then the event will never
                                //   be fired
                                continue;
                            }
                            // InvokeRequired is true when running off the control's thread.
                            // BeginInvoke then queues the call on the UI thread and returns
                            // without waiting, so an error inside the handler does not reach the
                            // catch below.
                            if (((ctlTarget != null) &&
                                (!ctlTarget.IsDisposed)) && (ctlTarget.InvokeRequired))
                            {
                                ctlTarget.BeginInvoke(handler,
                                    new object[] { this, iq });
                            }
                            else
                            {
                                // winforms target is either disposed or already on its own thread
                                //  so invoke immediately.
                                handler(this, iq);
                            }
                        }
                        else {
                            // invoke normally.
                            handler(this, iq);
                        }
                    }
                    catch (Exception e)
                    {
                        // Catches failures from direct handler calls and from queueing with
                        // BeginInvoke.
                        myLog.Error("FireUpdateLayerEvent delegate failed.", e);
                    }
                }
            }
        }
    }
}
