using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using Backend.Tests.support;
using jabber.client;
using jabber.protocol.client;
using org.fentetix.lorretix.cmm;
using Xunit;

namespace Backend.Tests.cmm
{
    /// <summary>The CMM's jobs against the prosody of stubs/prosody, driven as a client program drives them.</summary>
    public class CmmJobTests
    {
        /// <summary>
        /// Polls every 50 ms without running a message loop, as these tests show no forms, and
        /// returns false once ms (10 seconds by default) has passed.
        /// </summary>
        static bool Until(Func<bool> condition, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) { if (DateTime.Now > until) return false; Thread.Sleep(50); }
            return true;
        }

        /// <summary>A plain XMPP peer (the library the CMM uses), for what no CMM call sends.</summary>
        static JabberClient Peer(string user, List<XmlElement> received)
        {
            // Each peer logs in with plaintext authentication and a password made from its user
            // name, under the resource "peer".
            var client = new JabberClient { Server = "localhost", NetworkHost = "127.0.0.1", Port = 5222, User = user, Password = "tok-" + user, Resource = "peer", PlaintextAuth = true };
            // Every IQ and message stanza the peer receives is kept, under the same lock that the
            // tests take when reading the list.
            client.OnIQ += (s, iq) => { lock (received) received.Add(iq); };
            client.OnMessage += (s, m) => { lock (received) received.Add(m); };
            bool authenticated = false;
            client.OnAuthenticate += s => authenticated = true;
            client.Connect();
            // Only a successful authentication is waited for; a failed login makes this assertion
            // fail after ten seconds.
            Assert.True(Until(() => authenticated));
            return client;
        }

        [Fact]
        public void SessionSettingsAndTokenExpiry()
        {
            var cmm = new CMMController();
            cmm.WebServicesServerIp = "ws.example";
            Assert.Equal("http://ws.example", cmm.WebServicesServerIp);
            cmm.WebServicesServerIp = "https://secure.example";
            // An "https" address marks the connection as SSL.
            Assert.True(cmm.IsSSLConnection);
            Assert.Equal(new Uri("http://127.0.0.1:50001"), ((WebProxy)cmm.WebProxy).Address);

            int expired = 0;
            cmm.SecurityTokenExpired += (s, e) => expired++;
            // Going from authenticated to not authenticated raises SecurityTokenExpired; over the
            // two assignments the event fires exactly once.
            cmm.IsUserAuthenticated = true;
            cmm.IsUserAuthenticated = false;
            Assert.Equal(1, expired);

            // A token the server refuses (SASL not-authorized) is an expired token.
            using (var session = new CmmSession("alice"))
            {
                // A token the server refuses; the session's log gets "expired" from the handler
                // added below.
                session.Cmm.SecurityToken = "wrong";
                session.Cmm.SecurityTokenExpired += (s, e) => session.Add("expired");
                // The speed check runs before the login, in the same order as in the timeout test
                // below.
                session.Cmm.GetNetConnectionSpeed();
                session.Cmm.LoginJabber();
                Assert.True(session.WaitFor("expired"));
                // After the refusal the XMPP status must not be Connected.
                Assert.NotEqual(ConnectionStatus.Connected, session.Cmm.IsJabberConnected);
            }
        }

