/*
 * Measures ping time to a host and remembers, per host, the address that answered fastest. On the
 * first call for a host, every resolved address is pinged once and the quickest one is cached;
 * later calls ping only the cached address. If that address stops answering, it is removed from
 * the cache and the call starts over with a fresh lookup, so one call retries the cache at most
 * once. The cache is a static table shared by all callers, keyed by the upper-cased host name.
 */
using System;
using System.Collections;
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
    public class StaticMultiIPPing
    {
        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps the upper-cased host name to the chosen IP address text, so "Host" and "HOST" share
        /// one entry.
        /// </summary>
        private static Hashtable myIPCache = new Hashtable();

        private StaticMultiIPPing()
        {

        }

        /// <param name="hostName">The DNS-type host to ping.  NOTE:  ICMP required.</param>
        public static long PingServer(String hostName, int timeout,
            int packetSize, int n)
        {
            long retVal;
            bool retry;
            // The loop repeats only after a cached address fails. The lookup branch never sets
            // retry, so the pass after a retry always ends the loop.
            do
            {
                retry = false;
                retVal = -1;
                if (!myIPCache.Contains(hostName.ToUpper()))
                {
                    // Do DNS lookup;
                    try
                    {
                        myLog.Debug("Looking up IP addresses for " + hostName);
                        IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
                        IPAddress[] ipAddresses = hostEntry.AddressList;

                        string fastestIP = null;
                        long fastestTime = Int64.MaxValue;

                        foreach (IPAddress ipAddress in ipAddresses)
                        {
                            String ip = ipAddress.ToString();
                            try
                            {
                                myLog.Debug(" Found IP " + ip +
                                    " for " + hostName);
                                myLog.Debug("Sending ping out to " + ip);
                                // Each candidate address is probed with one 32-byte ping.
                                retVal = PingServerICMPSingleIP(ip, timeout,
                                    32, 1);

                                // Keeps the smallest non-negative time. For example, results of 40
                                // ms, 12 ms and -1 pick the second address at 12 ms.
                                if ((retVal >= 0) && (retVal < fastestTime))
                                {
                                    fastestIP = ip;
                                    fastestTime = retVal;
                                }
                            }
                            catch (Exception e)
                            {
                                myLog.Info("Ping " + hostName + ": Ping to " + ip +
                                    " failed.");
                                myLog.Info(e.Message);
                                myLog.Debug(e.StackTrace);
                            }
                        }
                        // If no address answered, every probe returned -1, so retVal stays -1 and
                        // nothing is cached; the next call then looks the host up again.
                        if (fastestIP != null)
                        {
                            myLog.Info("Choosing " + fastestIP +
                                " as good ping ip, with response time of " + fastestTime);
                            retVal = fastestTime;
                            myIPCache.Add(hostName.ToUpper(), fastestIP);
                        }
                        else
                        {
                            myLog.Warn("Ping could not find a good IP address resolved from "
                                + hostName);
                        }
                    }
                    catch (Exception e)
                    {
                        myLog.Info("Ping " + hostName +
                            ": DNS lookup for host failed.");
                        myLog.Info(e.Message);
                        myLog.Debug(e.StackTrace);
                    }
                }
                else
                {
                    //Get ip from cache
                    try
                    {
                        string ip = myIPCache[hostName.ToUpper()] as string;
                        retVal = PingServerICMPSingleIP(ip, timeout, 32, 1);
                        // A -1 from the cached address removes it from the cache and sets retry,
                        // so the next pass resolves and probes all addresses again.
                        if (retVal == -1)
                        {
                            myLog.Error("Ping to known good IP address failed.");
                            myIPCache.Remove(hostName.ToUpper());
                            retry = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Ping to known good IP address failed.");
                        myLog.Error(ex.Message, ex);
                        myIPCache.Remove(hostName.ToUpper());
                        retry = true;
                    }
                }

            } while (retry);
            return retVal;
        }

        /// <summary>
        /// Sends n pings to one host with the given timeout and packet size, and returns the mean
        /// round-trip time of the successful ones. It returns -1 when none succeed or sending
        /// fails. For example, pings of 20 ms, a timeout, and 40 ms give (20+40)/2 = 30.
        /// </summary>
        public static long PingServerICMPSingleIP(String hostName, int timeout,
            int packetSize, int n)
        {

            long retVal = -1;
            byte[] data = new byte[packetSize];

            try
            {

                Ping p = new Ping();
                long sumRTT = 0;
                int countRTT = 0;

                for (int i = 0; i < n; i++)
                {
                    PingReply reply = p.Send(hostName, timeout, data);
                    if (reply.Status == IPStatus.Success)
                    {
                        sumRTT += reply.RoundtripTime;
                        countRTT++;
                    }
                    else
                    {
                        myLog.Debug("Ping failed with:" + reply.Status);
                    }

                    // Sleeps one second between pings but not after the last, so n pings take
                    // about n-1 seconds plus their reply times.
                    if (i < (n - 1))
                    {
                        // Pause for timeout
                        Thread.Sleep(1000);
                    }
                }
                if (countRTT > 0)
                {
                    // Integer division rounds the mean down; for example, 25/2 gives 12.
                    retVal = sumRTT / countRTT;
                }
                else
                {
                    retVal = -1;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and -1 is returned instead of an exception, so callers see a
                // failure only as -1.
                myLog.Error(e.Message, e);
            }
            return retVal;
        }
    }
}
