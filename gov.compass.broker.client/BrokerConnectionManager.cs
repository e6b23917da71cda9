/*
 * Holds one process-wide connection to a broker reached over Jabber (XMPP) on 127.0.0.1. The port
 * comes from the local machine registry, and callers receive broker traffic through the
 * MessageReceived and ErrorReceived events. Connect builds a fresh client and publish-subscribe
 * manager, wires their handlers, and on its first call starts a timer that reconnects with the
 * stored name and password whenever the client is not authenticated, then replays the remembered
 * node subscriptions. Pubsub items and direct messages both reach callers through
 * FireBrokerMessageReceivedEvent, which moves each handler call onto its Windows Forms control's
 * thread when needed. The send methods write through the client created by the latest Connect.
 */
using System;
using System.Collections.Generic;
using jabber;
using System.Xml;
using System.Threading;
using gov.compass.broker.client.Messages;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace gov.compass.broker.client {
    /// <summary>
    /// The node is the pubsub node name, or "broker" for a direct message; the type is an element
    /// name taken from the payload, and the message is its inner XML.
    /// </summary>
    public delegate void BrokerMessageReceivedEvent(string node, string type, string message);
    public delegate void BrokerErrorReceivedEvent(string error);

    public class BrokerConnectionManager {
        /// <summary>
        /// Created lazily by GetInstance and never replaced.
        /// </summary>
        private static BrokerConnectionManager myBrokerConnectionManager;

        private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string COMPASS_BROKER_DOMAIN = "broker.compass.gov";
        public static readonly string COMPASS_BROKER_DOMAIN_AT = "@" + COMPASS_BROKER_DOMAIN;
        /// <summary>
        /// Bare address that messages are sent to and that hosts the pubsub nodes.
        /// </summary>
        public static readonly string COMPASS_BROKER = "broker@" + COMPASS_BROKER_DOMAIN;

        /// <summary>
        /// Set only when the registry value exists, which is also when Installed is true.
        /// </summary>
        private int myBrokerPort;
        private jabber.client.JabberClient myJabberClient;
        private jabber.connection.PubSubManager myPubSubManager;
        /// <summary>
        /// The name and password are kept so that ReconnectTimer can call Connect again with the
        /// same credentials.
        /// </summary>
        private string mySystemName;
        private string mySystemPassword;
        /// <summary>
        /// Node names to replay after a reconnect; each name is stored at most once.
        /// </summary>
        private List<string> myNodeSubscriptions;
        /// <summary>
        /// Created by the first Connect and kept for the life of the instance; Close does not stop
        /// it.
        /// </summary>
        private Timer myReconnectTimer;
        /// <summary>
        /// True while a reconnect attempt runs, so timer ticks that arrive meanwhile return at
        /// once.
        /// </summary>
        private bool myReconnecting;
        private bool myInstalled;

        /// <summary>
        /// Prefixes registered by SetupSchemas, exposed for callers' XPath queries.
        /// </summary>
        private XmlNamespaceManager myXmlNamespaceManager;
        public XmlNamespaceManager XmlNamespaceManager {
            get { return myXmlNamespaceManager; }
        }

        public Boolean Installed {
            get { return myInstalled; }
        }
        public String SystemName {
            get { return mySystemName; }
        }

        public event BrokerMessageReceivedEvent MessageReceived;
        public event BrokerErrorReceivedEvent ErrorReceived;

        /// <summary>
        /// The second null check inside the lock lets only one of two threads that both passed the
        /// first check create the instance.
        /// </summary>
        public static BrokerConnectionManager GetInstance() {
            if (myBrokerConnectionManager == null) {
                lock (typeof(BrokerConnectionManager)) {
                    if (myBrokerConnectionManager == null) {
                        myBrokerConnectionManager = new BrokerConnectionManager();
                    }
                }
            }
            return myBrokerConnectionManager;
        }

        /// <summary>
        /// If the key is missing, OpenSubKey returns null, and the call on it throws into the
        /// catch. The constructor then returns with Installed false, leaving the subscription list
        /// and namespace manager unset.
        /// </summary>
        private BrokerConnectionManager() {
            Object port;
            try {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\CoMPASS\\Broker");
                port = key.GetValue("Port");
                key.Close();
                if (port == null) {
                    myLog.Error("Can not find CoMPASS Broker port.");
                    myInstalled = false;
                    return;
                }
            } catch (Exception) {
                myInstalled = false;
                return;
            }

            myInstalled = true;
            // Convert.ToInt32 accepts either a DWORD value or numeric text, so a string "5222"
            // becomes 5222; non-numeric text would throw here, outside the try.
            myBrokerPort = Convert.ToInt32(port);
            
            myNodeSubscriptions = new List<String>();
            myReconnecting = false;

            SetupSchemas();

            myLog.Debug("Finished instantiating");
        }

        private void SetupSchemas() {
            myLog.Debug("Building Namgespace Manager");

            XmlDocument doc = new XmlDocument();
            // The manager is built on a throwaway document's name table, and only its prefix
            // mappings are used.
            myXmlNamespaceManager = new System.Xml.XmlNamespaceManager(doc.NameTable);

            myXmlNamespaceManager.AddNamespace("niemapp", "http://niem.gov/niem/appinfo/2.0");
            myXmlNamespaceManager.AddNamespace("niemprox", "http://niem.gov/niem/proxy/xsd/2.0");
            myXmlNamespaceManager.AddNamespace("niemfips64", "http://niem.gov/niem/fips_6-4/2.0");
            myXmlNamespaceManager.AddNamespace("niemstruct", "http://niem.gov/niem/structures/2.0");
            myXmlNamespaceManager.AddNamespace("niemnga", "http://niem.gov/niem/nga/2.0");
            myXmlNamespaceManager.AddNamespace("niemfips52", "http://niem.gov/niem/fips_5-2/2.0");
            myXmlNamespaceManager.AddNamespace("compbp", "http://compass.gov/brokerperson/1");
            myXmlNamespaceManager.AddNamespace("compb", "http://compass.gov/broker/1");
            myXmlNamespaceManager.AddNamespace("compbq", "http://compass.gov/brokerquery/1");
            myXmlNamespaceManager.AddNamespace("niemfbi", "http://niem.gov/niem/fbi/2.0");
            myXmlNamespaceManager.AddNamespace("niemcore", "http://niem.gov/niem/niem-core/2.0");
            myXmlNamespaceManager.AddNamespace("jxdm", "http://niem.gov/niem/domains/jxdm/4.0");
            myXmlNamespaceManager.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema-instance");
        }

        /// <summary>
        /// Timer callback that first runs 5 s after the first Connect and then every 2 s. It does
        /// nothing after Close has cleared the client, while the client is authenticated, or while
        /// another attempt is in progress.
        /// </summary>
        private void ReconnectTimer(object o) {
            if (myJabberClient == null || myJabberClient.IsAuthenticated || myReconnecting) {
                return;
            }
            try {
                myReconnecting = true;
                // The name is lowercased, and Connect stores it that way for later sends. Because
                // the timer already exists, this call creates no second one.
                Connect(mySystemName.ToLower(), mySystemPassword);

                Thread.Sleep(100);

                int count = 0;
                // count++ < 5 runs the body for count 0 through 4, so there are five checks one
                // second apart. With the first 100 ms pause, the wait is about 5.1 s before giving
                // up until the next tick.
                while (count++ < 5) {
                    if (myJabberClient.IsAuthenticated) {
                        ResubscribeToNodes();
                        break;
                    }
                    Thread.Sleep(1000);
                }
            } catch (Exception e) {
                myLog.Error("Timer error", e);
            } finally {
                // Cleared even when Connect throws, so a later tick can try again.
                myReconnecting = false;
            }
        }

        /// <summary>
        /// Throws CoMPASSNotInstalledException when the registry had no port. Any earlier client is
        /// unhooked before closing, so its late events no longer reach the API.
        /// </summary>
        public void Connect(string systemName, string systemPassword) {
            if (myInstalled == false) {
                throw new CoMPASSNotInstalledException();
            }
            myLog.Debug("Starting connection attempt");
            if (myJabberClient != null) {
                try {
                    UnsubscribeEvents();
                    myJabberClient.Close();
                } catch {  } // if it fails, then it is already closed.
                myJabberClient = null;
            }

            mySystemName = systemName;
            mySystemPassword = systemPassword;

            myJabberClient = new jabber.client.JabberClient();
            // Null credentials become empty strings on the client only; the stored fields keep
            // null.
            myJabberClient.User = mySystemName ?? "";
            myJabberClient.Password = mySystemPassword ?? "";
            myJabberClient.Port = myBrokerPort;
            myJabberClient.PlaintextAuth = true;
            myJabberClient.Resource = "app";
            myJabberClient.Server = "127.0.0.1";
            myJabberClient.AutoLogin = true;
            myJabberClient.AutoReconnect = -1;
            myJabberClient.AutoStartCompression = false;
            myJabberClient.AutoStartTLS = false;
            SubscribeEvents();

            // A new manager is bound to each new client. Only ReconnectTimer replays the
            // remembered nodes, so a direct caller of Connect must subscribe again.
            myPubSubManager = new jabber.connection.PubSubManager();
            myPubSubManager.Stream = myJabberClient;
            myPubSubManager.OnError += myPubSubManager_OnError;

            myJabberClient.Connect();
            myJabberClient.Login();

            // Due time 5000 ms, period 2000 ms; the state object is ignored by the callback.
            if (myReconnectTimer == null) {
                myReconnectTimer = new Timer(new TimerCallback(this.ReconnectTimer), false, 5000, 2000);
            }
        }

        /// <summary>
        /// Clearing the client also makes every later timer tick return early.
        /// </summary>
        public void Close() {
            // No logic in case, it is already closed.  
            if (myJabberClient != null) {
                try {
                    UnsubscribeEvents();
                    myJabberClient.Close();
                } catch {
                    myLog.Error("Unable to close jabber client");
                }
                myJabberClient = null;
            }
        }

        private void myPubSubManager_OnError(Object sender, Exception ex) {
            myLog.Error("Pub sub error:", ex);

            // Send error to user of API
            FireBrokerErrorReceivedEvent(ex.Message);
        }

        /// <summary>
        /// Must remove exactly the handlers SubscribeEvents adds, or a replaced client could keep
        /// raising events into this instance.
        /// </summary>
        private void UnsubscribeEvents() {
            myJabberClient.OnError -= myJabberClient_OnError;
            myJabberClient.OnIQ -= myJabberClient_OnIQ;
            myJabberClient.OnMessage -= myJabberClient_OnMessage;
            myJabberClient.OnAuthenticate -= myJabberClient_OnAuthenticate;
            myJabberClient.OnReadText -= myJabberClient_OnReadText;
            myJabberClient.OnWriteText -= myJabberClient_OnWriteText;
        }

        private void SubscribeEvents() {
            myJabberClient.OnError += myJabberClient_OnError;
            myJabberClient.OnIQ += myJabberClient_OnIQ;
            myJabberClient.OnMessage += myJabberClient_OnMessage;
            myJabberClient.OnAuthenticate += myJabberClient_OnAuthenticate;
            myJabberClient.OnReadText += myJabberClient_OnReadText;
            myJabberClient.OnWriteText += myJabberClient_OnWriteText;
        }

        /// <summary>
        /// Needs a prior Connect, because it uses the current pubsub manager. The name is
        /// remembered even if the subscribe call then fails, so a reconnect retries it.
        /// </summary>
        public void SubscribeToNode(string node) {
            if (!myNodeSubscriptions.Contains(node)) {
                myNodeSubscriptions.Add(node);
            }
            jabber.connection.PubSubNode pubsubnode = myPubSubManager.GetNode(
                new jabber.JID(COMPASS_BROKER), node, 0);
            pubsubnode.OnItemAdd += pubsubnode_OnItemAdd;
            pubsubnode.Subscribe();
        }

        /// <summary>
        /// Calls SubscribeToNode for a copy of the list, so a node that a caller subscribes to
        /// meanwhile does not break the iteration.
        /// </summary>
        private void ResubscribeToNodes() {
            foreach (String s in myNodeSubscriptions.ToArray()) {
                SubscribeToNode(s);
            }
        }

        public void SendXML(string message) {
            jabber.protocol.client.Message msg = new jabber.protocol.client.Message(new XmlDocument());
            msg.From = new jabber.JID(mySystemName + COMPASS_BROKER_DOMAIN_AT);
            msg.To = new jabber.JID(COMPASS_BROKER);
            msg.InnerXml = message;
            myJabberClient.Write(msg);
        }

        public void SendBrokerMessage(BrokerMessage message) {
            jabber.protocol.client.Message msg = new jabber.protocol.client.Message(new XmlDocument());
            msg.From = new jabber.JID(mySystemName + COMPASS_BROKER_DOMAIN_AT);
            msg.To = new jabber.JID(COMPASS_BROKER);
            // The body is whatever the message type's Serialize returns, such as BarcodeCommand's
            // filled-in template.
            msg.InnerXml = message.Serialize();
            myJabberClient.Write(msg);
        }

        /// <summary>
        /// Walks the invocation list so one failing handler is logged without stopping the rest. A
        /// Control target is skipped until its handle exists, and is queued with BeginInvoke when
        /// called from another thread. Other targets run on the calling thread. The outer catch
        /// swallows anything else.
        /// </summary>
        protected virtual void FireBrokerMessageReceivedEvent(string node, string type, string message) {
                try {
                    if (MessageReceived != null) {
                        Delegate[] delegates = MessageReceived.GetInvocationList();
                        foreach (Delegate iDelegate in delegates) {
                            BrokerMessageReceivedEvent handler = (BrokerMessageReceivedEvent)iDelegate;
                            try {
                                if (handler.Target is System.Windows.Forms.Control) {
                                    System.Windows.Forms.Control sync = handler.Target as System.Windows.Forms.Control;
                                    if (sync.IsHandleCreated == false) {
                                        continue;
                                    }
                                    if (sync != null && sync.IsDisposed == false && sync.InvokeRequired) {
                                        // BeginInvoke returns without waiting, so an exception
                                        // from the queued handler is raised on the control's
                                        // thread, not in this try.
                                        sync.BeginInvoke(handler, new Object[] {node, type, message});
                                        continue;
                                    }
                                }
                                handler(node, type, message);
                            } catch (Exception e) {
                                myLog.Error("FireBrokerMessageRecievedEvent delegate failed.", e);
                            }
                        
                        }
                    }
                }
                catch {}
        }

        /// <summary>
        /// Same delivery rules as FireBrokerMessageReceivedEvent, applied to error text.
        /// </summary>
        protected virtual void FireBrokerErrorReceivedEvent(string message) {
            try {
                if (ErrorReceived != null) {
                    Delegate[] delegates = ErrorReceived.GetInvocationList();
                    foreach (Delegate iDelegate in delegates) {
                        BrokerErrorReceivedEvent handler = (BrokerErrorReceivedEvent)iDelegate;
                        try {
                            if (handler.Target is System.Windows.Forms.Control) {
                                System.Windows.Forms.Control sync = handler.Target as System.Windows.Forms.Control;
                                if (sync.IsHandleCreated == false) {
                                    continue;
                                }
                                if (sync != null && sync.IsDisposed == false && sync.InvokeRequired) {
                                    sync.BeginInvoke(handler, new Object[] { message });
                                    continue;
                                }
                            }
                            handler(message);
                        } catch (Exception e) {
                            myLog.Error("FireBrokerErrorRecievedEvent delegate failed.", e);
                        }

                    }
                }
            }
            catch { }
        }

        private void pubsubnode_OnItemAdd(jabber.connection.PubSubNode node, jabber.protocol.iq.PubSubItem item) {
            myLog.Debug("Node:" + node.Node + " Received:" + item.InnerXml);
        	// The type is the local name of the second child of the item's first child; for a
        	// first child holding [header, Alert], it is "Alert". The item must have that shape.
        	FireBrokerMessageReceivedEvent(node.Node, item.ChildNodes[0].ChildNodes[1].LocalName, item.InnerXml);
        }

        private void myJabberClient_OnWriteText(object sender, string txt) {
            // Keeps the stanzas that carry plaintext credentials out of the debug log.
            if (txt != null && (txt.Contains("<auth") || txt.Contains("<password"))) {
                myLog.Debug("OnWrite: [authentication data omitted]");
                return;
            }
            myLog.Debug("OnWrite:" + txt);
        }

        private void myJabberClient_OnReadText(object sender, string txt) {
            myLog.Debug("OnRead:" + txt);
        }

        private void myJabberClient_OnAuthenticate(object sender) {
            myLog.Debug("On Auth");
        }

        private void myJabberClient_OnMessage(object sender, jabber.protocol.client.Message msg) {
            myLog.Debug("On Msg:" + msg.OuterXml);
            // Direct messages use the fixed node "broker" and the qualified Name of the first
            // child, which keeps any prefix, unlike the LocalName used for pubsub items.
            FireBrokerMessageReceivedEvent("broker", msg.ChildNodes[0].Name, msg.InnerXml);
        }

        private void myJabberClient_OnIQ(object sender, jabber.protocol.client.IQ iq) {
            myLog.Debug("On IQ");
        }

        private void myJabberClient_OnError(object sender, Exception ex) {
            myLog.Error("Jabber client error", ex);

            // Send error to user of API
            FireBrokerErrorReceivedEvent(ex.Message);
        }

        /// <summary>
        /// Builds a message stanza, as SendXML does, but addressed to any given address.
        /// </summary>
        public void SendIQ(string to, string message) {
            jabber.protocol.client.Message msg = new jabber.protocol.client.Message(new XmlDocument());
            msg.To = new jabber.JID(to);
            msg.From = new jabber.JID(mySystemName + COMPASS_BROKER_DOMAIN_AT);
            msg.InnerXml = message;
            myJabberClient.Write(msg);
        }

        public void RequestManagerInfo() {
            // The element name is sent exactly as written and must match what the manager side
            // expects.
            string info = "<ComapssInfoQuery />";
            jabber.protocol.client.Message msg = new jabber.protocol.client.Message(new XmlDocument());
            msg.To = new jabber.JID("manager" + COMPASS_BROKER_DOMAIN_AT);
            msg.From = new jabber.JID(mySystemName + COMPASS_BROKER_DOMAIN_AT);
            msg.InnerXml = info;
            myJabberClient.Write(msg);
        }
    }
}