        [Fact]
        public void NetworkAndWebServiceChecks()
        {
            var cmm = new CMMController { ServerIp = "127.0.0.1", SlowConnectionThreshold = 5, ConnectionProviderConnectionType = ConnProviderConnectionType.Manual };
            var network = new List<ConnectionStatus>(); var provider = new List<ConnectionStatus>(); bool slow = false;
            cmm.OnNetworkConnectionStatusChanged += (s, e) => network.Add(e.Status);
            cmm.ConnectionProviderConnectionStatusChanged += (s, e) => provider.Add(e.Status);
            cmm.OnSlowConnection += (s, e) => slow = true;
            // A measured speed is zero or more while the server answers and -1 when it does not;
            // both the network and the provider status follow the outcome.
            long speed = cmm.GetNetConnectionSpeed();
            Assert.True(speed >= 0);
            Assert.Equal(ConnectionStatus.Connected, network.Last());
            Assert.Equal(ConnectionStatus.Connected, provider.Last());
            // OnSlowConnection is raised exactly when the speed is above the threshold: a speed of
            // 7 sets slow, a speed of 3 leaves it false.
            Assert.Equal(speed > 5, slow);

            cmm.ServerIp = "0.0.0.1";
            Assert.Equal(-1, cmm.GetNetConnectionSpeed());
            Assert.Equal(ConnectionStatus.Disconnected, network.Last());
            Assert.Equal(ConnectionStatus.Disconnected, cmm.IsConnectionProviderConnected);

            var web = new List<ConnectionStatus>();
            cmm.OnWebServicesConnectionStatusChanged += (s, e) => web.Add(e.Status);
            Assert.False(cmm.PingWebService());
            // webServicesCheck is a replaceable delegate; GetWebServicesConnectionStatus maps its
            // true or false to Connected or Disconnected and raises the status event, whose last
            // two entries are checked below.
            cmm.webServicesCheck = () => true;
            Assert.Equal(ConnectionStatus.Connected, cmm.GetWebServicesConnectionStatus());
            cmm.webServicesCheck = () => false;
            Assert.Equal(ConnectionStatus.Disconnected, cmm.GetWebServicesConnectionStatus());
            Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Disconnected }, web.Skip(web.Count - 2).ToArray());
        }

        [Fact]
        public void PingChoosesTheAddressThatAnswers()
        {
            // A name with two addresses, the last of which never answers (0.0.0.0/8 is never sent to).
            const string hosts = "/etc/hosts", name = "backend-two-addresses";
            // The hosts file is saved first and written back in finally, so the two entries added
            // below cannot stay behind for later tests or runs.
            string saved = File.ReadAllText(hosts);
            // Both addresses are listed for one name, the answering one first.
            File.AppendAllText(hosts, "\n127.0.0.1 " + name + "\n0.0.0.1 " + name + "\n");
            try
            {
                // A non-negative result shows that the ping is answered while one of the name's
                // addresses never answers.
                Assert.True(CMMController.PingServerICMP(name, 1000, 32, 1) >= 0);
            }
            finally
            {
                File.WriteAllText(hosts, saved);
            }
            // Two pings to one address take the pause between them.
            var watch = Stopwatch.StartNew();
            // Asked for two pings, the call takes the pause between them, so the elapsed time must
            // fall between 1.5 and 10 seconds.
            Assert.True(MultiIPPing.CreatePingObject().PingServer("127.0.0.1", 1000, 32, 2) >= 0);
            Assert.InRange(watch.ElapsedMilliseconds, 1500, 10000);
            // An address that never answers gives -1 rather than an exception.
            Assert.Equal(-1, MultiIPPing.CreatePingObject().PingServer("0.0.0.2", 1000, 32, 1));

            var route = new PingManager("127.0.0.1");
            Assert.True(Until(() => route.Path.Count > 0 && route.Path[route.Path.Count - 1].IpAddress.ToString() == "127.0.0.1", 15000));
            route.Stop();
        }

        [Fact]
        public void LogoffAndLoginTimeoutAreReported()
        {
            using (var session = new CmmSession("alice").LogIn())
            {
                // The ping message is expected to succeed while the session is logged in.
                Assert.True(session.Cmm.SendPingMessage());
                // The logoff must leave "jabber Disconnected" in the session's log.
                session.Cmm.LogoffJabber(true);
                Assert.True(session.WaitFor("jabber Disconnected"));
            }

            // A server that accepts the connection and never answers: the login times out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is never asked to accept, yet the operating system completes the TCP
            // connection through its backlog, so the client connects and never receives a byte.
            silent.Start();
            using (var session = new CmmSession("alice"))
            {
                // The XMPP port is pointed at the silent listener instead of the server.
                session.Cmm.JabberPort = ((IPEndPoint)silent.LocalEndpoint).Port;
                session.Cmm.GetNetConnectionSpeed();
                session.Cmm.LoginJabber();
                // Right after LoginJabber the status is Connecting, so the login call returns
                // before the server has answered.
                Assert.Equal(ConnectionStatus.Connecting, session.Cmm.IsJabberConnected);
                // Up to 30 seconds are allowed for the login to time out and report Disconnected.
                Assert.True(session.WaitFor("jabber Disconnected", 30000));
            }
            // The listener is stopped only after the session is disposed, so during the wait the
            // connection stays open and silent instead of being refused.
            silent.Stop();
        }

        [Fact]
        public void SubscriptionPresenceAndChat()
        {
            using (var alice = new CmmSession("alice").LogIn())
            {
                // Listening before bob logs in, so that his first presence is seen too.
                var seen = new List<string>();
                alice.Cmm.ContactOnlineStatusChanged += (s, e) => { lock (seen) seen.Add(e.UserId + " " + e.Status); };
                // Bob logs in as "Bob" with the resource "desk", while alice subscribes to and
                // writes to the lower-case "bob@localhost", and the status events name him "bob".
                using (var bob = new CmmSession("Bob", "desk").LogIn())
                {
                alice.Cmm.JabberSubscribe("bob@localhost");
                Assert.True(Until(() => { lock (seen) return seen.Contains("bob Online"); }));
                // The presence manager then reports bob as Online, in agreement with the event
                // above.
                Assert.Equal(ContactOnlineStatus.Online, alice.Cmm.JabberCheckContactPresenceInPresenceManager("bob@localhost", false));

                bob.Cmm.JabberSendPresence(ContactOnlineStatus.Away, "out", "away", 0);
                Assert.True(Until(() => { lock (seen) return seen.Contains("bob Away"); }));
                // "bob Online" was seen earlier, so only the newest entry in seen shows that
                // goOnline took effect; goAway is checked the same way.
                bob.Cmm.goOnline();
                Assert.True(Until(() => { lock (seen) return seen.LastOrDefault() == "bob Online"; }));
                bob.Cmm.goAway();
                Assert.True(Until(() => { lock (seen) return seen.LastOrDefault() == "bob Away"; }));

                // A mixed-case user name still gets the messages sent to it.
                var messages = new List<JabberMessageEventArgs>();
                bob.Cmm.OnJabberMessage += (s, e) => { lock (messages) messages.Add(e); };
                // The user entity is created with false, while the room entity further down is
                // created with true.
                alice.Cmm.JabberSendMessage(JabberEntity.CreateJabberEntityFromBareJID("bob@localhost", false), "hello bob");
                Assert.True(Until(() => { lock (messages) return messages.Count > 0; }));
                Assert.Equal("hello bob", messages[0].Message);
                // FromUser is the sender's plain user name, without domain or resource.
                Assert.Equal("alice", messages[0].FromUser);

                // Going offline needs no status text, so both texts are null.
                bob.Cmm.JabberSendPresence(ContactOnlineStatus.Offline, null, null, 0);
                Assert.True(Until(() => { lock (seen) return seen.LastOrDefault() == "bob Offline"; }));
                }
            }
        }

        [Fact]
        public void RoomsTheirHistoryAndTheirArchive()
        {
            // Each run uses a new room name with six hex digits from a GUID, so the history and
            // archive hold only this run's messages.
            string room = "room" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@conference.localhost";
            using (var alice = new CmmSession("alice").LogIn())
            using (var bob = new CmmSession("bob").LogIn())
            using (var admin = new CmmSession("admin").LogIn())
            {
                var written = new List<string>();
                // What bob's client writes (the CMM keeps its client to itself).
                var client = (JabberClient)typeof(XMPPController).GetProperty("JabberClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bob.Cmm.XMPPController);
                // OnWriteText reports every text bob's client writes, which the check after
                // leaving the room searches.
                client.OnWriteText += (s, text) => { lock (written) written.Add(text); };
                var messages = new List<JabberMessageEventArgs>();
                bob.Cmm.OnJabberMessage += (s, e) => { lock (messages) messages.Add(e); };
                // count counts only group-chat messages with the given text, so a copy from the
                // room's history counts as well as the live one.
                Func<string, int> count = text => { lock (messages) return messages.Count(m => m.IsGroupChat && m.Message == text); };
                // The pauses give each join time on the server before the next step, so alice's
                // messages are sent once bob is in the room.
                bob.Cmm.JabberJoinRoom(room);
                Thread.Sleep(500);
                alice.Cmm.JabberJoinRoom(room, 0);
                Thread.Sleep(1000);
                var entity = JabberEntity.CreateJabberEntityFromBareJID(room, true);
                alice.Cmm.JabberSendMessage(entity, "first");
                alice.Cmm.JabberSendMessage(entity, "second");
                // On failure, the message lists everything bob has received, with its group-chat
                // flag.
                Assert.True(Until(() => count("second") == 1), string.Join(" / ", messages.Select(m => m.Message + " " + m.IsGroupChat)));
                Assert.Equal("alice", messages.First(m => m.Message == "first").FromUser);
                bob.Cmm.JabberLeaveRoom(room);
                Thread.Sleep(500);
                // Leaving the room must not write any subscription stanza for it.
                lock (written) Assert.DoesNotContain(written, text => text.Contains("subscribe") && text.Contains(room));

                // Joining again after leaving, with an hour of history, brings the earlier messages again.
                bob.Cmm.JabberJoinRoom(room, 3600);
                // Rejoining with 3600 seconds of history brings back both earlier messages, so
                // each text is counted twice: once live, once from history.
                Assert.True(Until(() => count("first") == 2 && count("second") == 2));
                // With none, only what is said after the join arrives (prosody counts whole seconds).
                Thread.Sleep(2000);
                // Two seconds have passed, so the earlier messages are at least a whole second
                // older than the admin's join, which asks for no history.
                var adminMessages = new List<string>();
                admin.Cmm.OnJabberMessage += (s, e) => { lock (adminMessages) adminMessages.Add(e.Message); };
                admin.Cmm.JabberJoinRoom(room, 0);
                Thread.Sleep(1000);
                alice.Cmm.JabberSendMessage(entity, "third");
                Assert.True(Until(() => { lock (adminMessages) return adminMessages.Contains("third"); }));
                // The admin heard exactly one message, the one sent after joining.
                lock (adminMessages) Assert.Equal(new[] { "third" }, adminMessages);

                // RoomArchive.exe runs as a separate process; its first output line is awaited
                // before the archive is asked for, and the process is killed in finally.
                var archive = Process.Start(new ProcessStartInfo("mono", Path.Combine(ClientHostRun.Bin, "RoomArchive.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
                try
                {
                    archive.StandardOutput.ReadLine();
                    JabberArchiveMessageEventArgs got = null;
                    alice.Cmm.OnJabberArchiveMessage += (s, e) => got = e;
                    alice.Cmm.JabberGetArchiveMessages(0, room);
                    Assert.True(Until(() => got != null));
                    // The archive returns the room's three messages in the order they were sent,
                    // with the sender and a time stamp between two minutes before now and one
                    // minute after.
                    var texts = got.Messages.Cast<JabberArchiveMessageEventArgs.ArchiveMessage>().ToList();
                    Assert.Equal(new[] { "first", "second", "third" }, texts.Select(m => m.Message));
                    Assert.Equal("alice", texts[0].FromUser);
                    Assert.InRange(texts[0].TimeStamp, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
                }
                finally
                {
                    archive.Kill();
                }
            }
        }

        [Fact]
        public void PubSubCustomIqAndDiscovery()
        {
            using (var alice = new CmmSession("alice").LogIn())
            {
                var iqs = new List<XmlNode>();
                // PubSubIQ receives the replies to pubsub requests; each reply carries the ID
                // given to the request, for example "sub1".
                alice.Cmm.XMPPController.PubSubIQ += (s, iq) => { lock (iqs) iqs.Add(iq); };
                var events = new List<PubSubData>();
                alice.Cmm.OnPubSubMessage += (s, e) => { lock (events) events.Add(e); };
                // A new node name for each run, so items published earlier are never received.
                string node = "news" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Assert.True(alice.Cmm.SubscribeToJabberNode(node, "sub1"));
                Assert.True(Until(() => { lock (iqs) return iqs.Any(i => ((XmlElement)i).GetAttribute("id") == "sub1"); }));
                // The subscriptions request is in the pubsub namespace as a whole.
                var client = (JabberClient)typeof(XMPPController).GetProperty("JabberClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(alice.Cmm.XMPPController);
                var written = new List<string>();
                client.OnWriteText += (s, text) => { lock (written) written.Add(text); };
                alice.Cmm.XMPPController.RequestNodeSubscriptions("subs1", node);
                Assert.True(Until(() => { lock (iqs) return iqs.Any(i => ((XmlElement)i).GetAttribute("id") == "subs1"); }));
                // An xmlns="" anywhere in the written text would take a child element out of the
                // pubsub namespace, so its absence shows the request stays in that namespace
                // throughout.
                lock (written) Assert.DoesNotContain(written, text => text.Contains("xmlns=\"\""));

                var received = new List<XmlElement>();
                var admin = Peer("admin", received);
                // Publishing goes through the peer as raw XML, and the item reaches alice as a
                // pubsub event because she is subscribed to the node.
                admin.Write("<iq type='set' to='pubsub.localhost' id='pub1'><pubsub xmlns='http://jabber.org/protocol/pubsub'><publish node='" + node +
                    "'><item id='i1'><entry xmlns='urn:test'>breaking</entry></item></publish></pubsub></iq>");
                Assert.True(Until(() => { lock (events) return events.Count > 0; }));
                Assert.Contains("breaking", events[0].RawMessageXml);
                // The raw XML of the event is kept, and an entry in the urn:test namespace is
                // expected to give the type Undefined.
                Assert.Equal(PubSubMessageTypes.Undefined, events[0].MessageType);
                // Unsubscribing is confirmed by a reply carrying the ID "unsub1".
                Assert.True(alice.Cmm.UnsubscribeFromJabberNode(node, "unsub1"));
                Assert.True(Until(() => { lock (iqs) return iqs.Any(i => ((XmlElement)i).GetAttribute("id") == "unsub1"); }));

                // A payload of the client's own: each x reaches OnJabberIQ, and the sender gets a receipt.
                var payloads = new List<JabberIQEventArgs>();
                alice.Cmm.OnJabberIQ += (s, e) => { lock (payloads) payloads.Add(e); };
                // Sent to alice's full JID, the query holds two x elements, each raising its own
                // OnJabberIQ event.
                admin.Write("<iq type='set' to='alice@localhost/test' id='c1'><query xmlns='urn:test:orders'><x n='1'>first</x><x n='2'>second</x></query></iq>");
                Assert.True(Until(() => { lock (payloads) return payloads.Count == 2; }));
                // The events arrive in document order, so the second carries n="2".
                Assert.Equal("2", payloads[1].IQMsgQueryXml.GetAttribute("n"));
                // The peer receives a reply in the message receipts namespace for the IQ it sent.
                Assert.True(Until(() => { lock (received) return received.Any(e => e.OuterXml.Contains("xep-0184.html#ns")); }));

                // A service discovery request sent straight to alice's client, whose reply the
                // peer keeps by its ID "d1".
                admin.Write("<iq type='get' to='alice@localhost/test' id='d1'><query xmlns='http://jabber.org/protocol/disco#info'/></iq>");
                Assert.True(Until(() => { lock (received) return received.Any(e => e.GetAttribute("id") == "d1"); }));
                XmlElement disco = received.First(e => e.GetAttribute("id") == "d1");
                const string discoInfo = "http://jabber.org/protocol/disco#info";
                // The reply names the client category and lists the receipts and discovery
                // features among those it supports.
                var identity = (XmlElement)disco.GetElementsByTagName("identity", discoInfo)[0];
                Assert.Equal("client", identity.GetAttribute("category"));
                var features = disco.GetElementsByTagName("feature", discoInfo).Cast<XmlElement>().Select(f => f.GetAttribute("var")).ToList();
                Assert.Contains("http://www.xmpp.org/extensions/xep-0184.html#ns", features);
                Assert.Contains("http://jabber.org/protocol/disco#info", features);
                // The peer is closed before the session is disposed.
                admin.Close();
            }
        }

        [Fact]
        public void LocationGoesToTheAvlReceiver()
        {
            // The receiver reads the dot of the coordinates also where a comma is the decimal separator.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // DefaultThreadCurrentCulture is the culture for threads that have none set, so the
            // receiving side works with a comma as its decimal separator; finally sets it back to
            // null.
            try
            {
                using (var alice = new CmmSession("alice").LogIn())
                using (var avl = new CmmSession("avl"))
                {
                    // The location receiver logs in under the server name "avl.localhost", which
                    // has to be set before LogIn, so LogIn is called separately here.
                    avl.Cmm.JabberServerName = "avl.localhost";
                    avl.LogIn();
                    org.fentetix.lorretix.gis.gps.Location got = null;
                    avl.Cmm.Location += (s, e) => got = e.Location;
                    // The coordinates go out as strings with a dot; the first comes back as
                    // Longitude -71.5 and the second as Latitude 42.25, read as doubles.
                    alice.Cmm.sendLocation("alice", "-71.5", "42.25", "Fire", "EMS", "Alice A");
                    Assert.True(Until(() => got != null));
                    Assert.Equal("alice", got.Id);
                    Assert.Equal(-71.5, got.Longitude);
                    Assert.Equal(42.25, got.Latitude);
                }
            }
            finally
            {
                // Null restores the default culture for new threads, so later tests are not run
                // under de-DE.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }
    }
}
