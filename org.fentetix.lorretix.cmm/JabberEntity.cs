using System;
using jabber;
using log4net;
using System.Text.RegularExpressions;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// Entity class that is used internally to represent a jabber user (JID).
    /// </summary>
    public partial class JabberEntity
    {
        private static readonly ILog myLog = LogManager.GetLogger(typeof(JabberEntity));

        private string myUserName;
        private bool myIsRemote;

        /// <summary>
        /// Parse the jid (jabber id) into its components (user, server, resource)
        /// Also determine if the jid is group chat (MUC).
        /// </summary>
        /// <param name="myJabberJid"></param>
        public JabberEntity(string myJabberJid)
        {
            try
            {
                JID jid = new JID(myJabberJid);
                myUserName = jid.User;
                myServer = jid.Server;
                myResource = jid.Resource;
                myIsGroupChat = checkIfJidIsGroupOrPerson(myJabberJid);
                if (myIsGroupChat)
                {
                    char[] tokens = { '@' };
                    string[] splitJid = myJabberJid.Split(tokens);
                    myUserName = splitJid[0]; //group id
                    splitJid = myJabberJid.Split('/');
                    splitJid = splitJid[0].Split('@');
                    char[] server_tokens = { '.' };
                    myServer = splitJid[1].Split(server_tokens)[0];
                    myResource = splitJid[1].Substring(splitJid[1].IndexOf('.') + 1);
                }
                else
                {
                    myServer = jid.Server;
                }
                myBare = jid.Bare;
                myName = myUserName;
            }
            catch(Exception exception)
            {
                myLog.Error(exception.Message, exception);
                throw;
            }

        }

        public String UserName
        {
            get { return myUserName; }
        }


        public bool IsRemote
        {
            get { return myIsRemote; }
        }


        /// <summary>
        /// Return the whole jabber id
        /// </summary>
        public string JID
        {
            get {
                if (myIsGroupChat)
                {
                    return myUserName + "@" + myServer + "." + Resource;
                }
                else
                {
                    return myUserName + "@" + myServer + "/" + Resource;
                }
            }
        }



        //Looks for a group name
        private bool checkIfJidIsGroupOrPerson(string jid)
        {
            Regex exp = new Regex("^.*muc.*$");
            Match match = exp.Match(jid.ToString());
            return match.Success;
        }
    }
}
