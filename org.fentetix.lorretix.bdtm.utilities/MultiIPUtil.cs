using System;
using System.Net;

namespace org.fentetix.lorretix.bdtm.utilities
{
	/// <summary>
	/// HTTP requests that try each address the server's name resolves to in turn, with the
	/// timeout and proxy settings of the update configuration.
	/// </summary>
	public class MultiIPUtil
	{
		private static int myTimeoutInterval = 100000;
		private static string myOverrideProxy = string.Empty;

		/// <summary>Timeout of one attempt, in milliseconds.</summary>
		public static int TimeoutInterval
		{
			get { return myTimeoutInterval; }
			set { myTimeoutInterval = value; }
		}

		/// <summary>A proxy address to use instead of the system's; empty for none.</summary>
		public static string OverrideProxy
		{
			get { return myOverrideProxy; }
			set { myOverrideProxy = value == null ? string.Empty : value; }
		}

		protected MultiIPUtil() {}

		/// <summary>Sends a GET, trying each address of the host until one answers.</summary>
		public WebResponse MultiIPGetResponse(string url)
		{
			return send(url, "GET");
		}

		protected WebResponse send(string url, string method)
		{
			Uri uri = new Uri(url);
			IPAddress[] addresses;
			if (uri.HostNameType == UriHostNameType.Dns && myOverrideProxy.Length == 0)
				addresses = Dns.GetHostAddresses(uri.DnsSafeHost);
			else
				addresses = new IPAddress[] { null };

			WebException last = null;
			foreach (IPAddress address in addresses)
			{
				UriBuilder target = new UriBuilder(uri);
				if (address != null)
					target.Host = address.ToString();
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target.Uri);
				request.Method = method;
				request.Timeout = myTimeoutInterval;
				request.Host = uri.Authority;
				if (myOverrideProxy.Length > 0)
					request.Proxy = new WebProxy(myOverrideProxy);
				try
				{
					return request.GetResponse();
				}
				catch (WebException e)
				{
					// A server that answered with an error status is the answer; only an
					// address that could not be reached is worth trying the next one for.
					if (e.Status == WebExceptionStatus.ProtocolError)
						throw;
					last = e;
				}
			}
			throw last;
		}
	}

	/// <summary>The MultiIPUtil that raises no events: one shared instance for plain requests.</summary>
	public class NoEventMultiIPUtil : MultiIPUtil
	{
		private static readonly NoEventMultiIPUtil myInstance = new NoEventMultiIPUtil();

		private NoEventMultiIPUtil() {}

		public static NoEventMultiIPUtil getMultiIPInstance()
		{
			return myInstance;
		}

		/// <summary>The size of the resource at url; throws when it cannot be reached.</summary>
		public static long multiIPHttpGetSize(string url)
		{
			using (WebResponse response = myInstance.send(url, "HEAD"))
			{
				return response.ContentLength;
			}
		}
	}
}
