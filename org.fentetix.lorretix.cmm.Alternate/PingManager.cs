/*
 * Traces the route to a host and then keeps pinging every hop in the background. The constructor
 * resolves the name, targets its first address and starts a background thread. That thread builds
 * Path once with FindPath, then refreshes each hop under lock(this) every two seconds until Stop
 * signals.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;

using log4net;

namespace org.fentetix.lorretix.cmm
{
	public class PingManager
	{
		/// <summary>
		/// Private logger instance.
		/// </summary>		
		private static readonly ILog myLog = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);

		private IPHostEntry myHost;

		public IPHostEntry Host
		{
			get
			{
				return this.myHost;
			}
			set
			{
				this.myHost = value;
			}
		}
		
		private string myTargetHostName;
		
		public string TargetHostName
		{
			get
			{
				return this.myTargetHostName;
			}
			set
			{
				this.myTargetHostName = value;
			}
		}
		
		private IPAddress myTargetAddress;

		public IPAddress TargetAddress
		{
			get
			{
				return this.myTargetAddress;
			}
			set
			{
				this.myTargetAddress = value;
			}
		}
		
		private AutoResetEvent myThreadLooper;
		private List<PingHost>  myPath;
		private Thread myThread;

		public List<PingHost> Path
		{
			get
			{
				return this.myPath;
			}
			set
			{
				this.myPath = value;
			}
		}

		public PingManager(string hostName)
		{
			this.myPath = new List<PingHost>();
			this.myThreadLooper = new AutoResetEvent(false);

			this.myTargetHostName = hostName;
			
			// A failed lookup throws here, and an empty address list throws ApplicationException;
			// either way no thread starts.
			IPHostEntry host = Dns.GetHostEntry( hostName );
			myHost = host;
			if( host.AddressList.Length == 0 )
			{
				throw new ApplicationException( "Does not resolve" );
			}
			this.myTargetAddress = host.AddressList[ 0 ];
			this.myThread = new Thread( new ThreadStart( this.Run ) );
			this.myThread.IsBackground = true;
			this.myThread.Start();		
		}

		private void FindPath()
		{
			Ping pingSender = new Ping();
			PingOptions pingOptions = new PingOptions();
			
			// attempt up to 29 hops
			for( int i = 1; i < 30; i++ )
			{
				PingOptions options = new PingOptions();
				// A TTL of i makes the router i hops away answer with TtlExpired, so hop 3 records
				// the third router's address.
				options.Ttl = i;

				// if reply is not from the final destination host,
				// then it will be TtlExpired
				// (this is normal)
				PingReply reply = pingSender.Send( myTargetAddress, 5000, new byte[2]{2,3}, options );
				// Every hop is recorded, timed-out ones included; HostName stays null until
				// Refresh looks it up, except for the target's.
				PingHost host = new PingHost();
				host.Hop = i;
				host.IpAddress = reply.Address;
				host.Status = reply.Status;
				myPath.Add( host );

				switch( reply.Status )
				{
					// Reaching the target ends the trace: i is set to 100, which fails the i < 30
					// test.
					case IPStatus.Success:
						myLog.Debug( i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms" );
						host.HostName = this.myTargetHostName;
					// no point in continuing because
					// we are located on the the requested destination
						i = 100;
						break;
					case IPStatus.TtlExpired:
						try
						{
							myLog.Debug( i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms" );
						}
						catch
						{
						}
						break;
					
					case IPStatus.TimeExceeded:
					case IPStatus.TimedOut:
						try
						{
							myLog.Debug( i + ":" + reply.Address.ToString() + " " + reply.RoundtripTime + "ms" );
						}
						catch
						{
						}
						break;
					// Any other status, such as an unreachable destination, also ends the trace.
					default:	
						myLog.Debug( reply.Status + "" );
						i = 100;
						break;
				}
			}
		}

		private void RefreshPathHosts()
		{
			for( int i = 0; i < this.myPath.Count; i ++ )
			{
				this.myPath[ i ].Refresh();
			}
		}

		public void Stop()
		{
			// Only signals the event. The thread stops after its current refresh pass, in which
			// each hop's ping may wait up to 6000 ms.
			myThreadLooper.Set();
		}

		private void Run()
		{
			try 
			{
				FindPath();
				for(bool keepAlive = true; keepAlive == true ; )
				{
					System.Console.WriteLine("I'm up");
					lock( this )
					{
						this.RefreshPathHosts();
					}

					// True only when Stop has signalled, so passes run two seconds apart unless
					// stopped.
					bool stop = this.myThreadLooper.WaitOne( 2000, false );
					if( stop == true )
					{
						break;
					}
				}
			}
			catch( Exception e ) 
			{
				// Any failure in tracing or refreshing ends the thread after logging, and nothing
				// restarts it.
				PingManager.myLog.Error( "Main loop failure", e );
			}
			PingManager.myLog.Debug( "Stopping ping thread" );
		}
	}
}
