using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

using log4net;
using System.Reflection;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// Objects of this type are opaque to a single thread.
    /// </summary>
    public class MultiIPPing
    {
        private delegate void PingServerDelegate(String hostName, int timeout,
            int packetSize, int n, ManualResetEvent call);

        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private Object myFirstBackResponse;
        private int myIPCount;
        private Exception myFirstException;
        /// <summary>
        /// Each call has its own event; workers of an earlier call see that it is no longer theirs.
        /// It is set by the first successful reply, or once every address has finished.
        /// </summary>
        ManualResetEvent foundOne = new ManualResetEvent(false);

        private MultiIPPing()
        {

        }

        public static MultiIPPing CreatePingObject()
        {
            return new MultiIPPing();
        }

        /// <param name="hostName">The DNS-type host to ping.  NOTE:  ICMP required.</param>
        public int PingServer(String hostName, int timeout,
            int packetSize, int n)
        {
            int retVal = -1;
            try
            {
                myLog.Debug("Looking up IP addresses for " + hostName);
                IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
                IPAddress[] ipAddresses = hostEntry.AddressList;

                // The state is reset before any worker starts, and a late worker from an earlier
                // call sees that the event is no longer its own. myFirstException is not cleared
                // here.
                ManualResetEvent call = new ManualResetEvent(ipAddresses.Length == 0);
                foundOne = call;
                myIPCount = ipAddresses.Length;
                myFirstBackResponse = null;

                foreach (IPAddress ipAddress in ipAddresses)
                {
                    myLog.Debug(" Found IP " + ipAddress.ToString() +
                        " for " + hostName);
                    myLog.Debug("Sending ping out to " + ipAddress.ToString());
                    PingServerDelegate pingDelegate =
                        new PingServerDelegate(PingServerAsync);

                    pingDelegate.BeginInvoke(ipAddress.ToString(), timeout,
                        packetSize, n, call, null, null);
                }
                // With no addresses the event starts set, so the wait returns at once.
                call.WaitOne();
                if (myFirstBackResponse != null)
                {
                    myLog.Debug("First back response is: " +
                        myFirstBackResponse.ToString());
                }
                else
                {
                    // When every address failed with no exception, myFirstException may be null.
                    // Throwing null raises a NullReferenceException, which the catch logs, and -1
                    // is returned.
                    throw myFirstException;
                }
                // The worker stores a boxed long, so it has to be unboxed as long before narrowing
                // to int.
                retVal = (int)(long)myFirstBackResponse;
            }
            catch (Exception e)
            {
                myLog.Error(e.ToString());
            }
            return retVal;
        }

        private void PingServerAsync(String hostName, int timeout,
            int packetSize, int numberOfPings, ManualResetEvent call)
        {
            myLog.Debug("Ping server workitem executing (hostname: " +
                hostName + ")...");
            long retVal = -1;
            byte[] data = new byte[packetSize];

            try
            {

                Ping p = new Ping();
                // total starts at -1 to mean "no reply yet", which keeps 0 ms apart from no data.
                long total = -1;

                for (int i = 0; i < numberOfPings; i++)
                {
                    PingReply reply;

                    reply = p.Send(hostName, timeout, data);

                    if (reply.Status == IPStatus.Success)
                    {
                        if (total == -1)
                        {
                            total = reply.RoundtripTime;
                        }
                        else
                        {
                            total += reply.RoundtripTime;
                        }
                    }
                    if (i < (numberOfPings - 1))
                    {
                        // Pause for timeout
                        Thread.Sleep(timeout + 500);
                    }
                }
                if (total >= 0)
                {
                    // This divides by every attempt, not only the ones that answered. Example: 3
                    // pings with one 30 ms reply gives 10.
                    retVal = total / numberOfPings;
                }

                // Only the first worker of this call with a reply records its result. A worker
                // that got no reply leaves it to the others.
                lock (call)
                {
                    if (call == foundOne && myFirstBackResponse == null && retVal >= 0)
                    {
                        myFirstBackResponse = retVal;
                        call.Set();
                    }
                }
            }
            catch (Exception e)
            {
                lock (call)
                {
                    if (call == foundOne && myFirstException == null)
                    {
                        myFirstException = e;
                    }
                }
                myLog.Debug(e.ToString());
            }
            // The last worker of this call to finish sets the event, so the caller is released
            // even when no ping answered.
            lock (call)
            {
                if (call == foundOne)
                {
                    myIPCount -= 1;
                    if (myIPCount == 0)
                    {
                        call.Set();
                    }
                }
            }
        }
    }
}
