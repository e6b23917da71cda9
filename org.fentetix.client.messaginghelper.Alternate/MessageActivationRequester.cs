/*
 * Static hub that separates code asking to open a one-to-one chat, a chat room or an incident
 * room, or to close an incident room, from the handlers that do the work. Callers use
 * RequestActivation or RequestClose, and each raises the matching static event if anyone has
 * subscribed, doing nothing otherwise. Only incident-room activation is moved onto the thread of
 * the shared Form.
 */
using System;
using org.fentetix.client.ws.ChatRoomAPI;
using System.Windows.Forms;

namespace org.fentetix.client.messaginghelper
{
    public delegate void OneToOneMessagingActivationRequestedDelegate(String userID);
    public delegate void ChatRoomActivationRequestedDelegate(ChatRoom chatRoom);
    public delegate void IncidentRoomActivationRequestedDelegate(IncidentRoomExtendedProfile incidentRoomProfile);
    public delegate void IncidentRoomCloseRequestedDelegate(String incidentRoomID);

    public class MessageActivationRequester
    {
        /// <summary>
        /// Private backing event; the public event's accessors forward subscriptions here, so only
        /// this class can raise it.
        /// </summary>
        private static event OneToOneMessagingActivationRequestedDelegate mOneToOneMessagingActivationRequested;
        public static event OneToOneMessagingActivationRequestedDelegate OneToOneMessagingActivationRequested
        {
            add { mOneToOneMessagingActivationRequested += value; }
            remove { mOneToOneMessagingActivationRequested -= value; }
        }

        private static event ChatRoomActivationRequestedDelegate mChatRoomActivationRequested;
        public static event ChatRoomActivationRequestedDelegate ChatRoomActivationRequested
        {
            add { mChatRoomActivationRequested += value; }
            remove { mChatRoomActivationRequested -= value; }
        }

        private static event IncidentRoomActivationRequestedDelegate mIncidentRoomActivationRequested;
        public static event IncidentRoomActivationRequestedDelegate IncidentRoomActivationRequested
        {
            add { mIncidentRoomActivationRequested += value; }
            remove { mIncidentRoomActivationRequested -= value; }
        }

        private static event IncidentRoomCloseRequestedDelegate mIncidentRoomCloseRequested;
        public static event IncidentRoomCloseRequestedDelegate IncidentRoomCloseRequested
        {
            add { mIncidentRoomCloseRequested += value; }
            remove { mIncidentRoomCloseRequested -= value; }
        }

        /// <summary>
        /// Form whose thread runs incident-room activation handlers; it must be set before
        /// RequestActivation(IncidentRoomExtendedProfile) is called while subscribers exist.
        /// </summary>
        private static Form myForm;
        public static Form Form
        {
            get { return MessageActivationRequester.myForm; }
            set { MessageActivationRequester.myForm = value; }
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers the request is
        /// silently dropped.
        /// </summary>
        public static void RequestActivation(String userID)
        {
            if (mOneToOneMessagingActivationRequested != null)
            {
                mOneToOneMessagingActivationRequested(userID);
            }
        }

        public static void RequestActivation(ChatRoom chatRoom)
        {
            if (mChatRoomActivationRequested != null)
            {
                mChatRoomActivationRequested(chatRoom);
            }
        }

        public static void RequestActivation(IncidentRoomExtendedProfile incidentRoomProfile)
        {
            // The local copy keeps the null check and the call on the same delegate even if a
            // handler unsubscribes in between.
            IncidentRoomActivationRequestedDelegate listeners = mIncidentRoomActivationRequested;
            if (listeners != null)
            {
                // From another thread, Invoke runs the handlers on the form's thread and blocks
                // until they finish; on the form's own thread they are called directly.
                if (myForm.InvokeRequired)
                {
                    myForm.Invoke(listeners, new object[] { incidentRoomProfile });
                }
                else
                {
                    listeners(incidentRoomProfile);
                }
            }
        }

        /// <summary>
        /// Like the other requests, runs on the caller's thread and does nothing without
        /// subscribers.
        /// </summary>
        public static void RequestClose(String incidentRoomID)
        {
            if (mIncidentRoomCloseRequested != null)
            {
                mIncidentRoomCloseRequested(incidentRoomID);
            }
        }
    }
}
