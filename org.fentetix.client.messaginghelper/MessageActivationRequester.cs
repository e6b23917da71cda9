/*
 * Routes requests to open a one-to-one chat, a chat room or an incident room, or to close an
 * incident room, to whatever handlers subscribed to the matching static event. Each event keeps
 * its handlers in a private static delegate field, and each Request method calls that field's
 * handlers only when at least one is subscribed. Only incident-room activation is moved onto the
 * thread of the shared Form. The other requests run their handlers on the caller's thread. The
 * Form must therefore be assigned before an incident room is activated while that event has
 * subscribers.
 */
using org.fentetix.client.ws.ChatRoomAPI;
using System.Windows.Forms;
namespace org.fentetix.client.messaginghelper
{
    public delegate void ChatRoomActivationRequestedDelegate(ChatRoom chatRoom);
    public delegate void IncidentRoomActivationRequestedDelegate(IncidentRoomExtendedProfile incidentRoomProfile);
    public delegate void IncidentRoomCloseRequestedDelegate(string incidentRoomID);
    public delegate void OneToOneMessagingActivationRequestedDelegate(string userID);
    public class MessageActivationRequester
    {
        static OneToOneMessagingActivationRequestedDelegate myOneToOneMessagingActivationRequested;
        static ChatRoomActivationRequestedDelegate myChatRoomActivationRequested;
        static IncidentRoomActivationRequestedDelegate myIncidentActivationRequested;
        static IncidentRoomCloseRequestedDelegate myIncidentRoomCloseRequested;
        /// <summary>
        /// Shared UI form whose thread receives incident-room activations; it stays null until Form
        /// is set.
        /// </summary>
        static Form myForm;

        public static event OneToOneMessagingActivationRequestedDelegate OneToOneMessagingActivationRequested
        {
            add
            {
                myOneToOneMessagingActivationRequested +=value;
            }

            remove
            {
                myOneToOneMessagingActivationRequested -= value;
            }
        }
        
        public static event ChatRoomActivationRequestedDelegate ChatRoomActivationRequested
        {
            add
            {
                myChatRoomActivationRequested += value;
            }

            remove
            {
                myChatRoomActivationRequested -= value;
            }
        }

        public static event IncidentRoomActivationRequestedDelegate IncidentRoomActivationRequested
        {
            add
            {
                myIncidentActivationRequested +=value;
            }

            remove
            {
                myIncidentActivationRequested -= value;
            }
        }

        public static event IncidentRoomCloseRequestedDelegate IncidentRoomCloseRequested
        {
            add
            {
                myIncidentRoomCloseRequested += value;
            }

            remove
            {
                myIncidentRoomCloseRequested -= value;
            }
        }

        public static Form Form
        {
            get
            {
                return myForm;
            }

            set
            {
                myForm = value;
            }
        }

        public static void RequestActivation(string userID)
        {
            if (myOneToOneMessagingActivationRequested != null)
            {
                myOneToOneMessagingActivationRequested(userID);
            }
        }

        public static void RequestActivation(ChatRoom chatRoom)
        {
            if (myChatRoomActivationRequested != null)
            {
                myChatRoomActivationRequested(chatRoom);
            }
        }

        public static void RequestActivation(IncidentRoomExtendedProfile incidentRoomProfile)
        {
            // Copying the field to a local means that a handler removed on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            IncidentRoomActivationRequestedDelegate listeners = myIncidentActivationRequested;
            if (listeners != null)
            {
                // Control.Invoke runs the handlers on the form's UI thread and blocks until they
                // finish, and the return keeps them from running a second time on this thread.
                if (myForm.InvokeRequired)
                {
                    myForm.Invoke(listeners, new object[] { incidentRoomProfile });
                    return;
                }

                listeners(incidentRoomProfile);
            }
        }

        public static void RequestClose(string incidentRoomID)
        {
            if (myIncidentRoomCloseRequested != null)
            {
                myIncidentRoomCloseRequested(incidentRoomID);
            }
        }
    }
}
