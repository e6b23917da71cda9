using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using log4net;
using org.fentetix.lorretix.bdtm.BITSInterop;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>
	/// The client's end of one download job's events. It is published on the client's callback
	/// channel at a name made from the request id, so that the service needs only the id and the
	/// port to reach it, and hands every event on to the registered client.
	/// </summary>
	public class BDTMClientCallback : MarshalByRefObject, IBDTMDownloadCallback
	{
		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private static TcpChannel myChannel = null;
		private static int myPort = 0;

		private IBDTMDownloadCallback myClient = null;
		private bool myPublished = false;

		public BDTMClientCallback() {}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>The name a job's callback is published at.</summary>
		private static string uriFor(Guid requestID)
		{
			return "BDTMClientCallback_" + requestID.ToString("N") + ".rem";
		}

		/// <summary>A proxy to the callback of requestID in the client listening on port.</summary>
		internal static IBDTMDownloadCallback getRemote(int port, Guid requestID)
		{
			BDTMRemotingInterface.ensureChannel();
			return (IBDTMDownloadCallback)Activator.GetObject(typeof(IBDTMDownloadCallback),
				"tcp://127.0.0.1:" + port + "/" + uriFor(requestID));
		}

		/// <summary>Opens the process's callback channel once, on a port the system picks.</summary>
		internal static void ensureCallbackChannel()
		{
			lock (typeof(BDTMClientCallback))
			{
				if (myChannel != null)
					return;
				IDictionary properties = new Hashtable();
				properties["name"] = "BDTMClientCallback";
				properties["port"] = "0";
				properties["bindTo"] = "127.0.0.1";
				properties["rejectRemoteRequests"] = "true";
				BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
				server.TypeFilterLevel = TypeFilterLevel.Full;
				TcpChannel channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), server);
				ChannelServices.RegisterChannel(channel, false);
				string uri = ((ChannelDataStore)channel.ChannelData).ChannelUris[0];
				myPort = new Uri(uri).Port;
				myChannel = channel;
				myLog.Debug("Callback channel listens at " + uri);
			}
		}

		/// <summary>The port the service sends this process's job events to.</summary>
		public int Port
		{
			get { return myPort; }
		}

		/// <summary>Publishes this callback for requestID and hands its events to client.</summary>
		public bool registerClient(IBDTMDownloadCallback client, Guid requestID)
		{
			ensureCallbackChannel();
			myClient = client;
			RemotingServices.Marshal(this, uriFor(requestID));
			myPublished = true;
			return true;
		}

		/// <summary>Stops receiving events.</summary>
		public void disconnect()
		{
			myClient = null;
			if (myPublished)
			{
				RemotingServices.Disconnect(this);
				myPublished = false;
			}
		}

		public void OnDownloadStarted(Guid requestID)
		{
			IBDTMDownloadCallback client = myClient;
			if (client != null) client.OnDownloadStarted(requestID);
		}

		public void OnDownloadProgress(Guid requestID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal)
		{
			IBDTMDownloadCallback client = myClient;
			if (client != null) client.OnDownloadProgress(requestID, jobState, bytesTransferred, bytesTotal);
		}

		public void OnDownloadCompleted(Guid requestID)
		{
			IBDTMDownloadCallback client = myClient;
			if (client != null) client.OnDownloadCompleted(requestID);
		}

		public void OnDownloadCancelled(Guid requestID)
		{
			IBDTMDownloadCallback client = myClient;
			if (client != null) client.OnDownloadCancelled(requestID);
		}

		public void OnDownloadError(Guid requestID, BITSDownloadException downloadException)
		{
			IBDTMDownloadCallback client = myClient;
			if (client != null) client.OnDownloadError(requestID, downloadException);
		}
	}
}
