/*
 * Runs a WECMProxy window on its own background thread with its own message loop, and routes
 * network calls onto that thread through Control.Invoke. Initialize starts the thread. The
 * thread's run method creates the proxy and enters Application.Run, while Initialize blocks on
 * continueEvent and then checks that the proxy reports its API opened. Logon, Logoff, Shutdown and
 * GetConnectionConfigNames all go through the mywecmProxy field shared by both threads, and skip
 * the call while that field is still null. The Fire methods raise status and activity events,
 * marshalled onto a subscriber's UI thread when the handler belongs to a Control.
 */
using System;
using System.Collections.Generic;
using org.fentetix.lorretix.exceptions;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace org.fentetix.lorretix.cmm.netprov.wecm
{
    public class WirelessProvider : INetworkConnectionProvider
    {
        private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owns the proxy and its message loop; Initialize replaces it with a fresh thread when the
        /// current one has already been started.
        /// </summary>
        private Thread wecmThread;
        /// <summary>
        /// Assigned by run on wecmThread, so it stays null until that thread has started; other
        /// threads reach its methods through Invoke.
        /// </summary>
        private WECMProxy mywecmProxy;
        /// <summary>
        /// Set true only when Initialize sees the proxy's API opened; while true, a further
        /// Initialize throws AlreadyInitialized.
        /// </summary>
        private bool myInitialized;
        /// <summary>
        /// Used as the wait limit in Initialize and copied into the proxy's WECMTimeout.
        /// </summary>
        private int myTimeout;
        /// <summary>
        /// Auto-reset, so one signal releases one waiter and then clears itself; internal so other
        /// code in the assembly can signal it.
        /// </summary>
        internal AutoResetEvent continueEvent;

        public WirelessProvider()
        {
            // Created but not started; Initialize starts it.
            wecmThread = new Thread(new ThreadStart(run));
            // A background thread does not keep the process alive once the foreground threads end.
            wecmThread.IsBackground = true;
            myInitialized = false;
            continueEvent = new AutoResetEvent(false);
            myTimeout = 20000;
        }

        public int Timeout
        {
            get { return myTimeout; }
            // The value is always stored; a live, undisposed proxy gets it at once, and a proxy
            // created later picks it up in run.
            set 
            { 
                myTimeout = value;
                if ((mywecmProxy != null) && (!mywecmProxy.IsDisposed))
                {
                    myLog.Debug("Setting WECMProxy timeout to:" + value);
                    mywecmProxy.WECMTimeout = value;
                }
            }
        }

        #region INetworkConnectionProvider Members

        /// <summary>
        /// Important step 1
        /// </summary>
        /// <exception cref="NetworkProviderException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public void Initialize()
        {
            if (myInitialized) 
            {
                myLog.Debug("WECM already initialzied");
            
                throw new NetworkProviderException(NetworkProviderErrorCode.AlreadyInitialized, "Already initialized");
            }

            myLog.Debug("Starting main thread");

            // A Thread can be started only once, so a second Initialize after a failed one starts
            // a new one.
            if (wecmThread.ThreadState != System.Threading.ThreadState.Unstarted)
            {
                wecmThread = new Thread(new ThreadStart(run));
                wecmThread.IsBackground = true;
            }
            wecmThread.Start();

            // Clears a signal left over from an earlier attempt, so the wait below ends only on a
            // new one.
            continueEvent.Reset();

            // A false result is treated as a timeout and reported as WECMAPITimedOut with an empty
            // message.
            bool result = WECMProxy.FriendlyWait(myTimeout, continueEvent);

            if (!result) 
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.WECMAPITimedOut, "");
            }

            // Being signalled is not enough: the proxy must also report its API opened, or
            // Initialize fails with CoreInterfaceNotStarted.
            if (mywecmProxy.IsAPIOpened)
            {
                myInitialized = true;
            }
            else
            {
                myInitialized = false;
                throw new NetworkProviderException(NetworkProviderErrorCode.CoreInterfaceNotStarted, "Can not initialize WECM");
            }

            myLog.Debug("Finished initilization");
        }

        public void Shutdown()
        {
            if (mywecmProxy != null)
            {
                myLog.Debug("Shutting down");

                // Control.Invoke is synchronous, so the caller blocks until Shutdown has run on
                // the proxy's thread.
                mywecmProxy.Invoke(new MethodInvoker(mywecmProxy.Shutdown));


                myLog.Debug("Finished shutting down");
            }
        }

       
        /// <summary>
        /// Matches the proxy's Logon signature so that Invoke can pass the four arguments as an
        /// object array.
        /// </summary>
        public delegate void LogonInvoker(string connectionName, string userName, string password,string extraParams);

        public void Logon(string connectionName, string userName, string password,string extraParams)
        {
            try
            {
               
                // With no proxy yet, Logon returns silently, without logging on and without
                // throwing.
                if (mywecmProxy != null)
                {
                    myLog.Debug("Calling Logon");
              
                    // The array order must match the parameter order of LogonInvoker.
                    mywecmProxy.Invoke(new LogonInvoker(mywecmProxy.Logon),new object[]{connectionName,userName,password,extraParams});
                }

            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException is NetworkProviderException)
            {
                // Mono's Control.Invoke hands on the call's exception wrapped; .NET's does not.
                NetworkProviderException inner = (NetworkProviderException)e.InnerException;
                myLog.Error("Logon error NE " + inner.Code + " " + inner.ErrorMessage, inner);
                // Rethrows the unwrapped provider exception, so callers see the same exception
                // type on both runtimes; its stack trace starts here.
                throw inner;
            }
            catch (NetworkProviderException e)
            {
                myLog.Error("Logon error NE " + e.Code + " " + e.ErrorMessage, e);
                throw;
            }
            catch (Exception e)
            {
                // Non-provider exceptions are logged and handed on, as in Logoff.
                myLog.Error("Logon error ", e);
                throw;
            }

            
        }

        public void Logoff()
        {
            try
            {

                if (mywecmProxy != null)
                {
                    myLog.Debug("Calling Logoff");
                    mywecmProxy.Invoke(new MethodInvoker(mywecmProxy.Logoff));
                }

            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException is NetworkProviderException)
            {
                // Mono's Control.Invoke hands on the call's exception wrapped; .NET's does not.
                NetworkProviderException inner = (NetworkProviderException)e.InnerException;
                myLog.Error("Logoff error NE " + inner.Code + " " + inner.ErrorMessage, inner);
                throw inner;
            }
            catch (NetworkProviderException e)
            {
                myLog.Error("Logoff error NE " + e.Code + " " + e.ErrorMessage, e);
                throw;
            }
            catch (Exception e)
            {
                myLog.Error("Logoff error ", e);
                throw;
            }
        }

        private void run()
        {
            myLog.Debug("Starting message pump");
            // Creating the proxy on this thread makes this thread its owner, which the Invoke
            // calls from other threads depend on.
            mywecmProxy = new WECMProxy(this);
            mywecmProxy.WECMTimeout = myTimeout;
            
            // Blocks until the proxy form closes; until then this thread serves the marshalled
            // calls.
            Application.Run(mywecmProxy);
            myLog.Debug("Application message loop exited");
        }
        /// <summary>
        /// Invoke returns the list typed as object, which GetConnectionConfigNames casts back.
        /// </summary>
        public delegate List<NetworkProviderConfig> ConnectionNameInvoker();


        /// <summary>
        /// An example how to call functions within the proxy
        /// </summary>
        /// <returns></returns>
        public List<NetworkProviderConfig> GetConnectionConfigNames()
        {
            // Stays null when there is no proxy or the call fails; the error is logged, not
            // thrown.
            List<NetworkProviderConfig> ret = null;

            try
            {
                if (mywecmProxy != null)
                {
                    myLog.Debug("Getting Connection Config Names");

                    ret = (List<NetworkProviderConfig>)mywecmProxy.Invoke(new ConnectionNameInvoker(mywecmProxy.GetConnectionConfigNames));
                }

            }
            catch (Exception e)
            {
                myLog.Error("GetConnectionConfigNames failed. ", e);
            }
            return ret;
        }

        public event ConnectionStatusEventHandler ConnectionStatusChanged;
        public event NetworkActivityEventHandler NetworkActivityOccured;

        internal void FireConnectionStatusChangedEvent(NetworkConnectionState status, string extendedInfo)
        {

            if (ConnectionStatusChanged != null)
            {
                ConnectionProviderStatusEventArgs args = new ConnectionProviderStatusEventArgs(status, extendedInfo);

                // For a multicast delegate, Target is the target of the last handler added. That
                // one subscriber decides how the whole list runs: if a Form subscribed first and a
                // plain object last, every handler runs directly on the calling thread.
                if (ConnectionStatusChanged.Target is Control)
                {
                    Control control = ConnectionStatusChanged.Target as Control;

                    control.Invoke(ConnectionStatusChanged, this, args);
                }
                else
                    ConnectionStatusChanged(this, args);
            }
        }

        internal void FireNetworkActivityEvent()
        {
            if (NetworkActivityOccured != null)
            {
                if (NetworkActivityOccured.Target is Control)
                {
                    Control control = NetworkActivityOccured.Target as Control;

                    // Invoke runs the whole handler list on that control's thread and blocks until
                    // it finishes.
                    control.Invoke(NetworkActivityOccured);
                }
                else
                    NetworkActivityOccured();
            }
        }
        #endregion

        public override string ToString()
        {
            // A fixed display name for this provider.
            return "WECM";
        }

        #region INetworkConnectionProvider Members


        public void SetCredentials(string connectionName, string userName, string password)
        {
            
        }

        #endregion
    }
}
