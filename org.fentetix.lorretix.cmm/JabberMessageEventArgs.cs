using System;
using jabber;
using jabber.protocol.client;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// This is the data delived to the subscribers when a message is received
    /// from the jabber server - message is either from a user or a group.
    /// </summary>
    public partial class JabberMessageEventArgs : System.EventArgs
    {
        private JID myFrom;
        private MessageType myMessageType;

        /// <summary>
        /// JID of the sender
        /// </summary>
        public JID From
        {
            get { return myFrom; }
        }

        /// <summary>
        /// What type of message is it?  p2p (not-standard) group (message is for a MUC)
        /// </summary>
        public MessageType MessageType
        {
            get { return myMessageType; }
        }
    }
}
