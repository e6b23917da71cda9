using System.Xml;
using bedrock;
using jabber.protocol;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// When a IQ event fires this is the data argument passed into the delegate receipients
    /// </summary>
    public partial class JabberIQEventArgs : System.EventArgs
    {
        private string myIQMessageText;
        private XmlElement myIQMessageQueryXml;
        private string myId;

        public JabberIQEventArgs(string iqMsgText, XmlElement iqMsgQueryXml, string id)
        {
            myIQMessageText = iqMsgText;
            myIQMessageQueryXml = iqMsgQueryXml;
            myId = id;
            IQMsgQueryXml = iqMsgQueryXml;
            ID = id;
        }

        /// <summary>
        /// Get the xml elements contained inside the iq xmpp message query element
        /// </summary>
        public XmlElement IQMessageQueryXml
        {
            get { return myIQMessageQueryXml; }
        }

        /// <summary>
        /// Get the text body of the iq message (inside the x tag of the iq message)
        /// </summary>
        public string IQMessageText
        {
            get { return myIQMessageText; }
        }

        public string Id
        {
            get { return myId; }
        }
    }
}
