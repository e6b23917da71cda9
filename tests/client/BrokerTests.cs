using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Backend.Tests.support;
using gov.compass.broker.client;
using gov.compass.broker.client.Messages;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests.client
{
    /// <summary>
    /// The broker client against the broker stand-in (stubs/Broker) on 127.0.0.1, with its port
    /// in Mono's registry store, as the broker's installer leaves it. The client is one per
    /// process, so a second client runs in the test client program.
    /// </summary>
    public class BrokerTests : IDisposable
    {
        /// <summary>
        /// The path ends in the process ID, so two test processes running at once never share one
        /// registry store.
        /// </summary>
        static readonly string Registry = Path.Combine(Path.GetTempPath(), "broker-registry-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// FreePort runs once per process, so every test in the class and the restarted broker all
        /// use this one port, which the static constructor also writes to the registry.
        /// </summary>
        static readonly int Port = FreePort();
        /// <summary>
        /// The broker process of the current test; StartBroker replaces it when the reconnect test
        /// restarts the broker, so Dispose kills whichever process was started last.
        /// </summary>
        Process myBroker;

        static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, which is read back from the
            // bound endpoint before the listener is released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The static field initializers run before this body, so Registry and Port already hold
        /// their values here.
        /// </summary>
        static BrokerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            // The client looks the broker up under this key, so writing Port here is what makes
            // Installed true and tells the client where to connect.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\CoMPASS\\Broker"))
                key.SetValue("Port", Port);
        }

        public BrokerTests() { StartBroker(); }

        void StartBroker()
        {
            // The port goes on the broker's command line, and standard output is redirected so
            // that the next line can read from it.
            myBroker = Process.Start(new ProcessStartInfo("mono", Path.Combine(ClientHostRun.Bin, "BrokerStandIn.exe") + " " + Port)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the broker prints its first line, so the test does not go on while the
            // broker is still starting.
            myBroker.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Kill throws when the process has already exited; the catch keeps cleanup from failing a
        /// test that has passed.
        /// </summary>
        public void Dispose() { try { myBroker.Kill(); myBroker.WaitForExit(); } catch (Exception) { } }

        static BrokerConnectionManager Connected(List<string> received)
        {
            var broker = BrokerConnectionManager.GetInstance();
            // Each entry is recorded as "node|type", the form WaitForManager and the tests search
            // for; the lock matches the one every reader of the list takes.
            broker.MessageReceived += (node, type, message) => { lock (received) received.Add(node + "|" + type); };
            // Connect returning is not taken as proof of a login; the assertion below waits for an
            // answer from the broker instead.
            broker.Connect("Dispatch1", "secret");
            Assert.True(WaitForManager(broker, received));
            return broker;
        }

        /// <summary>Asks the broker's manager until it answers (that is, until the login is through).</summary>
        static bool WaitForManager(BrokerConnectionManager broker, List<string> received)
        {
            // Any earlier reply is dropped first, so only a reply to the requests made in this
            // loop can end it.
            lock (received) received.Remove("broker|ManagerInfo");
            // 150 rounds of 100 ms give the broker about 15 seconds to answer before the method
            // returns false.
            for (int i = 0; i < 150; i++)
            {
                // Any exception from the request is ignored, so a failed attempt only costs one
                // round of the loop.
                try { broker.RequestManagerInfo(); } catch (Exception) { }
                Thread.Sleep(100);
                lock (received) if (received.Contains("broker|ManagerInfo")) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a fresh license on each call, with strings, dates, enums, a number, a flag and
        /// nested objects filled, so the round trip can be checked against an equal object that was
        /// never sent.
        /// </summary>
        static DriversLicense License()
        {
            return new DriversLicense
            {
                Metadata = new Metadata { SourceSystemName = "Scanner7", CoMPASSID = "C-42" },
                DriverName = new DriverName { PersonGivenName = "Ada", PersonMiddleName = "M", PersonSurName = "Lovelace", PersonNameSuffix = "II" },
                DriverAlternateName = new DriverAlternateName { PersonGivenName = "Augusta", PersonSurName = "King", PersonFullName = "Augusta Ada King" },
                PersonBirthdate = new DateTime(1980, 3, 7),
                PersonBirthLocation = "London",
                PersonEyeColorCode = "BRO",
                PersonRaceCode = PersonRaceCode.W,
                PersonSexCode = PersonSexCode.F,
                PersonSSNIdentification = "123-45-6789",
                LicenseInformation = new LicenseInformation
                {
                    LicenseNumber = "D1234567", ExpirationDate = new DateTime(2030, 1, 31), IssueDate = new DateTime(2022, 2, 1),
                    CardRevisionDate = new DateTime(2021, 5, 5), HazmatEndorsementExpirationDate = new DateTime(2029, 9, 9),
                    PermitQuantity = 2, Under21 = false, Under18 = false, VehicleClassCode = "C", LimitedDurationDocumentIndicator = "N"
                },
                Address = new Address { Street1 = "1 Main St", Street2 = "Apt 2", City = "Springfield", State = IdentificationJurisdictionNCICLSTACode.ID, Country = "US", PostalCode = "83701" },
            };
        }

        /// <summary>
        /// Kills the broker and starts a new one on the same port, then expects the client to
        /// answer again without a new Connect call. After that, the client program run with an
        /// empty registry store must exit with code 1 and print "not installed".
        /// </summary>
        [Fact]
        public void ConnectsThroughTheRegistryAndReconnectsOnItsTimer()
        {
            var received = new List<string>();
            var broker = Connected(received);
            // Installed is true here because the static constructor wrote the broker key before
            // the client read it.
            Assert.True(broker.Installed);

            myBroker.Kill();
            myBroker.WaitForExit();
            // The new broker listens on the same Port, so the client can reach it at the address
            // it already knows.
            StartBroker();
            Assert.True(WaitForManager(broker, received), "the client did not reconnect");

            string folder = ClientHostRun.NewFolder();
            // The registry path inside the fresh folder holds no broker key, which is what makes
            // the client program report that nothing is installed.
            var (code, output) = ClientHostRun.Run(folder, "broker-connect", "", ("MONO_REGISTRY_PATH", Path.Combine(folder, "empty-registry")));
            Assert.Equal(1, code);
            Assert.Equal("not installed", output.Trim());
        }

        [Fact]
        public void MessagesSentForANodeReachItsSubscriber()
        {
            var received = new List<string>();
            var broker = Connected(received);
            // The test sends nothing until it has read "ready" from the listener, so none of the
            // three messages can go out before the listener is running.
            var listener = ClientHostRun.Start(ClientHostRun.NewFolder(), "broker-listen LicenseQuery,Barcode,Thin 3", ("MONO_REGISTRY_PATH", Registry));
            Assert.Equal("ready", listener.StandardOutput.ReadLine());

            broker.SendBrokerMessage(License());
            broker.SendBrokerMessage(new BarcodeCommand { CommandType = BarcodeCommandType.onOne });
            // The Thin document has a node with a single child; the unclosed document after it
            // must throw XmlException to the caller.
            broker.SendXML("<Thin><only/></Thin>");
            Assert.Throws<XmlException>(() => broker.SendXML("<unclosed"));

            var lines = new List<string[]>();
            // Each line holds tab-separated fields: the kind ("message" or "error"), the node, the
            // message type and the message XML in base64; a missing line fails with what was heard
            // so far.
            for (int i = 0; i < 3; i++) { string line = listener.StandardOutput.ReadLine(); Assert.True(line != null, "the listener heard " + i + " of 3: " + string.Join(" / ", lines.Select(l => string.Join(",", l)))); lines.Add(line.Split('\t')); }
            // Gives the listener up to 10 seconds to exit; whether it did is not checked.
            listener.WaitForExit(10000);

            Assert.Equal(new[] { "message", "LicenseQuery", "DriversLicense" }, lines[0].Take(3));
            // The base64 field is decoded to UTF-8 XML, which keeps tabs and line breaks of the
            // XML from splitting the line.
            DriversLicense back = DriversLicense.Deserialize(Encoding.UTF8.GetString(Convert.FromBase64String(lines[0][3])));
            var sent = License();
            Assert.Equal("C-42", back.Metadata.CoMPASSID);
            Assert.Equal("Lovelace", back.DriverName.PersonSurName);
            Assert.Equal("II", back.DriverName.PersonNameSuffix);
            Assert.Equal("Augusta Ada King", back.DriverAlternateName.PersonFullName);
            // Dates are compared with a second freshly built license rather than with literals, so
            // they match exactly what License sets.
            Assert.Equal(sent.PersonBirthdate, back.PersonBirthdate);
            Assert.Equal(PersonSexCode.F, back.PersonSexCode);
            Assert.Equal("123-45-6789", back.PersonSSNIdentification);
            Assert.Equal("D1234567", back.LicenseInformation.LicenseNumber);
            Assert.Equal(sent.LicenseInformation.ExpirationDate, back.LicenseInformation.ExpirationDate);
            Assert.Equal(2, back.LicenseInformation.PermitQuantity);
            Assert.Equal("Apt 2", back.Address.Street2);
            Assert.Equal(IdentificationJurisdictionNCICLSTACode.ID, back.Address.State);

            Assert.Equal(new[] { "message", "Barcode", "BarcodeCommand" }, lines[1].Take(3));
            string barcode = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1][3]));
            Assert.Equal(BarcodeCommandType.onOne, BarcodeCommand.Deserialize(barcode).CommandType);

            // A node item with a single child cannot be read as a message: the listener hears an error.
            Assert.Equal("error", lines[2][0]);
        }
    }
}
