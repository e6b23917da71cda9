using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

using log4net;

namespace org.fentetix.lorretix.cmm
{
  /// <summary>
  /// This class attempts to intelligently handle a multi-homed hosts
  /// by only pinging the 1 of N available IP addresses and keeping a
  /// cache of the results.
  /// </summary>
  public class StaticMultiIPPing
  {
    /// <summary>
    /// Private logger instance.
    /// </summary>		
    private static readonly ILog myLog = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// A cache of all the IP addresses that we've looked up for a particular host name, and which
    /// one of those IP addresses it has determined to be the fastest by pinging it.
    /// </summary>
    private static Hashtable myIPCache = new Hashtable ();

    /// <summary>
    /// Static-only helper; the cache is shared across the process and keyed by the upper-cased host
    /// name.
    /// </summary>
    private StaticMultiIPPing ()
    {
    }

    /// <summary>
    /// Returns the average RTT in ms, or -1. On a cache miss, the return value is the result for
    /// the fastest address, the one chosen. The packetSize and n arguments are ignored.
    /// </summary>
    public static long PingServer (string hostName, int timeout, int packetSize, int n)
    {
      long retVal = -1;

      bool retry;
      do
      {
        retry = false;
        retVal = -1;

        // The Hashtable is shared and static, and Contains, Add and Remove are not locked. Two
        // concurrent misses can both reach Add, and the second one throws for a duplicate key; the
        // catch below logs it.
        if (!myIPCache.Contains (hostName.ToUpper()))
        {
          try
          {
            myLog.Debug ("Looking up IP addresses for " + hostName);
            IPHostEntry hostEntry = Dns.GetHostEntry (hostName);
            IPAddress [] addrs = hostEntry.AddressList;

            string actualAddress = null;
            long averageRTT = long.MaxValue;
            
            foreach (IPAddress addr in addrs)
            {
              string ip = addr.ToString ();
              try
              {
                myLog.Debug (" Found IP " + ip + " for " + hostName);
                myLog.Debug ("Sending ping out to " + ip);
                retVal = PingServerICMPSingleIP (ip, timeout, 32, 1);

                // Keeps the lowest non-negative RTT. A tie keeps the earlier address.
                if (retVal >= 0 && retVal < averageRTT)
                {
                  actualAddress = ip;
                  averageRTT = retVal;
                }
              }
              catch (Exception ex)
              {
                myLog.Info("Ping " + hostName + ": Ping to " + ip + " failed.");
                myLog.Info (ex.Message);
                myLog.Debug (ex.StackTrace);
              }
            }
            
            if (actualAddress != null)
            {
              myLog.Info("Choosing " + actualAddress + " as good ping ip, with response time of " + averageRTT);
              retVal = averageRTT;
              myIPCache.Add (hostName.ToUpper(), actualAddress);
            }
            else
            {
              // Nothing is cached, so the next call does the DNS lookup and pings all addresses
              // again.
              myLog.Warn("Ping could not find a good IP address resolved from " + hostName);
            }
          }
          catch (Exception e)
          {
            myLog.Info ("Ping " + hostName + ": DNS lookup for host failed.");
            myLog.Info (e.Message);
            myLog.Debug (e.StackTrace);
          }
        }
        else
        {
          try
          {
            // We have a good IP address to ping.
            // NOTE: This is subject to change if the IP address goes bad, like when
            // our network has been interrupted.  So we need to check if that's the case
            // and pull it out of the cache.
            string goodIP = myIPCache[hostName.ToUpper()] as string;
            retVal = PingServerICMPSingleIP(goodIP, timeout, 32, 1);
            // A failed cached address is dropped and the loop retries with a fresh lookup. The
            // retry goes through the miss branch, which never sets retry, so there is at most one
            // extra pass.
            if (retVal == -1)
            {
              myLog.Error("Ping to known good IP address failed.");
              myIPCache.Remove(hostName.ToUpper());
              retry = true;
            }
          }
          catch (Exception x)
          {
            myLog.Error("Ping to known good IP address failed.");
            myLog.Error(x.Message, x);
            myIPCache.Remove(hostName.ToUpper());
            retry = true;
          }
        }
      } while (retry);

      return retVal;
    }

    /// <summary>
    /// Sends n pings 1 s apart and averages only the successful replies. For example, 30 ms and 50
    /// ms plus one timeout give 40. Returns -1 when nothing answers or Send throws.
    /// </summary>
    public static long PingServerICMPSingleIP (string hostName, int timeout, int packetSize, int n)
    {
      long retVal = -1;
      byte [] datagram = new byte [packetSize];
      
      try
      {
        Ping p = new Ping ();
        long roundTrip = 0;
        int replyCount = 0;
        int queryCount = 0;
        
        for (; queryCount < n; queryCount++)
        {
          PingReply pr = p.Send (hostName, timeout, datagram);
					
          if (pr.Status == IPStatus.Success)
          {
            roundTrip += pr.RoundtripTime;
            replyCount ++;
          }
          else
          {
            myLog.Debug ("Ping failed with:" + pr.Status);
          }
					
          if (queryCount < n -1)
          {
            Thread.Sleep (1000);
          }

        }
				
        if (replyCount > 0)
        {
          retVal = roundTrip/replyCount;
        }
        else
        {
          retVal = -1;
        }
      }
      catch (Exception exp)
      {
        myLog.Error (exp.Message, exp);
      }

      return retVal;
    }
  }
}
