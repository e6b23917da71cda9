// A client program for the tests of code that reads the folder of the program it runs in
// (Application.StartupPath, the entry assembly): the diagnostic dump and HTML to RTF.
//   ClientHost dump ROOT CONFIG   the diagnostic dump of the application in ROOT, as XML
//   ClientHost rtf                the RTF of the HTML read from standard input (UTF-8)
//   ClientHost broker-connect     connects to the broker the registry names; prints the outcome
//   ClientHost broker-listen NODES COUNT
//                                 subscribes to the comma-separated NODES, prints "ready", then
//                                 each node message (node, type, Base64 XML) or error, COUNT in all
//   ClientHost cmm-wecm USER PASSWORD [--no-logoff]
//                                 the CMM as USER through its configured connection provider (the
//                                 WECM plug-in beside this program): prints the provider list, each
//                                 status event, the outcome of logon, logoff (unless --no-logoff)
//                                 and shutdown, and the provider's state after each
//   ClientHost voip-show PNG      shows the VoIP pane for user alice with a call out and a call
//                                 ringing in, and saves a picture of it to PNG
using System;
using System.Windows.Forms;
using org.fentetix.lorretix.cmm;
using org.fentetix.lorretix.exceptions;
using System.Threading;
using gov.compass.broker.client;
using System.Xml.Serialization;
using org.fentetix.client.htmltortf;
using org.fentetix.lorretix.aum;
using org.fentetix.lorretix.aum.diagnostics;

class ClientHost
{
    static int Main(string[] args)
    {
        if (args[0] == "dump")
        {
            DiagnosticDump dump = DiagnosticFactory.generateDump(new AUM(args[1], args[2]), null);
            new XmlSerializer(typeof(DiagnosticDump)).Serialize(Console.Out, dump);
            return 0;
        }
        if (args[0].StartsWith("broker"))
            return broker(args);
        if (args[0] == "cmm-wecm")
            return wecm(args[1], args[2], args.Length < 4);
        if (args[0] == "voip-show")
            return voipShow(args[1]);
        try
        {
            string rtf = HtmlToRtf.convertToRTF(new System.IO.StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8).ReadToEnd());
            Console.Write(rtf == null ? "(null)" : rtf);
            return 0;
        }
        catch (Exception e)
        {
            Console.Write(e.Message);
            return 1;
        }
    }

    static int broker(string[] args)
    {
        var broker = BrokerConnectionManager.GetInstance();
        try
        {
            broker.Connect(args[0] == "broker-connect" ? "probe" : "listener", "secret");
        }
        catch (CoMPASSNotInstalledException)
        {
            Console.WriteLine("not installed");
            return 1;
        }
        if (args[0] == "broker-connect")
        {
            Console.WriteLine("connected");
            return 0;
        }
        int left = int.Parse(args[2]);
        var done = new ManualResetEvent(false);
        bool ready = false;
        broker.MessageReceived += (node, type, message) =>
        {
            if (node == "broker" && type == "ManagerInfo") ready = true;
            if (node == "broker") return;
            Console.WriteLine("message\t" + node + "\t" + type + "\t" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(message)));
            if (Interlocked.Decrement(ref left) == 0) done.Set();
        };
        broker.ErrorReceived += error =>
        {
            Console.WriteLine("error\t" + error.Replace('\n', ' '));
            if (Interlocked.Decrement(ref left) == 0) done.Set();
        };
        // The manager's answer shows the login is through.
        for (int i = 0; i < 100 && !ready; i++)
        {
            try { broker.RequestManagerInfo(); } catch (Exception) { }
            Thread.Sleep(100);
        }
        foreach (string node in args[1].Split(','))
            broker.SubscribeToNode(node);
        Thread.Sleep(500);
        Console.WriteLine("ready");
        bool all = done.WaitOne(20000);
        broker.Close();
        return all ? 0 : 2;
    }

    static int wecm(string user, string password, bool logoff)
    {
        var cmm = new CMMController
        {
            Username = user, Password = password, SecurityToken = "tok-alice", ResourceName = "radio",
            JabberServerIp = "127.0.0.1", JabberServerName = "localhost", JabberPort = 5222, IsUserAuthenticated = true
        };
        var jabberConnected = new ManualResetEvent(false);
        cmm.ConnectionProviderConnectionStatusChanged += (s, e) => Console.WriteLine("provider " + e.Status);
        cmm.OnJabberConnectionStatusChanged += (s, e) =>
        {
            Console.WriteLine("jabber " + e.Status);
            if (e.Status == ConnectionStatus.Connected) jabberConnected.Set();
        };
        cmm.GetConnectionProviderList();
        foreach (var config in cmm.ConnectionProviderList)
            Console.WriteLine("config " + config.ConfigName + " " + config.ProviderDLL);
        try
        {
            Console.WriteLine("logon " + cmm.EnsureConnectionProviderConnection(cmm.ConnectionProviderList[0]));
            jabberConnected.WaitOne(15000);
        }
        catch (Exception e)
        {
            Console.WriteLine("logon " + e.GetType().Name);
            jabberConnected.WaitOne(3000); // an XMPP login, if one was started, would show here
        }
        Console.WriteLine("state after logon " + cmm.IsConnectionProviderConnected);
        if (logoff)
        {
            Console.WriteLine("logoff " + cmm.LogoffConnectionProvider());
            Console.WriteLine("state after logoff " + cmm.IsConnectionProviderConnected);
        }
        cmm.LogoffJabber();
        cmm.ShutdownConnectionProvider();
        Console.WriteLine("shutdown " + (cmm.ConnectionProvider == null));
        Console.WriteLine("state after shutdown " + cmm.IsConnectionProviderConnected);
        return 0;
    }

    static int voipShow(string picture)
    {
        org.fentetix.lorretix.LORRETIXManager.GetInstance().CMM.Username = "alice";
        var pane = new org.fentetix.client.voip.frmVOIP(false, true, false, false);
        pane.StartPosition = FormStartPosition.Manual;
        pane.Location = new System.Drawing.Point(0, 0);
        pane.Show();
        pump(3000);
        org.fentetix.client.voip.VOIPManager.GetInstance().CallUser("bob");
        Module1.RingIn("carol");
        pump(1500);
        using (var image = new System.Drawing.Bitmap(pane.Width, pane.Height))
        {
            using (var g = System.Drawing.Graphics.FromImage(image))
                g.CopyFromScreen(pane.Location, System.Drawing.Point.Empty, pane.Size);
            image.Save(picture);
        }
        Console.WriteLine("saved " + picture);
        return 0;
    }

    static void pump(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
    }
}
