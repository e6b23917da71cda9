using System;
using System.Reflection;
using System.Xml;
using jabber;
using jabber.connection;
using jabber.client;
using jabber.protocol;
using jabber.protocol.client;
using org.fentetix.lorretix.exceptions;
using System.Windows.Forms;

using log4net;

namespace org.fentetix.lorretix.cmm
{
  /// <summary>
  /// Handles all xmpp specific communications not provided by JabberClient [jabber-net XMPP C# library].
  /// </summary>
  public class XMPPController
  {
    /// <summary>
    /// Private logger instance.
    /// </summary>		
    private static readonly ILog myLog = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The actual jabber client object that handles jabber logins, submitting messages, recieving messages, etc.
    /// </summary>
    private JabberClient myJabberClient;
    private CMMController myCMM;


    internal JabberClient JabberClient
    {
      get
      {
        return myJabberClient;
      }
      set
      {
        myJabberClient = value;
      }
    }

    public delegate void PubSubIQEventHandler(object sender, XmlNode iq);
    public event PubSubIQEventHandler PubSubIQ;
   
    
    public XMPPController (CMMController cmm)
    {
      myCMM = cmm;
      myJabberClient = new JabberClient();

    }

    public void RequestNodeSubscriptions(string id, string node)
    {
      XmlDocument doc = new XmlDocument();
    
      IQ iq = new IQ(doc);

      iq.ID = id;
      // The address is the "pubsub." subdomain of the configured server. The From address is built
      // from the username, server and resource on CMMController.
      iq.To = new JID("pubsub."+myCMM.JabberServerName);
      iq.Type = IQType.get;
      iq.From = new JID(myCMM.Username, myCMM.JabberServerName, myCMM.ResourceName);
      // The subscriptions element is in the pubsub namespace of its parent.
      XmlElement query = doc.CreateElement("pubsub", PubSubConstants.PUBSUB_URI);
      XmlElement pubsubMessage = doc.CreateElement("subscriptions", PubSubConstants.PUBSUB_URI);

      // add the node attribute
      pubsubMessage.SetAttribute("node", node);
     
      query.AppendChild(pubsubMessage);  
      iq.AppendChild(query);

      this.myJabberClient.Write(iq); 

    }
    
    /// <summary>
    /// Calls each handler on its own. A handler that throws is logged and does not stop the others.
    /// </summary>
    internal void FirePubSubIQ (IQ iq)
    {
      // make sure we have a delegate before we send it an event
      if (PubSubIQ != null)
      {
        // make a copy of the list of handlers so that it doesn't get whacked
        // while we're processing it
        Delegate [] delegates = PubSubIQ.GetInvocationList();
        
        // now loop through it and send our events
        foreach (PubSubIQEventHandler pubSubIQEventHandler in delegates)
        {
          try
          {
            // controls must be called on their own thread
            if (pubSubIQEventHandler.Target is Control)
            {
              Control targetControl = pubSubIQEventHandler.Target as Control;
            
              // Handlers on controls whose handle is not yet created are skipped, so they miss
              // this IQ.
              if (targetControl.IsHandleCreated == false)
              {
                // if the handle hasn't been created then the window hasn't
                // been created yet so we can't Invoke it until it is
                continue;
              }
              else if (targetControl != null && !targetControl.IsDisposed && targetControl.InvokeRequired == true)
              {
                // BeginInvoke queues the call on the UI thread without waiting; the iq must stay
                // valid until the handler runs.
                targetControl.BeginInvoke (pubSubIQEventHandler, new object [] {this, iq});
                continue;
              }
            }
            
            // Runs on the calling thread for non-control targets, and for controls already on
            // their UI thread or disposed.
            pubSubIQEventHandler (this, iq);
          }
          catch (Exception e)
          {
            myLog.Error("FireUpdateLayerEvent delegate failed.", e);
          }
        }
      }
    }
    
  }
}
