/*
 * Records one host on a network path (address, name, hop number) and the result of its latest
 * ping. Refresh looks up the host name by reverse DNS on first use, then pings the address once
 * with a 6000 ms timeout and stores the round-trip time and status.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
namespace org.fentetix.lorretix.cmm
{
	public class PingHost
	{
		private IPAddress myIpAddress;

		public IPAddress IpAddress
		{
			get
			{
				return this.myIpAddress;
			}
			set
			{
				this.myIpAddress = value;
			}
		}

		private string myHostName;

		public string HostName
		{
			get
			{
				return this.myHostName;
			}
			set
			{
				this.myHostName = value;
			}
		}
		
		
		private int myHop;

		public int Hop
		{
			get
			{
				return this.myHop;
			}
			set
			{
				this.myHop = value;
			}
		}

		private long myRTT;

		public long RTT
		{
			get
			{
				return this.myRTT;
			}
			set
			{
				this.myRTT = value;
			}
		}

		private IPStatus myStatus;

		public IPStatus Status 
		{
			get
			{
				return this.myStatus;
			}
			set
			{
				this.myStatus = value;
			}
		}

		public void Refresh()
		{
			if( this.myHostName == null ) 
			{
				this.GetHostName();
			}
			try
			{
				Ping p = new Ping();
				PingReply reply = p.Send(this.myIpAddress,6000);
				this.myRTT = reply.RoundtripTime;
				this.myStatus = reply.Status;
			}
			catch( Exception )
			{
				// Any exception, including one from a null address, leaves RTT at -1 and Status
				// Unknown, unlike a failed reply, whose RoundtripTime is 0.
				this.myRTT = -1;
				this.myStatus = IPStatus.Unknown;
			}
		}

		private void GetHostName()
		{
			IPHostEntry host;
			try 
			{
				host = Dns.GetHostEntry( this.myIpAddress );
				System.Console.WriteLine("Hostname:" + this.myIpAddress.ToString() + " " + host.HostName );
				if( host.HostName == null )
				{
					// Falls back to the address text when the lookup gives no name, so HostName is
					// not null after the first Refresh.
					this.myHostName = this.myIpAddress.ToString();
				}
				else
				{
					this.myHostName = host.HostName;
				}
			}
			catch( Exception )
			{
				// If the lookup throws, the name is the address text, or "No Reply" when no
				// address was ever set.
				if( this.myIpAddress == null ) 
				{
					this.myHostName = "No Reply";
				}
				else 
				{
					this.myHostName = this.myIpAddress.ToString();
				}
			}
		}
	}
}
