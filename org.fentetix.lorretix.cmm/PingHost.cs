/*
 * Represents one hop on a network path: its address, host name, hop number, last round-trip time
 * and ping status. Refresh resolves the host name once, on first use, then pings the address and
 * stores the result. Any ping failure becomes RTT -1 and status Unknown instead of an exception.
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
            get { return myIpAddress; }
            set { myIpAddress = value; }
        }

        private string myHostName;
        public string HostName
        {
            get { return myHostName; }
            set { myHostName = value; }
        }

        private int myHop;
        public int Hop
        {
            get { return myHop; }
            set { myHop = value; }
        }

        private long myRTT;
        public long RTT
        {
            get { return myRTT; }
            set { myRTT = value; }
        }

        private IPStatus myStatus;

        public IPStatus Status
        {
            get { return myStatus; }
            set { myStatus = value; }
        }


        /// <summary>
        /// refresh ping data
        /// </summary>
        public void Refresh()
        {
            // The name lookup runs only while HostName is null, so a name set by the caller or
            // found earlier is kept.
            if (myHostName == null)
            { GetHostName(); }
            try
            {
                Ping p = new Ping();
                // Waits up to 6000 ms for a single echo reply. A null address makes Send throw,
                // and the catch below handles it.
                PingReply r = p.Send(myIpAddress, 6000);
                this.myRTT = r.RoundtripTime;
                this.myStatus = r.Status;
            }
            catch (Exception)
            {
                this.myRTT = -1;
                this.myStatus = IPStatus.Unknown;
            }
        }
        private void GetHostName()
        {
            try
            {
                // Reverse DNS lookup of the address. If it fails, the address text becomes the
                // name, or "No Reply" when the hop has no address.
                IPHostEntry h = Dns.GetHostEntry(this.myIpAddress);
                Console.WriteLine("Hostname:" + myIpAddress.ToString() + " " + h.HostName);
                if (h.HostName == null)
                {
                    myHostName = myIpAddress.ToString();
                }
                else
                {
                    this.myHostName = h.HostName;
                }
            }
            catch (Exception)
            {
                if (myIpAddress == null)
                {
                    myHostName = "No Reply";
                }
                else
                {
                    this.myHostName = myIpAddress.ToString();
                }
            }

        }
    }
}
