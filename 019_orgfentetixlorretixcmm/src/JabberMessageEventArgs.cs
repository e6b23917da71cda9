using System;
using jabber;
using jabber.protocol.client;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// This is the data delived to the subscribers when a message is received
    /// from the jabber server - message is either from a user or a group.
    /// </summary>
    public class JabberMessageEventArgs : System.EventArgs
    {
        private string myMessage;
        private JID myFrom;
        private MessageType myMessageType;
        private DateTime myTimeStamp;
        private bool myIsMemberListMessage;
        public JabberMessageEventArgs(JID from, string message, MessageType type, DateTime timeStamp, bool isMemberListMessage)
        {
            myFrom = from;
            myMessage = message;
            myMessageType = type;
            myTimeStamp = timeStamp;
            myIsMemberListMessage = isMemberListMessage;
        }

        /// <summary>
        /// Message text
        /// </summary>
        public string Message
        {
            get { return myMessage; }
        }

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

        public DateTime TimeStamp
        {
            get { return myTimeStamp; }
        }

        public bool IsMemberListMessage
        {
            get { return myIsMemberListMessage; }
        }
    }
}
