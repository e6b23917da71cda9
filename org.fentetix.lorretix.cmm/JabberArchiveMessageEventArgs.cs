using System.Xml;
using bedrock;
using jabber.protocol;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// Used as the payload argument passed into the subscribed delegates when a jabber archive message is received
    /// 
    /// Uses XmlElement to parse appart the archived XMPP messages that is returned in response to an IQ message
    /// to get archived messages.
    /// </summary>
    public partial class JabberArchiveMessageEventArgs : System.EventArgs
    {
        private string myJabberVersion;
        private XmlElement myIQMessageQueryXml;

        /// <summary>
        /// Returns the whole XML IQ query object is entirety.  The archived messages
        ///  need to be parsed from the returned and delivered XML.
        /// </summary>
        public XmlElement IQMessageQueryXml
        {
            get { return myIQMessageQueryXml; }
            set { myIQMessageQueryXml = value; }
        }
    }
}
