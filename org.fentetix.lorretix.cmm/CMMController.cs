/*
 * Ties together three links and reports each one's state to a WinForms front end: a network
 * connection provider loaded by reflection, a web services reachability check, and an XMPP
 * (Jabber) session on the client held by XMPPController. EnsureConnectionProviderConnection loads
 * the chosen provider assembly and logs on. Every provider status event then calls LoginJabber,
 * which connects only when token, resource, server, port, user authentication and provider state
 * are all in place. From there, Jabber callbacks drive login, roster, presence, messages, IQs and
 * a ping-pong keep-alive timer. Four ConnectionStatus fields are shared by timer threads, provider
 * callbacks and Jabber callbacks, and they are mostly written under lock(this). Each status change
 * goes out through events that marshal onto a Control's thread when the handler's target is a
 * Control. LogoffJabber swaps in a new JabberClient and hooks it up again, so anything still
 * holding the old client sees a closed one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using bedrock;
using bedrock.net;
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

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Summary description for CMMController.
	/// </summary>
	public class CMMController : IDisposable
	{
        #region Events
        /// <summary>
        /// Raised from handleLocationUpdate when a received available presence ends with a
        /// geolocation element.
        /// </summary>
        public event LocationEventHandler Location;
        /// <summary>
        /// Raised when IsUserAuthenticated changes to false, and directly from
        /// myJabberClient_OnAuthError on a SASL not-authorized failure.
        /// </summary>
        public event SecurityTokenExpiredEventHandler SecurityTokenExpired;
        /// <summary>
        /// Raised by GetNetConnectionSpeed on every probe, not only when the status changes.
        /// </summary>
        public event NetworkConnectionStatusEventHandler OnNetworkConnectionStatusChanged;
        public event JabberConnectionStatusEventHandler OnJabberConnectionStatusChanged;
		public event RosterEventHandler OnRoster; 
		public event ConnProviderConnectionStatusEventHandler ConnectionProviderConnectionStatusChanged;
        public event WebServicesConnectionStatusEventHandler OnWebServicesConnectionStatusChanged;
        /// <summary>
        /// Raised only when a successful probe's round trip is greater than
        /// SlowConnectionThreshold.
        /// </summary>
        public event SlowConnectionEventHandler OnSlowConnection;
        /// <summary>
        /// Fed by UpdateContactPresence for every presence that maps to a known status, and by
        /// JabberCheckContactPresenceInPresenceManager when fireEvent is true.
        /// </summary>
        public event ContactOnlineStatusEventHandler ContactOnlineStatusChanged;
        /// <summary>
        /// Used only for IQs whose query namespace matches none of the cases in
        /// myJabberClient_OnIQ; it fires once per x element in the query.
        /// </summary>
        public event JabberIQEventHandler OnJabberIQ;
        public event JabberMessageEventHandler OnJabberMessage;
        /// <summary>
        /// Raised for replies in the room archive namespace, which answer the query sent by
        /// JabberGetArchiveMessages.
        /// </summary>
        public event JabberArchiveMessageEventHandler OnJabberArchiveMessage;
        /// <summary>
        /// Raised straight on the Jabber client's thread with no Control marshaling, carrying only
        /// the raw XML and the type Undefined.
        /// </summary>
        public event PubSubMessageEventHandler OnPubSubMessage;
        public delegate void ConnectionErrorEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Signature of the webServicesCheck callback that PingWebService calls; true means the web
        /// services answered.
        /// </summary>
        public delegate bool WebServicesCheckDelegate();
        public delegate void SecurityTokenExpiredEventHandler(object sender, EventArgs e);
        public delegate void NetworkConnectionStatusEventHandler(object sender, NetworkConnectionStatusEventArgs e);
        public delegate void JabberConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public delegate void RosterEventHandler(object sender);
        public delegate void ConnProviderConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public delegate void WebServicesConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public delegate void SlowConnectionEventHandler(object sender, NetworkConnectionStatusEventArgs e);
        public delegate void ContactOnlineStatusEventHandler(object sender, ContactOnlineStatusEventArgs e);
        public delegate void JabberIQEventHandler(object sender, JabberIQEventArgs e);
        public delegate void JabberMessageEventHandler(object sender, JabberMessageEventArgs e);
        public delegate void JabberArchiveMessageEventHandler(object sender, JabberArchiveMessageEventArgs e);
        public delegate void PubSubMessageEventHandler(object sender, PubSubData e);
        
        /// <summary>
        /// In a static field initializer GetCurrentMethod is the type's static constructor, so its
        /// DeclaringType is CMMController and the logger carries that type's name.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Guards only the SlowConnectionThreshold setter; every other status field in this class
        /// uses lock(this).
        /// </summary>
        private object myLockObject = new object();
        
        /// <summary>
        /// Win32 native error codes that PingServerPing compares against
        /// Win32Exception.NativeErrorCode when starting ping fails.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_ACCESS_DENIED = 5;
        
        internal const string JABBER_SERVER_ERROR_USERNAME = "Messaging Server";

		/// <summary>
		/// Built with DateTimeKind.Unspecified, so the results of the epoch conversion helpers are
		/// not marked as UTC.
		/// </summary>
		static public readonly DateTime EpochTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        //Used to retrieve archived messages
        private const int MAX_ARCHIVE_MESSAGE_RETRIEVE = 1000000;

        /// <summary>
        /// A lost reply is noticed after up to two intervals: the first tick sends a ping and sets
        /// myPingInitiatedFlag, and the next tick logs off if no text has been read in between.
        /// </summary>
        private const int PINGPONG_INTERVAL = 60000;    //1 Minute (one ping-pong cycle of Keep-Alive)

        #endregion

        #region Private Fields
        /// <summary>
        /// Serves as the Jabber password and is placed in both login stanza formats; LoginJabber
        /// refuses to run while it is blank.
        /// </summary>
        private string mySecurityToken;

        /// <summary>
        /// The Jabber resource; it must be non-blank for LoginJabber, and LogoffJabber(false)
        /// clears it.
        /// </summary>
        private string myResourceName;
        /// <summary>
        /// Set to null when IsUserAuthenticated turns false.
        /// </summary>
        private string[] myWebSvcsServerStatus;
        /// <summary>
        /// Read and written under lock(this) through IsUserAuthenticated; LoginJabber requires it
        /// to be true.
        /// </summary>
        private bool myUserAuthenticated;
        /// <summary>
        /// All four status fields start as Disconnected. They are usually written under lock(this)
        /// but read without it.
        /// </summary>
        private ConnectionStatus myNetworkConnectionStatus;
        private ConnectionStatus myJabberConnectionStatus;
        private ConnectionStatus myConnProviderConnectionStatus;
        private ConnectionStatus myWebServicesConnectionStatus;

        private string myUsername;

        private string myPassword;

        /// <summary>
        /// Both managers are attached to the current JabberClient. LogoffJabber must re-point them
        /// after it replaces the client, or they would keep listening to the closed one.
        /// </summary>
        private JabberRosterManager myJabberRosterManager;
        private PresenceManager myJabberPresenceManager;


        /// <summary>
        /// Host probed by GetNetConnectionSpeed.
        /// </summary>
        private string myServerIp;
        /// <summary>
        /// Always stored with a scheme by the WebServicesServerIp setter; an https value is
        /// rewritten to http by SetupSSL.
        /// </summary>
        private string myWebServicesServerIp;
        /// <summary>
        /// TCP host for the non-SSL Jabber connection, and the domain part of the From address on
        /// direct messages.
        /// </summary>
        private string myJabberServerIp;
        /// <summary>
        /// XMPP domain given to the client as Server; myJabberClient_OnIQ overwrites it with the
        /// domain of the successful auth result's To address.
        /// </summary>
        private string myJabberServerName;
        /// <summary>
        /// -1 means unset; LoginJabber requires a value above zero.
        /// </summary>
        private int myJabberPort;

        /// <summary>
        /// Null until GetConnectionProviderList builds it.
        /// </summary>
        private List<NetworkProviderConfig> myConnProviderList;
        /// <summary>
        /// Set by EnsureConnectionProviderConnection to the entry of myNetworkProviders whose
        /// assembly matches the chosen configuration.
        /// </summary>
        private NetworkProvider myConnectionProvider;
        /// <summary>
        /// In Manual mode, GetNetConnectionSpeed also drives the provider and web services status
        /// from the ping result.
        /// </summary>
        private ConnProviderConnectionType myConnProviderConnType;
        /// <summary>
        /// Threshold in milliseconds; GetNetConnectionSpeed uses twice this value as the ping
        /// timeout.
        /// </summary>
        private uint mySlowConnectionThreshold;

        private X509Certificate2 myClientCertificate;
        /// <summary>
        /// True after SetupSSL sees an https web services URL; LoginJabber then connects to a fixed
        /// local port instead of myJabberServerIp.
        /// </summary>
        private bool myIsSSLConnection;
        /// <summary>
        /// Set to a local proxy by SetupSSL in the https case.
        /// </summary>
        private IWebProxy myWebProxy;
        private XMPPController myXMPPController;

        /// <summary>
        /// Node paths subscribed through SubUnsubToJabberNode, used to avoid sending the same
        /// subscribe twice.
        /// </summary>
        private ArrayList myJabberSubscribedPathsArrayList;

        /// <summary>
        /// True from the moment a ping is sent until any text is read from the server; a timer tick
        /// that finds it still true forces a logoff.
        /// </summary>
        private bool myPingInitiatedFlag = false;
        /// <summary>
        /// Created by JabberPingTimer_Init and set to null by JabberPingTimer_Dispose; OnReadText
        /// and the Start routine test it for null.
        /// </summary>
        private System.Timers.Timer myJabberPingTimer;
        /// <summary>
        /// Login timeout timer, started by LoginJabber and stopped by its own Elapsed handler.
        /// </summary>
        private System.Timers.Timer myJabberLoginTimer;

        /// <summary>
        /// Chooses the login stanza format in OnLoginRequired and the component name in
        /// OnAuthenticate; it is also passed along with archive replies.
        /// </summary>
        protected string myJabberVersion = "5.1";
        /// <summary>
        /// Target JID of room archive queries; OnLoginRequired and OnAuthenticate overwrite it
        /// depending on myJabberVersion.
        /// </summary>
        protected string myJabberComponentName = "jpc.fentetix";
        #endregion 

        /// <summary>
        /// The provider assemblies that can be loaded: one built-in entry, replaced in full when
        /// the connectionProviders setting is present.
        /// </summary>
        private NetworkProvider[] myNetworkProviders;

        #region Constructors
        /// <summary>
        /// The XMPPController must exist first, because the roster and presence managers and
        /// SubscribeToJabberEvents all use its JabberClient.
        /// </summary>
        public CMMController()
        {
            myXMPPController = new XMPPController(this);

            myNetworkConnectionStatus = ConnectionStatus.Disconnected;
            myJabberConnectionStatus = ConnectionStatus.Disconnected;
            myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
            myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
            myResourceName = "";
            myPassword = "";
            myUsername = "";
            mySecurityToken = "";
            myJabberServerIp = "";
            myJabberServerName = "";
            myJabberPort = -1;

            // Both managers share the one client stream, so roster and presence state come from
            // the same session.
            myJabberRosterManager = new JabberRosterManager();
            myJabberRosterManager.Stream = myXMPPController.JabberClient;
            myJabberPresenceManager = new PresenceManager();
            myJabberPresenceManager.Stream = myXMPPController.JabberClient;
            // Hooks this instance's handlers to the initial client; LogoffJabber calls this again
            // for each replacement client.
            SubscribeToJabberEvents();
            // Built-in provider, used when no connectionProviders setting is present.
            myNetworkProviders = new NetworkProvider[1];
            myNetworkProviders[0] = new NetworkProvider();
            myNetworkProviders[0].AssemblyFileName = "org.fentetix.lorretix.cmm.netprov.v2vpn.dll";
            myNetworkProviders[0].Name = "FIPSecure";
            // The configuration file may name the providers instead: "name|dll" entries, comma separated.
            string configuredProviders = ConfigurationManager.AppSettings["connectionProviders"];
            // A blank or whitespace-only setting keeps the built-in provider.
            if (configuredProviders != null && configuredProviders.Trim() != "")
            {
                // Every comma-separated piece becomes one provider, including empty ones; a
                // trailing comma in "a|x.dll," gives two entries, the second parsed from "".
                string[] entries = configuredProviders.Split(',');
                myNetworkProviders = new NetworkProvider[entries.Length];
                for (int i = 0; i < entries.Length; i++)
                {
                    NetworkProviderConfig entry = new NetworkProviderConfig(entries[i].Trim());
                    myNetworkProviders[i] = new NetworkProvider();
                    myNetworkProviders[i].Name = entry.ConfigName;
                    myNetworkProviders[i].AssemblyFileName = entry.ProviderDLL;
                }
            }

            // Created stopped; LoginJabber starts it, and its Elapsed handler stops it on the
            // first tick, so it acts as a one-shot.
            myJabberLoginTimer = new System.Timers.Timer();
            myJabberLoginTimer.Interval = 20000; // 20 seconds waiting for login before give up
            myJabberSubscribedPathsArrayList = new ArrayList();

            // The handler only acts if the status is still Connecting when the 20 seconds run out.
            myJabberLoginTimer.Elapsed += new ElapsedEventHandler(myJabberLoginTimer_Elapsed);
        }

        public XMPPController XMPPController
        {
            get { return myXMPPController; }
        }

        /// <summary>
        /// Disposes the timers, then the client streams and managers, then closes and disposes the
        /// client. Any exception ends the cleanup early and is only logged, never rethrown.
        /// </summary>
        public void Dispose()
        {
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
                // After construction or LogoffJabber, both managers' Stream and
                // XMPPController.JabberClient refer to the same client, so that client is reached
                // on several of these paths.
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
                if (myXMPPController.JabberClient != null)
                {
                    myXMPPController.JabberClient.Close();
                    myXMPPController.JabberClient.Dispose();
                }                
                myLog.Debug("[Dispose] Completed cleaning up routine");
            }
            catch (Exception exp)
            {
                myLog.Error("[Dispose] Cleaning up routine thrown an exception - " + exp.Message, exp);
            }
        }
        #endregion

        #region Jabber Pub/Sub Methods
        /// <summary>
        /// Subscribe to a node path
        /// </summary>
        /// <param name="sNodePath"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool SubscribeToJabberNode(string sNodePath, string id)
        {
            return SubUnsubToJabberNode(sNodePath, PubSubActionType.Subscribe, id);
        }

        /// <summary>
        /// Unsubscribe from a node path
        /// </summary>
        /// <param name="sNodePath"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool UnsubscribeFromJabberNode(string sNodePath, string id)
        {
            return SubUnsubToJabberNode(sNodePath, PubSubActionType.Unsubscribe, id);
        }

        /// <summary>
        /// Subscribe/Unsubcribe to a node path
        /// </summary>
        /// <param name="sNodePath"></param>
        /// <param name="pubSubActionType"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool SubUnsubToJabberNode(string sNodePath, PubSubActionType pubSubActionType, string id)
        {
            // Returns false only when Jabber is not connected; otherwise it returns true, even
            // when a duplicate subscribe is skipped and nothing is written.
            bool result = false;

            if (myJabberConnectionStatus != ConnectionStatus.Connected)
            {
                return result;
            }

            string action = "";
            if (pubSubActionType == PubSubActionType.Subscribe)
            {
                action = "subscribe";
            }
            else if (pubSubActionType == PubSubActionType.Unsubscribe)
            {
                action = "unsubscribe";
            }

            JID jid = null;
            XmlDocument doc = null;
            IQ iq = null;
            doc = new XmlDocument();
            iq = new IQ(doc);
            // The pubsub service address is derived from the client's domain, so a server "srv"
            // gives "pubsub.srv".
            iq.To = new JID("pubsub." + myXMPPController.JabberClient.Server);
            iq.Type = IQType.set;
            // The caller's id is the one the server echoes in its response IQ.
            iq.ID = id;

            // The full JID, resource included, is used both as From and as the jid attribute of
            // the subscribe or unsubscribe element.
            jid = new JID(myXMPPController.JabberClient.User, myXMPPController.JabberClient.Server, myXMPPController.JabberClient.Resource);
            iq.From = jid;

            XmlElement pubsub = doc.CreateElement("pubsub", "http://jabber.org/protocol/pubsub");
            XmlElement sub = doc.CreateElement(action);
            sub.SetAttribute("node", sNodePath);
            sub.SetAttribute("jid", jid);

            pubsub.AppendChild(sub);
            iq.AppendChild(pubsub);

            // Duplicates are filtered only for subscribe. An unsubscribe is always written, even
            // for a path that was never recorded.
            if ((myJabberSubscribedPathsArrayList.Contains(sNodePath) == false && pubSubActionType == PubSubActionType.Subscribe) ||
                pubSubActionType == PubSubActionType.Unsubscribe)
            {
                myXMPPController.JabberClient.Write(iq);

                switch (pubSubActionType)
                {
                    case PubSubActionType.Subscribe:
                        myLog.Debug("SUBSCRIBING to " + sNodePath);
                        // The path is recorded as soon as the stanza is written, without waiting
                        // for the server to confirm it; a failed subscribe still blocks a retry
                        // until an unsubscribe.
                        myJabberSubscribedPathsArrayList.Add(sNodePath);
                        break;
                    case PubSubActionType.Unsubscribe:
                        myLog.Debug("UNSUBSCRIBING from " + sNodePath);
                        myJabberSubscribedPathsArrayList.Remove(sNodePath);
                        break;
                }
            
            }
            result = true;

            return result;
        }
        #endregion
        
        #region JABBER PING-PONG CODE ===================================================================================
        /*This code sends a Ping Message to the Jabber Server every minute.

        If the ping-message sequence is working properly, the server will send data in response thus maintaining the premise that
        a reliable two-way channel of communication exists between the client and the server.

        If nothing is received from the server before the next interval, the Jabber session is logged off from the client side
        and the ping timer is disposed.*/

        #region JABBER PING CODE ==================================================================
        public static long PingServerICMP(string hostName, int timeout, int packetSize, int n)
        {
            // Delegates to StaticMultiIPPing; GetNetConnectionSpeed treats a negative result as
            // unreachable.
            return StaticMultiIPPing.PingServer(hostName, timeout, packetSize, n);
        }

        /// <summary>
        /// Pings serverIP
        /// </summary>
        /// <param name="serverIP"></param>
        /// <returns></returns>
        public static int PingServerPing(string serverIP)
        {
            // Runs the system ping command once with a 1000 ms wait, parses the "Average = Nms"
            // figure from its output, and returns -1 for a rejected host, output without an
            // average, or a Win32 start failure other than the two codes handled.
            int nTotalTime = -1;

            // only plain host names and addresses are passed on to ping
            if (serverIP == null || !Regex.IsMatch(serverIP, @"^[A-Za-z0-9][A-Za-z0-9.:\-]*$"))
            {
                return -1;
            }

            // The regex check above requires an alphanumeric first character and allows no spaces,
            // so "-t host" or "a b" never reaches the argument string.
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = "ping";
            process.StartInfo.Arguments = "-n 1 -w 1000 " + serverIP;
            process.StartInfo.RedirectStandardOutput = true;

			try 
			{
				process.Start();
				// The output is read to the end before WaitForExit, so a full redirected pipe
				// cannot hold the child process forever.
				string output = process.StandardOutput.ReadToEnd();	// read the output of the ping command in the buffer

                // When the text contains no "Average", for instance because no reply statistics
                // were printed, the result is -1.
                if (output.IndexOf("Average") < 0)
                {
                    return -1;
                }

                string wholeResult = output.Substring(output.IndexOf("Average"));
                // Trace: "Average = 23ms" leaves " 23ms" after the '=', Trim gives "23ms", TrimEnd
                // of 'm' and 's' gives "23", and the result is 23. An unparsable value throws
                // FormatException, which the general catch rewraps.
                nTotalTime = Convert.ToInt32(wholeResult.Substring(wholeResult.IndexOf("=") + 1).Trim().TrimEnd(new char[] { 'm', 's' }));

				process.WaitForExit();
 			}
			// we need to distinguish between file not found and access denied.
			// note that if ping completes successfully but the server is not
			// reachable we get no exception - which is as we want.
			catch(System.ComponentModel.Win32Exception ex) 
			{
				// Any other native error code falls through the catch and the method returns -1.
				if (ex.NativeErrorCode == ERROR_FILE_NOT_FOUND) 
				{
					throw new Exception("Can't find 'ping.exe'. Check the path.");
				} 
				else if (ex.NativeErrorCode == ERROR_ACCESS_DENIED) 
				{
					throw new Exception("You do not have permission to 'ping.exe'.");
				}
			}
			// default case for other exceptions
			catch(Exception ex) 
			{
				// Rethrows with only the message, so the original exception type and stack trace
				// are lost to the caller.
				throw new Exception(ex.Message);
			}
            return nTotalTime;
        }

        public X509Certificate ClientCertificate
        {
            get { return myClientCertificate; }
        }

        public IWebProxy WebProxy
        {
            get { return myWebProxy; }
        }

        public bool IsSSLConnection
        {
            get
            {
                return myIsSSLConnection;
            }
        }

        /// <summary>
        /// Despite its name, this returns the status value rather than a bool.
        /// </summary>
        public ConnectionStatus IsNetworkConnected
        {
            get
            {
                return myNetworkConnectionStatus;
            }
        }

        public ConnectionStatus IsJabberConnected
        {
            get
            {
                return myJabberConnectionStatus;
            }
        }
        /// <summary>
        /// The setter changes the status without raising ConnectionProviderConnectionStatusChanged.
        /// </summary>
        public ConnectionStatus IsConnectionProviderConnected
        {
            get
            {
                return myConnProviderConnectionStatus;
            }
            set
            {
                myConnProviderConnectionStatus = value;
            }
        }
        public ConnectionStatus IsWebServicesConnected
        {
            get { return myWebServicesConnectionStatus; }
        }
        #endregion

        /// <summary>
        /// This method initializes the JabberPingTimer for Ping-Pong Activities
        /// </summary>
        /// <returns>Bool Result</returns>
        private bool JabberPingTimer_Init()
        {
            // Always returns true or throws. It discards any existing timer and creates a new one,
            // but leaves it stopped and with its default interval; JabberPingTimer_Start sets the
            // interval and starts it.
            bool result = false;

            try
            {
                //Reset Flag [JABBER PING-PONG INDICATOR - INITIALIZE]
                myPingInitiatedFlag = false;

                //Dispose Timer: For a clean Init
                if (myJabberPingTimer != null)
                {
                    // The old timer's Elapsed subscription goes with it, so only the new timer can
                    // trigger a ping or a logoff.
                    myJabberPingTimer.Dispose();
                    myJabberPingTimer = null;
                }

                //Instantiate Timer
                myJabberPingTimer = new System.Timers.Timer();

                //Instantiate Timer Event Handler
                myJabberPingTimer.Elapsed += new ElapsedEventHandler(myJabberPingTimer_Elapsed);

                myLog.Debug("[CMM][JabberPingTimer_INIT] Completed OK");
                result = true;

            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][JabberPingTimer_Init] ERROR:" + exp.Message, exp);
                throw;
            }

            return result;
        }

        /// <summary>
        /// This method Starts the JabberPingTimer for Ping-Pong Activities
        /// </summary>
        private void JabberPingTimer_Start()
        {
            // Creates the timer lazily if needed, clears the pending-ping flag, then starts it
            // with PINGPONG_INTERVAL. Exceptions are logged and rethrown.
            try
            {
                bool result = true;

                //Double-Check if it is Initialized
                result = !(myJabberPingTimer == null);

                if (!result)
                {
                    result = JabberPingTimer_Init();
                    if (!result)
                    {
                        throw (new Exception("Cannot complete, JabberPingTimer_Init returned false."));
                    }
                }
                else
                {
                    //Reset Flag [JABBER PING-PONG INDICATOR - INITIALIZE]
                    myPingInitiatedFlag = false;
                }

                //Set Interval
                myJabberPingTimer.Interval = PINGPONG_INTERVAL;    //Default 1 minute
                myJabberPingTimer.Start();

                myLog.Debug("[CMM][JabberPingTimer_START] Completed OK");
            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][JabberPingTimer_Start] ERROR:" + exp.Message, exp);
                throw;
            }
        }

        /// <summary>
        /// This method Stops the JabberPingTimer for Ping-Pong Activities
        /// </summary>
        private void JabberPingTimer_Stop()
        {
            // Stopping does not release the timer; myJabberPingTimer stays non-null, so OnReadText
            // still resets its interval.
            try 
            {
                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Stop();

                    //Reset Flag
                    //[JABBER PING-PONG INDICATOR - INITIALIZE]
                    myPingInitiatedFlag = false;
                }

                myLog.Debug("[CMM][JabberPingTimer_STOP] Completed OK");
            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][JabberPingTimer_Stop] ERROR:" + exp.Message, exp);
                throw;
            }
        }

        /// <summary>
        /// This method ends the JabberPingTimer for Ping-Pong Activities
        /// </summary>
        private void JabberPingTimer_Dispose()
        {
            // Calling this when the timer is already null does nothing, which lets both
            // OnDisconnect and the Elapsed handler call it.
            try
            {
                if (myJabberPingTimer != null)
                {
                    //Stop Timer
                    JabberPingTimer_Stop();

                    //Dispose
                    myJabberPingTimer.Dispose();
                    // With the field null, OnReadText stops touching the timer and the next Start
                    // builds a fresh one.
                    myJabberPingTimer = null;

                    myLog.Debug("[CMM][JabberPingTimer_DISPOSE] Completed OK");
                }
            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][JabberPingTimer_Dispose] ERROR:" + exp.Message, exp);
                throw;
            }
        }

        /// <summary>
        /// This method is the Jabber 'Ping-Pong' implementation process using the Timer. 
        /// A Message is sent from the client (device) to the server every minute.
        /// A Flag is set indicating that a response is expected.
        /// In case no response is obtained, the connection is forced to LOGOFF, 
        /// thus preserving the premise of the messaging session to be one of a secure and a two-way channel.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void myJabberPingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread. A tick with no ping pending sends one; a tick that
            // finds a ping still pending logs off and disposes the timer. Errors are logged and
            // not rethrown, so the timer thread never receives them.
            try
            {
                myLog.Debug("myJabberPingTimer_ELAPSED");

                // The flag is set even when SendPingMessage returns false because Jabber is not
                // connected, so the following tick takes the logoff path.
                if (!myPingInitiatedFlag)
                {
                    SendPingMessage();

                    //If PONG (reply) is not received before the next interval, the session is logged off
                    //[JABBER PING-PONG INDICATOR - INITIALIZE]
                    myPingInitiatedFlag = true;
                    // Sending and logging off never happen in the same tick.
                    return;
                }

                myLog.Debug("PONG WAS NOT RECEIVED IN TIMELY FASHION - Logging out from Jabber");
                // The settings are kept so that a later LoginJabber can reconnect with the same
                // resource, server and port.
                LogoffJabber(true);
                JabberPingTimer_Dispose();
            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][myJabberPingTimer_Elapsed] ERROR:" + exp.Message, exp);
            }
        }

        /// <summary>
        /// This method sends the Ping-Message to Jabber using the code stated below.
        /// </summary>
        /// <returns>Bool Result</returns>
        public bool SendPingMessage()
        {
            // Returns false without writing anything unless the Jabber status is Connected. The
            // XEP-0199 ping IQ is written as a raw string addressed to the client's domain.
            bool result = false;

            //Only Send if we are connected
            if (myJabberConnectionStatus == ConnectionStatus.Connected)
            {
                try
                {                    
                    //Local Variables to Identify "Who is sending a Ping Message
                    string fullJid, pingMessage;

                    //Derive Name
                    fullJid = myXMPPController.JabberClient.User + "@" +
                             myXMPPController.JabberClient.Server + "/" +
                             myXMPPController.JabberClient.Resource;

                    //Make XML Command to send to Jabber Server
                    pingMessage = "<iq type=\"get\" from=\"" + fullJid + "\" to=\"" + myXMPPController.JabberClient.Server + "\" " + "id=\"" + 
                            Guid.NewGuid().ToString() + "\">";
                    
                    // The reply is never matched by id: any text read from the server clears the
                    // pending flag in OnReadText.
                    pingMessage = pingMessage + "<ping xmlns=\"urn:xmpp:ping\"/>";
                    pingMessage = pingMessage + "</iq>";

                    myXMPPController.JabberClient.Write(pingMessage);
                    
                    myLog.Debug("[CMM][myJabberPingTimer_ELAPSED] SENT PING MESSAGE OK");
                    result = true;
                }
                catch (Exception exp)
                {
                    myLog.Error("[CMM][SendPingMessage] ERROR:" + exp.Message, exp);
                    throw;
                }
            }

            return result;
        }
        #endregion

        #region JABBER EVENT SUBSCRIPTION / UNSUBSCRIPTION CODE ============================================================
        /// <summary>
        /// Subscribe to events associated with the myJabberClient object
        /// </summary>
        private void SubscribeToJabberEvents()
        {
            // Called from the constructor and again after LogoffJabber creates a new client, so
            // each client gets exactly one set of handlers.
            myXMPPController.JabberClient.OnAuthenticate += new ObjectHandler(myJabberClient_OnAuthenticate);
            myXMPPController.JabberClient.OnLoginRequired += new ObjectHandler(myJabberClient_OnLoginRequired);
            myXMPPController.JabberClient.OnPresence += new PresenceHandler(myJabberClient_OnPresence);
            myXMPPController.JabberClient.OnIQ += new IQHandler(myJabberClient_OnIQ);
            myXMPPController.JabberClient.OnAuthError += new ProtocolHandler(myJabberClient_OnAuthError);
            myXMPPController.JabberClient.OnConnect += new StanzaStreamHandler(myJabberClient_OnConnect);
            myXMPPController.JabberClient.OnDisconnect += new ObjectHandler(myJabberClient_OnDisconnect);
            myXMPPController.JabberClient.OnError += new ExceptionHandler(myJabberClient_OnError);
            myXMPPController.JabberClient.OnMessage += new MessageHandler(myJabberClient_OnMessage);
            myXMPPController.JabberClient.OnProtocol += new ProtocolHandler(myJabberClient_OnProtocol);
            myXMPPController.JabberClient.OnReadText += new TextHandler(myJabberClient_OnReadText);
            myXMPPController.JabberClient.OnRegistered += new IQHandler(myJabberClient_OnRegistered);
            myXMPPController.JabberClient.OnRegisterInfo += new RegisterInfoHandler(myJabberClient_OnRegisterInfo);
            myXMPPController.JabberClient.OnStreamError += new ProtocolHandler(myJabberClient_OnStreamError);
            myXMPPController.JabberClient.OnStreamHeader += new ProtocolHandler(myJabberClient_OnStreamHeader);
            myXMPPController.JabberClient.OnStreamInit += new StreamHandler(myJabberClient_OnStreamInit);
            myXMPPController.JabberClient.OnWriteText += new TextHandler(myJabberClient_OnWriteText);
        }

        /// <summary>
        /// Unsubscribe to events associated with the myJabberClient object
        /// </summary>
        private void UnsubscribeFromJabberEvents()
        {
            // Removing freshly created delegates works because delegate equality compares target
            // and method, not instance identity.
            myXMPPController.JabberClient.OnAuthenticate -= new ObjectHandler(myJabberClient_OnAuthenticate);
            myXMPPController.JabberClient.OnLoginRequired -= new ObjectHandler(myJabberClient_OnLoginRequired);
            myXMPPController.JabberClient.OnPresence -= new PresenceHandler(myJabberClient_OnPresence);
            myXMPPController.JabberClient.OnIQ -= new IQHandler(myJabberClient_OnIQ);
            myXMPPController.JabberClient.OnAuthError -= new ProtocolHandler(myJabberClient_OnAuthError);
            myXMPPController.JabberClient.OnConnect -= new StanzaStreamHandler(myJabberClient_OnConnect);
            myXMPPController.JabberClient.OnDisconnect -= new ObjectHandler(myJabberClient_OnDisconnect);
            myXMPPController.JabberClient.OnError -= new ExceptionHandler(myJabberClient_OnError);
            myXMPPController.JabberClient.OnMessage -= new MessageHandler(myJabberClient_OnMessage);
            myXMPPController.JabberClient.OnProtocol -= new ProtocolHandler(myJabberClient_OnProtocol);
            myXMPPController.JabberClient.OnReadText -= new TextHandler(myJabberClient_OnReadText);
            myXMPPController.JabberClient.OnRegistered -= new IQHandler(myJabberClient_OnRegistered);
            myXMPPController.JabberClient.OnRegisterInfo -= new RegisterInfoHandler(myJabberClient_OnRegisterInfo);
            myXMPPController.JabberClient.OnStreamError -= new ProtocolHandler(myJabberClient_OnStreamError);
            myXMPPController.JabberClient.OnStreamHeader -= new ProtocolHandler(myJabberClient_OnStreamHeader);
            myXMPPController.JabberClient.OnStreamInit -= new StreamHandler(myJabberClient_OnStreamInit);
            myXMPPController.JabberClient.OnWriteText -= new TextHandler(myJabberClient_OnWriteText);
        }
        #endregion

        /// <summary>
        /// Does no cleanup; client, timers and managers are released only through Dispose.
        /// </summary>
        ~CMMController()
        {
        }
        /// <summary>
        /// Whether the user's security token is still valid or not, being set to false will force a relogin through the gui
        /// </summary>
        public bool IsUserAuthenticated
        {
            // Reads and writes are locked, but the change test and the follow-up actions in the
            // setter run outside the lock.
            get { lock (this) { return myUserAuthenticated; } }
            set
            {
                if (myUserAuthenticated != value)
                {
                    lock (this)
                    {
                        myUserAuthenticated = value;
                    }
                    // Only a change to false clears the server status and raises
                    // SecurityTokenExpired; setting false again when already false does nothing.
                    if (myUserAuthenticated == false)
                    {
                        myWebSvcsServerStatus = null;
                        OnSecurityTokenExpiredEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Server status as current returned by WebSvcs
        /// </summary>
        public string[] WebServicesServerStatus
        {
            get { return myWebSvcsServerStatus; }
        }

        /// <summary>
        /// Ip of the server that is pinged to determine the network connection speed
        /// </summary>
        public string ServerIp
        {
            get { return myServerIp; }
            set { myServerIp = value; }
        }

        /// <summary>
        /// Set the jabber version to trigger the matching login procedure
        /// </summary>
        public string JabberVersion { get { return myJabberVersion; } set { myJabberVersion = value; } }

        /// <summary>
        /// Login username
        /// </summary>
        public string Username
        {
            // Used as the Jabber user, as the room nickname in JabberJoinRoom and JabberLeaveRoom,
            // and, lower-cased, to check the recipient in myJabberClient_OnMessage.
            get { return myUsername; }
            set { myUsername = value; }
        }

        /// <summary>
        /// User's password as entered through the login screen
        /// </summary>
        public string Password
        {
            // Passed only to the provider's Logon; the Jabber session authenticates with
            // SecurityToken instead.
            get { return myPassword; }
            set { myPassword = value; }
        }

        /// <summary>
        /// Used for back-ground refresh/relogin - where this variable holds the
        /// WebService authentication
        /// </summary>
        public string SecurityToken
        {
            // Becomes the Jabber password in LoginJabber and is embedded in both login stanza
            // formats.
            get { return mySecurityToken; }
            set { mySecurityToken = value; }
        }

        /// <summary>
        /// List of connection providers to be displaued by the gui to the user
        /// can be user added entries
        /// </summary>
        public List<NetworkProviderConfig> ConnectionProviderList
        {
            // Null until GetConnectionProviderList has run.
            get
            {
                return myConnProviderList;
            }
        }

        #region LoginConnectionProvider
        /// <summary>
        /// Login and initialize the selected network provider 
        /// </summary>
        /// <param name="connectionName"></param>
        /// <returns></returns>
        public ConnectionStatus EnsureConnectionProviderConnection(NetworkProviderConfig connectionName)
        {
            // Finds the loaded provider whose AssemblyFileName equals the configuration's
            // ProviderDLL by exact, case-sensitive comparison, loads it if needed, hooks its
            // status event and logs on. It returns the status field as it stands once Logon
            // returns.
            try
            {
                //First determine which NetworkProvider DLL the gotten Connection Provider belongs to
                int DLLIndex;
                for (DLLIndex = 0; DLLIndex < myNetworkProviders.Length; DLLIndex++)
                {
                    //Find the NetworkProvider DLL the Connection Provider belongs to
                    if (myNetworkProviders[DLLIndex].AssemblyFileName == connectionName.ProviderDLL)
                    {
                        //Found Connection Provider's DLL! Terminate loop
                        break;
                    }
                }
                // The loop only reaches the array length when no entry matched.
                if (DLLIndex == myNetworkProviders.Length)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.InvalidConfiguration, "No connection provider loads " + connectionName.ProviderDLL);
                }

                // Loading happens before the provider becomes current, so a failed load leaves the
                // previous myConnectionProvider in place.
                LoadConnectionProviderInterface(myNetworkProviders[DLLIndex]);
                myConnectionProvider = myNetworkProviders[DLLIndex];
                // Removing before adding keeps a single handler when this runs more than once for
                // the same provider.
                myConnectionProvider.NetworkProviderInterface.ConnectionStatusChanged -= new ConnectionStatusEventHandler(myConnectionProvider_ConnectionStatusChanged);
                myConnectionProvider.NetworkProviderInterface.ConnectionStatusChanged += new ConnectionStatusEventHandler(myConnectionProvider_ConnectionStatusChanged);

                LoginConnectionProvider(connectionName.ConfigName);
            }
            catch (NetworkProviderException exception)
            {
                myLog.Error(exception.Code + " " + exception.ErrorMessage, exception);
                throw;
            }
            catch (Exception exception)
            {
                myLog.Error(exception.Message, exception);
                throw;
            }
            // The status changes only through the provider's status event or the AlreadyConnected
            // path of LoginConnectionProvider, so it may still read Disconnected here.
            return myConnProviderConnectionStatus;
        }
        #endregion
        
        #region Fire Events


        /// <summary>
        /// Runs when the server accepts the login. It requests the roster, marks Jabber Connected,
        /// announces presence and starts the keep-alive. The login timer is left running; its
        /// handler ignores the Connected state.
        /// </summary>
        private void myJabberClient_OnAuthenticate(object sender)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnAuthenticate");
                myXMPPController.JabberClient.GetRoster();
                myLog.Debug("Jabber logged in");

                lock (this)
                {
                    myJabberConnectionStatus = ConnectionStatus.Connected;
                }
                FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "Connected");

                // Trace: with version "3.6" and domain "srv", archive queries go to
                // "receiver.srv".
                if ("3.6".Equals(myJabberVersion))
                {
                    myJabberComponentName = "receiver." + myXMPPController.JabberClient.Server;
                }

                // Presence must be sent by hand because LoginJabber turns AutoPresence off;
                // priority is 1.
                myXMPPController.JabberClient.Presence(PresenceType.available, null, null, 1);

                bool result = false;
                // JabberPingTimer_Init only returns true or throws, so Start always follows a
                // completed Init.
                result = JabberPingTimer_Init();

                if (result)
                {
                    JabberPingTimer_Start();
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnAuthenticate failed. " + exception.Message, exception);
                throw;
            }
        }

        /// <summary>
        /// Writes a jabber:iq:auth login built from username, security token and resource. The id
        /// is "login" by default and "logon" for version "2.7", and these are the two ids
        /// myJabberClient_OnIQ accepts as a successful login.
        /// </summary>
        private void myJabberClient_OnLoginRequired(object sender)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnLoginRequired");
                myLog.Debug("Jabber Version " + myJabberVersion);
                string aLoginAttempt = "<iq type=\"set\" id=\"login\"><query xmlns=\"jabber:iq:auth\"><username>" + myUsername +
                "</username><password>" + mySecurityToken + "</password><resource>" + myResourceName +
                "</resource></query></iq>";
                // The component name is reset on every login before the version-specific choice,
                // so a previous "2.7" session does not leave "echo" behind.
                myJabberComponentName = "jpc.fentetix";
                if( "2.7".Equals(myJabberVersion) ) 
                {
                    myJabberComponentName = "echo";                    
                    aLoginAttempt = "<iq id=\"logon\" type=\"set\"><query xmlns=\"jabber:iq:auth\"><tokenauth xmlns=\"http://www.jabber.com/schemas/tokenauth.xsd\">" +
                    "<x xmlns=\"jabber:x:data\"><field var=\"FORM_TYPE\"><value>http://www.jabber.com/schemas/tokenauth.xsd</value></field>" +
                    "<field var=\"tokenauth-ns\"><value>http://www.jabber.com/schemas/tokenauth/fentetix.xsd</value></field>" +
                    "<field var=\"FRW_USER_ID\"><value>" + myUsername + "</value></field><field var=\"FRW_SESSION_ID\"><value>" +
                    mySecurityToken + "</value></field>" + "<field var=\"FRW_RESOURCE\"><value>" + myResourceName + "</value></field>" + 
                    "</x></tokenauth></query></iq>";
                }
                myXMPPController.JabberClient.Write(aLoginAttempt);
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnLoginRequired failed. " + exception.Message, exception);
                throw;
            }
        }
                
        /// <summary>
        /// Exceptions are logged and not rethrown to the client library, unlike most other handlers
        /// here.
        /// </summary>
        private void myJabberClient_OnPresence(object sender, Presence pres)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnPresence:" + pres.ToString());
                myLog.Debug("*******************************>>>" + pres.ToString());
                myLog.Debug("*******************************>>>" + pres.From.User + " " + pres.Type.ToString() + " " + pres.Show);
                // Subscription requests are answered before the status is translated and reported.
                AcceptSubscribeRequest(pres);
                UpdateContactPresence(pres);
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnPresence failed. " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Returns true if the roster has been initialzed
        /// </summary>
        public bool IsRosterInitialized
        {
            // Set true when a roster result arrives in myJabberClient_OnIQ and false in
            // myJabberClient_OnDisconnect.
            get
            {
                return myJabberRosterManager.IsInitialized;
            }
        }

        /// <summary>
        /// Gets the online status of a contact, either from local cache
        /// or from jabber server.  Fires an event for subscribers.
        /// </summary>
        /// <param name="contactJid"></param>
        /// <param name="fireEvent"></param>
        /// <returns></returns>
        public ContactOnlineStatus JabberCheckContactPresenceInPresenceManager(string contactJid, bool fireEvent)
        {
            // Returns Unknown for a blank JID, a roster that is not yet initialized, an unparsable
            // JID or any error. Otherwise it looks up the bare JID: available with empty show is
            // Online, available with show is Away, known but unavailable is Offline, and no
            // presence at all is Unknown.
            try
            {
                string resource = "";

                if ((contactJid == null) || (contactJid.Trim() == ""))
                {
                    return ContactOnlineStatus.Unknown;
                }
                if (myJabberRosterManager.IsInitialized == false)
                {
                    return ContactOnlineStatus.Unknown;
                }
                JID jid = null;
                try
                {
                    jid = new JID(contactJid);
                    // Stripping to the bare JID makes presence from any of the contact's resources
                    // count.
                    jid = jid.Bare;

                }
                catch (JIDFormatException formatException)
                {
                    myLog.Error(formatException);
                    return ContactOnlineStatus.Unknown;
                }
                catch (stringprep.steps.ProhibitedCharacterException characterException)
                {
                    myLog.Error(characterException);
                    return ContactOnlineStatus.Unknown;
                }


                ContactOnlineStatus status = ContactOnlineStatus.Offline;
                if (myJabberPresenceManager.IsAvailable(jid))
                {
                    status = ContactOnlineStatus.Online;

                    // When the contact is available but no stored presence is returned, the status
                    // stays Online and the resource stays empty.
                    if (myJabberPresenceManager[jid] != null)
                    {
                        Presence presence = myJabberPresenceManager[jid];
                        resource = presence.From.Resource;
                        if (((presence.Show == null)) || (presence.Show == ""))
                        {
                            status = ContactOnlineStatus.Online;
                        }
                        else
                        {
                            status = ContactOnlineStatus.Away;
                        }
                    }
                }
                else if (myJabberPresenceManager[jid] != null)
                {
                    status = ContactOnlineStatus.Offline;
                    resource = "";
                }
                else
                {
                    status = ContactOnlineStatus.Unknown;
                    resource = "";
                }

                if (fireEvent)
                {
                    // The event carries only the user part, so "user@srv/res" is reported as
                    // "user".
                    OnContactOnlineStatusChanged(jid.User, status, resource);
                }
                return status;
            }
            catch (Exception exception)
            {
                myLog.Error("JabberCheckContactPresenceInPresenceManager: " + exception.Message, exception);
                return ContactOnlineStatus.Unknown;
            }
        }

        #region AcceptSubscribeRequest
        /// <summary>
        /// Every presence of type subscribe is approved with a subscribed reply; no reverse
        /// subscription is requested here.
        /// </summary>
        private void AcceptSubscribeRequest(Presence pres)
        {
            try
            {
                if (pres.Type == PresenceType.subscribe)
                {
                    myLog.Debug("Received Roster request from:" + pres.From);
                    Presence response = new Presence(new XmlDocument());
                    response.To = pres.From;
                    response.Type = PresenceType.subscribed;
                    myXMPPController.JabberClient.Write(response);
                }
            }
            catch (Exception exception)
            {
                myLog.Error("AcceptSubscribeRequest failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion


        #region UpdateContactPresence
        /// <summary>
        /// Turns a presence into a contact status: available with no show is Online, with show is
        /// Away, unavailable is Offline. It also picks up a room nickname and any geolocation.
        /// Presences left Unknown raise no event.
        /// </summary>
        private void UpdateContactPresence(Presence pres)
        {
            try
            {
                string resource;
                ContactOnlineStatus status = ContactOnlineStatus.Unknown;

                string displayedName = String.Empty;
                switch (pres.Type)
                {
                    case PresenceType.available:
                        if (((pres.Show == null)) || (pres.Show == ""))
                        {
                            status = ContactOnlineStatus.Online;
                        }
                        else
                        {
                            status = ContactOnlineStatus.Away;
                        }

                        //Check to see if this is a muc message
                        try
                        {
                            // A namespace manager is needed because MUC item elements live in the
                            // muc#user namespace; the prefix name itself is arbitrary.
                            XPathNavigator nav = pres.CreateNavigator();
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                            nsmgr.AddNamespace("mynamespace", "http://jabber.org/protocol/muc#user");
                            XPathExpression expr;
                            expr = nav.Compile("//mynamespace:item");
                            expr.SetContext(nsmgr);
                            XPathNodeIterator iterator = nav.Select(expr);

                            // When several items carry a jid, the last one decides displayedName,
                            // which is the resource part of that jid.
                            while (iterator.MoveNext())
                            {
                                String jid = iterator.Current.GetAttribute("jid", String.Empty);

                                if (!jid.Equals(String.Empty))
                                {
                                    JID actualJid = new JID(jid);
                                    displayedName = actualJid.Resource;
                                }
                            }

                            // Only the last child is checked, so a geolocation element counts only
                            // when it comes last. Its Name has no prefix because sendLocation
                            // creates it without one.
                            if (pres.LastChild != null)
                            {
                                XmlNode node = pres.LastChild;
                                if (node.Name == "geolocation")
                                {
                                    // A missing attribute throws here. The inner catch logs it and
                                    // the status is still reported after the switch.
                                    String longitude = node.Attributes["longitude"].Value;
                                    String latitude = node.Attributes["latitude"].Value;

                                    myLog.Debug("got lat/lon  " + longitude + " : " + latitude);

                                    string id = pres.From.User;
                                    handleLocationUpdate(id, longitude, latitude);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            myLog.Error(exception.Message, exception);
                        }

                        break;
                    case PresenceType.unavailable:
                        status = ContactOnlineStatus.Offline;
                        break;
                    // Error code 400 is ignored; any other presence error triggers a fresh
                    // subscribe request to the sender.
                    case PresenceType.error:
                        myLog.Debug("Error with presence re-request roster subscription");
                        JID fromJid = pres.From;

                        //Standard MUC Error with regards to who invited who. You can ignore this with no issues.
                        if (pres.Error.Code == 400)
                        {
                            break;
                        }


                        sendSubscribeMessage(fromJid);
                        break;
                    default:
                        myLog.Debug("Received non-availability presence, ignoring:" + pres.Type.ToString());
                        break;
                }

                // The resource is taken from the sender for every presence type, including the
                // ignored ones.
                resource = pres.From.Resource;

                if (status != ContactOnlineStatus.Unknown)
                {
                    // Room presences carry the nickname as extra info; other presences send an
                    // empty string.
                    if (displayedName != String.Empty)
                    {
                        OnContactOnlineStatusChanged(pres.From.User, status, resource, displayedName);
                    }
                    else
                    {
                        OnContactOnlineStatusChanged(pres.From.User, status, resource);
                    }
                }
            }
            catch (Exception exception)
            {
                myLog.Error("UpdateContactPresence: " + exception.Message, exception);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Parses both coordinates with the invariant culture, so "12.5" is read the same under any
        /// UI culture. They are passed as longitude, latitude and 0, in that order, and a parse
        /// failure is only logged.
        /// </summary>
        private void handleLocationUpdate(String userId, String longitude, String latitude)
        {
            try
            {
                org.fentetix.lorretix.gis.gps.Location location = new org.fentetix.lorretix.gis.gps.Location(Convert.ToDouble(longitude, System.Globalization.CultureInfo.InvariantCulture), Convert.ToDouble(latitude, System.Globalization.CultureInfo.InvariantCulture), 0);
                location.Id = userId;

                LocationUpdateEventArgs e = new LocationUpdateEventArgs(location);
                
                OnLocation(e);
            }
            catch (Exception exception)
            {
                myLog.Error("Fire CMM Location UPdate Event delegate failed.", exception);
            }
        }

        /// <summary>
        /// Calls each handler separately. Handlers on live controls that need marshaling are queued
        /// with BeginInvoke and not awaited; everything else, including handlers on disposed
        /// controls, runs on the calling thread. One handler's exception does not stop the rest.
        /// </summary>
        protected virtual void OnLocation(LocationUpdateEventArgs e)
        {
            if (Location != null)
            {
                Delegate[] delegates = Location.GetInvocationList();

                foreach (LocationEventHandler eventHandle in delegates)
                {
                    try
                    {
                        if (eventHandle.Target is Control)
                        {
                            Control ctrl = eventHandle.Target as Control;

                            if (ctrl != null)
                                if (!ctrl.IsDisposed && ctrl.InvokeRequired)
                                {
                                    ctrl.BeginInvoke(eventHandle, this, e);
                                    continue;
                                }
                        }

                        eventHandle(this, e);
                    }
                    catch (Exception exception)
                    {
                        myLog.Error("Fire CMM Location UPdate Event delegate failed.", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Same per-handler dispatch as OnLocation, except that it uses Invoke, which blocks until
        /// the UI thread has run the handler.
        /// </summary>
        private void FireRosterEvent()
        {
            if (OnRoster != null)
            {
                Delegate[] theDelegates = OnRoster.GetInvocationList();

                foreach (RosterEventHandler DelegateEvent in theDelegates)
                {
                    try
                    {
                        if (DelegateEvent.Target is Control)
                        {
                            Control ctrl = DelegateEvent.Target as Control;

                            if (ctrl != null)
                                if (!ctrl.IsDisposed && ctrl.InvokeRequired)
                                {
                                    ctrl.Invoke(DelegateEvent, this);
                                    continue;
                                }
                        }

                        DelegateEvent(this);
                    }
                    catch (Exception exception)
                    {
                        myLog.Error("Roster delegate failed.", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Checks Target on the whole multicast delegate, which is the target of its last handler.
        /// If that is a Control, all handlers run through that control's Invoke; there is no
        /// per-handler catch, so exceptions reach the caller.
        /// </summary>
        private void FireNetworkConnectionStatusChangedEvent(ConnectionStatus status, long speed, bool reconnected)
        {
            if (OnNetworkConnectionStatusChanged != null)
            {
                NetworkConnectionStatusEventArgs e = new NetworkConnectionStatusEventArgs(status, speed, reconnected);
                if (OnNetworkConnectionStatusChanged.Target is Control)
                {
                    Control ctrl = OnNetworkConnectionStatusChanged.Target as Control;

                    ctrl.Invoke(OnNetworkConnectionStatusChanged, this, e);
                }
                else
                {
                    OnNetworkConnectionStatusChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Same whole-delegate dispatch as FireNetworkConnectionStatusChangedEvent; Reconnected is
        /// always false here.
        /// </summary>
        private void FireSlowConnectionEvent(ConnectionStatus status, long speed)
        {
            if (OnSlowConnection != null)
            {
                NetworkConnectionStatusEventArgs e = new NetworkConnectionStatusEventArgs(status, speed, false);

                if (OnSlowConnection.Target is Control)
                {
                    Control ctrl = OnSlowConnection.Target as Control;

                    ctrl.Invoke(OnSlowConnection, this, e);
                }
                else
                {
                    OnSlowConnection(this, e);
                }
            }
        }

        /// <summary>
        /// Overload for the cases with no extra info, which sends an empty string.
        /// </summary>
        private void OnContactOnlineStatusChanged(string userId, ContactOnlineStatus status, string resource)
        {
            OnContactOnlineStatusChanged(userId, status, resource, string.Empty);
        }

        /// <summary>
        /// Builds one event args object and hands it to each handler separately, marshaling with
        /// Invoke for live controls that need it and logging each handler's exception.
        /// </summary>
        private void OnContactOnlineStatusChanged(string userId, ContactOnlineStatus status, string resource, string extraInfo)
        {
            if (ContactOnlineStatusChanged != null)
            {
                ContactOnlineStatusEventArgs e = new ContactOnlineStatusEventArgs(userId, status, resource, extraInfo);

                Delegate[] delegates = ContactOnlineStatusChanged.GetInvocationList();

                foreach (ContactOnlineStatusEventHandler eventhandle in delegates)
                {
                    try
                    {
                        if (eventhandle.Target is Control)
                        {
                            Control ctrl = eventhandle.Target as Control;

                            if (ctrl != null)
                                if (!ctrl.IsDisposed && ctrl.InvokeRequired)
                                {
                                    ctrl.Invoke(eventhandle, this, e);
                                    continue;
                                }
                        }

                        eventhandle(this, e);
                    }
                    catch (Exception exception)
                    {
                        myLog.Error("OnContactOnlineStatusChanged delegate failed.", exception);
                    }
                }
            }
        }


        /// <summary>
        /// Whole-delegate dispatch: the last handler's target decides whether every handler runs
        /// through Control.Invoke.
        /// </summary>
        private void FireJabberConnectionStatusChangedEvent(ConnectionStatus status, string extendedInfo)
        {
            if (OnJabberConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs e = new ConnectionStatusEventArgs(status, extendedInfo);
                if (OnJabberConnectionStatusChanged.Target is Control)
                {
                    Control ctrl = OnJabberConnectionStatusChanged.Target as Control;

                    ctrl.Invoke(OnJabberConnectionStatusChanged, this, e);
                }
                else
                {
                    OnJabberConnectionStatusChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Per-handler dispatch with Invoke and isolated exceptions, as in
        /// OnContactOnlineStatusChanged.
        /// </summary>
        private void OnConnProviderConnectionStatusChanged(ConnectionStatus status, string extendedInfo)
        {
            if (ConnectionProviderConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs e = new ConnectionStatusEventArgs(status, extendedInfo);

                Delegate[] delegates = ConnectionProviderConnectionStatusChanged.GetInvocationList();

                foreach (ConnProviderConnectionStatusEventHandler eventhandle in delegates)
                {
                    try
                    {
                        if (eventhandle.Target is Control)
                        {
                            Control ctrl = eventhandle.Target as Control;

                            if (ctrl != null)
                                if (!ctrl.IsDisposed && ctrl.InvokeRequired)
                                {
                                    ctrl.Invoke(eventhandle, this, e);
                                    continue;
                                }
                        }

                        eventhandle(this, e);
                    }
                    catch (Exception exception)
                    {
                        myLog.Error("OnConnProviderConnectionStatusChanged delegate failed.", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Whole-delegate dispatch; the id is the IQ id that jabberSendReceipt echoes back.
        /// </summary>
        private void FireJabberIQEvent(string iqMsgText, XmlElement iqMsgQueryXml, string id)
        {
            if (OnJabberIQ != null)
            {
                JabberIQEventArgs e = new JabberIQEventArgs(iqMsgText, iqMsgQueryXml, id);
                if (OnJabberIQ.Target is Control)
                {
                    Control ctrl = OnJabberIQ.Target as Control;

                    ctrl.Invoke(OnJabberIQ, this, e);
                }
                else
                {
                    OnJabberIQ(this, e);
                }
            }
        }

        private void FireJabberArchiveMessageEvent(XmlElement iqMsgQueryXml)
        {
            if (OnJabberArchiveMessage != null)
            {
                // The current myJabberVersion travels with the archive XML.
                JabberArchiveMessageEventArgs e = new JabberArchiveMessageEventArgs(iqMsgQueryXml, myJabberVersion);
                if (OnJabberArchiveMessage.Target is Control)
                {
                    Control ctrl = OnJabberArchiveMessage.Target as Control;

                    ctrl.Invoke(OnJabberArchiveMessage, this, e);
                }
                else
                {
                    OnJabberArchiveMessage(this, e);
                }
            }
        }

        /// <summary>
        /// Whole-delegate dispatch; isMemberListMessage is true only for messages whose x element
        /// is in the muc#user namespace.
        /// </summary>
        private void FireJabberMessageReceivedEvent(JID from, string message, MessageType type, DateTime timeStamp, bool isMemberListMessage)
        {
            if (OnJabberMessage != null)
            {
                JabberMessageEventArgs e = new JabberMessageEventArgs(from, message, type, timeStamp, isMemberListMessage);
                if (OnJabberMessage.Target is Control)
                {
                    Control ctrl = OnJabberMessage.Target as Control;

                    ctrl.Invoke(OnJabberMessage, this, e);
                }
                else
                {
                    OnJabberMessage(this, e);
                }
            }
        }
        #endregion

        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string GetUnavailableResourcesList()
        {
            return "";
        }


        #region LoginJabber
        /// <summary>
        /// Login to the Jabber Server Only if all conditions are in place
        /// </summary>
        public void LoginJabber()
        {
            // Does nothing unless Jabber is Disconnected, the token, resource and server IP are
            // non-blank, the port is positive, the user is authenticated and the provider is
            // Connected. For example, a port of -1 leaves the status Disconnected and writes
            // nothing.
            try
            {
                if (myJabberConnectionStatus == ConnectionStatus.Disconnected &&
                        mySecurityToken.Trim() != "" && myResourceName.Trim() != "" &&
                        myJabberServerIp.Trim() != "" && myJabberPort > 0 &&
                        myUserAuthenticated &&
                        myConnProviderConnectionStatus == ConnectionStatus.Connected)
                {
                    myLog.Debug("Starting jabber login procedure");
                    // Stop followed by Start restarts the full 20-second countdown even if an
                    // earlier attempt left the timer running.
                    myJabberLoginTimer.Stop();
                    myJabberLoginTimer.Start();
                    lock (this)
                    {
                        // Connecting makes the guard above fail, so overlapping provider events
                        // cannot start a second connect.
                        myJabberConnectionStatus = ConnectionStatus.Connecting;
                    }
                    // Server is the XMPP domain; the TCP host is set separately through
                    // NetworkHost below.
                    myXMPPController.JabberClient.Server = myJabberServerName;
                    myXMPPController.JabberClient.Resource = myResourceName;
                    myXMPPController.JabberClient.AutoLogin = true;
                    myXMPPController.JabberClient.PlaintextAuth = true;
                    myXMPPController.JabberClient.AutoPresence = false; //<--- This stops automatic Presence Stanzas from leaking all other traffic
                    myXMPPController.JabberClient.AutoRoster = false;
                    myXMPPController.JabberClient.AutoReconnect = -1;
                    myXMPPController.JabberClient.User = myUsername;
                    // The security token, not the user's password, authenticates the session.
                    myXMPPController.JabberClient.Password = mySecurityToken;
                    myXMPPController.JabberClient.RequiresSASL = false;
                    // The client itself never enables SSL or StartTLS. In the https case it
                    // connects to a fixed port on the same local host that SetupSSL uses for the
                    // web proxy.
                    if (myIsSSLConnection)
                    {
                        myXMPPController.JabberClient.NetworkHost = "127.0.0.1";
                        myXMPPController.JabberClient.Port = 50002;
                        myXMPPController.JabberClient.SSL = false;
                        myXMPPController.JabberClient.AutoStartTLS = false;
                        myXMPPController.JabberClient.AutoStartCompression = false; // For SSL, DO NOT change this.  Only turn to "True" if you are not using SSL.
                    }
                    else
                    {
                        myXMPPController.JabberClient.NetworkHost = myJabberServerIp;
                        myXMPPController.JabberClient.Port = myJabberPort;
                        myXMPPController.JabberClient.SSL = false;
                        myXMPPController.JabberClient.AutoStartTLS = false;
                        myXMPPController.JabberClient.RequiresSASL = false;
                        myXMPPController.JabberClient.AutoStartCompression = false;	// <--- This line must be FALSE when sending and receiving
                        // Files via Jabber.  Jabber will automatically set this to true in order to reduce overhead. 
                        // However this compression seems to be causing Jabber to break if set to true.
                        // (Note: This does not affect the network connection in any way.
                        // For example, SSL will still compress the stream.)
                    }
                    myLog.Debug("Connecting to Jabber with: SSL=" + myIsSSLConnection + " " + myXMPPController.JabberClient.Server + " " + myXMPPController.JabberClient.Port);
                    // If Connect throws, the status stays Connecting until the login timer resets
                    // it to Disconnected about 20 seconds later.
                    myXMPPController.JabberClient.Connect();
                }
            }
            catch (Exception exception)
            {
                myLog.Error("LoginJabber failed.", exception);
            }
        }
        #endregion


        #region myJabberLoginTimer_Elapsed
        private void myJabberLoginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first makes the timer fire once per LoginJabber call.
            myJabberLoginTimer.Stop();

            bool timedOut = false;
            // The check and the reset happen under one lock, so a concurrent OnAuthenticate that
            // already set Connected is not overwritten. The event is raised outside the lock.
            lock (this)
            {
                if (myJabberConnectionStatus == ConnectionStatus.Connecting)
                {
                    myLog.Debug("Jabber LOGIN TIMEOUT ...");
                    myJabberConnectionStatus = ConnectionStatus.Disconnected;
                    timedOut = true;
                }
            }
            // If OnError already moved the status from Connecting to Disconnected, no timeout
            // event is raised.
            if (timedOut)
            {
                FireJabberConnectionStatusChangedEvent(ConnectionStatus.Disconnected, "Login timed out");
            }
        }
        #endregion


        #region LoginConnectionProvider
        private void LoginConnectionProvider(string connectionName)
        {
            try
            {
                // The fourth Logon argument is always empty.
                myConnectionProvider.NetworkProviderInterface.Logon(connectionName, this.myUsername, myPassword, "");
            }
            catch (NetworkProviderException exception)
            {
                myLog.Error(exception.GetType().Name + " " + exception.Code + " " + exception.ErrorMessage);
                switch (exception.Code)
                {
                    // An already-connected provider is treated as success: the status becomes
                    // Connected and listeners are told, but nothing is thrown.
                    case NetworkProviderErrorCode.AlreadyConnected:
                        lock (this)
                        {
                            myConnProviderConnectionStatus = ConnectionStatus.Connected;
                        }
                        this.OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "AlreadyConnected");
                        break;
                    // Invalid credentials or username shut the provider down and clear
                    // Initialized, so the next EnsureConnectionProviderConnection loads a new
                    // instance.
                    case NetworkProviderErrorCode.INVALID_CREDENTIALS:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.NetworkProviderInterface = null;
                        myConnectionProvider.Initialized = false;
                        throw new InvalidUsernameException("Connection Provider Error: Invalid Credentials.");
                    case NetworkProviderErrorCode.INVALID_USERNAME:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.NetworkProviderInterface = null;
                        myConnectionProvider.Initialized = false;
                        throw new InvalidUsernameException("Connection Provider Error: Invalid Username.");
                    // An invalid password is reported without shutting down, so the loaded
                    // provider stays ready for another attempt.
                    case NetworkProviderErrorCode.INVALID_PASSWORD:
                        throw new InvalidPasswordException("Connection Provider Error: Invalid Password.");
                    // System errors and unknown codes are rethrown unchanged with the provider
                    // left as it is; a null mandatory parameter shuts it down first.
                    case NetworkProviderErrorCode.SYSTEM_ERROR:
                        throw;
                    case NetworkProviderErrorCode.MANDATORY_PARAMETER_NULL:
                        myConnectionProvider.NetworkProviderInterface.Shutdown();
                        myConnectionProvider.Initialized = false;
                        myConnectionProvider.NetworkProviderInterface = null;
                        throw;
                    default:
                        throw;
                }
            }
        }
        #endregion


        #region LogoffJabber
        /// <summary>
        /// Logoff jabber server and auto-unreg
        /// </summary>
        public void LogoffJabber()
        {
            // Without preserved settings, resource, server and port are cleared, so LoginJabber
            // stays idle until they are set again.
            LogoffJabber(false);
        }

        /// <summary>
        /// Logoff from jabber and clean up
        /// </summary>
        /// <param name="bPreserveSettings">When false will clear out Jabber server and port number otherwise will leave it</param>
        public void LogoffJabber(bool bPreserveSettings)
        {
            // Handlers are detached first so that no handler in this class runs for the closing
            // client. The method then waits up to 10 × 60 ms = 600 ms for the client to drop
            // authentication, reports Disconnected and installs a fresh client.
            UnsubscribeFromJabberEvents();
            myXMPPController.JabberClient.Close();
            // The loop exits early once IsAuthenticated is false; after 10 tries it goes on
            // regardless.
            for (int i = 0; i < 10; i++)
            {
                if ((myXMPPController.JabberClient == null) || (myXMPPController.JabberClient.IsAuthenticated == false))
                {
                    myLog.Debug("Logoff waited for:" + i);
                    break;
                }
                System.Threading.Thread.Sleep(60);
            }
            // Set without lock(this), unlike the other places that write this field.
            myJabberConnectionStatus = ConnectionStatus.Disconnected;
            FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "Disconnected");
            // LoginJabber's guard needs a non-blank resource and a positive port, so after
            // clearing these it cannot connect until they are set again.
            if (bPreserveSettings == false)
            {
                myResourceName = "";
                myJabberServerIp = "";
                myJabberServerName = "";
                myJabberPort = -1;
            }
            // The new client starts with library defaults; LoginJabber reapplies every setting
            // before connecting.
            myXMPPController.JabberClient = new jabber.client.JabberClient();
            SubscribeToJabberEvents();
            myJabberRosterManager.Stream = myXMPPController.JabberClient;
            myJabberPresenceManager.Stream = myXMPPController.JabberClient;
        }
        #endregion


        /// <summary>
        /// Logoff from Connection Provider
        /// </summary>
        /// <returns></returns>
        public bool LogoffConnectionProvider()
        {
            // Returns true once Logoff returns without a NetworkProviderException. The status
            // field is not touched here; it changes when the provider raises its status event.
            try
            {
                if (myConnectionProvider != null && myConnectionProvider.NetworkProviderInterface != null)
                {
                    myConnectionProvider.NetworkProviderInterface.Logoff();
                    return true;
                }
                myLog.Error("LogoffConnectionProvider failed. myConnectionProvider or myConnectionProvider.NetworkProviderInterface is null.");
            }
            catch (NetworkProviderException exception)
            {
                myLog.Error("LogoffConnectionProvider failed. " + exception.Message, exception);
            }
            return false;
        }

        /// <summary>
        /// Shutdown network connection provider
        /// </summary>
        /// <returns></returns>
        public void ShutdownConnectionProvider()
        {
            // Clears the loaded interface and marks the provider uninitialized. The status becomes
            // Disconnected without raising ConnectionProviderConnectionStatusChanged.
            try
            {
                if (myConnectionProvider != null && myConnectionProvider.NetworkProviderInterface != null)
                {
                    myConnectionProvider.NetworkProviderInterface.Shutdown();
                    myConnectionProvider.NetworkProviderInterface = null;
                    myConnectionProvider.Initialized = false;
                    myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                }
                else
                {
                    myLog.Error("ShutdownConnectionProvider failed. myConnectionProvider or myConnectionProvider.NetworkProviderInterface is null.");
                }
            }
            catch (NetworkProviderException exception)
            {
                myLog.Error("ShutdownConnectionProvider failed. " + exception.Message, exception);
            }
        }

        /// <summary>
        /// Request the users roster
        /// </summary>
        public void JabberGetRoster()
        {
            // Nothing is requested until the client is authenticated; the roster result is handled
            // in myJabberClient_OnIQ.
            myLog.Debug("Trying to get roster");
            if (myXMPPController.JabberClient.IsAuthenticated == true)
            {
                myLog.Debug("Requesting roster");
                myXMPPController.JabberClient.GetRoster();
            }
        }

        /// <summary>
        /// Join the MUC (group) session/chat
        /// </summary>
        /// <param name="roomJid"></param>
        public void JabberJoinRoom(string roomJid, int historySeconds)
        {
            // Joins as room/Username with a MUC x element. A historySeconds of -1 adds no history
            // element, while 300 adds a history element with seconds="300". When Jabber is not
            // Connected, the stanza is built and dropped without notice.
            try
            {
                Presence p = new Presence(new XmlDocument());
                p.To = new JID(roomJid + "/" + Username);
                p.To.Resource = Username;
                p.ID = "JoinChat";
                XmlElement muc = p.OwnerDocument.CreateElement("x", "http://jabber.org/protocol/muc");
                if (historySeconds != -1)
                {
                    XmlElement history = p.OwnerDocument.CreateElement("history", "http://jabber.org/protocol/muc");
                    history.SetAttribute("seconds", historySeconds.ToString());
                    muc.AppendChild(history);
                }
                p.AddChild(muc);

                if (myJabberConnectionStatus == ConnectionStatus.Connected)
                {
                    myXMPPController.JabberClient.Write(p);
                }
            }
            catch (Exception exception)
            {
                myLog.Error("JabberJoinRoom failed. ", exception);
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
        /// Leave the MUC (group) session/chat
        /// </summary>
        /// <param name="roomJid"></param>
        public void JabberLeaveRoom(string roomJid)
        {
            // Leaving is an unavailable presence to the same room/nickname address used to join;
            // it is only written while Connected.
            try
            {
                Presence p = new Presence(new XmlDocument());
                p.To = new JID(roomJid + "/" + Username);
                p.To.Resource = Username;
                p.Type = PresenceType.unavailable;
                if (myJabberConnectionStatus == ConnectionStatus.Connected)
                {
                    myXMPPController.JabberClient.Write(p);
                }
            }
            catch (Exception exception)
            {
                myLog.Error("JabberLeaveRoom failed. ", exception);
            }
        }

        /// <summary>
        /// *** This method is NOT being used ***
        /// </summary>
        public void JabberCreateRoom()
        {

        }

        /// <summary>
        /// Returns the archive messages from this MUC (group) session/chat starting from 
        /// the record number specified.  Starting record number 0 is the earlist record
        /// keeping in mind that when another user logs in, their session will also
        /// be included in this archive.
        /// </summary>
        /// <param name="messageStart"></param>
        /// <param name="chatRoomJid"></param>
        public void JabberGetArchiveMessages(int messageStart, string chatRoomJid)
        {
            // Writes a query in the custom room archive namespace to myJabberComponentName,
            // whatever the current connection status. The reply comes back through
            // myJabberClient_OnIQ as OnJabberArchiveMessage.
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
        /// Request a subscribe action with given parameter
        /// </summary>
        /// <param name="subscribeToJid"></param>
        public void JabberSubscribe(string subscribeToJid)
        {
            // Does nothing for a blank JID, an unauthenticated client, an uninitialized roster or
            // the user's own bare JID. Otherwise it sends subscribe only when
            // CheckRosterSubscription reports no existing or pending subscription.
            try
            {
                myLog.Debug(">>>subscribing to " + subscribeToJid);
                bool rosterExistsWithPending = false;

                if (subscribeToJid == null || subscribeToJid.Trim() == "")
                {
                    myLog.Debug("JID is empty");
                    return;
                }
                if (myXMPPController.JabberClient.IsAuthenticated == false)
                {
                    myLog.Debug("Jabber is not authenticated");
                    return;
                }
                if (myJabberRosterManager.IsInitialized == false)
                {
                    myLog.Debug("Roster manager is not initialized.");
                    return;
                }

                JID jid = new JID(subscribeToJid);
                jid = jid.Bare;
                // The self-check compares the user parts exactly, including case.
                if (jid.User == this.myUsername)
                {
                    myLog.Debug("Do not subscribe to yourself!");
                    return;
                }

                rosterExistsWithPending = CheckRosterSubscription(jid);

                if (!rosterExistsWithPending)
                {
                    sendSubscribeMessage(jid);
                }
                else
                {
                    myLog.Debug(">>>" + jid.ToString() + " already subscribed");
                }
            }
            catch (Exception exception)
            {
                myLog.Error("JabberSubscribe failed. ", exception);
            }
        }

        #region CheckRosterSubscription
        /// <summary>
        /// Returns false when the contact is not in the roster, or when it has no pending ask and
        /// the subscription is none or from. A pending ask, or a subscription of to or both,
        /// returns true.
        /// </summary>
        private bool CheckRosterSubscription(JID jid)
        {
            bool result = true;
            try
            {
                if (myJabberRosterManager[jid] == null)
                {
                    return false;
                }

                Subscription subscription = myJabberRosterManager[jid].Subscription;
                Ask ask = myJabberRosterManager[jid].Ask;

                if (ask == Ask.subscribe)
                {
                    result = true;
                }
                else if (subscription == Subscription.none || subscription == Subscription.from)
                {
                    result = false;
                }
            }
            catch (Exception exception)
            {
                myLog.Error("CheckRosterSubscription failed. " + exception.Message, exception);
                throw;
            }
            return result;
        }
        #endregion
        /// <summary>
        /// Used by JabberSubscribe and for re-requesting after presence errors other than 400.
        /// </summary>
        protected void sendSubscribeMessage(JID jid)
        {
            Presence pres = new Presence(new XmlDocument());
            pres.To = jid;
            pres.Type = PresenceType.subscribe;
            myXMPPController.JabberClient.Write(pres);
        }

        /// <summary>
        /// NOT being used.  Used to request multiple subscriptions in once shot
        /// </summary>
        /// <param name="subscribeToJidList"></param>
        public void JabberSubscribeToList(string[] subscribeToJidList)
        {
            // Each entry goes through the full checks in JabberSubscribe; a blank or failing entry
            // does not stop the rest.
            foreach (string jid in subscribeToJidList)
            {
                JabberSubscribe(jid);
            }
        }
        /// <summary>
        /// Remove a room from server.  not being used.
        /// </summary>
        public void JabberRemoveRoom()
        {
        }

        #region JabberSendMessage
        /// <summary>
        /// Sends a jabber message to either a user for P2P chat or an MUC group for chat room
        /// Note that jabber does not 'ack' the receipt of a message.  Hence all chat messages
        /// are displayed on sender's side without delivery confirmation.
        /// </summary>
        /// <param name="toEntity"></param>
        /// <param name="message"></param>
        public void JabberSendMessage(JabberEntity toEntity, string message)
        {
            // For a group, sends a groupchat from group@server/Username to group@server. Otherwise
            // it sends from Username at myJabberServerIp to the entity's bare JID with the default
            // message type. The message is only written while Connected.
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
                msg.From = new JID(Username, this.myJabberServerIp, null);
                msg.To = toEntity.Bare;
            }

            if (myJabberConnectionStatus == ConnectionStatus.Connected)
            {
                myXMPPController.JabberClient.Write(msg);
            }
        }
        #endregion

        /// <summary>
        /// Echoes the incoming IQ id with an empty XEP-0184 received element; myJabberClient_OnIQ
        /// calls it once per x element handled.
        /// </summary>
        protected void jabberSendReceipt(string id, JID to)
        {
            XmlDocument doc = new XmlDocument();
            IQ iq = new IQ(doc);
            iq.To = to;
            iq.ID = id;
            XmlElement received = doc.CreateElement("received", "http://www.xmpp.org/extensions/xep-0184.html#ns");
            iq.AddChild(received);
            myXMPPController.JabberClient.Write(iq);
        }

        /// <summary>
        /// Answers a disco#info query with a client/pc identity and two features, receipts and
        /// disco#info. The caller passes the incoming To and From in swapped roles so the reply
        /// goes back to the sender.
        /// </summary>
        protected void jabberSendDiscoveryInformation(JID from, JID to, String id)
        {
            XmlDocument doc = new XmlDocument();
            IQ iq = new IQ(doc);
            iq.To = to;            
            iq.Type = IQType.result;
            iq.From = from;
            iq.ID = id;
            XmlElement identity = doc.CreateElement("query", "http://jabber.org/protocol/disco#info");
            XmlElement caps = doc.CreateElement("identity", "http://jabber.org/protocol/disco#info");
            caps.SetAttribute("category", "client");
            caps.SetAttribute("type", "pc");
            identity.AppendChild(caps);
            XmlElement receiptsFeature = doc.CreateElement("feature", "http://jabber.org/protocol/disco#info");
            receiptsFeature.SetAttribute("var", "http://www.xmpp.org/extensions/xep-0184.html#ns");
            identity.AppendChild(receiptsFeature);
            XmlElement discoInfoFeature = doc.CreateElement("feature", "http://jabber.org/protocol/disco#info");
            discoInfoFeature.SetAttribute("var", "http://jabber.org/protocol/disco#info");
            identity.AppendChild(discoInfoFeature);
            iq.AddChild(identity);
            myXMPPController.JabberClient.Write(iq);
        }

        #region JabberSendPresence
        /// <summary>
        /// Sends a presence update in order for other users to see current status
        /// on their clients.  For example, a presence can be set to away in order
        /// to inform others not to send messages to user unless urgent.
        /// </summary>
        /// <param name="priority">priority pending</param>
        /// <param name="status"></param>
        /// <param name="show">
        /// away  : Indicates that the user is away  
        /// chat  : Indicates that the user is available for chat  
        /// dnd   : Indicates that the user is doing something else  
        /// xa    : Indicates that it is extremely unlikely that this user will notice this message
        /// </param>
        public void JabberSendPresence(ContactOnlineStatus onlineStatus, string status, string show, int priority)
        {
            // Online maps to available and Offline to unavailable. Away, ExtendedAway and any
            // other value stay available, so the visible difference depends only on the show
            // argument.
            PresenceType pt = PresenceType.available;
            switch (onlineStatus)
            {
                case ContactOnlineStatus.Online:
                    pt = PresenceType.available;
                    break;
                case ContactOnlineStatus.Offline:
                    pt = PresenceType.unavailable;
                    break;
                case ContactOnlineStatus.Away:
                    break;
                case ContactOnlineStatus.ExtendedAway:
                    break;
            }

            myXMPPController.JabberClient.Presence(pt, status, show, priority);
        }
        #endregion

        #region NOT USED
        public void GetConnProviderConfiguration()
        {
            
        }
        #endregion

        #region myJabberClient_OnIQ
        /// <summary>
        /// Dispatches incoming IQs by the namespace of their query element; an IQ without a query
        /// is ignored. Errors are logged and never rethrown to the client library.
        /// </summary>
        private void myJabberClient_OnIQ(object sender, IQ iq)
        {
            try
            {
                if (iq.Query == null)
                {
                    return;
                }
                switch (iq.Query.NamespaceURI)
                {
                    case "jabber:iq:auth":
                        // Only a result with one of the two login ids counts; an error response
                        // leaves IsAuthenticated unchanged.
                        if ((iq.ID == "logon" || iq.ID == "login") && iq.Type == IQType.result)
                        {
                            myXMPPController.JabberClient.IsAuthenticated = true;
                            // Trace: a result addressed to user@srv/res sets the server name to
                            // "srv", which sendLocation later uses.
                            this.myJabberServerName = iq.To.Server;
                        }
                        break;
                    case "jabber:iq:roster":
                        // Only a roster result marks the roster ready and raises OnRoster; roster
                        // pushes of other types do nothing here.
                        if (iq.Type == IQType.result)
                        {
                            myLog.Debug(">>>>Got ROSTER: " + myJabberRosterManager.Count);
                            this.myJabberRosterManager.IsInitialized = true;
                            FireRosterEvent();
                        }
                        break;

                    case "org:fentetix:jabber:roomarchive":
                        FireJabberArchiveMessageEvent(iq.Query);
                        break;
                    // Every disco#info IQ is answered, whatever its type.
                    case "http://jabber.org/protocol/disco#info":
                        jabberSendDiscoveryInformation(iq.To, iq.From, iq.ID);
                        break;
                    case "http://jabber.org/protocol/pubsub":
                        myLog.Debug("Received PubSub IQ: " + iq);
                        myXMPPController.FirePubSubIQ(iq);
                        break;
                    default:
                        // An unknown namespace produces one OnJabberIQ event and one receipt per x
                        // element in the query; a query with no x element produces neither.
                        foreach (XmlElement x in iq.Query.GetElementsByTagName("x"))
                        {
                            FireJabberIQEvent(iq.Query.InnerText, x, iq.ID);
                            jabberSendReceipt(iq.ID, iq.From);
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnIQ failed. " + exception.Message, exception);
            }
        }
        #endregion

        //check to see if a message is a pubsub message
        private bool IsPubSubMsg(jabber.protocol.client.Message msg)
        {
            // Looks for a direct child named event in the pubsub#event namespace. Any error while
            // looking is logged and gives false.
            bool result = false;
            try
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("event", "http://jabber.org/protocol/pubsub#event");
                XmlNode xnode = msg.SelectSingleNode("event:event", nsmgr);
                if (xnode != null)
                {
                    result = true;
                }
            }
            catch (Exception exp)
            {
                myLog.Error("[CMM][IsPubSubMsg]", exp);
            }

            return result;
        }

        //jabber message. includes jabber errors for muc messages
        #region myJabberClient_OnMessage
        private void myJabberClient_OnMessage(object sender, jabber.protocol.client.Message msg)
        {
            // A pubsub event is reported first and then still goes through the ordinary message
            // path below, where it is dropped if it has no body. Errors are logged and rethrown to
            // the client library.
            try
            {
                myLog.Debug("%%%%%%%%%%OnMessage:" + msg.ToString());

                if (this.IsPubSubMsg(msg))
                {
                    PubSubData data = new PubSubData();
                    data.MessageType = PubSubMessageTypes.Undefined;
                    data.RawMessageXml = msg.ToString();
                    if (OnPubSubMessage != null)
                    {
                        OnPubSubMessage(this, data);
                    }
                }

                myLog.Debug("From: " + msg.From + " To: " + msg.To + " Msg: " + msg.Body);
                JID from = msg.From;
                JID to = msg.To;
                bool isMemberListMessage = false;
                // DateTime.MinValue means that no delay stamp was found.
                DateTime timeStamp = DateTime.MinValue;
                try
                {
                    if (msg.X != null)
                    {
                        string stamp = msg.X.GetAttribute("stamp");
                        // Expects four digits for the year, two each for month and day, 'T', then
                        // hh:mm:ss; a stamp in another form leaves the minimum value in place.
                        Regex dateParser = new Regex(@"([\d]{4})([\d]{2})([\d]{2})T([\d]{2}):([\d]{2}):([\d]{2})");
                        Match m = dateParser.Match(stamp);
                        if (m.Success)
                        {
                            int year = int.Parse(m.Groups[1].Value);
                            int month = int.Parse(m.Groups[2].Value);
                            int day = int.Parse(m.Groups[3].Value);
                            int hour = int.Parse(m.Groups[4].Value);
                            int minute = int.Parse(m.Groups[5].Value);
                            int second = int.Parse(m.Groups[6].Value);
                            DateTime dateTime = new DateTime(year, month, day, hour, minute, second);
                            // The parsed value has DateTimeKind.Unspecified, which ToLocalTime
                            // treats as UTC and shifts by the local offset.
                            timeStamp = dateTime.ToLocalTime();
                        }
                        if (msg.X.NamespaceURI != null && msg.X.NamespaceURI.Equals("http://jabber.org/protocol/muc#user"))
                        {
                            isMemberListMessage = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    myLog.Error(exception.Message, exception);
                }
                // The recipient's user part is compared with the lower-cased Username, so a
                // Username with capitals still matches a lower-case JID user part.
                if (to.User == Username.ToLower())
                {
                    if (msg.Type == MessageType.error)
                    {
                        // A message of type error becomes a readable text event naming the sender,
                        // and is never marked as a member-list message.
                        FireJabberMessageReceivedEvent(from, "Could not send message to user " + from.User + ": " + msg.Error.Message, msg.Type, timeStamp, false);
                    }
                    else if (msg.Body != null)
                    {
                        FireJabberMessageReceivedEvent(from, msg.Body, msg.Type, timeStamp, isMemberListMessage);
                    }
                }
                else
                {
                    // Messages for any other user part are only logged.
                    myLog.Warn("Got message intended for another user " + to.User);
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnMessage failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion


        #region LoadConnectionProviderInterface
        /// <summary>
        /// Idempotent: an initialized provider is left alone. Initialized is set only after
        /// Initialize succeeds, so a failure leaves the next call free to retry.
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

                // Only NetworkProviderException is logged here; other exception types pass through
                // without logging.
                np.NetworkProviderInterface = GetConnectionProviderInterface(np.AssemblyFileName);
                np.NetworkProviderInterface.Initialize();
                np.Initialized = true;
            }
            catch (NetworkProviderException exception)
            {
                myLog.Error(exception.ErrorMessage + " : " + exception.Code, exception);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Load the provider assembly from the application folder and create an instance
        /// of the first type implementing the network connection provider interface
        /// </summary>
        /// <param name="assemblyFileName"></param>
        /// <returns></returns>
        private INetworkConnectionProvider GetConnectionProviderInterface(string assemblyFileName)
        {
            // Loads the assembly from the application's startup folder and creates the first type,
            // in GetTypes order, that implements INetworkConnectionProvider. If no type matches,
            // providerType stays null and CreateInstance throws; the exception is logged and
            // rethrown.
            System.Reflection.Assembly providerAssembly = null;
            Type providerType = null;
            Type[] assemblyTypes = null;
            object providerInstance = null;
            INetworkConnectionProvider provider;
            try
            {
                providerAssembly = System.Reflection.Assembly.LoadFrom(Path.Combine(Application.StartupPath, assemblyFileName));
                assemblyTypes = providerAssembly.GetTypes();
                foreach (Type assemblyType in assemblyTypes)
                {
                    // The match is by interface full name. A same-named interface from another
                    // assembly would match here and then fail at the cast below with
                    // InvalidCastException.
                    providerType = assemblyType.GetInterface(typeof(INetworkConnectionProvider).FullName, false);
                    if (providerType != null)
                    {
                        providerType = assemblyType;
                        break;
                    }
                }
                // CreateInstance with only a type name needs a public parameterless constructor.
                providerInstance = providerAssembly.CreateInstance(providerType.FullName);
                provider = (INetworkConnectionProvider)providerInstance;
            }
            catch (Exception exception)
            {
                myLog.Error(exception.Message, exception);
                throw;
            }
            return provider;
        }


        /// <summary>
        /// Load the network connection providers identified in the configurtion file (app.config)
        /// </summary>
        /// <returns></returns>
        public List<NetworkProviderConfig> GetConnectionProviderList()
        {
            // Loads every provider and collects all their configuration names into
            // ConnectionProviderList; a provider that fails is logged and skipped. The returned
            // list is the one from the provider queried last, or an empty list if none answered.
            List<NetworkProviderConfig> connectionList = new List<NetworkProviderConfig>();
            myConnProviderList = new List<NetworkProviderConfig>();
            try
            {
                for (int i = 0; i < myNetworkProviders.Length; i++)
                {
                    try
                    {
                        if (myNetworkProviders[i].Initialized == false)
                        {
                            LoadConnectionProviderInterface(myNetworkProviders[i]);
                        }
                        // If a provider returns null, the AddRange call throws and is logged, and
                        // the null check after the loop then returns a list holding one default
                        // NetworkProviderConfig.
                        connectionList = myNetworkProviders[i].NetworkProviderInterface.GetConnectionConfigNames();
                        myConnProviderList.AddRange(connectionList);
                    }
                    catch (Exception exception)
                    {
                        myLog.Error("Unable to get provider list for:" + myNetworkProviders[i].AssemblyFileName, exception);
                    }
                }

            }
            catch (Exception exception)
            {
                myLog.Error("GetConnectionProviderList failed. " + exception.Message, exception);
                throw;
            }

            if (connectionList == null)
            {
                connectionList = new List<NetworkProviderConfig>();
                connectionList.Add(new NetworkProviderConfig());
            }

            return connectionList;
        }

        /// <summary>
        /// Gets the network connection provider
        /// </summary>
        public INetworkConnectionProvider ConnectionProvider
        {
            // Null until EnsureConnectionProviderConnection has chosen a provider, and also after
            // a shutdown has cleared its interface.
            get
            {
                if (myConnectionProvider != null)
                {
                    return myConnectionProvider.NetworkProviderInterface;
                }
                return null;
            }
        }

        /// <summary>
        /// Set or get the network connection threshold (milliseconds)
        /// </summary>
        public uint SlowConnectionThreshold
        {
            // Reads are not locked; only the setter takes myLockObject.
            get { return mySlowConnectionThreshold; }
            set
            {
                lock (myLockObject)
                {
                    mySlowConnectionThreshold = value;
                }
            }
        }

        private void SetupSSL()
        {
            Uri uri = new Uri(myWebServicesServerIp);

            if (uri.Scheme == "https")
            {
                myLog.Debug("Setting up ssl");

                try
                {
                    myWebServicesServerIp = "http://" + uri.Host;

                    // If we are using SSL setup the proxy.
                    myWebProxy = new WebProxy("127.0.0.1", 50001);

                    // The client certificate is not reset in this branch, so it keeps whatever
                    // value it already had.
                    myIsSSLConnection = true;
                }
                catch (Exception exception)
                {
                    myLog.Error("SSL Setup failed.", exception);
                }

            }
            else
            {
                myClientCertificate = null;
                myIsSSLConnection = false;
            }
        }

        /// <summary>
        /// This method is used in SSL handshake
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        public static bool SSLCallBack(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Matches the RemoteCertificateValidationCallback signature; it accepts a certificate
            // only when there are no policy errors at all.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            else
            {
                myLog.Error("Web Service Certificate error: " + sslPolicyErrors);
                // Do not allow this client to communicate with unauthenticated servers.
                return false;
            }
        }

        /// <summary>
        /// String identifying this device and resource id
        /// </summary>
        public string ResourceName
        {
            get { return myResourceName; }
            set { myResourceName = value; }
        }

        /// <summary>
        /// Jabber server ip - this should be comming from the login webservice
        /// </summary>
        public string JabberServerIp
        {
            get { return myJabberServerIp; }
            set { myJabberServerIp = value; }
        }

        /// <summary>
        /// Jabber port - comming back from login web services call
        /// </summary>
        public int JabberPort
        {
            get { return myJabberPort; }
            set { myJabberPort = value; }
        }

        /// <summary>
        /// Web services server IP; an address without scheme gets http:// prepended
        /// </summary>
        public string WebServicesServerIp
        {
            get { return myWebServicesServerIp; }
            set
            {
                myWebServicesServerIp = value;
                if (!myWebServicesServerIp.ToUpper().StartsWith("HTTP"))
                {
                    myWebServicesServerIp = "http://" + myWebServicesServerIp;
                }
                // Runs on every assignment, so the proxy and SSL flag always follow the latest
                // URL.
                SetupSSL();
            }
        }

        /// <summary>
        /// Ser or get the Jabber Server Namer
        /// </summary>
        public string JabberServerName
        {
            get { return myJabberServerName; }
            set { myJabberServerName = value; }
        }

        public ConnProviderConnectionType ConnectionProviderConnectionType
        {
            get { return myConnProviderConnType; }
            set { myConnProviderConnType = value; }
        }

        /// <summary>
        /// Determine the network connection speed - the tick count
        /// </summary>
        /// <returns></returns>
        public long GetNetConnectionSpeed()
        {
            // Pings myServerIp once with 32 bytes and a timeout of twice the threshold, so a
            // threshold of 500 gives 1000 ms. A negative result marks the network Disconnected,
            // and a non-negative one marks it Connected. A threshold above int.MaxValue makes
            // Convert.ToInt32 throw.
            long speed = -1;
            bool reconnected = false;
            speed = PingServerICMP(myServerIp, Convert.ToInt32(mySlowConnectionThreshold) * 2, 32, 1);
            myLog.Debug(">>>>>>>>>>>>>>>Speed: " + speed);
            // In Manual mode a failed probe also takes down the provider and web services status
            // and reports both, without checking whether they were already down.
            if (speed < 0)
            {
                lock (this)
                {
                    myNetworkConnectionStatus = ConnectionStatus.Disconnected;
                    if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                }
                FireNetworkConnectionStatusChangedEvent(myNetworkConnectionStatus, speed, reconnected);
                if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                {
                    OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "Manual mode");
                    FireWebSvcsConnectionStatusChangedEvent(myWebServicesConnectionStatus);
                }
            }
            else
            {
                // Reconnected is true only when the previous probe had not left the network
                // Connected. The field is read here outside the lock.
                if( myNetworkConnectionStatus != ConnectionStatus.Connected )
                    reconnected = true;
                bool bFireEvent = false;
                bool bFireJabber = false;
                lock (this)
                {
                    myNetworkConnectionStatus = ConnectionStatus.Connected;
                    // In Manual mode a good probe counts as a provider connection, and the
                    // provider event is raised only when that status actually changes.
                    if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                    {
                        if (myConnProviderConnectionStatus != ConnectionStatus.Connected)
                        {
                            myConnProviderConnectionStatus = ConnectionStatus.Connected;
                            bFireEvent = true;
                        }
                    }
                }
                FireNetworkConnectionStatusChangedEvent(myNetworkConnectionStatus, speed, reconnected);
                if (myConnProviderConnType == ConnProviderConnectionType.Manual)
                {
                    if (bFireEvent)
                    {
                        OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, "Manual mode");
                    }
                }
                // Trace: with a threshold of 500, a round trip of 700 raises OnSlowConnection,
                // while exactly 500 does not.
                if (speed > Convert.ToInt32(mySlowConnectionThreshold))
                {
                    FireSlowConnectionEvent(myNetworkConnectionStatus, speed);
                }
            }
            return speed;
        }

        //This is set in GUI
        public WebServicesCheckDelegate webServicesCheck;

        /// <summary>
        /// Calls the webServicesCheck delegate field that the GUI assigns. A missing delegate or an
        /// exception from it gives false.
        /// </summary>
        public bool PingWebService()
        {
            bool success = false;
            try
            { 
                if(webServicesCheck == null) {
                    myLog.Error("Configuration error.  No web services callback");
                    return false;
                }
                success = this.webServicesCheck();
                return success;
            }
            catch (Exception exception)
            {
                myLog.Error("Ping WebServices failed.", exception);
            }
            return success;
        }


        /// <summary>
        /// Get the web services connection status and fire an event when availablity changes
        /// </summary>
        /// <returns></returns>
        public ConnectionStatus GetWebServicesConnectionStatus()
        {
            // Sets the web services status from PingWebService and raises
            // OnWebServicesConnectionStatusChanged on every call, changed or not.
            bool success = false;
            success = PingWebService();

            if (success)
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
            return this.IsWebServicesConnected;
        }

        /// <summary>
        /// Whole-delegate dispatch with an empty extended-info string.
        /// </summary>
        private void FireWebSvcsConnectionStatusChangedEvent(ConnectionStatus status)
        {
            if (OnWebServicesConnectionStatusChanged != null)
            {
                ConnectionStatusEventArgs e = new ConnectionStatusEventArgs(status, "");
                if (OnWebServicesConnectionStatusChanged.Target is Control)
                {
                    Control ctrl = OnWebServicesConnectionStatusChanged.Target as Control;

                    ctrl.Invoke(OnWebServicesConnectionStatusChanged, this, e);
                }
                else
                {
                    OnWebServicesConnectionStatusChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Requests the roster from the Jabber server
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public int PingJabber(string ip)
        {
            // Ignores the ip argument and always returns 0; the roster request is sent whatever
            // the authentication state.
            myXMPPController.JabberClient.GetRoster();
            return 0;
        }

        #region Event Functions

        /// <summary>
        /// Maps each provider state onto the status fields. LoggedOn and AlreadyConnecting mean
        /// Connected, every failure or loss takes both provider and web services to Disconnected,
        /// and Unspecified or unknown states change nothing. Every path ends by notifying listeners
        /// and calling LoginJabber, which only proceeds once the provider is Connected.
        /// </summary>
        private void myConnectionProvider_ConnectionStatusChanged(
            object sender, ConnectionProviderStatusEventArgs e)
        {
            myLog.Debug("@@@@@@@@@@@@@@@@@@@@@Received Provider Event:" + e.Status + ":" + e.ExtendedInfo);

            switch (e.Status)
            {
                case NetworkConnectionState.LoggedOn:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Connected;
                    }
                    // goto default lets every case share the notification and the Jabber login
                    // attempt.
                    goto default;
                case NetworkConnectionState.LogonFailed:
                case NetworkConnectionState.LoggedOff:
                case NetworkConnectionState.Disconnected:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    goto default;
                case NetworkConnectionState.Dormant:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    goto default;
                case NetworkConnectionState.ConnectionLimitReached:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    goto default;
                case NetworkConnectionState.ConnectionLost:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Disconnected;
                        myWebServicesConnectionStatus = ConnectionStatus.Disconnected;
                    }
                    goto default;
                case NetworkConnectionState.AlreadyConnecting:
                    lock (this)
                    {
                        myConnProviderConnectionStatus = ConnectionStatus.Connected;
                    }
                    goto default;
                case NetworkConnectionState.Unspecified:
                default:
                    this.OnConnProviderConnectionStatusChanged(myConnProviderConnectionStatus, e.Status.ToString());
                    this.LoginJabber();
                    break;
            }
        }


        private void myJabberClient_OnAgents(object sender, jabber.protocol.client.IQ iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnAgents");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnAgents failed. " + exception.Message, exception);
                throw;
            }
        }

        #region myJabberClient_OnAuthError
        private void myJabberClient_OnAuthError(object sender, XmlElement iq)
        {
            // Only an error whose serialized XML contains the SASL failure start with a
            // self-closed not-authorized element raises SecurityTokenExpired. It is raised
            // directly, without marshaling; other auth errors are only logged.
            try
            {
                myLog.Debug("%%%%%%%%%%OnAuthError: " + iq.ToString());
                // The server may add a text element after not-authorized.
                string expectedFailure = "<failure xmlns=\"urn:ietf:params:xml:ns:xmpp-sasl\"><not-authorized />";

                if (iq.ToString().Contains(expectedFailure))
                {
                    myLog.Debug("AUTHENTICATION ERROR pubsub message");
                    EventArgs args = new EventArgs();
                    if (SecurityTokenExpired != null)
                    {
                        SecurityTokenExpired(this, args);
                    }
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnAuthError failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion


        private void myJabberClient_OnConnect(object sender, jabber.connection.StanzaStream sock)
        {
            try
            {
                // Only logs; the status stays Connecting until myJabberClient_OnAuthenticate.
                myLog.Debug("%%%%%%%%%%OnConnect");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnConnect failed. " + exception.Message, exception);
                throw;
            }
        }

        #region myJabberClient_OnDisconnect
        private void myJabberClient_OnDisconnect(object sender)
        {
            // Marks Jabber Disconnected and the roster uninitialized under one lock, reports it,
            // then stops the keep-alive timer. The login timer is not touched.
            try
            {
                myLog.Debug("%%%%%%%%%%OnDisconnect");
                lock (this)
                {
                    myJabberConnectionStatus = ConnectionStatus.Disconnected;
                    this.myJabberRosterManager.IsInitialized = false;
                }

                FireJabberConnectionStatusChangedEvent(myJabberConnectionStatus, "OnDisconnect");

                JabberPingTimer_Dispose();

                myLog.Info("Jabber logged off.");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnDisconnect failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion


        #region myJabberClient_OnError
        private void myJabberClient_OnError(object sender, Exception ex)
        {
            // Only a failure during Connecting resets the status to Disconnected, and no event is
            // raised for it. An error on a Connected session leaves the status as it is.
            try
            {
                myLog.Debug("%%%%%%%%%%OnError");
                myLog.Error("myJabberClient_OnError " + ex.Message, ex);

                lock (this)
                {
                    if (myJabberConnectionStatus == ConnectionStatus.Connecting)
                    {
                        myJabberConnectionStatus = ConnectionStatus.Disconnected;
                    }
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnError failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion


        private void myJabberClient_OnProtocol(object sender, XmlElement rp)
        {
        }

        private void myJabberClient_OnReadText(object sender, String txt)
        {
            // Any text read from the server counts as the pong. Reassigning Interval on a running
            // System.Timers.Timer restarts its countdown, so steady traffic keeps postponing the
            // next ping.
            try
            {
                if (myJabberPingTimer != null)
                {
                    myJabberPingTimer.Interval = PINGPONG_INTERVAL;   //1 Minute
                    myPingInitiatedFlag = false;
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnReadText failed. " + exception.Message, exception);
                throw;
            }
        }

        private void myJabberClient_OnRegistered(object sender, jabber.protocol.client.IQ iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnRegistered");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnRegistered failed. " + exception.Message, exception);
                throw;
            }
        }

        private bool myJabberClient_OnRegisterInfo(object sender, Register iq)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnRegisterInfo");
                return true;
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnRegisterInfo failed. " + exception.Message, exception);
                return false;
            }
        }


        private void myJabberClient_OnStreamError(object sender, XmlElement rp)
        {
            try
            {
                // Only the error text is logged; the connection status is left to OnDisconnect or
                // OnError.
                myLog.Debug("%%%%%%%%%%OnStreamError: " + rp.InnerText);
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnStreamError failed. " + exception.Message, exception);
                throw;
            }
        }

        private void myJabberClient_OnStreamHeader(object sender, XmlElement rp)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnStreamHeader");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnStreamHeader failed. " + exception.Message, exception);
                throw;
            }
        }

        private void myJabberClient_OnStreamInit(object sender, jabber.protocol.ElementStream stream)
        {
            try
            {
                myLog.Debug("%%%%%%%%%%OnStreamInit");
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnStreamInit failed. " + exception.Message, exception);
                throw;
            }
        }

        private void myJabberClient_OnWriteText(object sender, String txt)
        {
            // The filter also hides room archive queries and location presences, since their
            // custom namespaces share the filtered prefix.
            try
            {
                // Suppress all Location Data to minimize clutter, and never log login packets carrying the security token
                if (!txt.Contains("org:fentetix:jabber") && !txt.Contains("jabber:iq:auth"))
                {
                    myLog.Debug("%%%%%%%%%%OnWriteText: " + txt);
                }
            }
            catch (Exception exception)
            {
                myLog.Error("myJabberClient_OnWriteText failed. " + exception.Message, exception);
                throw;
            }
        }
        #endregion
        
        #region Notify outside observers when security token has expired
        private void OnSecurityTokenExpiredEvent()
        {
            // Uses whole-delegate dispatch, and skips the call entirely when the last handler's
            // control is already disposed.
            myLog.Debug(">>>>>>>>>>>>>>>>>>>>>>>>>>>FireSecurityTokenExpiredEvent()");
            if (SecurityTokenExpired != null)
            {
                EventArgs e = new EventArgs();

                if (SecurityTokenExpired.Target is Control)
                {
                    Control ctrl = SecurityTokenExpired.Target as Control;

                    if (ctrl.IsDisposed == false)
                    {
                        ctrl.Invoke(SecurityTokenExpired, this, e);
                    }
                }
                else
                {
                    SecurityTokenExpired(this, e);
                }
            }
        }
        #endregion

        #region Time conversion functions

        /// <summary>
        /// Convert from epoch time (jabber) to datetime long variable (C#)
        /// </summary>
        /// <param name="epochTimeStamp"></param>
        /// <returns></returns>
        public static DateTime EpochTimeInMSToDateTime(long epochTimeStamp)
        {
            // Trace: 1500 gives the epoch plus 1.5 seconds; negative values give times before the
            // epoch, and the result is not marked as UTC.
            return EpochTime + TimeSpan.FromMilliseconds(epochTimeStamp);
        }

        /// <summary>
        /// Trace: 90 gives the epoch plus 1 minute 30 seconds.
        /// </summary>
        public static DateTime EpochTimeInSecToDateTime(long epochTimeStamp) 
        {
            return EpochTime + TimeSpan.FromSeconds((double)epochTimeStamp);
        }

        #endregion

        /// <summary>
        /// Send location update (user details include lat, long are sent as a presence
        /// packet with geolocation child element.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="longitude"></param>
        /// <param name="latitude"></param>
        /// <param name="agency"></param>
        /// <param name="discipline"></param>
        /// <param name="fullName"></param>
        public void sendLocation(string userId, string longitude, string latitude, string agency, string discipline, string fullName)
        {

            // Only sent while the client is authenticated. The presence goes to user "avl" on the
            // "avl." subdomain of myJabberServerName and carries a geolocation element in the
            // custom location namespace, the form that UpdateContactPresence reads back. The
            // userId argument is not placed in the stanza.
            if (myXMPPController.JabberClient.IsAuthenticated == true)
            {
                XmlDocument doc = new XmlDocument();
                Presence pres = new Presence(doc);
                pres.To = new JID("avl", "avl." + myJabberServerName, null);
                pres.Type = PresenceType.available;
                XmlElement geoloc = doc.CreateElement("geolocation", "org:fentetix:jabber:location");
                geoloc.SetAttribute("longitude", longitude);
                geoloc.SetAttribute("latitude", latitude);
                geoloc.SetAttribute("userAgency", agency);
                geoloc.SetAttribute("userDiscipline", discipline);
                geoloc.SetAttribute("fullName", fullName);
                pres.AppendChild(geoloc);
                myXMPPController.JabberClient.Write(pres);
            }
        }

        /// <summary>
        /// Returns the XML re-serialized with indentation; input that does not parse is returned
        /// unchanged.
        /// </summary>
        private string FormatXml(string sRawXml)
        {
            string sFormattedXML = sRawXml;
            try
            {

                // start load the string to the XmlDocument object
                XmlDocument myDoc = new XmlDocument();
                myDoc.LoadXml(sRawXml);

                // Declare a StringWriter and a XmlTextWriter object 
                StringWriter sw = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(sw);

                //Set whatever format you want
                xtw.Formatting = Formatting.Indented;

                //save the objXMLDocument order to XmlTextWriter
                myDoc.Save(xtw);

                //Finally you can get the XmlDocument string from StringWriter's     GetStringBuilder
                sFormattedXML = sw.ToString();
            }
            catch { }
            return sFormattedXML;
        }

        /// <summary>
        /// Sends available presence with empty status and show at priority 127. Failures are only
        /// logged at debug level.
        /// </summary>
        public void goOnline()
        {
            try
            {
                myXMPPController.JabberClient.Presence(PresenceType.available, "", "", 127);
            }
            catch
            {
                myLog.Debug("Error sending online presence.");
            }
        }

        /// <summary>
        /// Same as goOnline, but with show "away", which receivers map to Away in
        /// UpdateContactPresence.
        /// </summary>
        public void goAway()
        {
            try
            {
                myXMPPController.JabberClient.Presence(PresenceType.available, "", "away", 127);
            }
            catch
            {
                myLog.Debug("Error sending away presence.");
            }
        }
    }
}
