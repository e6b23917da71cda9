using System;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// EventArgs used when a presence changed notification is received from Jabber
    /// </summary>
    public partial class ContactOnlineStatusEventArgs : System.EventArgs
    {
        private string myUserId;
        private ContactOnlineStatus myStatus;
        private string myResource;
        private string myExtraInfo;
        public ContactOnlineStatusEventArgs(string userId, ContactOnlineStatus status, string resource, string extraInfo)
        {
            myUserId = userId;
            myStatus = status;
            myResource = resource;
            myExtraInfo = extraInfo;
            OnlineStatus = status;
            ExtraUserInfo = extraInfo;
        }

        /// <summary>
        /// The user id of the user (user is off the $prefix.$userResid.$dispatchServerName
        /// </summary>
        public string UserId
        {
            get { return myUserId; }
        }

        /// <summary>
        /// get the status Unknown|Online|Offline|Away
        /// </summary>
        public ContactOnlineStatus Status
        {
            get { return myStatus; }
        }

        /// <summary>
        /// get the plain text resource (description) of the user when online
        /// </summary>
        public string Resource
        {
            get { return myResource; }
        }

        public string ExtraInfo
        {
            get { return myExtraInfo; }
        }
    }
}
