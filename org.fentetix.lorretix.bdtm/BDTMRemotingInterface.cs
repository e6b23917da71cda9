using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using log4net;

namespace org.fentetix.lorretix.bdtm
{
	/// <summary>
	/// Finds the running BDTM service. The service takes the first free port from
	/// BDTM.DEFAULT_BDTM_SERVICE_PORT on, so the ports of that range are tried in turn.
	/// </summary>
	public class BDTMRemotingInterface
	{
		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private static BDTM myInterface = null;

		/// <summary>Makes sure the process can call out over tcp.</summary>
		internal static void ensureChannel()
		{
			if (ChannelServices.GetChannel("BDTM") == null)
				BDTMClientCallback.ensureCallbackChannel();
		}

		/// <summary>The running service; throws RemotingException when none answers.</summary>
		public static BDTM getInterface()
		{
			ensureChannel();
			lock (typeof(BDTMRemotingInterface))
			{
				if (myInterface != null && answers(myInterface))
					return myInterface;
				myInterface = null;
				for (int port = BDTM.DEFAULT_BDTM_SERVICE_PORT; port <= BDTM.DEFAULT_BDTM_SERVICE_PORT + BDTM.DEFAULT_BDTM_PORT_RANGE; port++)
				{
					BDTM candidate = (BDTM)Activator.GetObject(typeof(BDTM),
						"tcp://127.0.0.1:" + port + "/" + typeof(BDTM).Name + ".rem");
					if (answers(candidate))
					{
						myLog.Debug("BDTM service found on port " + port);
						myInterface = candidate;
						return candidate;
					}
				}
			}
			throw new RemotingException("No BDTM service answers on ports " + BDTM.DEFAULT_BDTM_SERVICE_PORT + "-" +
				(BDTM.DEFAULT_BDTM_SERVICE_PORT + BDTM.DEFAULT_BDTM_PORT_RANGE));
		}

		private static bool answers(BDTM candidate)
		{
			try
			{
				return candidate.isAlive();
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
