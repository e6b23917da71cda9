/*
 * Traces the route to a host and then keeps pinging every hop on that route in the background. The
 * constructor resolves the name, takes the first address and starts a background thread. That
 * thread first sends probes with rising TTL values to build Path, then refreshes each hop every
 * two seconds until Stop is called. Path is filled and refreshed on the worker thread, so callers
 * that read it may see a list that is still growing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using log4net;

namespace org.fentetix.lorretix.cmm
{
    public class PingManager
    {
        

        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);


        private IPAddress myTargetAddress;
        public IPAddress TargetAddress
        {
            get { return myTargetAddress; }
            set { myTargetAddress = value; }
        }

        private string myTargetHostName;
        public string TargetHostName
        {
            get { return myTargetHostName; }
            set { myTargetHostName = value; }
        }

        private IPHostEntry myHost;
        public IPHostEntry Host
        {
            get { return myHost; }
            set { myHost = value; }
        }

        private AutoResetEvent myThreadLooper;
        private List<PingHost> myPath;
        public List<PingHost> Path
        {
            get { return myPath; }
            set { myPath = value; }
        }
        private System.Threading.Thread myThread;

        public PingManager(string hostName)
        {
            myPath = new List<PingHost>(); ;
            myThreadLooper = new AutoResetEvent(false);

            myTargetHostName = hostName;
            // A failed lookup and an empty address list both throw from the constructor, before
            // any thread starts.
            IPHostEntry remote = Dns.GetHostEntry(hostName);
            this.myHost = remote;
            if (remote.AddressList.Length == 0)
            {
                throw new ApplicationException("Does not resolve");
            }
            // Only the first resolved address is traced; the host's other addresses are not used.
            myTargetAddress = remote.AddressList[0];

            myThread = new Thread(new ThreadStart(Run));
            myThread.IsBackground = true;
            myThread.Start();

        }
        private void FindPath()
        {
            Ping ping = new Ping();
            PingOptions options = new PingOptions();
            // Probes use TTL 1 through 29. Each probe expires one router further out, so
            // TtlExpired names the router at that hop, and Success means the target itself
            // answered.
            for (int i = 1; i < 30; i++)
            {  
                options = new PingOptions();
                options.Ttl = i;
                // Each probe waits up to 5000 ms and carries a 2-byte payload.
                PingReply reply = ping.Send(myTargetAddress, 5000, new byte[2] { 0x2, 0x3 }, options);
                PingHost h = new PingHost();
                h.Hop = i;
                h.IpAddress = reply.Address;
                h.Status = reply.Status;
                // Every probe adds a hop entry, including timed-out ones, so Path holds one entry
                // per hop number starting at 1.
                myPath.Add(h);

                switch (reply.Status)
                {
                    case IPStatus.Success:
                        myLog.Debug(i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms");
                        h.HostName = myTargetHostName;
                        // Setting i to 100 ends the for loop after this pass; the target hop takes
                        // the target's own host name.
                        i = 100;
                        break;
                    case IPStatus.TtlExpired:
                        // The reply address on a non-success status may be missing, so the log
                        // call is wrapped to keep an exception from ending the trace.
                        try
                        {
                            myLog.Debug(i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms");
                        }
                        catch { }
                        break;
                    case IPStatus.TimedOut:
                        try
                        {
                            myLog.Debug(i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms");
                        }
                        catch { }
                        break;
                    case IPStatus.TimeExceeded:
                        try
                        {
                            myLog.Debug(i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms");
                        }
                        catch { }
                        break;
                    // Any other status, such as an unreachable destination, also stops the trace
                    // at this hop.
                    default:
                        myLog.Debug(reply.Status.ToString());
                        i = 100;
                        break;
                }
            }
        }
        private void RefreshPathHosts()
        {
            for (int i = 0; i < myPath.Count; i++)
            {
                myPath[i].Refresh();
                
            }
        }
        /// <summary>
        /// stop monitoring
        /// </summary>
        public void Stop()
        {
            myThreadLooper.Set();
        }

        private void Run()
        {
            try
            {
                FindPath();
                while (true)
                {
                    System.Console.WriteLine("I'm up");
                    
                    // Refreshes run while holding this PingManager's own monitor, so other code
                    // can lock the same object to read Path between refresh rounds.
                    lock (this)
                    {
                        RefreshPathHosts();
                    }
                    // Waits two seconds between rounds. The wait returns true early only when Stop
                    // has set the event, which ends the loop. Because the event auto-resets, a
                    // Stop called during the trace is still seen at the first wait.
                    bool stop = myThreadLooper.WaitOne(2000, false);
                    if (stop)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while tracing, is logged and ends the
                // thread.
                myLog.Error("Main loop failure", ex);
            }
            myLog.Debug("Stopping ping thread");

        }
    }
}
