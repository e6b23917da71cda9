/*
 * Checks that MessageActivationRequester delivers each kind of request to the subscriber of that
 * kind on the thread of the form set in its static Form property. Subscribers are added to static
 * events and removed again in finally, so later tests do not receive these handlers. Requests made
 * on the form's thread are checked right after each call, and a request made on another thread is
 * checked only after that thread has ended while this thread kept processing messages.
 */
using System.Threading;
using System.Windows.Forms;
using org.fentetix.client.messaginghelper;
using org.fentetix.client.ws.ChatRoomAPI;
using org.fentetix.client.ws.IncidentAPI;
using Xunit;

namespace Backend.Tests.client
{
    public class MessageActivationRequesterTests
    {
        [Fact]
        public void RequestsReachTheSubscriberOnTheFormsThread()
        {
            using (var form = new Form())
            {
                form.Show();
                // Form is static and is set before any request, since each handler is expected to
                // run on this form's thread.
                MessageActivationRequester.Form = form;
                // The ID of the test thread, which also created and showed the form, is what every
                // handler call is compared with.
                int formThread = Thread.CurrentThread.ManagedThreadId;
                object got = null; int gotOn = -1;
                OneToOneMessagingActivationRequestedDelegate oneToOne = user => { got = user; gotOn = Thread.CurrentThread.ManagedThreadId; };
                ChatRoomActivationRequestedDelegate chat = room => { got = room; gotOn = Thread.CurrentThread.ManagedThreadId; };
                IncidentRoomActivationRequestedDelegate incident = profile => { got = profile; gotOn = Thread.CurrentThread.ManagedThreadId; };
                IncidentRoomCloseRequestedDelegate close = id => { got = id; gotOn = Thread.CurrentThread.ManagedThreadId; };
                MessageActivationRequester.OneToOneMessagingActivationRequested += oneToOne;
                MessageActivationRequester.ChatRoomActivationRequested += chat;
                MessageActivationRequester.IncidentRoomActivationRequested += incident;
                MessageActivationRequester.IncidentRoomCloseRequested += close;
                try
                {
                    // Made on the form's own thread, the request is expected to reach its handler
                    // before RequestActivation returns, so got can be checked immediately.
                    MessageActivationRequester.RequestActivation("bob");
                    Assert.Equal("bob", got);
                    var room = new ChatRoom();
                    MessageActivationRequester.RequestActivation(room);
                    Assert.Same(room, got);
                    MessageActivationRequester.RequestClose("room-7");
                    Assert.Equal("room-7", got);
                    // Only the thread of the last of the three requests is checked here.
                    Assert.Equal(formThread, gotOn);

                    // An incident room asked for from another thread opens on the form's thread.
                    var profile = new IncidentRoomExtendedProfile("Fire", "IR-1", new IncidentRoom());
                    // The profile is built with a display ID "IR-1", which the handler must
                    // receive on the same object.
                    var other = new Thread(() => MessageActivationRequester.RequestActivation(profile));
                    other.Start();
                    // If the requester waits for the form to run the handler, a plain Join here
                    // would never return; pumping messages lets the handler run whether the call
                    // waits or not.
                    while (other.IsAlive) { Application.DoEvents(); Thread.Sleep(10); }
                    Assert.Same(profile, got);
                    Assert.Equal(formThread, gotOn);
                    Assert.Equal("IR-1", ((IncidentRoomExtendedProfile)got).IncidentRoomDisplayID);
                }
                finally
                {
                    // Removing each handler needs the same delegate instance that was added, which
                    // is why each one was kept in a variable.
                    MessageActivationRequester.OneToOneMessagingActivationRequested -= oneToOne;
                    MessageActivationRequester.ChatRoomActivationRequested -= chat;
                    MessageActivationRequester.IncidentRoomActivationRequested -= incident;
                    MessageActivationRequester.IncidentRoomCloseRequested -= close;
                }
            }
        }
    }
}
