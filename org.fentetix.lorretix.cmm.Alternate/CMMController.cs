/*
 * Coordinates a desktop client's connections and tracks a ConnectionStatus for each: an XMPP
 * (Jabber) session run through XMPPController's JabberClient, a network connection provider loaded
 * by reflection from a DLL beside the executable, a web services reachability callback, and ICMP
 * speed checks. The caller sets credentials and server properties, then calls
 * EnsureConnectionProviderConnection, which loads the provider and logs on. Each provider status
 * event then calls LoginJabber, which connects only when the security token, resource, server,
 * port, authenticated flag and provider connection are all in place. On login the client writes a
 * hand-built auth IQ, and on authentication it requests the roster, broadcasts presence and starts
 * a ping timer that logs off after a missed pong. Incoming IQ, message and presence stanzas are
 * turned into events, which are marshalled onto a Windows Forms control's thread when the
 * subscriber's target is a Control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Timers;
using jabber;
using jabber.client;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.client;
using jabber.protocol.iq;
using log4net;
using org.fentetix.lorretix.cmm.netprov;
using org.fentetix.lorretix.exceptions;
using org.fentetix.lorretix.gis.gps;
using stringprep.steps;
using Timer = System.Timers.Timer;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// The CMM controller class
    /// </summary>
    public class CMMController : IDisposable
    {
        #region Constants

        /// <summary>
        /// Win32 native error codes that PingServerPing compares against
        /// Win32Exception.NativeErrorCode, so that a missing or forbidden ping executable produces
        /// a specific message.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;
        internal const string JABBER_SERVER_ERROR_USERNAME = "Messaging Server";
        /// <summary>
        /// Sent as the numMsgs attribute of every room archive query built by
        /// JabberGetArchiveMessages.
        /// </summary>
        private const int MAX_ARCHIVE_MESSAGE_RETRIEVE = 1000000; // 1,000,000 records

        /// <summary>
        /// Ping interval in milliseconds
        /// </summary>
        private const int PINGPONG_INTERVAL = 60000;

        #endregion

        #region Private Members

        /// <summary>
        /// Compared against the literals "3.6" and "2.7": the first changes the archive component
        /// name after authentication, the second switches OnLoginRequired to the token-auth form.
        /// The value is also handed to archive message event args.
        /// </summary>
        protected string myJabberVersion = "5.1";
        /// <summary>
        /// JID that archive queries are addressed to. OnLoginRequired resets it to this default on
        /// every login and may replace it, and OnAuthenticate may replace it again, so its value
        /// depends on JabberVersion.
        /// </summary>
        protected string myJabberComponentName = "jpc.fentetix";
        /// <summary>
        /// Node paths for which a subscribe IQ has been written. It stops duplicate subscribes;
        /// entries leave the list only through an unsubscribe call.
        /// </summary>
        private ArrayList myJabberSubscribedPathsArrayList = null;
        /// <summary>
        /// Pong detection flag: set after a ping is written and cleared whenever any text is read
        /// from the stream. If it is still set when the ping timer fires again, the server is
        /// treated as gone.
        /// </summary>
        private bool myPingInitiatedFlag = false;

        /// <summary>
        /// Used both as the XMPP password and inside the login IQ. An empty or blank value makes
        /// LoginJabber do nothing.
        /// </summary>
        private string mySecurityToken;
        private string myResourceName;
        /// <summary>
        /// Dropped to null when IsUserAuthenticated changes to false.
        /// </summary>
        private string[] myWebSvcsServerStatus;

        /// <summary>
        /// Read and written under lock(this) through IsUserAuthenticated. LoginJabber requires it
        /// to be true.
        /// </summary>
        private bool myUserAuthenticated;
        /// <summary>
        /// The four status fields are written under lock(this) in most paths but are read without a
        /// lock by the Is...Connected properties.
        /// </summary>
        private ConnectionStatus myNetworkConnectionStatus;
        private ConnectionStatus myJabberConnectionStatus;
        private ConnectionStatus myConnProviderConnectionStatus;
        private ConnectionStatus myWebServicesConnectionStatus;

        private string myUsername;
        private string myPassword;
        /// <summary>
        /// Both managers are attached to the current JabberClient stream and must be re-pointed
        /// whenever LogoffJabber replaces the client instance.
        /// </summary>
        private JabberRosterManager myJabberRosterManager;
        private jabber.client.PresenceManager myJabberPresenceManager;

        /// <summary>
        /// Host that GetNetConnectionSpeed pings over ICMP.
        /// </summary>
        private string myServerIp;
        /// <summary>
        /// Always stored with a scheme. SetupSSL rewrites an https address to plain http on the
        /// same host.
        /// </summary>
        private string myWebServicesServerIp;
        /// <summary>
        /// Socket host used when not in SSL mode, and also the domain part of the From JID on
        /// direct chat messages.
        /// </summary>
        private string myJabberServerIp;
        /// <summary>
        /// XMPP domain assigned to JabberClient.Server. The jabber:iq:auth result in OnIQ
        /// overwrites it with the server part of the JID the result was sent to.
        /// </summary>
        private string myJabberServerName;
        /// <summary>
        /// -1 means unset; LoginJabber requires a value above zero.
        /// </summary>
        private int myJabberPort;

        /// <summary>
        /// Rebuilt from scratch on each GetConnectionProviderList call and exposed through
        /// ConnectionProviderList.
        /// </summary>
        private List<NetworkProviderConfig> myConnProviderList;
        /// <summary>
        /// Provider chosen by EnsureConnectionProviderConnection. Its interface is set to null on
        /// shutdown and on credential or operation failures, so code reading it must check for
        /// null.
        /// </summary>
        private NetworkProvider myConnectionProvider;
        /// <summary>
        /// In Manual mode, GetNetConnectionSpeed also sets the provider and web services statuses
        /// from the ICMP result.
        /// </summary>
        private ConnProviderConnectionType myConnProviderConnType;
        /// <summary>
        /// Milliseconds. GetNetConnectionSpeed uses twice this value as the ping timeout and raises
        /// OnSlowConnection when a reply takes longer than it.
        /// </summary>
        private uint mySlowConnectionThreshold;

        /// <summary>
        /// SetupSSL only ever sets this to null; it is exposed read-only through ClientCertificate.
        /// </summary>
        private X509Certificate2 myClientCertificate;
        private bool myIsSSLConnection;
        /// <summary>
        /// Assigned by SetupSSL for https addresses and exposed through the WebProxy property.
        /// </summary>
        private IWebProxy myWebProxy;

        /// <summary>
        /// log4net logger named after the declaring type. It is static, so SSLCallBack and the
        /// other static helpers can log too.
        /// </summary>
        private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Recreated on each successful authentication and disposed on disconnect or after a missed
        /// pong. Null means no ping cycle is active.
        /// </summary>
        private Timer myJabberPingTimer = null;
        /// <summary>
        /// Created once in the constructor and never replaced; LoginJabber restarts it so that a
        /// stalled connect falls back to Disconnected.
        /// </summary>
        private Timer myJabberLoginTimer = null;

        /// <summary>
        /// Create lock object used to support thread safety when updating CMM publich and private properties
        /// </summary>
        private Object myLockObject = new Object();

        /// <summary>
        /// Owns the JabberClient. LogoffJabber swaps in a new client instance, so every access goes
        /// through myXMPPController.JabberClient instead of caching the client.
        /// </summary>
        private XMPPController myXMPPController;

        #region Network Providers

        /// <summary>
        /// Array of supported providers
        /// </summary>
        private NetworkProvider[] myNetworkProviders;

        #endregion

        #endregion

        #region Public Events

        /// <summary>
        /// Event that fires when a GPS location update is received
        /// </summary>
        public event LocationEventHandler Location;

        /// <summary>
        /// Fired when security token is expired.  Application needs
        /// to implemented a method similar to:
        /// void myCmmController_SecurityTokenExpired(object sender, System.EventArgs e)
        /// {
        /// MessageBox.Show("Security token has expired.  Received from Web Services Server.");
        /// 
        /// Reset the connection status of Jabber, ConntionProvider, Logging Web Services, etc
        /// Re-connect, login
        /// }
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void SecurityTokenExpiredEventHandler(object sender, System.EventArgs e);
        /// <summary>
        /// Raised by the IsUserAuthenticated setter when it changes to false, and directly by the
        /// auth error handler when the server reports SASL not-authorized.
        /// </summary>
        public event SecurityTokenExpiredEventHandler SecurityTokenExpired;

        public delegate void ConnectionErrorEventHandler(object sender, System.EventArgs e);

        public delegate void NetworkConnectionStatusEventHandler(object sender, NetworkConnectionStatusEventArgs e);
        /// <summary>
        /// Raised on every GetNetConnectionSpeed call, not only on changes. The args carry the
        /// status, the measured time and a flag that is true only when the status has just moved to
        /// Connected.
        /// </summary>
        public event NetworkConnectionStatusEventHandler OnNetworkConnectionStatusChanged;

        public delegate void JabberConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public event JabberConnectionStatusEventHandler OnJabberConnectionStatusChanged;

        public delegate void RosterEventHandler(object sender);
        public event RosterEventHandler OnRoster;

        public delegate void ConnProviderConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public event ConnProviderConnectionStatusEventHandler ConnectionProviderConnectionStatusChanged;

        public delegate void WebServicesConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public event WebServicesConnectionStatusEventHandler OnWebServicesConnectionStatusChanged;

        public delegate void SlowConnectionEventHandler(object sender, NetworkConnectionStatusEventArgs e);
        /// <summary>
        /// Raised after the network status event when a successful ping took longer than
        /// SlowConnectionThreshold.
        /// </summary>
        public event SlowConnectionEventHandler OnSlowConnection;

        public delegate void ContactOnlineStatusEventHandler(object sender, ContactOnlineStatusEventArgs e);
        /// <summary>
        /// Raised per listener with the contact's user part, status, resource and optional extra
        /// text from muc#user items.
        /// </summary>
        public event ContactOnlineStatusEventHandler ContactOnlineStatusChanged;

        public delegate void JabberIQEventHandler(object sender, JabberIQEventArgs e);
        /// <summary>
        /// Raised once for each x element found in an IQ query whose namespace none of the known
        /// cases in myJabberClient_OnIQ handles.
        /// </summary>
        public event JabberIQEventHandler OnJabberIQ;

        public delegate void JabberMessageEventHandler(object sender, JabberMessageEventArgs e);
        /// <summary>
        /// Raised only for messages addressed to this user that have a body or are error messages.
        /// </summary>
        public event JabberMessageEventHandler OnJabberMessage;

        public delegate void JabberArchiveMessageEventHandler(object sender, JabberArchiveMessageEventArgs e);
        /// <summary>
        /// Raised for every IQ in the room archive namespace, regardless of IQ type.
        /// </summary>
        public event JabberArchiveMessageEventHandler OnJabberArchiveMessage;

        /// <summary>
        /// raw pub sub messages that have no request ID
        /// </summary>
        public delegate void PubSubMessageEventHandler(object sender, PubSubData e);
        /// <summary>
        /// Invoked directly on the thread that delivers the message, with no marshalling onto a
        /// control's thread.
        /// </summary>
        public event PubSubMessageEventHandler OnPubSubMessage;

        public delegate bool WebServicesCheckDelegate();
        /// <summary>
        /// Hook that PingWebService calls to test the web services. While it is null, every check
        /// reports Disconnected.
        /// </summary>
        public WebServicesCheckDelegate webServicesCheck = null;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// 
        /// </summary>
        public CMMController()
        {
            // The controller gets a reference back to this instance; the roster and presence
            // managers below attach to the client it creates.
            myXMPPController = new XMPPController(this);

            // All four statuses start as Disconnected, so the first successful network check is
            // reported with its reconnected flag set to true.
            myNetworkConnectionStatus = ConnectionStatus.Disconnected;
            myJabberConnectionStatus = ConnectionStatus.Disconnected;
            myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
            myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
            // Strings start empty rather than null so that the Trim calls in LoginJabber's
            // precondition always have a value to work on.
            myResourceName = "";
            myPassword = "";
            myUsername = "";
            mySecurityToken = "";
            myJabberServerIp = "";
            myJabberServerName = "";
            // -1 fails LoginJabber's port check until a real port is assigned.
            myJabberPort = -1;

            // The roster and presence managers follow the client's stream. LogoffJabber repeats
            // this assignment after it replaces the client.
            myJabberRosterManager = new JabberRosterManager();
            myJabberRosterManager.Stream = myXMPPController.JabberClient;

            myJabberPresenceManager = new PresenceManager();
            myJabberPresenceManager.Stream = myXMPPController.JabberClient;

            // Handlers go on the initial client. LogoffJabber removes them, replaces the client
            // and adds them again.
            SubscribeToJabberEvents();
            
            // A single provider entry. Its assembly is loaded lazily from the application startup
            // directory by file name, the first time a provider list or connection is requested.
            myNetworkProviders = new NetworkProvider[1];
            myNetworkProviders[0] = new NetworkProvider();
            myNetworkProviders[0].AssemblyFileName = "org.fentetix.lorretix.cmm.netprov.v2vpn.dll";
            myNetworkProviders[0].Name = "FIPSecure";

            // Not started here: LoginJabber starts it. Elapsed runs on a thread-pool thread
            // because no SynchronizingObject is set.
            myJabberLoginTimer = new Timer();
            // 20000 ms gives a login attempt 20 seconds to reach OnAuthenticate before the status
            // drops from Connecting back to Disconnected.
            myJabberLoginTimer.Interval = 20000;
            myJabberLoginTimer.Elapsed += new ElapsedEventHandler(myJabberLoginTimer_Elapsed);
            myJabberSubscribedPathsArrayList = new ArrayList();
        }

        /// <summary>
        /// provide access to the underlying jabber library connection
        /// </summary>
        public XMPPController XMPPController
        {
            // Exposes the controller that holds the live client; callers must not keep its
            // JabberClient, since logoff replaces it.
            get { return myXMPPController; }
        }


        /// <summary>
        /// clean up the jabber client
        /// </summary>
        public void Dispose()
        {
            // Releases the timers, then the streams of both managers, then the managers
            // themselves, and finally closes and disposes the client. A single try covers all
            // steps, so the first exception skips everything after it and is only logged.
            try
            {
                myLog.Debug("[Dispose] Started cleaning up routine");

                if (myJabberLoginTimer != null)
                {
                    myJabberLoginTimer.Dispose();
                }

                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Dispose();
                }

                // The managers' Stream is the same JabberClient object that the last step closes.
                if (myJabberRosterManager != null && myJabberRosterManager.Stream != null)
                {
                    myJabberRosterManager.Stream.Dispose();
                }

                if (myJabberPresenceManager != null && myJabberPresenceManager.Stream != null)
                {
                    myJabberPresenceManager.Stream.Dispose();
                }

                if (myJabberRosterManager != null)
                {
                    myJabberRosterManager.Dispose();
                }

                if (myJabberPresenceManager != null)
                {
                    myJabberPresenceManager.Dispose();
                }

                // Close runs before Dispose so the XMPP connection is ended before the object is
                // released.
                if (myXMPPController.JabberClient != null)
                {
                    myXMPPController.JabberClient.Close();
                    myXMPPController.JabberClient.Dispose();
                }

                myLog.Debug("[Dispose] Completed cleaning up routine");
            }
            catch (Exception ex)
            {
                myLog.Error("[Dispose] Cleaning up routine thrown an exception - " + ex.Message, ex);
            }
        }

        /// <summary>
        /// subscribe to a jabber node
        /// this method should be called when a jabber connection has
        /// been established
        /// </summary>
        /// <param name="sNodePath"></param>
        public bool SubscribeToJabberNode(string sNodePath, string id)
        {
            // Returns true whenever Jabber is Connected, including when the path was already
            // subscribed and no IQ is sent; returns false, with nothing sent, otherwise.
            return SubUnsubToJabberNode(sNodePath, PubSubActionType.Subscribe, id);
        }

        public bool UnsubscribeFromJabberNode(string sNodePath, string id)
        {
            // Unlike subscribe, an unsubscribe IQ is written even if the path was never recorded.
            return SubUnsubToJabberNode(sNodePath, PubSubActionType.Unsubscribe, id);
        }

        /// <summary>
        /// Builds one pubsub set IQ carrying a subscribe or unsubscribe child for the node and the
        /// caller's full JID, writes it when allowed, and keeps myJabberSubscribedPathsArrayList in
        /// step. The caller's id becomes the IQ id, so the reply, which OnIQ routes to
        /// XMPPController.FirePubSubIQ, can be matched.
        /// </summary>
        private bool SubUnsubToJabberNode(string sNodePath, PubSubActionType pubSubActionType, string id)
        {
            bool bReturn = false;
            if (myJabberConnectionStatus == ConnectionStatus.Connected)
            {
                string sAction = "";  //-- either subscribe or unsubscribe
                if (pubSubActionType == PubSubActionType.Subscribe) { sAction = "subscribe"; }
                else if (pubSubActionType == PubSubActionType.Unsubscribe) { sAction = "unsubscribe"; }

                JID jid = null;
                XmlDocument doc = null;
                IQ iq = null;

                doc = new XmlDocument();
                iq = new IQ(doc);
                // The pubsub service is addressed as "pubsub." followed by the client's server
                // domain; for example, server "h" gives "pubsub.h".
                iq.To = new JID("pubsub." + myXMPPController.JabberClient.Server);
                iq.Type = IQType.set;
                iq.ID = id;
                // Full JID user@server/resource, used both as the IQ sender and as the jid
                // attribute of the action element.
                jid = new JID(myXMPPController.JabberClient.User, myXMPPController.JabberClient.Server, myXMPPController.JabberClient.Resource);
                iq.From = jid;

                XmlElement pubSubElement = null;
                pubSubElement = doc.CreateElement("pubsub", "http://jabber.org/protocol/pubsub");
                XmlElement subElement = null;
                subElement = doc.CreateElement(sAction);
                subElement.SetAttribute("node", sNodePath);
                subElement.SetAttribute("jid", jid);
                pubSubElement.AppendChild(subElement);
                iq.AppendChild(pubSubElement);

                // Example: calling Subscribe twice for node "a/b" writes one IQ, and both calls
                // return true. Unsubscribe is always written and then removes the path.
                if ((pubSubActionType == PubSubActionType.Subscribe && !myJabberSubscribedPathsArrayList.Contains(sNodePath))
                    || (pubSubActionType == PubSubActionType.Unsubscribe))
                {
                    myXMPPController.JabberClient.Write(iq);
                    if (pubSubActionType == PubSubActionType.Subscribe)
                    {
                        myLog.Debug("SUBSCRIBING to " + sNodePath);
                        // The path is recorded only after Write succeeds, so a failed write leaves
                        // it free to be retried.
                        myJabberSubscribedPathsArrayList.Add(sNodePath);
                    }
                    else if (pubSubActionType == PubSubActionType.Unsubscribe)
                    {
                        myLog.Debug("UNSUBSCRIBING from " + sNodePath);
                        myJabberSubscribedPathsArrayList.Remove(sNodePath);
                    }
                }
                bReturn = true;
            }
            return bReturn;
        }

        /// <summary>
        /// Sends the ping message
        /// </summary>
        /// <returns></returns>
        private bool SendPingMessage()
        {
            // Writes a ping IQ as a raw string. Its id is a fresh GUID that nothing matches
            // against; the reply is recognised only because any received text clears
            // myPingInitiatedFlag in myJabberClient_OnReadText. Returns false without sending when
            // not Connected, and rethrows write errors after logging them.
            bool functionReturnValue = false;

            if (myJabberConnectionStatus == ConnectionStatus.Connected)
            {
                try
                {
                    string strEntityCapName = myXMPPController.JabberClient.User + "@" + myXMPPController.JabberClient.Server + "/" + myXMPPController.JabberClient.Resource;

                    // The JIDs are escaped because they are concatenated into attribute values.
                    string strPingMessage = "<iq type=\"get\" from=\"" + EscapeXml(strEntityCapName) + "\" to=\"" + EscapeXml(myXMPPController.JabberClient.Server) + "\" id=\"" + Guid.NewGuid().ToString() + "\">";
                    strPingMessage += "<ping xmlns=\"urn:xmpp:ping\"/>";
                    strPingMessage += "</iq>";

                    myXMPPController.JabberClient.Write(strPingMessage);
                    myLog.Debug("[CMM][myJabberPingTimer_ELAPSED] SENT PING MESSAGE OK");
                    functionReturnValue = true;
                }
                catch (Exception ex)
                {
                    myLog.Error("[CMM][SendPingMessage] ERROR:" + ex.Message, ex);
                    throw;
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool JabberPingTimer_Init()
        {
            // Disposes any previous timer and creates a new one with the Elapsed handler attached;
            // JabberPingTimer_Start sets the interval. The method either returns true or rethrows,
            // so callers' false checks are never reached by its own code.
            bool functionReturnValue = false;
            try
            {
                // The flag is cleared first so that a new cycle never inherits a pending ping from
                // an earlier session.
                myPingInitiatedFlag = false;
                
                // destroy the timer object if exists
                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Dispose();
                    myJabberPingTimer = null;
                }

                // then re-create the timer object
                myJabberPingTimer = new Timer();
                // The handler is attached only to the new timer; the disposed one keeps no
                // subscription.
                myJabberPingTimer.Elapsed += new ElapsedEventHandler(myJabberPingTimer_Elapsed);

                myLog.Debug("[CMM][JabberPingTimer_INIT] Completed OK");
                functionReturnValue = true;
            }
            catch (Exception ex)
            {
                myLog.Error("[CMM][JabberPingTimer_Init] ERROR:" + ex.Message, ex);
                throw;
            }
            return functionReturnValue;
        }

        /// <summary>
        /// 
        /// </summary>
        private void JabberPingTimer_Start()
        {
            try
            {

                // Creates the timer if none exists, otherwise only clears the pending-ping flag,
                // then applies the 60 s interval and starts the timer.
                bool bSuccessInit = true;
                bSuccessInit = (myJabberPingTimer != null);
                if (!bSuccessInit)
                {
                    bSuccessInit = JabberPingTimer_Init();
                    if (!bSuccessInit)
                    {
                        throw new Exception("Cannot complete, JabberPingTimer_Init returned false.");
                    }
                }
                else
                {
                    myPingInitiatedFlag = false; 
                }

                long pingInterval = PINGPONG_INTERVAL;
                // Assigning Interval to a running System.Timers.Timer restarts its countdown,
                // which myJabberClient_OnReadText relies on as well.
                myJabberPingTimer.Interval = pingInterval;
                myJabberPingTimer.Start();
                myLog.Debug("[CMM][JabberPingTimer_START] Completed OK");
            }
            catch (Exception ex)
            {
                myLog.Error("[CMM][JabberPingTimer_Start] ERROR:" + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void JabberPingTimer_Stop()
        {
            try
            {
                // Stops the timer but keeps the object, so JabberPingTimer_Start can restart it
                // without creating a new one.
                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Stop();
                    myPingInitiatedFlag = false;
                }
                myLog.Debug("[CMM][JabberPingTimer_STOP] Completed OK");
            }
            catch (Exception ex)
            {
                myLog.Error("[CMM][JabberPingTimer_Stop] ERROR:" + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void JabberPingTimer_Dispose()
        {
            try
            {
                // Stops, disposes and sets the field to null, so the next JabberPingTimer_Start or
                // Init call builds a fresh timer.
                if (myJabberPingTimer != null)
                {
                    JabberPingTimer_Stop();
                    myJabberPingTimer.Dispose();
                    myJabberPingTimer = null;
                    myLog.Debug("[CMM][JabberPingTimer_DISPOSE] Completed OK");
                }
            }
            catch (Exception ex)
            {
                myLog.Error("[CMM][JabberPingTimer_Dispose] ERROR:" + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Wires every client event to this class. It has to run again for each new JabberClient
        /// instance, which LogoffJabber does after replacing the client.
        /// </summary>
        private void SubscribeToJabberEvents()
        {
            myXMPPController.JabberClient.OnAuthenticate += new bedrock.ObjectHandler(myJabberClient_OnAuthenticate);
            myXMPPController.JabberClient.OnLoginRequired += new bedrock.ObjectHandler(myJabberClient_OnLoginRequired);
            myXMPPController.JabberClient.OnPresence += new jabber.client.PresenceHandler(myJabberClient_OnPresence);
            myXMPPController.JabberClient.OnIQ += new jabber.client.IQHandler(myJabberClient_OnIQ);
            myXMPPController.JabberClient.OnAuthError += new jabber.protocol.ProtocolHandler(myJabberClient_OnAuthError);
            myXMPPController.JabberClient.OnConnect += new jabber.connection.StanzaStreamHandler(myJabberClient_OnConnect);
            myXMPPController.JabberClient.OnDisconnect += new bedrock.ObjectHandler(myJabberClient_OnDisconnect);
            myXMPPController.JabberClient.OnError += new bedrock.ExceptionHandler(myJabberClient_OnError);
            myXMPPController.JabberClient.OnMessage += new jabber.client.MessageHandler(myJabberClient_OnMessage);
            myXMPPController.JabberClient.OnProtocol += new jabber.protocol.ProtocolHandler(myJabberClient_OnProtocol);
            myXMPPController.JabberClient.OnReadText += new bedrock.TextHandler(myJabberClient_OnReadText);
            myXMPPController.JabberClient.OnRegistered += new jabber.client.IQHandler(myJabberClient_OnRegistered);
            myXMPPController.JabberClient.OnRegisterInfo += new jabber.client.RegisterInfoHandler(myJabberClient_OnRegisterInfo);
            myXMPPController.JabberClient.OnStreamError += new jabber.protocol.ProtocolHandler(myJabberClient_OnStreamError);
            myXMPPController.JabberClient.OnStreamHeader += new jabber.protocol.ProtocolHandler(myJabberClient_OnStreamHeader);
            myXMPPController.JabberClient.OnStreamInit += new jabber.connection.StreamHandler(myJabberClient_OnStreamInit);
            myXMPPController.JabberClient.OnWriteText += new bedrock.TextHandler(myJabberClient_OnWriteText);
        }

        /// <summary>
        /// Removal works with new delegate instances because delegate equality compares target and
        /// method. LogoffJabber calls this before Close so that the old client's disconnect
        /// callbacks do not reach this class.
        /// </summary>
        private void UnsubscribeFromJabberEvents()
        {
            myXMPPController.JabberClient.OnAuthenticate -= new bedrock.ObjectHandler(myJabberClient_OnAuthenticate);
            myXMPPController.JabberClient.OnLoginRequired -= new bedrock.ObjectHandler(myJabberClient_OnLoginRequired);
            myXMPPController.JabberClient.OnPresence -= new jabber.client.PresenceHandler(myJabberClient_OnPresence);
            myXMPPController.JabberClient.OnIQ -= new jabber.client.IQHandler(myJabberClient_OnIQ);
            myXMPPController.JabberClient.OnAuthError -= new jabber.protocol.ProtocolHandler(myJabberClient_OnAuthError);
            myXMPPController.JabberClient.OnConnect -= new jabber.connection.StanzaStreamHandler(myJabberClient_OnConnect);
            myXMPPController.JabberClient.OnDisconnect -= new bedrock.ObjectHandler(myJabberClient_OnDisconnect);
            myXMPPController.JabberClient.OnError -= new bedrock.ExceptionHandler(myJabberClient_OnError);
            myXMPPController.JabberClient.OnMessage -= new jabber.client.MessageHandler(myJabberClient_OnMessage);
            myXMPPController.JabberClient.OnProtocol -= new jabber.protocol.ProtocolHandler(myJabberClient_OnProtocol);
            myXMPPController.JabberClient.OnReadText -= new bedrock.TextHandler(myJabberClient_OnReadText);
            myXMPPController.JabberClient.OnRegistered -= new jabber.client.IQHandler(myJabberClient_OnRegistered);
            myXMPPController.JabberClient.OnRegisterInfo -= new jabber.client.RegisterInfoHandler(myJabberClient_OnRegisterInfo);
            myXMPPController.JabberClient.OnStreamError -= new jabber.protocol.ProtocolHandler(myJabberClient_OnStreamError);
            myXMPPController.JabberClient.OnStreamHeader -= new jabber.protocol.ProtocolHandler(myJabberClient_OnStreamHeader);
            myXMPPController.JabberClient.OnStreamInit -= new jabber.connection.StreamHandler(myJabberClient_OnStreamInit);
            myXMPPController.JabberClient.OnWriteText -= new bedrock.TextHandler(myJabberClient_OnWriteText);
        }

        /// <summary>
        /// Example destructor
        /// </summary>
        ~CMMController()
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// Gate for LoginJabber, which refuses to connect while this is false.
        /// </summary>
        public bool IsUserAuthenticated
        {
            get
            {
                // Reads and writes take lock(this), the same monitor the status fields use.
                lock(this)
                {
                    return myUserAuthenticated;
                }
            }
            set
            {
                // Only real changes have side effects: setting false twice raises
                // SecurityTokenExpired once. The event is raised outside the lock.
                if (myUserAuthenticated != value)
                {
                    lock(this)
                    {
                        myUserAuthenticated = value;
                    }
                    if (!myUserAuthenticated)
                    {
                        // Losing authentication discards the cached web services status and
                        // notifies listeners through the marshalled expiry path.
                        myWebSvcsServerStatus = null;
                        OnSecurityTokenExpiredEvent();
                    }
                }
            }
        }

        public string[] WebServicesServerStatus
        {
            get
            {
                // Null after authentication has been lost.
                return myWebSvcsServerStatus;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string ServerIp
        {
            get
            {
                // Target host of the ICMP speed check in GetNetConnectionSpeed.
                return myServerIp;
            }
            set
            {
                myServerIp = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string JabberVersion
        {
            get
            {
                // Decides the login format and the archive component name at the next login.
                return myJabberVersion;
            }
            set
            {
                myJabberVersion = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string Username
        {
            get
            {
                // Sent as the XMPP user and the provider logon name. JabberSubscribe also compares
                // contacts' user parts against it to skip self-subscription.
                return myUsername;
            }
            set
            {
                myUsername = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string Password
        {
            get
            {
                // Used only for the connection provider logon; Jabber authenticates with
                // SecurityToken instead.
                return myPassword;
            }
            set
            {
                myPassword = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string SecurityToken
        {
            get
            {
                // Serves as the Jabber password. LoginJabber needs it to be non-blank.
                return mySecurityToken;
            }
            set
            {
                mySecurityToken = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public List<NetworkProviderConfig> ConnectionProviderList
        {
            // Combined list from the last GetConnectionProviderList call; null before the first
            // call.
            get { return myConnProviderList; }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public List<NetworkProviderConfig> GetConnectionProviderList()
        {
            // Loads each provider on demand and collects its configuration names into
            // myConnProviderList. The return value is the list from the last provider that was
            // queried, so with the single configured provider it has the same contents.
            List<NetworkProviderConfig> connectionConfigs = new List<NetworkProviderConfig>();

            // Replaced on every call, so stale entries from earlier calls never remain.
            myConnProviderList = new List<NetworkProviderConfig>();

            try
            {
                for (int n = 0; n < myNetworkProviders.Length; n++)
                {
                    // A per-provider try: a provider DLL that fails to load or list is logged and
                    // skipped instead of aborting the loop.
                    try
                    {
                        if(!myNetworkProviders[n].Initialized)
                        {
                            LoadConnectionProviderInterface(myNetworkProviders[n]);
                        }

                        connectionConfigs = myNetworkProviders[n].NetworkProviderInterface.GetConnectionConfigNames();
                        // If a provider returns null, AddRange throws ArgumentNullException, which
                        // the inner catch logs. The null list is then replaced by the default list
                        // below.
                        myConnProviderList.AddRange(connectionConfigs);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Unable to get provider list for:" + myNetworkProviders[n].AssemblyFileName, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                myLog.Error("GetConnectionProviderList failed. " + ex.Message, ex);
                throw;
            }

            // A null result becomes a one-element list holding a default NetworkProviderConfig, so
            // callers always get a non-null, non-empty list.
            if (connectionConfigs == null)
            {
                connectionConfigs = new List<NetworkProviderConfig>();
                connectionConfigs.Add(new NetworkProviderConfig());
            }

            return connectionConfigs;
        }

        /// <summary>
        /// 
        /// </summary>
        public INetworkConnectionProvider ConnectionProvider
        {
            // Null until EnsureConnectionProviderConnection selects a provider, and also after a
            // shutdown or failure has cleared the provider's interface.
            get
            {
                if (myConnectionProvider != null)
                {
                    return myConnectionProvider.NetworkProviderInterface;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public uint SlowConnectionThreshold
        {
            get
            {
                return mySlowConnectionThreshold;
            }
            set
            {
                // This setter is the only user of myLockObject; the getter and
                // GetNetConnectionSpeed read the field without a lock.
                lock (myLockObject)
                {
                    mySlowConnectionThreshold = value;
                }
            }
        }

        #endregion

        #region SSL Methods

        /// <summary>
        /// Runs every time WebServicesServerIp is assigned. new Uri sits outside the try, so a
        /// malformed address throws UriFormatException out of the property setter.
        /// </summary>
        private void SetupSSL()
        {

            Uri webServicesUri = new Uri(myWebServicesServerIp);

            if (webServicesUri.Scheme == "https")
            {
                try
                {
                    myLog.Debug("Setting up ssl");

                    myWebServicesServerIp = "http://" + webServicesUri.Host;

                    // Web requests are sent through a proxy on the local loopback address and a
                    // fixed port; LoginJabber likewise sends Jabber to loopback while
                    // myIsSSLConnection is set.
                    myWebProxy = new WebProxy("127.0.0.1", 50001);

                    myIsSSLConnection = true;

                }
                catch (Exception e)
                {
                    myLog.Error("SSL Setup failed.", e);
                }
            }
            else
            {
                // Switching back to a non-https address clears the SSL flag, so the next
                // LoginJabber connects straight to JabberServerIp.
                myClientCertificate = null;
                myIsSSLConnection = false;
            }
        }

        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature: it accepts a certificate only
        /// when there are no policy errors and logs which errors were found otherwise. It is not
        /// registered anywhere in this class.
        /// </summary>
        public static bool SSLCallBack(System.Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            myLog.Error("Web Service Certificate error: " + sslPolicyErrors);
            return false;
        }

        #endregion

        #region Convenience Properties

        /// <summary>
        /// 
        /// </summary>
        public string ResourceName
        {
            get
            {
                // Jabber resource sent at login. It must be non-blank for LoginJabber, and
                // LogoffJabber(false) clears it.
                return myResourceName;
            }
            set
            {
                myResourceName = value;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public string JabberServerIp
        {
            get
            {
                // Direct connection host, ignored in SSL mode, where the socket goes to loopback.
                return myJabberServerIp;
            }
            set
            {
                myJabberServerIp = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public int JabberPort
        {
            get
            {
                return myJabberPort;
            }
            set
            {
                myJabberPort = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string WebServicesServerIp
        {
            get
            {
                return myWebServicesServerIp;
            }
            set
            {
                myWebServicesServerIp = value;

                //https://*.cloudapp.net
                //http://abc
                if (!myWebServicesServerIp.ToUpper().StartsWith("HTTP"))
                {
                    myWebServicesServerIp = "http://" + myWebServicesServerIp;
                }
                SetupSSL();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string JabberServerName
        {
            get
            {
                // Becomes JabberClient.Server at login and is the domain used in sendLocation
                // targets.
                return myJabberServerName;
            }
            set
            {
                myJabberServerName = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ConnProviderConnectionType ConnectionProviderConnectionType
        {
            get
            {
                // Manual mode makes the ICMP check stand in for the provider's own status events.
                return myConnProviderConnType;
            }
            set
            {
                myConnProviderConnType = value;
            }
        }

        #endregion

        #region Context Checks

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public long GetNetConnectionSpeed()
        {
            // Pings ServerIp once with a 32-byte packet and a timeout of twice the slow threshold,
            // then updates the statuses and raises events. Example: threshold 500 gives a 1000 ms
            // timeout; a 650 ms reply sets Connected and also raises OnSlowConnection because 650
            // > 500; no reply returns a negative value and sets Disconnected. Returns the measured
            // value unchanged.
            long ticksms = -1;
            // Becomes the reconnected flag of the network event. It stays false on failure and
            // becomes true only when the status moves to Connected from another state.
            bool fireEvent = false;

            ticksms = PingServerICMP(myServerIp, Convert.ToInt32(mySlowConnectionThreshold) * 2, 32, 1);

            myLog.Debug(">>>>>>>>>>>>>>>Speed: " + ticksms);
            // A negative value from PingServerICMP means the host was not reached.
            if (ticksms < 0)
            {
                lock (this)
                {
                    myNetworkConnectionStatus = ConnectionStatus.Disconnected;
                    // In Manual mode nothing else reports the provider or web services state, so a
                    // failed ping marks both as down.
                    if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                }
                // Raised on every failed check, whether or not the status changed.
                FireNetworkConnectionStatusChangedEvent(myNetworkConnectionStatus, ticksms, fireEvent);

                if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                {
                    OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "Manual mode");
                    FireWebSvcsConnectionStatusChangedEvent(myWebServicesConnectionStatus);
                }
            }
            else
            {
                // Compared before the lock to detect the transition that sets the reconnected
                // flag.
                if (myNetworkConnectionStatus != ConnectionStatus.Connected)
                {
                    fireEvent = true;
                }
                bool fireProviderEvent = false;
                lock (this)
                {
                    myNetworkConnectionStatus = ConnectionStatus.Connected;
                    if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                    {
                        // The provider event in Manual mode is raised only on the transition to
                        // Connected, not on every successful ping.
                        if (myConnProviderConnectionStatus != ConnectionStatus.Connected)
                        {
                            myConnProviderConnectionStatus = ConnectionStatus.Connected;
                            fireProviderEvent = true;
                        }
                    }
                }

                // Also raised on every successful check; listeners use the reconnected flag to
                // tell a change from a repeat.
                FireNetworkConnectionStatusChangedEvent(myNetworkConnectionStatus, ticksms, fireEvent);

                if ((myConnProviderConnType == ConnProviderConnectionType.Manual) && fireProviderEvent)
                {
                    OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "Manual mode");
                }

                // A strict comparison: a reply exactly at the threshold is not counted as slow.
                if (ticksms > mySlowConnectionThreshold)
                {
                    FireSlowConnectionEvent(myNetworkConnectionStatus, ticksms);
                }
            }
            return ticksms;
        }

        /// <summary>
        /// Check webservices connection
        /// This method MUST be overwritten by a listener from the consuming application
        /// </summary>
        /// <returns></returns>
        public bool PingWebService()
        {
            // Delegates to the webServicesCheck hook. A missing hook, or an exception thrown from
            // it, yields false after logging.
            bool retVal = false;

            try
            {
                if (webServicesCheck == null)
                {
                    myLog.Error("Configuration error.  No web services callback");
                    return false;
                }

                retVal = webServicesCheck();

                return retVal;
            }
            catch (Exception e)
            {
                myLog.Error("Ping WebServices failed.", e);
            }

            return retVal;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public ConnectionStatus GetWebServicesConnectionStatus()
        {
            // Sets the web services status from PingWebService under lock(this), always raises the
            // status event even if nothing changed, and returns the new status.
            bool PingSuccessfull = false;

            PingSuccessfull = PingWebService();

            if (PingSuccessfull)
            {
                lock (this)
                {
                    myWebServicesConnectionStatus = ConnectionStatus.Connected;
                }
            }
            else
            {
                lock (this)
                {
                    myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                }
            }
            FireWebSvcsConnectionStatusChangedEvent(myWebServicesConnectionStatus);
            return IsWebServicesConnected;
        }

        /// <summary>
        /// When the event's Target is a Control, the whole multicast delegate is run synchronously
        /// on that control's thread through Invoke; otherwise it runs on the caller's thread. For a
        /// multicast delegate, Target is the last subscriber's target, and handler exceptions
        /// propagate to the caller.
        /// </summary>
        private void FireWebSvcsConnectionStatusChangedEvent(ConnectionStatus status)
        {
            if (OnWebServicesConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs arg = new ConnectionStatusEventArgs(status, "");
                if (OnWebServicesConnectionStatusChanged.Target is Control)
                {
                    Control target = OnWebServicesConnectionStatusChanged.Target as Control;
                    target.Invoke(OnWebServicesConnectionStatusChanged, new object[] { this, arg });
                }
                else
                {
                    OnWebServicesConnectionStatusChanged(this, arg);
                }
            }
        }

        /// <summary>
        /// Sends a roster request on the current client and returns 0 whatever the outcome; the
        /// reply is handled in myJabberClient_OnIQ.
        /// </summary>
        public int PingJabber(string ip)
        {
            myXMPPController.JabberClient.GetRoster();
            return 0;
        }

        /// <summary>
        /// Ping the server's gatekeeper.  Return the speed.
        /// </summary>
        /// <param name="hostName">host to check</param>
        /// <param name="timeout">timeout of the ping</param>
        /// <param name="packetSize">size of the ping packet</param>
        /// <param name="n">number of pings</param>
        /// <returns>speed of connection, negative if not successful</returns>
        public static long PingServerICMP(string hostName, int timeout, int packetSize, int n)
        {
            // Static wrapper used by GetNetConnectionSpeed, which treats any negative result as
            // failure.
            return StaticMultiIPPing.PingServer(hostName, timeout, packetSize, n);
        }

        /// <summary>
        /// Ping the IP using the 'Ping' utility and parse the output for the time
        /// </summary>
        /// <param name="serverIP">IP to ping</param>
        /// <returns>time (ms) to ping</returns>
        public static int PingServerPing(string serverIP)
        {
            // Runs one Windows ping with a 1000 ms wait and parses the average time from its text
            // output. Example: output containing "Average = 23ms" gives "23ms", then 23 once the
            // trailing m and s are trimmed. It returns -1 for an unrecognised host name or when
            // the output has no "Average" line, as happens when no reply arrives.
            int time = -1;

            // CheckHostName returns Unknown for empty or malformed names, so no process is started
            // for them.
            if (Uri.CheckHostName(serverIP) == UriHostNameType.Unknown)
            {
                return -1;
            }

            //ping utility process
            Process p = new Process();
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = "ping";
            p.StartInfo.Arguments = "-n 1 -w 1000 " + serverIP;
            // Standard output is redirected so it can be parsed; redirection needs UseShellExecute
            // set to false.
            p.StartInfo.RedirectStandardOutput = true;

            try
            {
                p.Start();
                // Do not wait for the child process to exit before
                // reading to the end of its redirected stream.
                // Read the output stream first and then wait.
                string output = p.StandardOutput.ReadToEnd();

                // The early return leaves the process without calling WaitForExit.
                if (output.IndexOf("Average") < 0)
                {
                    return -1;
                }

                string averageValue = output.Substring(output.IndexOf("Average"));
                averageValue = averageValue.Substring(averageValue.IndexOf("=") + 1).Trim();
                time = Convert.ToInt32(averageValue.TrimEnd(new char[] { 'm', 's' }));

                // now wait for the ping process to exit
                p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Win32Exception comes from Start. Codes other than these two are swallowed, and
                // the method returns -1.
                if (ex.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    throw new Exception("Can't find 'ping.exe'. Check the path.");
                }
                if (ex.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    throw new Exception("You do not have permission to 'ping.exe'.");
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a FormatException from parsing, is rethrown as a
                // plain Exception that carries only the message.
                throw new Exception(ex.Message);
            }
            return time;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate ClientCertificate
        {
            get
            {
                // Always null in this class, because SetupSSL only ever clears the certificate.
                return myClientCertificate;
            }
        }

        public System.Net.IWebProxy WebProxy
        {
            get
            {
                // Set when the web services address uses https; callers pass it to their web
                // service clients.
                return myWebProxy;
            }
        }

        public bool IsSSLConnection
        {
            get
            {
                // True after an https web services address has been assigned. It also routes
                // LoginJabber to loopback.
                return myIsSSLConnection;
            }
        }

        #endregion

        #region Connection Status Properties

        /// <summary>
        /// 
        /// </summary>
        public ConnectionStatus IsNetworkConnected
        {
            get
            {
                // Read without a lock; GetNetConnectionSpeed updates it.
                return myNetworkConnectionStatus;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ConnectionStatus IsJabberConnected
        {
            get
            {
                // Moves Disconnected → Connecting in LoginJabber, → Connected in OnAuthenticate,
                // and back to Disconnected on disconnect, error, login timeout or logoff.
                return myJabberConnectionStatus;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ConnectionStatus IsConnectionProviderConnected
        {
            get
            {
                return myConnProviderConnectionStatus;
            }
            set
            {
                // The setter assigns directly and raises no event, unlike the internal status
                // updates.
                myConnProviderConnectionStatus = value;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public ConnectionStatus IsWebServicesConnected
        {
            get
            {
                // Updated by GetWebServicesConnectionStatus, by Manual-mode network checks and by
                // provider failure events.
                return myWebServicesConnectionStatus;
            }
        }

        #endregion

        #region Connection Methods

        /// <summary>
        /// ConnectionName is the name that the user selected in the GUI
        /// Find the correct provider and name for that guy
        /// </summary>
        /// <param name="connectionName"></param>
        /// <returns></returns>
        public ConnectionStatus EnsureConnectionProviderConnection(NetworkProviderConfig connectionName)
        {
            // Finds the provider whose AssemblyFileName matches the config's ProviderDLL, loads it
            // if needed, makes it current, binds its status event and logs on. The returned status
            // may still be the old one, because most changes arrive later through
            // myConnectionProvider_ConnectionStatusChanged.
            try
            {
                int n = 0;
                // When no entry matches, n ends equal to the array length, and the next indexing
                // throws IndexOutOfRangeException, which the general catch logs and rethrows.
                for (; n < this.myNetworkProviders.Length; n++)
                {
                    if (myNetworkProviders[n].AssemblyFileName == connectionName.ProviderDLL)
                    {
                        break;
                    }
                }

                // A no-op when the provider is already initialized, so repeated calls reuse the
                // same interface instance.
                LoadConnectionProviderInterface(myNetworkProviders[n]);

                myConnectionProvider = myNetworkProviders[n];
                // Removing before adding keeps exactly one subscription no matter how often this
                // method runs for the same provider.
                myConnectionProvider.NetworkProviderInterface.ConnectionStatusChanged -= new ConnectionStatusEventHandler(myConnectionProvider_ConnectionStatusChanged);
                myConnectionProvider.NetworkProviderInterface.ConnectionStatusChanged += new ConnectionStatusEventHandler(myConnectionProvider_ConnectionStatusChanged);

                // Exceptions translated by LoginConnectionProvider, such as
                // InvalidUsernameException, pass through the general catch and are rethrown
                // unchanged.
                LoginConnectionProvider(connectionName.ConfigName);
            }
            catch (NetworkProviderException ex)
            {
                // Listed before the general catch so provider errors are logged with their code.
                myLog.Error(ex.Code + " " + ex.ErrorMessage, ex);
                throw;
            }
            catch (Exception ex)
            {
                myLog.Error(ex.Message, ex);
                throw;
            }

            return myConnProviderConnectionStatus;
        }

        #endregion

        #region Jabber Events
        /// <summary>
        /// Runs when the library reports a successful login. It requests the roster, marks Jabber
        /// Connected and raises the event, adjusts the archive component name for version 3.6,
        /// broadcasts available presence with priority 1, and starts a fresh ping cycle. Exceptions
        /// are logged and rethrown into the library.
        /// </summary>
        private void myJabberClient_OnAuthenticate(object sender)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnAuthenticate");

                //REQUEST THE ROSTER AS SOON AS LOGIN IS SUCCESSFULL
                myXMPPController.JabberClient.GetRoster();

                // SET JABBER CONNECTION STATUS TO CONNECTED
                myLog.Debug("Jabber logged in");

                // The status changes under the lock; the event is raised after the lock is
                // released.
                lock (this)
                {
                    myJabberConnectionStatus = ConnectionStatus.Connected;
                }
                this.FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "Connected");
                // Example: version "3.6" with server "h" sends archive queries to "receiver.h".
                if ("3.6".Equals(myJabberVersion))
                {
                    myJabberComponentName = "receiver." + myXMPPController.JabberClient.Server;
                }

                // BROADCAST ONLINE PRESENCE AFTER SUCCESSFUL AUTHENTICATION
                myXMPPController.JabberClient.Presence(PresenceType.available, null, null, 1);

                //START PINGING
                bool success = JabberPingTimer_Init();
                // JabberPingTimer_Init disposes any earlier timer, so re-authentication never
                // leaves two ping timers running.
                if (success)
                {
                    JabberPingTimer_Start();
                }
            }
            catch (Exception ex)
            {
                myLog.Error("myJabberClient_OnAuthenticate failed. " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// The library requests a login because AutoLogin is on and SASL is off. This writes a
        /// jabber:iq:auth set by hand, with the security token as the password. The ids "login" and
        /// "logon" are the ones myJabberClient_OnIQ recognises to mark the client authenticated.
        /// </summary>
        private void myJabberClient_OnLoginRequired(object sender)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnLoginRequired");
                myLog.Debug("Jabber Version " + myJabberVersion);
                // Every value is escaped because it is concatenated straight into XML text.
                string loginMsg = "<iq type=\"set\" id=\"login\"><query xmlns=\"jabber:iq:auth\">" +
                    "<username>" + EscapeXml(myUsername) + "</username>" +
                    "<password>" + EscapeXml(mySecurityToken) + "</password>" +
                    "<resource>" + EscapeXml(myResourceName) + "</resource>" +
                    "</query></iq>";
                // Reset on every login so that a JabberVersion change takes effect without stale
                // state.
                myJabberComponentName = "jpc.fentetix";
                // Version 2.7 sends a data-form token authentication with id "logon" and directs
                // archive queries to "echo" instead.
                if ("2.7".Equals(myJabberVersion))
                {
                    myJabberComponentName = "echo";
                    loginMsg = "<iq id=\"logon\" type=\"set\">" +
                        "<query xmlns=\"jabber:iq:auth\">" +
                            "<tokenauth xmlns=\"http://www.jabber.com/schemas/tokenauth.xsd\">" +
                                "<x xmlns=\"jabber:x:data\">" +
                                   "<field var=\"FORM_TYPE\">" +
                                   "<value>http://www.jabber.com/schemas/tokenauth.xsd</value>" +
                                   "</field>" +
                                   "<field var=\"tokenauth-ns\">" +
                                   "<value>http://www.jabber.com/schemas/tokenauth/fentetix.xsd</value>" +
                                   "</field>" +
                                   "<field var=\"FRW_USER_ID\">" +
                                   "<value>" + EscapeXml(myUsername) + "</value>" +
                                   "</field>" +
                                   "<field var=\"FRW_SESSION_ID\">" +
                                   "<value>" + EscapeXml(mySecurityToken) + "</value>" +
                                   "</field>" +
                                   "<field var=\"FRW_RESOURCE\">" +
                                   "<value>" + EscapeXml(myResourceName) + "</value>" +
                                   "</field>" +
                                "</x>" +
                            "</tokenauth>" +
                        "</query>" +
                     "</iq>";
                }
                // Written as raw text, bypassing the library's own auth handling.
                myXMPPController.JabberClient.Write(loginMsg);
            }
            catch (Exception ex)
            {
                myLog.Error("myJabberClient_OnLoginRequired failed. " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Approves subscription requests first, then turns the presence into a status event.
        /// Exceptions, including one from a presence without a From, are logged and not rethrown,
        /// unlike most other handlers.
        /// </summary>
        private void myJabberClient_OnPresence(object sender, jabber.protocol.client.Presence pres)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnPresence:" + pres.ToString());

                myLog.Debug("*******************************>>>" + pres.ToString());
                myLog.Debug("*******************************>>>" + pres.From.User + " " + pres.Type + " " + pres.Show);

                AcceptSubscribeRequest(pres);

                UpdateContactPresence(pres);
            }
            catch (Exception ex)
            {
                myLog.Error("myJabberClient_OnPresence failed. " + ex.Message, ex);
            }
        }

        public bool IsRosterInitialized
        {
            get
            {
                // Set true when a roster result arrives and false on disconnect; JabberSubscribe
                // and the presence lookup refuse to work while it is false.
                return myJabberRosterManager.IsInitialized;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="contactJid"></param>
        /// <param name="fireEvent"></param>
        /// <returns></returns>
        public ContactOnlineStatus JabberCheckContactPresenceInPresenceManager(string contactJid, bool fireEvent)
        {
            // Looks up a contact's current state in the presence manager without waiting for a new
            // stanza. Blank input, an uninitialized roster, a JID that fails to parse and any
            // exception all yield Unknown. Example: "bob@h/desk" is reduced to "bob@h"; if
            // available with Show "away" it is Away, with the resource taken from the stored
            // presence.
            try
            {
                string resource = "";

                //MAKE SURE WE CAN CHECK PRESENCE
                if (contactJid == null || contactJid.Trim() == "")
                {
                    return ContactOnlineStatus.Unknown;
                }

                //MAKE SURE WE've GOT THE ROSTER
                if (!myJabberRosterManager.IsInitialized)
                {
                    return ContactOnlineStatus.Unknown;
                }

                JID contactFullJid = null;
                try
                {
                    contactFullJid = new JID(contactJid);
                    // Presence is tracked per bare JID, so any resource in the input is dropped.
                    contactFullJid = contactFullJid.Bare;
                }
                catch (JIDFormatException e)
                {
                    myLog.Error(e);
                    return ContactOnlineStatus.Unknown;
                }
                catch (ProhibitedCharacterException e)
                {
                    myLog.Error(e);
                    return ContactOnlineStatus.Unknown;
                }

                ContactOnlineStatus onlineStatus = ContactOnlineStatus.Offline;  //-- default to offline status

                if (myJabberPresenceManager.IsAvailable(contactFullJid))
                {
                    //-- by default show a user as online
                    onlineStatus = ContactOnlineStatus.Online;

                    // IsAvailable can be true while the indexer has no stored presence; the
                    // contact then stays Online with an empty resource.
                    if (myJabberPresenceManager[contactFullJid] != null)
                    {
                        Presence pres = myJabberPresenceManager[contactFullJid];
                        resource = pres.From.Resource;
                        if (pres.Show == null || pres.Show == "")
                        {
                            onlineStatus = ContactOnlineStatus.Online;
                        }
                        else
                        {
                            onlineStatus = ContactOnlineStatus.Away;
                        }
                    }
                }
                else
                {
                    // A stored but unavailable presence means the contact is known to be offline;
                    // no stored presence at all means it has never been seen.
                    if (myJabberPresenceManager[contactFullJid] != null)
                    {
                        onlineStatus = ContactOnlineStatus.Offline;
                        resource = "";
                    }
                    else
                    {
                        onlineStatus = ContactOnlineStatus.Unknown;
                        resource = "";
                    }
                }

                if (fireEvent)
                {
                    // Only the user part is reported, matching what UpdateContactPresence sends.
                    OnContactOnlineStatusChanged(contactFullJid.User, onlineStatus, resource);
                }
                return onlineStatus;
            }
            catch (Exception ex)
            {
                myLog.Error("JabberCheckContactPresenceInPresenceManager: " + ex.Message, ex);
                return ContactOnlineStatus.Unknown;
            }
        }

        /// <summary>
        /// Approves every incoming subscription request by replying "subscribed" to its sender;
        /// other presence types pass through untouched. There is no allow-list.
        /// </summary>
        private void AcceptSubscribeRequest(Presence pres)
        {
            try
            {
                //ACCEPT SUBSCRIPTION REQUEST
                if (pres.Type == PresenceType.subscribe)
                {
                    myLog.Debug("Received Roster request from:" + pres.From);

                    // The reply is built in its own document and carries no id.
                    Presence response = new Presence(new XmlDocument());
                    response.To = pres.From;
                    response.Type = PresenceType.subscribed;
                    myXMPPController.JabberClient.Write(response);
                }
            }
            catch (Exception ex)
            {
                myLog.Error("AcceptSubscribeRequest failed. " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a presence to Online, Away or Offline and raises the contact event. Available with
        /// an empty Show is Online; any Show value is Away. Unavailable is Offline. An error
        /// re-sends a subscribe unless its code is 400, and other types are ignored. Error and
        /// ignored types leave the status Unknown, so no event is raised for them.
        /// </summary>
        private void UpdateContactPresence(Presence pres)
        {
            string resource;
            ContactOnlineStatus online = ContactOnlineStatus.Unknown;
            string extraInfo = string.Empty;

            try
            {
                switch (pres.Type)
                {
                    case PresenceType.available:
                        if ((pres.Show == null) || (pres.Show == ""))
                        {
                            online = ContactOnlineStatus.Online;
                        }
                        else
                        {
                            online = ContactOnlineStatus.Away;
                        }
                        // The inner try keeps failures in the extra parsing from suppressing the
                        // status event for this presence.
                        try
                        {
                            // detect text from the extended away
                            XPathNavigator nav = pres.CreateNavigator();
                            XmlNamespaceManager manager = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
                            manager.AddNamespace("mynamespace", "http://jabber.org/protocol/muc#user");
                            // Matches muc#user item elements at any depth in the presence.
                            XPathExpression expr = nav.Compile("//mynamespace:item");
                            expr.SetContext(manager);
                            XPathNodeIterator iterator = nav.Select(expr);
                            while (iterator.MoveNext())
                            {
                                string jid = iterator.Current.GetAttribute("jid",
                                   string.Empty);
                                // GetAttribute returns an empty string when the attribute is
                                // missing, so those items are skipped. If several items carry a
                                // jid, the last one wins; "u@h/r" gives "r".
                                if (jid != string.Empty)
                                {
                                    JID id = new JID(jid);
                                    extraInfo = id.Resource;
                                }
                            }

                            // Only the last child is checked. A geolocation element that is
                            // missing an attribute throws, is logged by the inner catch, and the
                            // status event still goes out.
                            if (pres.LastChild != null)
                            {
                                XmlNode geoloc = pres.LastChild;
                                if (geoloc.Name == "geolocation")
                                {
                                    string longitude = geoloc.Attributes["longitude"].Value;
                                    string latitude = geoloc.Attributes["latitude"].Value;
                                    myLog.Debug("got lat/lon  " + longitude + " : " + latitude);

                                    string uid = pres.From.User;

                                    handleLocationUpdate(uid, longitude, latitude);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            myLog.Error(e.Message, e);
                        }
                        break;
                    case PresenceType.unavailable:
                        online = ContactOnlineStatus.Offline;
                        break;
                    case PresenceType.error:
                        myLog.Debug("Error with presence re-request roster subscription");
                        JID fromJid = pres.From;
                        // On any error other than 400 the subscription is requested again from the
                        // JID that bounced.
                        if (pres.Error.Code != 400)
                        {
                            sendSubscribeMessage(fromJid);
                        }
                        break;
                    default:
                        myLog.Debug("Received non-availability presence, ignoring:" + pres.Type.ToString());
                        break;
                }

                // The resource comes from the sender's full JID, so two devices of one user
                // produce separate events.
                resource = pres.From.Resource;
                if (online != ContactOnlineStatus.Unknown)
                {
                    // The four-argument overload carries the muc item resource; the three-argument
                    // one passes an empty string.
                    if (extraInfo != string.Empty)
                    {
                        this.OnContactOnlineStatusChanged(pres.From.User, online, resource, extraInfo);
                    }
                    else
                    {
                        this.OnContactOnlineStatusChanged(pres.From.User, online, resource);
                    }
                }
            }
            catch (Exception ex)
            {
                myLog.Error("UpdateContactPresence: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Parses the coordinate strings with the invariant culture so "12.5" reads the same under
        /// any locale, wraps them in a Location tagged with the user id, and raises Location. Parse
        /// failures are logged and no event is raised.
        /// </summary>
        private void handleLocationUpdate(string userId, string longitude, string latitude)
        {

            try
            {
                Location loc = new Location(Convert.ToDouble(longitude, System.Globalization.CultureInfo.InvariantCulture), Convert.ToDouble(latitude, System.Globalization.CultureInfo.InvariantCulture), 0);
                loc.Id = userId;

                LocationUpdateEventArgs arg = new LocationUpdateEventArgs(loc);

                this.OnLocation(arg);
            }
            catch (Exception ex)
            {
                myLog.Error("Fire CMM Location UPdate Event delegate failed.", ex);
            }
        }

        /// <summary>
        /// Delivers the event to each listener separately and asynchronously. A control needing a
        /// cross-thread call gets BeginInvoke; a disposed control, or one already on the right
        /// thread, is called directly. Each listener's exception is caught alone, so one failing
        /// handler does not stop the rest.
        /// </summary>
        protected virtual void OnLocation(LocationUpdateEventArgs e)
        {

            if (Location != null)
            {
                System.Delegate[] invocationList = Location.GetInvocationList();
                foreach (Delegate currentDelegate in invocationList)
                {
                    LocationEventHandler listener = (LocationEventHandler)currentDelegate;
                    try
                    {
                        if (listener.Target is Control)
                        {
                            Control target = listener.Target as Control;
                            if (target != null && !target.IsDisposed)
                            {
                                if (target.InvokeRequired)
                                {
                                    // BeginInvoke returns at once; an exception inside that
                                    // handler occurs on the control's thread, not in the catch
                                    // below.
                                    target.BeginInvoke(listener, new object[] { this, e });
                                    continue;
                                }
                            }
                        }
                        listener(this, e);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Fire CMM Location UPdate Event delegate failed.", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Same per-listener delivery as OnLocation, except that cross-thread controls are reached
        /// with a blocking Invoke. Called when a roster result arrives.
        /// </summary>
        private void FireRosterEvent()
        {
            if (OnRoster != null)
            {
                System.Delegate[] invocationList = OnRoster.GetInvocationList();
                foreach (Delegate currentDelegate in invocationList)
                {
                    RosterEventHandler listener = (RosterEventHandler)currentDelegate;
                    try
                    {
                        if (listener.Target is Control)
                        {
                            Control target = listener.Target as Control;
                            if (target != null && !target.IsDisposed)
                            {
                                if (target.InvokeRequired)
                                {
                                    target.Invoke(listener, new object[] { this });
                                    continue;
                                }
                            }
                        }
                        listener(this);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Roster delegate failed.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the whole delegate to the last subscriber's control when that is a Control,
        /// otherwise calls it in place. The reconnected flag is true only when
        /// GetNetConnectionSpeed saw a transition to Connected.
        /// </summary>
        private void FireNetworkConnectionStatusChangedEvent(ConnectionStatus status, long speed, bool reconnected)
        {
            if (OnNetworkConnectionStatusChanged != null)
            {
                NetworkConnectionStatusEventArgs arg = new NetworkConnectionStatusEventArgs(status, speed, reconnected);

                if (OnNetworkConnectionStatusChanged.Target is Control)
                {
                    Control target = OnNetworkConnectionStatusChanged.Target as Control;
                    target.Invoke(OnNetworkConnectionStatusChanged, new object[] { this, arg });
                }
                else
                {
                    OnNetworkConnectionStatusChanged(this, arg);
                }
            }
        }

        /// <summary>
        /// Always reports reconnected as false; the speed is the measured ping time in
        /// milliseconds.
        /// </summary>
        private void FireSlowConnectionEvent(ConnectionStatus status, long speed)
        {
            if (OnSlowConnection != null)
            {
                NetworkConnectionStatusEventArgs arg = new NetworkConnectionStatusEventArgs(status, speed, false);

                if (OnSlowConnection.Target is Control)
                {
                    Control target = OnSlowConnection.Target as Control;
                    target.Invoke(OnSlowConnection, new object[] { this, arg });
                }
                else
                {
                    OnSlowConnection(this, arg);
                }
            }
        }

        private void OnContactOnlineStatusChanged(string userId, ContactOnlineStatus status, string resource)
        {
            // Passes an empty extra-info string to the full overload.
            OnContactOnlineStatusChanged(userId, status, resource, string.Empty);
        }

        /// <summary>
        /// Per-listener delivery with a blocking Invoke for cross-thread controls; a failing
        /// listener is logged and the loop continues.
        /// </summary>
        private void OnContactOnlineStatusChanged(string userId, ContactOnlineStatus status, string resource, string extraInfo)
        {
            if (ContactOnlineStatusChanged != null)
            {
                ContactOnlineStatusEventArgs arg = new ContactOnlineStatusEventArgs(userId, status, resource, extraInfo);
                System.Delegate[] invocationList = ContactOnlineStatusChanged.GetInvocationList();
                foreach (Delegate currentDelegate in invocationList)
                {
                    ContactOnlineStatusEventHandler listener = (ContactOnlineStatusEventHandler)currentDelegate;
                    try
                    {
                        if (listener.Target is Control)
                        {
                            Control target = listener.Target as Control;
                            if (target != null && !target.IsDisposed)
                            {
                                if (target.InvokeRequired)
                                {
                                    target.Invoke(listener, new object[] { this, arg });
                                    continue;
                                }
                            }
                        }
                        listener(this, arg);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("OnContactOnlineStatusChanged delegate failed.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Whole-delegate delivery. Raised on authenticate, disconnect and logoff, but not when a
        /// login timeout or client error drops the status.
        /// </summary>
        private void FireJabberConnectionStatusChangedEvent(ConnectionStatus status, string extendedInfo)
        {
            if (OnJabberConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs arg = new ConnectionStatusEventArgs(status, extendedInfo);

                if (OnJabberConnectionStatusChanged.Target is Control)
                {
                    Control target = OnJabberConnectionStatusChanged.Target as Control;
                    target.Invoke(OnJabberConnectionStatusChanged, new object[] { this, arg });
                }
                else
                {
                    OnJabberConnectionStatusChanged(this, arg);
                }
            }
        }

        /// <summary>
        /// Per-listener delivery that raises the provider status with an info string, such as the
        /// provider state name, "Manual mode" or "AlreadyConnected".
        /// </summary>
        private void OnConnProviderConnectionStatusChanged(ConnectionStatus status, string extendedInfo)
        {
            if (ConnectionProviderConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs arg = new ConnectionStatusEventArgs(status, extendedInfo);
                System.Delegate[] invocationList = ConnectionProviderConnectionStatusChanged.GetInvocationList();
                foreach (Delegate currentDelegate in invocationList)
                {
                    ConnProviderConnectionStatusEventHandler listener = (ConnProviderConnectionStatusEventHandler)currentDelegate;
                    try
                    {
                        if (listener.Target is Control)
                        {
                            Control target = listener.Target as Control;
                            if (target != null && !target.IsDisposed)
                            {
                                if (target.InvokeRequired)
                                {
                                    target.Invoke(listener, new object[] { this, arg });
                                    continue;
                                }
                            }
                        }
                        listener(this, arg);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("OnConnProviderConnectionStatusChanged delegate failed.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Carries the query's full inner text, one x payload element and the IQ id that the
        /// receipt echoes.
        /// </summary>
        private void FireJabberIQEvent(string iqMsgText, XmlElement iqMsgQueryXml, string id)
        {
            if (OnJabberIQ != null)
            {
                JabberIQEventArgs arg = new JabberIQEventArgs(iqMsgText, iqMsgQueryXml, id);
                if (OnJabberIQ.Target is Control)
                {
                    Control target = OnJabberIQ.Target as Control;
                    target.Invoke(OnJabberIQ, new object[] { this, arg });
                }
                else
                {
                    OnJabberIQ(this, arg);
                }
            }
        }

        /// <summary>
        /// Includes JabberVersion so listeners can read the archive format that matches the server.
        /// </summary>
        private void FireJabberArchiveMessageEvent(XmlElement iqMsgQueryXml)
        {
            if (OnJabberArchiveMessage != null)
            {
                JabberArchiveMessageEventArgs arg = new JabberArchiveMessageEventArgs(iqMsgQueryXml, myJabberVersion);
                if (OnJabberArchiveMessage.Target is Control)
                {
                    Control target = OnJabberArchiveMessage.Target as Control;
                    target.Invoke(OnJabberArchiveMessage, new object[] { this, arg });
                }
                else
                {
                    OnJabberArchiveMessage(this, arg);
                }
            }
        }

        /// <summary>
        /// The timestamp is DateTime.MinValue unless a stamp was parsed from the message's x
        /// element.
        /// </summary>
        private void FireJabberMessageReceivedEvent(JID from, string message, MessageType type, DateTime timeStamp, bool isMemberListMessage)
        {
            if (OnJabberMessage != null)
            {
                JabberMessageEventArgs arg = new JabberMessageEventArgs(from, message, type, timeStamp, isMemberListMessage);
                if (OnJabberMessage.Target is Control)
                {
                    Control target = OnJabberMessage.Target as Control;
                    target.Invoke(OnJabberMessage, new object[] { this, arg });
                }
                else
                {
                    OnJabberMessage(this, arg);
                }
            }
        }

        public string GetUnavailableResourcesList()
        {
            return "";
        }

        /// <summary>
        /// Connects only when Jabber is Disconnected, the token, resource and server IP are
        /// non-blank, the port is positive, the user is authenticated and the provider is
        /// Connected; otherwise it returns silently. Provider status events call it each time, so a
        /// login follows the provider reaching Connected. Errors are logged only, and the login
        /// timer later drops a stuck Connecting state.
        /// </summary>
        public void LoginJabber()
        {
            try
            {
                if (myJabberConnectionStatus == ConnectionStatus.Disconnected
                    && mySecurityToken.Trim() != ""
                    && myResourceName.Trim() != ""
                    && myJabberServerIp.Trim() != ""
                    && myJabberPort>0)
                {
                    if (myUserAuthenticated && myConnProviderConnectionStatus == ConnectionStatus.Connected)
                    {
                        myLog.Debug("Starting jabber login procedure");

                        // Restart the timer that detects a jabber login timeout
                        // and updates the jabber connection status to disconnected when it occurs
                        myJabberLoginTimer.Stop();
                        myJabberLoginTimer.Start();

                        lock (this)
                        {
                            // Connecting also blocks re-entry, because the first condition
                            // requires Disconnected.
                            myJabberConnectionStatus = ConnectionStatus.Connecting;
                        }
                        
                        // Server is the XMPP domain named in the stream; NetworkHost below is the
                        // socket address.
                        myXMPPController.JabberClient.Server = myJabberServerName;
                        myXMPPController.JabberClient.Resource = myResourceName;
                        // AutoLogin makes the library raise OnLoginRequired. Presence and roster
                        // are switched off here because OnAuthenticate sends them itself.
                        myXMPPController.JabberClient.AutoLogin = true;
                        myXMPPController.JabberClient.PlaintextAuth = true;
                        myXMPPController.JabberClient.AutoPresence = false;
                        myXMPPController.JabberClient.AutoRoster = false;
                        myXMPPController.JabberClient.AutoReconnect = -1;

                        myXMPPController.JabberClient.User = myUsername;
                        // The token is the password, matching the value OnLoginRequired writes
                        // into the auth IQ.
                        myXMPPController.JabberClient.Password = mySecurityToken;

                        myXMPPController.JabberClient.RequiresSASL = false;

                        // In SSL mode the socket goes to the loopback address on a fixed port with
                        // the library's own TLS off, just as SetupSSL does for web services.
                        if (myIsSSLConnection)
                        {
                            myXMPPController.JabberClient.NetworkHost = "127.0.0.1";
                            myXMPPController.JabberClient.Port = 50002;
                            myXMPPController.JabberClient.SSL = false;
                            myXMPPController.JabberClient.AutoStartTLS = false;
                            myXMPPController.JabberClient.AutoStartCompression = false;
                        }
                        else
                        {
                            myXMPPController.JabberClient.NetworkHost = myJabberServerIp;
                            myXMPPController.JabberClient.Port = myJabberPort;
                            myXMPPController.JabberClient.SSL = false;
                            myXMPPController.JabberClient.AutoStartTLS = false;
                            myXMPPController.JabberClient.RequiresSASL = false;
                            myXMPPController.JabberClient.AutoStartCompression = false;
                        }

                        myLog.Debug("Connecting to Jabber with: SSL=" + myIsSSLConnection + " " + myXMPPController.JabberClient.Server
                            + " " + myXMPPController.JabberClient.Port);
                        // Connect is asynchronous; the outcome arrives later through
                        // OnAuthenticate, OnError or OnDisconnect.
                        myXMPPController.JabberClient.Connect();
                    }
                }
            }
            catch (Exception ex)
            {
                myLog.Error("LoginJabber failed.", ex);
            }
        }

        /// <summary>
        /// Example: with text last read at t=0, the tick at t=60 s sends a ping and sets the flag.
        /// A reply at t=61 s clears the flag and restarts the 60 s countdown. With no reply, the
        /// tick at t=120 s finds the flag still set and logs off. Runs on a thread-pool thread, and
        /// errors are only logged.
        /// </summary>
        private void myJabberPingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                myLog.Debug("myJabberPingTimer_ELAPSED");
                //CHECK IF PONG RESPONSE WAS NOT RECEIVED WITHIN A CYCLE
                if (myPingInitiatedFlag)
                {
                    myLog.Debug("PONG WAS NOT RECEIVED IN TIMELY FASHION - Logging out from Jabber");
                    //UI WAS DISPLAYING CONNECTED EVEN IF JABBER CONNECTION WAS 
                    //LOST AT NIGHT AND IT NEEDED A LOGOUT TO DISPLAY DISCONNECTED STATUS
                    this.LogoffJabber(true);
                    // Needed here because LogoffJabber removes the event handlers before closing,
                    // so OnDisconnect, which would otherwise dispose the timer, is not called.
                    JabberPingTimer_Dispose();
                    return;
                }
                else
                {
                    //SEND PING MSG AND SET THE FLAG 
                    SendPingMessage();
                    // Set only after a successful write; if SendPingMessage throws, the flag stays
                    // clear and the next tick tries again.
                    myPingInitiatedFlag = true; 
                }
            }
            catch (Exception ex)
            {
                myLog.Error("[CMM][myJabberPingTimer_Elapsed] ERROR:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Jabber login time out timer function
        /// </summary>
        private void myJabberLoginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping makes the timer fire only once per LoginJabber call, even though AutoReset
            // is on by default.
            myJabberLoginTimer.Stop();

            lock (this)
            {
                // Only a stuck Connecting state is dropped; a login that already reached Connected
                // is left alone, and no event is raised.
                if (myJabberConnectionStatus == ConnectionStatus.Connecting)
                {
                    myLog.Debug("Jabber LOGIN TIMEOUT ...");
                    myJabberConnectionStatus = ConnectionStatus.Disconnected;
                }
            }
        }

        /// <summary>
        /// Logs on to the selected provider with Username and Password and turns its error codes
        /// into actions. Already-connected counts as success and raises the status event. Bad
        /// credentials or a bad username shut the provider down, mark it uninitialized so the next
        /// connection reloads it, and throw InvalidUsernameException. A bad password throws
        /// InvalidPasswordException but keeps the provider loaded. Other codes rethrow, shutting
        /// down first on OPERATION_FAILED.
        /// </summary>
        private void LoginConnectionProvider(string connectionName)
        {

            try
            {
                //CONNECTION PROVIDER LOGIN
                myConnectionProvider.NetworkProviderInterface.Logon(connectionName, myUsername, myPassword, "");
            }
            catch (NetworkProviderException e)
            {
                myLog.Error(e.GetType().Name + " " + e.Code + " " + e.ErrorMessage);
                switch (e.Code)
                {
                    case NetworkProviderErrorCode.CONNECTION_ALREADY_CONNECTED_ERROR:
                        lock (this)
                        {
                            myConnProviderConnectionStatus = ConnectionStatus.Connected;
                        }
                        OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "AlreadyConnected");
                        break;
                    case NetworkProviderErrorCode.INVALID_CREDENTIALS_ERROR:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.NetworkProviderInterface = null;
                        myConnectionProvider.Initialized = false;
                        // The credentials case also raises InvalidUsernameException, so callers
                        // see one exception type for both.
                        throw new InvalidUsernameException("Connection Provider Error: Invalid Credentials.");
                    case NetworkProviderErrorCode.INVALID_USERNAME_ERROR:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.NetworkProviderInterface = null;
                        myConnectionProvider.Initialized = false;
                        throw new InvalidUsernameException("Connection Provider Error: Invalid Username.");
                    case NetworkProviderErrorCode.INVALID_PASSWORD_ERROR:
                        throw new InvalidPasswordException("Connection Provider Error: Invalid Password.");
                    case NetworkProviderErrorCode.INVALID_INPUT_ERROR:
                        throw;
                    case NetworkProviderErrorCode.OPERATION_FAILED:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.Initialized = false;
                        myConnectionProvider.NetworkProviderInterface = null;
                        throw;
                    default:
                        throw;
                }
            }
        }

        public void LogoffJabber()
        {
            // The default overload clears the connection settings as well.
            LogoffJabber(false);
        }

        /// <summary>
        /// Removes handlers, closes the client, and waits up to 10 × 60 ms (about 600 ms) on the
        /// calling thread for IsAuthenticated to clear. It then marks Jabber Disconnected, raises
        /// the event, optionally clears the settings, and installs a new JabberClient with handlers
        /// and managers re-attached. The ping timer is left for the caller to handle.
        /// </summary>
        public void LogoffJabber(bool bPreserveSettings)
        {
            // Handlers are removed first so that closing the old client cannot run this class's
            // disconnect and error logic.
            UnsubscribeFromJabberEvents();

            myXMPPController.JabberClient.Close();

            for (int i = 0; i < 10; i++)
            {
                if (myXMPPController.JabberClient == null || !myXMPPController.JabberClient.IsAuthenticated)
                {
                    myLog.Debug("Logoff waited for:" + i);
                    break;
                }
                System.Threading.Thread.Sleep(60);
            }

            // Assigned without the lock used elsewhere for this field.
            myJabberConnectionStatus = ConnectionStatus.Disconnected;
            FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "Disconnected");

            // Clearing resource, IP, name and port makes LoginJabber's preconditions fail until
            // the caller sets them again; the token and username are kept.
            if (!bPreserveSettings)
            {
                myResourceName = "";

                myJabberServerIp = "";
                myJabberServerName = "";
                myJabberPort = -1;
            }

            // The old client is not reused: a fresh instance starts with no state, and everything
            // bound to the old stream must be re-pointed below.
            myXMPPController.JabberClient = new jabber.client.JabberClient();
            SubscribeToJabberEvents();

            myJabberRosterManager.Stream = myXMPPController.JabberClient;
            myJabberPresenceManager.Stream = myXMPPController.JabberClient;
        }

        public bool LogoffConnectionProvider()
        {

            // Returns false when no provider interface is loaded or the provider throws
            // NetworkProviderException; other exceptions propagate. The provider status itself
            // changes only when the provider reports a new state through its event.
            try
            {
                if (myConnectionProvider == null || myConnectionProvider.NetworkProviderInterface == null)
                {
                    myLog.Error("LogoffConnectionProvider failed. myConnectionProvider or myConnectionProvider.NetworkProviderInterface is null.");
                    return false;
                }
                myConnectionProvider.NetworkProviderInterface.Logoff();

                return true;
            }
            catch (NetworkProviderException e)
            {
                myLog.Error("LogoffConnectionProvider failed. " + e.Message, e);
                return false;
            }
        }

        public void ShutdownConnectionProvider()
        {
            try
            {
                // Clearing the interface and Initialized forces the next
                // EnsureConnectionProviderConnection to load a new instance through reflection.
                // Provider errors are logged and swallowed.
                if (myConnectionProvider != null && myConnectionProvider.NetworkProviderInterface != null)
                {
                    myConnectionProvider.NetworkProviderInterface.Shutdown();
                    myConnectionProvider.NetworkProviderInterface = null;
                    myConnectionProvider.Initialized = false;
                }
                else
                {
                    myLog.Error("ShutdownConnectionProvider failed. myConnectionProvider or myConnectionProvider.NetworkProviderInterface is null.");
                }
            }
            catch (NetworkProviderException e)
            {
                myLog.Error("ShutdownConnectionProvider failed. " + e.Message, e);
            }
        }

        #endregion

        #region Jabber Methods

        /// <summary>
        /// Get the roster list.
        /// </summary>
        public void JabberGetRoster()
        {
            // Silently does nothing unless the client is authenticated; the result arrives in
            // myJabberClient_OnIQ, which marks the roster initialized and raises OnRoster.
            myLog.Debug("Trying to get roster");
            if (myXMPPController.JabberClient.IsAuthenticated)
            {
                myLog.Debug("Requesting roster");
                myXMPPController.JabberClient.GetRoster();
            }
        }

        /// <summary>
        /// Join a room room.
        /// 
        /// </summary>
        /// <param name="roomJid"></param>
        /// <param name="historySeconds">number of seconds of record to retrieve from history, -1 is none</param>
        /// <returns></returns>
        public void JabberJoinRoom(string roomJid, int historySeconds)
        {
            // Builds a multi-user chat join presence to room/nick, with Username as the nick and
            // id "JoinChat", and adds a history limit unless historySeconds is -1. The stanza is
            // written only when Jabber is Connected and is otherwise dropped without notice;
            // errors are logged.
            try
            {
                Presence p = new Presence(new XmlDocument());
                p.To = new JID(roomJid + "/" + this.Username);
                p.To.Resource = this.Username;
                p.ID = "JoinChat";

                if (historySeconds != -1)
                {
                    XmlElement e = p.OwnerDocument.CreateElement("x", "http://jabber.org/protocol/muc");
                    // historySeconds is an int, so the value needs no escaping; 300 gives <history
                    // seconds='300'/>.
                    e.InnerXml = "<history seconds='" + historySeconds + "'/>";
                    p.AddChild(e);
                }

                if (myJabberConnectionStatus == ConnectionStatus.Connected)
                {
                    myXMPPController.JabberClient.Write(p);
                }
            }
            catch (Exception e)
            {
                myLog.Error("JabberJoinRoom failed. ", e);
            }
        }
        /// <summary>
        /// Joins without a history element.
        /// </summary>
        public void JabberJoinRoom(string roomJid)
        {
            JabberJoinRoom(roomJid, -1);
        }

        /// <summary>
        /// Leaves a chat room
        /// </summary>
        /// <param name="roomJid">bare jabber id of the room</param>
        public void JabberLeaveRoom(string roomJid)
        {
            // Sends unavailable presence to the same room/nick address used for joining, which
            // leaves the room. Like joining, it is dropped when not Connected.
            try
            {
                Presence p = new Presence(new XmlDocument());
                p.To = new JID(roomJid + "/" + this.Username);
                p.To.Resource = this.Username;
                p.Type = PresenceType.unavailable;

                if (myJabberConnectionStatus == ConnectionStatus.Connected)
                {
                    myXMPPController.JabberClient.Write(p);
                }

            }
            catch (Exception e)
            {
                myLog.Error("JabberLeaveRoom failed. ", e);
            }
        }

        public void JabberCreateRoom()
        {
        }

        /// <summary>
        /// Sends an IQ get in the room archive namespace to the component chosen at login, with the
        /// room, the starting record and the fixed maximum count. It does not check the connection
        /// status, and the reply is raised through OnJabberArchiveMessage.
        /// </summary>
        public void JabberGetArchiveMessages(int messageStart, string chatRoomJid)
        {
            XmlDocument doc = new XmlDocument();
            IQ iq = new IQ(doc);
            iq.To = new JID(myJabberComponentName);
            iq.Type = IQType.get;
            iq.Query = doc.CreateElement("query", "org:fentetix:jabber:roomarchive");
            iq.Query.SetAttribute("roomJid", chatRoomJid);
            iq.Query.SetAttribute("startingRecordNum", messageStart.ToString());
            iq.Query.SetAttribute("numMsgs", MAX_ARCHIVE_MESSAGE_RETRIEVE.ToString());
            myXMPPController.JabberClient.Write(iq);
        }

        /// <summary>
        /// Subscribe to the presence of a contact
        /// </summary>
        /// <param name="subscribeToJid"></param>
        public void JabberSubscribe(string subscribeToJid)
        {
            // Requests presence updates from a contact only when needed. It returns early on blank
            // input, an unauthenticated client, an uninitialized roster or the user's own name,
            // then asks CheckRosterSubscription whether a subscribe is still required. Any
            // exception, such as from a malformed JID, is logged.
            try
            {
                myLog.Debug(">>>subscribing to " + subscribeToJid);
                bool isSubscribed = false;

                JID contactFullJid;

                //MAKE SURE WE CAN CHECK PRESENCE
                if (subscribeToJid == null || subscribeToJid.Trim() == "")
                {
                    myLog.Debug("JID is empty");
                    return;
                }


                //MAKE SURE WE'RE AUTHENTICATED
                if (!myXMPPController.JabberClient.IsAuthenticated)
                {
                    myLog.Debug("Jabber is not authenticated");
                    return;
                }

                //MAKE SURE WE'VE GOT THE ROSTER
                if (!myJabberRosterManager.IsInitialized)
                {
                    myLog.Debug("Roster manager is not initialized.");
                    return;
                }

                contactFullJid = new JID(subscribeToJid);
                contactFullJid = contactFullJid.Bare;

                // Only the user part is compared, so the same name on another domain is also
                // skipped.
                if (contactFullJid.User == myUsername)
                {
                    myLog.Debug("Do not subscribe to yourself!");
                    return;
                }

                isSubscribed = CheckRosterSubscription(contactFullJid);

                if (!isSubscribed)
                {
                    sendSubscribeMessage(contactFullJid);
                }
                else
                {
                    myLog.Debug(">>>" + contactFullJid.ToString() + " already subscribed");
                }
            }
            catch (Exception e)
            {
                myLog.Error("JabberSubscribe failed. ", e);
            }
        }

        /// <summary>
        /// Also used by UpdateContactPresence to re-request a subscription after a presence error.
        /// </summary>
        protected void sendSubscribeMessage(JID jid)
        {
            Presence pres = new Presence(new XmlDocument());
            pres.To = jid;
            pres.Type = PresenceType.subscribe;
            myXMPPController.JabberClient.Write(pres);
        }

        /// <summary>
        /// Each JID is handled on its own; JabberSubscribe logs its own failures, so one bad entry
        /// does not stop the rest.
        /// </summary>
        public void JabberSubscribeToList(string[] subscribeToJidList)
        {
            foreach (String jidString in subscribeToJidList)
            {
                this.JabberSubscribe(jidString);
            }
        }

        /// <summary>
        /// True means no subscribe is needed. A JID not in the roster gives false. A pending
        /// outgoing request gives true. Subscription "none" or "from" gives false, and any other
        /// state such as "to" or "both" gives true. Example: an item with "from" and no pending
        /// request returns false, so a subscribe is sent.
        /// </summary>
        private bool CheckRosterSubscription(JID jid)
        {
            bool SubscribeSuccessful = true;

            try
            {
                if (myJabberRosterManager[jid] == null)
                    return false;
                Subscription subscription = myJabberRosterManager[jid].Subscription;
                Ask ask = myJabberRosterManager[jid].Ask;

                if (ask == Ask.subscribe)
                {
                    SubscribeSuccessful = true;
                }
                else
                {
                    if (subscription == Subscription.none || subscription == Subscription.from)
                    {
                        SubscribeSuccessful = false;
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("CheckRosterSubscription failed. " + e.Message, e);
                throw;
            }

            return SubscribeSuccessful;

        }

        public void JabberRemoveRoom()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="toEntity"></param>
        /// <param name="message"></param>
        public void JabberSendMessage(JabberEntity toEntity, string message)
        {
            // The message is created in the client's own document. A group chat goes from
            // group@server/Username to group@server with type groupchat; anything else goes from
            // Username@JabberServerIp to the entity's bare JID. It is written only when Connected.
            jabber.protocol.client.Message msg = new jabber.protocol.client.Message(myXMPPController.JabberClient.Document);
            msg.Body = message;

            if (toEntity.IsGroupChat)
            {
                msg.From = new JID(toEntity.GroupName, toEntity.Server, this.Username);
                msg.To = new JID(toEntity.GroupName, toEntity.Server, null);
                msg.Type = MessageType.groupchat;
            }
            else
            {
                msg.From = new JID(this.Username, myJabberServerIp, null);
                msg.To = toEntity.Bare;
            }

            if (myJabberConnectionStatus == ConnectionStatus.Connected)
            {
                myXMPPController.JabberClient.Write(msg);
            }
        }

        /// <summary>
        /// Acknowledges an IQ by echoing its id back to the sender with a "received" element; the
        /// IQ type is left at the library default. Called once for each payload raised from an
        /// unknown IQ.
        /// </summary>
        protected void jabberSendReceipt(string id, JID to)
        {
            XmlDocument doc = new XmlDocument();
            IQ iq = new IQ(doc);
            iq.To = to;
            iq.ID = id;

            XmlElement query = doc.CreateElement("received", "http://www.xmpp.org/extensions/xep-0184.html#ns");

            iq.AddChild(query);

            myXMPPController.JabberClient.Write(iq);
        }

        /// <summary>
        /// Answers a disco#info query with a result IQ that reuses the request id, describing this
        /// end as a client of type pc. The caller passes the request's To and From swapped, so the
        /// reply goes back to the requester.
        /// </summary>
        protected void jabberSendDiscoveryInformation(JID from, JID to, string id)
        {
            XmlDocument doc = new XmlDocument();
            IQ iq = new IQ(doc);
            iq.To = to;
            iq.Type = IQType.result;
            iq.From = from;
            iq.ID = id;

            XmlElement query = doc.CreateElement("query", "http://jabber.org/protocol/disco#info");
            XmlElement identity = doc.CreateElement("identity");
            identity.SetAttribute("category", "client");
            identity.SetAttribute("type", "pc");
            query.AppendChild(identity);
            XmlElement feature = doc.CreateElement("feature");
            feature.SetAttribute("var", "http://www.xmpp.org/extensions/xep-0184.html#ns");
            feature.SetAttribute("var", "http://jabber.org/protocol/disco#info");
            query.AppendChild(feature);

            iq.AddChild(query);

            myXMPPController.JabberClient.Write(iq);
        }

        /// <summary>
        /// Offline maps to unavailable; Online, Away, ExtendedAway and any other value send
        /// available. The away distinction therefore travels only in the show string and status
        /// text the caller supplies.
        /// </summary>
        public void JabberSendPresence(ContactOnlineStatus onlineStatus, string status, string show, int priority)
        {
            PresenceType pt = PresenceType.available;
            switch (onlineStatus)
            {
                case ContactOnlineStatus.Offline:
                    pt = PresenceType.unavailable;
                    break;
                case ContactOnlineStatus.Online:
                    pt = PresenceType.available;
                    break;
                case ContactOnlineStatus.Away:
                    break;
                case ContactOnlineStatus.ExtendedAway:
                    break;
            }
            myXMPPController.JabberClient.Presence(pt, status, show, priority);
        }

        #endregion

        #region Connection Provider Methods

        public void GetConnProviderConfiguration()
        {

        }

        /// <summary>
        /// Ignores IQs with no query element and dispatches by the query's namespace: auth results,
        /// roster results, room archive, disco#info requests, pubsub replies, and everything else
        /// as payload. Exceptions are logged and never returned to the library.
        /// </summary>
        private void myJabberClient_OnIQ(object sender, jabber.protocol.client.IQ iq)
        {
            try
            {
                if (iq.Query == null)
                    return;
                string xmlns = iq.Query.NamespaceURI;
                switch (xmlns)
                {
                    case "jabber:iq:auth":
                        // Only results to the two hand-written login ids count as a successful
                        // login.
                        if ((iq.ID == "logon" || iq.ID == "login") && iq.Type == IQType.result)
                        {
                            myXMPPController.JabberClient.IsAuthenticated = true;
                            // The server addresses the result to this user's JID, so its server
                            // part is the XMPP domain actually in use.
                            myJabberServerName = iq.To.Server;
                        }
                        break;
                    case "jabber:iq:roster":
                        if (iq.Type == IQType.result)
                        {
                            myLog.Debug(">>>>Got ROSTER: " + myJabberRosterManager.Count);
                            myJabberRosterManager.IsInitialized = true;
                            this.FireRosterEvent();
                        }
                        break;
                    case "org:fentetix:jabber:roomarchive":
                        // Every IQ in this namespace is raised, whatever its type.
                        FireJabberArchiveMessageEvent(iq.Query);
                        break;
                    case "http://jabber.org/protocol/disco#info":
                        jabberSendDiscoveryInformation(iq.To, iq.From, iq.ID);
                        break;
                    case "http://jabber.org/protocol/pubsub":
                        myLog.Debug("Received PubSub IQ: " + iq);
                        myXMPPController.FirePubSubIQ(iq);
                        break;
                    default:
                        //treat as regular payload for the external GUI
                        //Process the incoming payload
                        XmlNodeList newl = iq.Query.GetElementsByTagName("x");
                        // GetElementsByTagName matches "x" elements at any depth: a query with two
                        // of them raises two events and sends two receipts with the same id.
                        foreach (XmlElement payload in newl)
                        {
                            FireJabberIQEvent(iq.Query.InnerText, payload, iq.ID);
                            //send the response receipt
                            jabberSendReceipt(iq.ID, iq.From);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnIQ failed. " + e.Message, e);
            }
        }

        /// <summary>
        /// True when the message has a direct child event element in the pubsub#event namespace;
        /// any exception while checking counts as false.
        /// </summary>
        bool IsPubSubMsg(jabber.protocol.client.Message msg)
        {
            bool retval = false;
            try
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("event", "http://jabber.org/protocol/pubsub#event");
                XmlNode eventMessage = msg.SelectSingleNode("event:event", nsmgr);
                if (eventMessage != null)
                {
                    retval = true;
                }
            }
            catch (Exception e)
            {

                myLog.Error("[CMM][IsPubSubMsg]", e);
            }

            return retval;
        }
        /// <summary>
        /// Raises pubsub events raw and then goes on to normal handling, so a pubsub message that
        /// also has a body is reported twice. It reads an optional delay stamp and a muc#user
        /// marker from the x element, then raises the message only if it is addressed to this user.
        /// Failures are logged and rethrown into the library.
        /// </summary>
        private void myJabberClient_OnMessage(object sender, jabber.protocol.client.Message msg)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnMessage:" + msg.ToString());
                
                //Handle PubSub Msgs
                if (IsPubSubMsg(msg))
                {
                    PubSubData data = new PubSubData();
                    data.MessageType = PubSubMessageTypes.Undefined;
                    data.RawMessageXml = msg.ToString();
                    // Invoked directly, without the control marshalling the other events use.
                    if (OnPubSubMessage != null)
                    {
                        OnPubSubMessage(this, data);
                    }
                }
                

                myLog.Debug("From: " + msg.From + " To: " + msg.To + " Msg: " + msg.Body);

                JID from = msg.From;
                JID to = msg.To;
                bool isMemberListMessage = false;
                DateTime timeStamp = DateTime.MinValue;
                try
                {
                    if (msg.X != null)
                    {
                        string stampString = msg.X.GetAttribute("stamp");
                        // Expects a compact stamp of four-digit year, two-digit month and day,
                        // 'T', then hh:mm:ss. A stamp that does not match leaves the timestamp at
                        // DateTime.MinValue.
                        System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"([\d]{4})([\d]{2})([\d]{2})T([\d]{2}):([\d]{2}):([\d]{2})");
                        System.Text.RegularExpressions.Match m = re.Match(stampString);
                        if (m.Success)
                        {
                            int year = int.Parse(m.Groups[1].Value);
                            int month = int.Parse(m.Groups[2].Value);
                            int day = int.Parse(m.Groups[3].Value);
                            int hour = int.Parse(m.Groups[4].Value);
                            int min = int.Parse(m.Groups[5].Value);
                            int sec = int.Parse(m.Groups[6].Value);
                            DateTime d = new DateTime(year, month, day, hour, min, sec);
                            // The constructed value has Unspecified kind, which ToLocalTime treats
                            // as UTC before converting to local time.
                            timeStamp = d.ToLocalTime();
                        }

                        // An x element in the muc#user namespace marks the message as coming from
                        // a room's member list.
                        if (msg.X.NamespaceURI != null && msg.X.NamespaceURI.Equals("http://jabber.org/protocol/muc#user"))
                        {
                            isMemberListMessage = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    myLog.Error(e.Message, e);
                }

                // Only the user part is compared, so messages for this name are accepted whatever
                // the domain and resource.
                if (to.User == Username)
                {
                    if (msg.Type == MessageType.error)
                    {
                        // An error message is raised as readable text naming the sender and the
                        // server's error, with the member-list flag forced off.
                        FireJabberMessageReceivedEvent(from, "Could not send message to user " + from.User + ": " + msg.Error.Message, msg.Type, timeStamp, false);
                    }
                    else
                    {
                        // Messages without a body, such as pubsub-only messages, raise no message
                        // event.
                        if (msg.Body != null)
                        {
                            FireJabberMessageReceivedEvent(from, msg.Body, msg.Type, timeStamp, isMemberListMessage);
                        }
                    }
                }
                else
                {
                    myLog.Warn("Got message intended for another user " + to.User);
                }
            }
            catch (Exception ex)
            {
                myLog.Error("myJabberClient_OnMessage failed. " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Does nothing for an already-initialized provider. Otherwise it creates the interface
        /// through reflection and calls Initialize, marking the provider initialized only when both
        /// succeed, so a failed Initialize is retried on the next call. Only
        /// NetworkProviderException is logged here; other errors pass through.
        /// </summary>
        private void LoadConnectionProviderInterface(NetworkProvider np)
        {
            try
            {
                myLog.Debug("Loading connection provider interface");

                if (np.Initialized)
                {
                    myLog.Debug("Interface already loaded.  Not loading new:" + np.Name);
                    return;
                }

                np.NetworkProviderInterface = GetConnectionProviderInterface(np.AssemblyFileName);
                np.NetworkProviderInterface.Initialize();
                np.Initialized = true;
            }
            catch (NetworkProviderException e)
            {
                myLog.Error(e.ErrorMessage + " : " + e.Code, e);
                throw;
            }
        }

        /// <summary>
        /// Loads the DLL from the application startup directory and creates the first type that
        /// implements INetworkConnectionProvider, matched by the interface's full name and built
        /// with its parameterless constructor. If no type qualifies, interfaceType stays null and
        /// the CreateInstance line throws, which is logged and rethrown.
        /// </summary>
        private INetworkConnectionProvider GetConnectionProviderInterface(string assemblyFileName)
        {

            Assembly assemblyNetProv = null;
            Type interfaceType = null;
            Type[] types = null;
            object objIface = null;

            try
            {
                assemblyNetProv = Assembly.LoadFrom(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, assemblyFileName));
                types = assemblyNetProv.GetTypes();

                //STARTING POINT
                foreach (Type t in types)
                {
                    // The variable first holds the matched interface and is then replaced by the
                    // implementing type itself, which is what CreateInstance needs.
                    interfaceType = t.GetInterface(typeof(INetworkConnectionProvider).FullName, false);
                    if (null != interfaceType)
                    {
                        interfaceType = t;
                        break;
                    }
                }

                objIface = assemblyNetProv.CreateInstance(interfaceType.FullName);
                return (INetworkConnectionProvider)objIface;
            }
            catch (Exception err)
            {
                myLog.Error(err.Message, err);
                throw;
            }
        }

        /// <summary>
        /// Maps provider states to statuses. CONNECTED and ALREADY_CONNECTED set the provider
        /// Connected. DISCONNECTED, FAILED, REJECTED and RECONNECTING mark both the provider and
        /// web services Disconnected. The transitional states change nothing. It then always raises
        /// the provider event with the state name and calls LoginJabber, which proceeds only when
        /// its preconditions hold.
        /// </summary>
        private void myConnectionProvider_ConnectionStatusChanged(object sender, ConnectionProviderStatusEventArgs e)
        {
            //-- jabber and connection provider need to coordinate - active stop and shut down

            myLog.Debug("@@@@@@@@@@@@@@@@@@@@@Received Provider Event:" + e.Status + ":" + e.ExtendedInfo);

            // The web services status changes here without a web services event being raised.
            switch (e.Status)
            {
                case NetworkConnectionState.ANONYMOUS:
                    break;
                case NetworkConnectionState.CONNECTED:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Connected;
                    }
                    break;
                case NetworkConnectionState.DISCONNECTED:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    break;
                case NetworkConnectionState.FAILED:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    break;
                case NetworkConnectionState.CONNECTING:
                    break;
                case NetworkConnectionState.DISCONNECTING:
                    break;
                case NetworkConnectionState.REJECTED:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    break;
                case NetworkConnectionState.RECONNECTING:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    break;
                case NetworkConnectionState.ALREADY_CONNECTED:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Connected;
                    }
                    break;
            }

            OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, e.Status.ToString());
            LoginJabber();
        }

        private void myJabberClient_OnAgents(object sender, jabber.protocol.client.IQ iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnAgents");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnAgents failed. " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Matches one exact serialized SASL not-authorized failure, including the spacing before
        /// "/&gt;", and on a match raises SecurityTokenExpired directly on the library's thread,
        /// without the control marshalling OnSecurityTokenExpiredEvent uses.
        /// </summary>
        private void myJabberClient_OnAuthError(object sender, XmlElement iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnAuthError: " + iq.ToString());
                if (iq.ToString().Contains("<failure xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\"><not-authorized /></failure>"))
                {
                    myLog.Debug("AUTHENTICATION ERROR pubsub message");
                    EventArgs arg = new EventArgs();
                    if (SecurityTokenExpired != null)
                    {
                        SecurityTokenExpired(this, arg);
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnAuthError failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnConnect(object sender, jabber.connection.StanzaStream sock)
        {
            try
            {
                // The status stays Connecting until OnAuthenticate; a connected socket alone does
                // not count.
                myLog.Debug("%%%%%%%%%%OnConnect");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnConnect failed. " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Marks Jabber Disconnected and the roster uninitialized, raises the status event, and
        /// ends the ping cycle. It does not fire for LogoffJabber's own close, because the handlers
        /// are removed first.
        /// </summary>
        private void myJabberClient_OnDisconnect(object sender)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnDisconnect");
                lock (this)
                {
                    myJabberConnectionStatus = ConnectionStatus.Disconnected;
                    myJabberRosterManager.IsInitialized = false;
                }
                this.FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "OnDisconnect");

                //-- IF CONNECTION BROKE THEN DISPOSE ONLY TIMER WE STILL HAVE VALID ABILITY TO USE THE PING METHOD
                this.JabberPingTimer_Dispose();

                myLog.Info("Jabber logged off.");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnDisconnect failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnError(object sender, Exception ex)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnError");
                myLog.Error("myJabberClient_OnError " + ex.Message, ex);

                lock (this)
                {
                    // Only an attempt still Connecting is reset, and no status event is raised. An
                    // established session is left for OnDisconnect.
                    if (myJabberConnectionStatus == ConnectionStatus.Connecting)
                    {
                        myJabberConnectionStatus = ConnectionStatus.Disconnected;
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnError failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnProtocol(object sender, System.Xml.XmlElement rp)
        {
            try
            {
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnProtocol failed. " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Any received text counts as proof the connection is alive. Reassigning the interval, the
        /// same value as PINGPONG_INTERVAL, restarts the 60 s countdown, and clearing the flag
        /// cancels a pending missed-pong verdict.
        /// </summary>
        private void myJabberClient_OnReadText(object sender, string txt)
        {
            try
            {
                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Interval = 60000; 
                    myPingInitiatedFlag = false;
                }
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnReadText failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnRegistered(object sender, jabber.protocol.client.IQ iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnRegistered");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnRegistered failed. " + e.Message, e);
                throw;
            }
        }

        private bool myJabberClient_OnRegisterInfo(object sender, Register iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnRegisterInfo");
                // Returning true accepts whatever registration form the server offers.
                return true;
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnRegisterInfo failed. " + e.Message, e);
                return false;
            }
        }

        private void myJabberClient_OnStreamError(object sender, System.Xml.XmlElement rp)
        {
            try
            {
                // Stream errors are only logged; any disconnect that follows is handled by
                // OnDisconnect.
                myLog.Debug("%%%%%%%%%%OnStreamError: " + rp.InnerText);
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnStreamError failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnStreamHeader(object sender, System.Xml.XmlElement rp)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnStreamHeader");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnStreamHeader failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnStreamInit(object sender, jabber.protocol.ElementStream stream)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnStreamInit");
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnStreamInit failed. " + e.Message, e);
                throw;
            }
        }

        private void myJabberClient_OnWriteText(object sender, string txt)
        {
            try
            {
                // Outgoing text in the auth namespace carries the security token, so it, and
                // anything in the custom namespaces, is left out of the debug log.
                if (txt.Contains("org:fentetix:jabber") || txt.Contains("jabber:iq:auth"))
                {
                }
                else
                {
                    myLog.Debug("%%%%%%%%%%OnWriteText: " + txt);
                }
            }
            catch (Exception e)
            {
                myLog.Error("myJabberClient_OnWriteText failed. " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Raised when IsUserAuthenticated changes to false. When the event's Target is a Control
        /// the whole delegate is run there with a blocking Invoke, and nothing is raised if that
        /// control is already disposed.
        /// </summary>
        private void OnSecurityTokenExpiredEvent()
        {
            myLog.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>FireSecurityTokenExpiredEvent()");
            if (SecurityTokenExpired != null)
            {
                EventArgs arg =new EventArgs();
                if (SecurityTokenExpired.Target is Control)
                {
                    Control target = SecurityTokenExpired.Target as Control;
                    if (!target.IsDisposed)
                    {
                        target.Invoke(SecurityTokenExpired, new object[] { this, arg });
                    }
                }
                else
                {
                    SecurityTokenExpired(this, arg);
                }
            }
        }
        #endregion

        /// <summary>
        /// The Unix epoch with Unspecified kind; the converted results carry the same kind.
        /// </summary>
        public static readonly DateTime EpochTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// Convert from epoch time in milliseconds to dotnet DateTime
        /// </summary>
        /// <param name="epochTimeStamp">time in epoch ms</param>
        /// <returns></returns>
        public static DateTime EpochTimeInMSToDateTime(long epochTimeStamp)
        {
            // Example: 1500 gives 1.5 seconds after the epoch.
            return EpochTime + TimeSpan.FromMilliseconds(epochTimeStamp);
        }

        public static DateTime EpochTimeInSecToDateTime(long epochTimeStamp)
        {
            // Example: 86400 gives exactly one day after the epoch.
            return EpochTime + TimeSpan.FromSeconds(epochTimeStamp);
        }

        /// <summary>
        /// Sends a directed available presence to userId@JabberServerName carrying a geolocation
        /// element with the two coordinate strings unchanged. On the receiving side
        /// UpdateContactPresence reads it when it is the last child. Nothing is sent unless the
        /// client is authenticated.
        /// </summary>
        public void sendLocation(string userId, string longitude, string latitude)
        {
            if (myXMPPController.JabberClient.IsAuthenticated)
            {

                XmlDocument doc = new XmlDocument();
                Presence presence = new Presence(doc);
                presence.To = new JID(userId, myJabberServerName, null);
                presence.Type = PresenceType.available;

                XmlElement query = doc.CreateElement("geolocation", "org:fentetix:jabber:location");
                query.SetAttribute("longitude", longitude);
                query.SetAttribute("latitude", latitude);

                presence.AppendChild(query);

                myXMPPController.JabberClient.Write(presence);
            }
        }

        private static string EscapeXml(string value)
        {
            // SecurityElement.Escape replaces <, >, ", ' and & with entities, so "a&b" becomes
            // "a&amp;b". Null passes through, and concatenation then treats it as an empty string.
            return value == null ? null : System.Security.SecurityElement.Escape(value);
        }

        private string FormatXml(string sRawXml)
        {
            // Returns an indented copy of the XML, or the input unchanged when it fails to parse,
            // because the empty catch keeps this starting value.
            string sFormattedXml = sRawXml;

            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(sRawXml);

                System.IO.StringWriter sw = new System.IO.StringWriter();

                XmlTextWriter xw = new XmlTextWriter(sw);
                xw.Formatting = System.Xml.Formatting.Indented;

                xdoc.Save(xw);

                sFormattedXml = sw.ToString();
            }
            catch
            {
            }

            return sFormattedXml;
        }
    }
}
