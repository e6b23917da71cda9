using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

using log4net;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// This class makes no attempt to cache IP addresses.  A ping attempt
	/// is made to every single IP, an no attempt is made to determine if
	/// a particular host is multihomed.  Dependant apps should use
	/// StaticMultiIPPing if intelligence in this realm is needed.
	/// 
	/// A valid servername that should not resolve to mutli IP address would be
	/// localhost.
	/// </summary>
	public class MultiIPPing
	{
		/// <summary>
		/// Private logger instance.
		/// </summary>		
		private static readonly ILog myLog = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Signalled by the first worker that gets a reply, or by the last worker to finish when
		/// none replied. myIPCount counts the workers still running. Each call has its own event.
		/// </summary>
		private ManualResetEvent foundOne = new ManualResetEvent (false);
		private object myFirstBackResponse = null;
		private int myIPCount = 0;
		private Exception myFirstException = null;

		private MultiIPPing ()
		{
		}

		public static MultiIPPing CreatePingObject ()
		{
			return new MultiIPPing();
		}

		private delegate void PingServerDelegate(string hostName, int timeout, int packetSize, int n, ManualResetEvent call);
		
		/// <summary>
		/// Pings every resolved address at once and returns the RTT of the first one that answers,
		/// not the fastest. Each address gets n pings of packetSize bytes. Returns -1 on DNS failure
		/// or when no address answers.
		/// </summary>
		public int PingServer (string hostName, int timeout, int packetSize, int n)
		{
			int retVal = -1;

			try
			{
				myLog.Debug ("Looking up IP addresses for "+ hostName);
				IPHostEntry hostEntry = Dns.GetHostEntry (hostName);
				IPAddress [] addrs = hostEntry.AddressList;
				ManualResetEvent call = new ManualResetEvent (addrs.Length == 0);
				foundOne = call;
				this.myIPCount = addrs.Length;
				myFirstBackResponse = null;
				
				foreach (IPAddress addr in addrs)
				{
					myLog.Debug (" Found IP "+ addr.ToString () +" for "+ hostName);
					myLog.Debug ("Sending ping out to " + addr.ToString ());
				
					PingServerDelegate del = this.PingServerAsync;
					del.BeginInvoke (addr.ToString (), timeout, packetSize, n, call, null, null);
				}
				
				// If DNS returns no addresses, no worker starts and the event starts signalled.
				call.WaitOne ();
				if (myFirstBackResponse != null)
				{
					myLog.Debug("First back response is: " + myFirstBackResponse.ToString ());
				}
				else
				{
					// Reached when all workers failed with exceptions. Throwing null raises
					// NullReferenceException, which the catch below turns into -1.
					throw myFirstException;
				}
				// The stored value is a boxed long, so it must be unboxed as long before narrowing
				// to int.
				retVal = (int) (long) myFirstBackResponse;
			}
			catch (Exception e)
			{
				myLog.Error(e.ToString ());
			}

			return retVal;
		}

		private void PingServerAsync (string hostName, int timeout, int packetSize, int numberOfPings, ManualResetEvent call)
		{
			myLog.Debug("Ping server workitem executing (hostname: " + hostName + ")...");

			long averageRTT = -1;
			byte [] datagram = new byte [packetSize];

			try
			{
				Ping p = new Ping();
				long roundTrip = -1;
				
				for (int queryCount = 0; queryCount < numberOfPings; queryCount++)
				{
					PingReply pr = p.Send (hostName, timeout, datagram);
					// Only a reply that came back counts; a failed one has RoundtripTime 0.
					if (pr.Status == IPStatus.Success)
					{
						if (roundTrip == -1)
						{
							roundTrip = pr.RoundtripTime;
						}
						else
						{
							roundTrip += pr.RoundtripTime;
						}
					}

					if (queryCount < numberOfPings -1)
					{
						Thread.Sleep (timeout + 500);
					}
				}
				
				if (roundTrip >= 0)
				{
					// The sum is divided by every ping sent, not only those answered. For example,
					// replies of 40 and 60 over 2 pings give 50.
					averageRTT = roundTrip/numberOfPings;
				}

				// Only the first worker of this call with a reply publishes its average. Later
				// results, and workers with none, are discarded.
				lock (call)
				{
					if (call == foundOne && myFirstBackResponse == null && averageRTT >= 0)
					{
						myFirstBackResponse = averageRTT;
						call.Set ();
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
				myLog.Debug  (e.ToString ());
			}

			// Every worker of this call decrements, including the first one and the failed ones.
			// The last one sets the event so the caller never waits forever when all workers fail.
			lock (call)
			{
				if (call == foundOne)
				{
					this.myIPCount--;
					if (myIPCount == 0)
					{
						call.Set ();
					}
				}
			}
		}
	}
}
