/*
 * Drives a native wireless connection API (WECMAPI) from a hidden window. eOpenApi is given this
 * window's handle, and replies come back to DefWndProc, which stores them in shared message
 * fields, sets an AutoResetEvent and forwards status events to the WirelessProvider. Each public
 * operation makes a native call, checks its immediate return code, then waits in FriendlyWait for
 * the matching reply or for myWECMTimeout to pass. A reply code other than eOK becomes a
 * NetworkProviderException. On Load the API is opened, Reset brings the service to a known state,
 * and the provider's continueEvent releases whoever waits for start-up. Shutdown closes the API
 * and ends the thread's message loop.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using log4net;
using org.fentetix.lorretix.exceptions;
using NetworkProviderException=org.fentetix.lorretix.exceptions.NetworkProviderException;

#endregion

namespace org.fentetix.lorretix.cmm.netprov.wecm
{
    /// <summary>
    /// A borderless, minimized 1x1 form kept out of the taskbar, so it has a window handle and
    /// message loop but is not seen. The calls that wait are meant to run on the thread that owns
    /// the window, where FriendlyWait's message pumping lets DefWndProc deliver the replies they
    /// wait for.
    /// </summary>
    internal class WECMProxy : Form
    {
        /// <summary>
        /// Only ever set to false here. When true, Initialize shows the otherwise hidden form.
        /// </summary>
        private bool myDebug;
        private static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled through the ref argument of eOpenInterface and then passed to
        /// eSetActiveInterface. It stays 0 until an open call writes it.
        /// </summary>
        private int myInterfaceHandle;
        private WirelessProvider myWirelessProvider;

        /// <summary>
        /// True only when the latest eOpenApi call returned 0. GetConnectionConfigNames refuses to
        /// run while it is false.
        /// </summary>
        private bool myIsAPIOpened;

        public bool IsAPIOpened
        {
            get { return myIsAPIOpened; }
        }

        /// <summary>
        /// Set to true in Initialize before Reset runs. When true, Logoff leaves interfaces open,
        /// and Reset waits for a shutdown message after closing interfaces.
        /// </summary>
        private bool myUseDefaultApi;
        /// <summary>
        /// Timeout in milliseconds for every FriendlyWait in this class. It is public as well as
        /// behind WECMTimeout, so writing it directly skips the property's debug log line.
        /// </summary>
        public int myWECMTimeout;
        /// <summary>
        /// Shared by open, close and set-active replies. DefWndProc stores each of them in
        /// myInterfaceMessage before setting this event, so after a wake the field holds the latest
        /// reply of any of these three kinds.
        /// </summary>
        private AutoResetEvent myInterfaceEvent;
        private WECMAPI.ART_API_MESSAGE myInterfaceMessage;
        /// <summary>
        /// Set for both logon and logoff replies; myLogonMessage holds whichever of the two arrived
        /// last.
        /// </summary>
        private AutoResetEvent myLogonEvent;
        private AutoResetEvent myShutdownEvent;
        /// <summary>
        /// Set on every connection-info reply, whatever its rc. myConnectionState is only updated
        /// when rc is eOK.
        /// </summary>
        private AutoResetEvent myConnectionStatusEvent;
        private WECMAPI.ART_API_MESSAGE myLogonMessage;
        private WECMAPI.eConnInfo myConnectionState;
        /// <summary>
        /// Set by the shutdown message together with myShutdownEvent. Reset counts a shutdown as
        /// graceful only when the wait succeeded and this flag is true.
        /// </summary>
        private bool myShutdown;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// All events start unsignaled and the timeout starts at 15000 ms. The native API is not
        /// opened here; WECMProxy_Load does that when the form loads.
        /// </summary>
        public WECMProxy(WirelessProvider wirelessProvider)
        {
            // 
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            myIsAPIOpened = false;

            myDebug = false;
            myInterfaceHandle = 0;
            myWirelessProvider = wirelessProvider;
            myInterfaceEvent = new AutoResetEvent(false);
            myLogonEvent = new AutoResetEvent(false);
            myConnectionStatusEvent = new AutoResetEvent(false);
            myShutdownEvent = new AutoResetEvent(false);
            myWECMTimeout = 15000; //15 seconds
        }

        /// <summary>
        /// No range check is made. With 0 or a negative value, FriendlyWait's loop never runs, so
        /// every wait returns false at once and each operation fails with ExecutionTimeout even
        /// when its reply has already arrived.
        /// </summary>
        public int WECMTimeout
        {
            get { return myWECMTimeout; }
            set
            {
                myLog.Debug("Setting timeout to:" + value);
                myWECMTimeout = value;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1, 1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WECMProxy";
            this.ShowInTaskbar = false;
            this.Text = "WECMProxy";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.WECMProxy_Load);
        }

        #endregion

        /// <summary>
        /// Start-up failures are only logged. continueEvent is set on both the success path (inside
        /// Initialize) and the failure path, so a thread waiting on it is released either way and
        /// must look at IsAPIOpened or later errors to tell the two apart.
        /// </summary>
        private void WECMProxy_Load(object sender, EventArgs e)
        {
            try
            {
                // Cleared before the attempt so that a failed open never leaves a stale true.
                myIsAPIOpened = false;
                Initialize();
            }
            catch (Exception err)
            {
                myLog.Error(err.Message, err);
                myWirelessProvider.continueEvent.Set();
            }
        }

        /// <summary>
        /// Opens the API against this window's handle, records whether that worked, then runs
        /// Reset. Reset may call Initialize again from its LOGGED_ON/LOGGING_ON branch, so this can
        /// recurse while the service keeps reporting one of those states. If Reset throws,
        /// continueEvent is not set here and the exception goes on to the Load handler.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (myDebug)
                    Show();
                int refValue = 0;
                // refValue is passed by ref and is not read afterwards.
                int result = WECMAPI.eOpenApi(Handle, ref refValue);
                myLog.Debug("eOpenAPI returned:" + result.ToString());
                // Any nonzero code counts as failure, but Reset still runs on both paths.
                if (result != 0)
                    myIsAPIOpened = false;
                else
                    myIsAPIOpened = true;

                // Must be set before Reset, because Reset and the Logoff it may call branch on
                // this flag.
                myUseDefaultApi = true;
                Reset();

                // Reached only when Reset returned without throwing.
                myWirelessProvider.continueEvent.Set();
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region Helper Methods

        /// <summary>
        /// A BSTR read back keeps its full allocated length, so the NULs and the space padding of
        /// the preallocated buffer come back too. For example "A,B\0\0   " becomes "A,B". Spaces
        /// next to commas inside the text are kept.
        /// </summary>
        private static string CleanUpBstr(string str)
        {
            return str.Replace("\0", "").Trim();
        }

        /// <summary>
        /// Gets the handles of the interfaces that are now open, in the order of the ten slots,
        /// skipping zero slots, so there are at most ten. The return code of
        /// eGetAllInterfaceHandles is not checked; the list is built only from the nonzero values
        /// found in the block. Errors are logged and the handles gathered so far are returned, and
        /// the unmanaged block is always freed.
        /// </summary>
        private ArrayList GetOpenInterfaces()
        {
            int result;
            int arrayCount = 10;
            ArrayList openInterfaces = new ArrayList();
            IntPtr handles = new IntPtr();
            try
            {
                handles =
                    Marshal.AllocHGlobal(Marshal.SizeOf(typeof (WECMAPI.GET_10_INTERFACE_HANDLES)));
                // Writes a default struct into the new block so every slot reads 0 unless the
                // native call fills it.
                Marshal.StructureToPtr(new WECMAPI.GET_10_INTERFACE_HANDLES(), handles, true);
                // arrayCount is passed by ref and is not read after the call.
                result = WECMAPI.eGetAllInterfaceHandles(ref arrayCount, handles);

                WECMAPI.GET_10_INTERFACE_HANDLES interfaceHandles = (WECMAPI.GET_10_INTERFACE_HANDLES) Marshal.PtrToStructure(handles, typeof (WECMAPI.GET_10_INTERFACE_HANDLES));

                // Zero marks an empty slot. The handles are stored boxed as int, and
                // CloseAllInterfaces unboxes them as int.
                if (interfaceHandles.handle1 != 0) openInterfaces.Add(interfaceHandles.handle1);
                if (interfaceHandles.handle2 != 0) openInterfaces.Add(interfaceHandles.handle2);
                if (interfaceHandles.handle3 != 0) openInterfaces.Add(interfaceHandles.handle3);
                if (interfaceHandles.handle4 != 0) openInterfaces.Add(interfaceHandles.handle4);
                if (interfaceHandles.handle5 != 0) openInterfaces.Add(interfaceHandles.handle5);
                if (interfaceHandles.handle6 != 0) openInterfaces.Add(interfaceHandles.handle6);
                if (interfaceHandles.handle7 != 0) openInterfaces.Add(interfaceHandles.handle7);
                if (interfaceHandles.handle8 != 0) openInterfaces.Add(interfaceHandles.handle8);
                if (interfaceHandles.handle9 != 0) openInterfaces.Add(interfaceHandles.handle9);
                if (interfaceHandles.handle10 != 0) openInterfaces.Add(interfaceHandles.handle10);
            }
            catch(Exception e)
            {
                myLog.Error("Error getting interfaces",e);
            }
            finally
            {
                Marshal.FreeHGlobal(handles);
            }
            return openInterfaces;
        }

        /// <summary>
        /// Uses a 1024-space BSTR as the output buffer for the connection's comma-separated
        /// interface names, then returns the first name. For example "A,B" gives "A". A nonzero
        /// code becomes ConnectionError named after the eRC value, without the mapping in
        /// GetNetworkProviderException.
        /// </summary>
        private string GetDefaultInterfaceNameForConnection(string connectionName)
        {
            String interfaceChoices = new string(' ', 1024);
            IntPtr interfaceChoicesPtr = Marshal.StringToBSTR(interfaceChoices);
            IntPtr connectionNamePtr = Marshal.StringToBSTR(connectionName);
            int result = WECMAPI.eGetInterfaceNames(connectionNamePtr, interfaceChoicesPtr, 1024);
            if (result != 0)
            {
                // Both BSTRs are freed before the throw, because the normal free calls below are
                // skipped on this path.
                Marshal.FreeBSTR(interfaceChoicesPtr);
                Marshal.FreeBSTR(connectionNamePtr);
                NetworkProviderException exception = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, ((WECMAPI.eRC)(result)).ToString());
                throw exception;
            }
            interfaceChoices = Marshal.PtrToStringBSTR(interfaceChoicesPtr);
            Marshal.FreeBSTR(interfaceChoicesPtr);
            Marshal.FreeBSTR(connectionNamePtr);
            interfaceChoices = CleanUpBstr(interfaceChoices);
            string[] interfaceChoiceList = interfaceChoices.Split(',');

            if (interfaceChoiceList.Length == 0)
            {
                NetworkProviderException exception = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, "No interface found for connection");
                throw exception;
            }
            // pop the first avaiable interface

            string firstMatch=interfaceChoiceList[0];


            return firstMatch;
        }

        /// <summary>
        /// Polls the event in 50 ms slices and calls Application.DoEvents between them. On the
        /// window's thread that lets DefWndProc run and set the event, which a single blocking wait
        /// would prevent. Returns true as soon as the event is signaled and false once the time
        /// runs out. With the default 15000 ms, that is about 300 slices at most.
        /// </summary>
        public static bool FriendlyWait(int milliseconds, AutoResetEvent theEvent)
        {
            DateTime start = DateTime.Now;

            // The elapsed time is checked only between slices, so a timeout can end up to one
            // slice plus the DoEvents time late.
            while ((DateTime.Now - start).TotalMilliseconds < milliseconds)
            {
                // A successful wait on an AutoResetEvent also resets it, so one signal satisfies
                // only one wait.
                if (theEvent.WaitOne(50, true))
                    return true;
                Application.DoEvents();
            }
            return false;
        }

        #endregion


        /// <summary>
        /// Opens the interface and logs on. A NetworkProviderException is logged, followed by a
        /// Logoff, and then reaches the caller. That Logoff can itself throw, for example on a
        /// timeout.
        /// </summary>
        public void Logon_new(string connectionName, string userName, string password, string extraParams)
        {
            try
            {
                // The interface must be open and active before LogonInterface, which waits only
                // for the logon reply.
                OpenInterface(connectionName);
                LogonInterface(connectionName, userName, password, extraParams);
            } catch(NetworkProviderException ex)
            {
                myLog.Error(ex.Code+ex.ErrorMessage, ex);
                Logoff();
                throw;
            }
            finally{
                
            }
        }

        /// <summary>
        /// Looks up the connection's first interface, opens it and makes it active, waiting for a
        /// reply after each call. Unlike Logon, eErrAlreadyConnected from eOpenInterface is not
        /// accepted; GetNetworkProviderException turns it into AlreadyConnecting and it is thrown.
        /// </summary>
        private void OpenInterface(string connName)
        {
          
            string interfaceName = GetDefaultInterfaceNameForConnection(connName);
            int result;
            
            IntPtr ifName = Marshal.StringToBSTR(interfaceName);
            // The new handle comes back through the ref argument into myInterfaceHandle.
            result = WECMAPI.eOpenInterface(ifName, null, ref myInterfaceHandle);
            Marshal.FreeBSTR(ifName);
            myLog.Debug("eOpenInterface returned:" + result.ToString());
            if (result!= 0)
            {
                NetworkProviderException exception = GetNetworkProviderException(result);
                throw exception;
            }
            
            // Clears any leftover signal before waiting, so that an earlier reply that set the
            // event is not taken as this open's reply.
            myInterfaceEvent.Reset();
            bool waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
            if (!waitResult)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
            }
            // DefWndProc also writes close and set-active replies into myInterfaceMessage, so this
            // reads the latest reply of those kinds.
            if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myInterfaceMessage.rc.ToString());
            }
            // Cleared before eSetActiveInterface, so the wait below can only be satisfied by a
            // signal that arrives after this point.
            myInterfaceEvent.Reset();
            result = WECMAPI.eSetActiveInterface(myInterfaceHandle);
            myLog.Debug("eSetActiveInterface returned:" + result.ToString());
            if (result!=0)
            {
                NetworkProviderException exception = GetNetworkProviderException(result);
                throw exception;
            }
            waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
            if (!waitResult)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
            }
            if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myInterfaceMessage.rc.ToString());
            }

        }

        /// <summary>
        /// Sends the logon with four BSTR arguments, frees them at once, and then waits on
        /// myLogonEvent. Both a nonzero immediate code and a non-OK reply throw ConnectionError
        /// named after the eRC value. Logon instead maps reply codes through
        /// GetNetworkProviderException.
        /// </summary>
        private void LogonInterface(string connectionName, string userName, string password, string extraParams)
        {
            int result;
            IntPtr connectionNamePtr;
            IntPtr userNamePtr;
            IntPtr passwordPtr;
            IntPtr extraParamsPtr;
            // Passed to eLogon unchanged.
            string extraParamsFinal= extraParams;
            
            connectionNamePtr = Marshal.StringToBSTR(connectionName);
            userNamePtr = Marshal.StringToBSTR(userName);
            passwordPtr = Marshal.StringToBSTR(password);
            extraParamsPtr = Marshal.StringToBSTR(extraParamsFinal);
            result = WECMAPI.eLogon(connectionNamePtr, userNamePtr, passwordPtr, extraParamsPtr);
            Marshal.FreeBSTR(connectionNamePtr);
            Marshal.FreeBSTR(userNamePtr);
            Marshal.FreeBSTR(passwordPtr);
            Marshal.FreeBSTR(extraParamsPtr);
            myLog.Debug("eLogon returned:" + result.ToString());
            if (result != 0)
            {
                NetworkProviderException exception = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, ((WECMAPI.eRC)(result)).ToString());
                throw exception;
            }
            myLogonEvent.Reset();
            bool waitResult = FriendlyWait(myWECMTimeout, myLogonEvent);
            if (!waitResult)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
            }
            if (myLogonMessage.rc != WECMAPI.eRC.eOK)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myLogonMessage.rc.ToString());
            }

        }

        /// <summary>
        /// Tries each of the connection's interfaces in list order. A name is skipped when its open
        /// call fails at once, times out, or replies non-OK. The first one that opens is made
        /// active and the method returns. A failure while making it active throws, and when no name
        /// opens the method throws ExecutionTimeout.
        /// </summary>
        private void OpenConnectionInterface(string connectionName)
        {
            string interfaceNames = null;
            interfaceNames = "                                                                                         ";
            IntPtr interfaceChoicesPtr = Marshal.StringToBSTR(interfaceNames);
            IntPtr connectionNamePtr = Marshal.StringToBSTR(connectionName);
            // The capacity passed is the length of the space-filled literal above it.
            int result = WECMAPI.eGetInterfaceNames(connectionNamePtr, interfaceChoicesPtr, interfaceNames.Length);
            try
            {
                // If reading the buffer back throws, the error is swallowed and interfaceNames
                // keeps the space-filled literal.
                interfaceNames = CleanUpBstr(Marshal.PtrToStringAuto(interfaceChoicesPtr));
            }
            catch
            {
            }
            Marshal.FreeBSTR(interfaceChoicesPtr);
            Marshal.FreeBSTR(connectionNamePtr);
            // The result is checked only after both BSTRs are freed, so the throw leaks neither.
            if (result != 0)
            {
                NetworkProviderException exception = GetNetworkProviderException(result);
                throw exception;
            }

            string[] interfaceList = interfaceNames.Split(',');
            for (int i = 0; i < interfaceList.Length; i++)
            {
                int result2;
                // Set to a non-OK code before each attempt. It is read only after a successful
                // wait, by which time DefWndProc has written the new reply over it.
                myInterfaceMessage.rc = WECMAPI.eRC.eErrNotSupported;
                IntPtr interfaceNamePtr = Marshal.StringToBSTR(interfaceList[i]);
                result2 = WECMAPI.eOpenInterface(interfaceNamePtr, null, ref myInterfaceHandle);
                Marshal.FreeBSTR(interfaceNamePtr);
                myLog.Debug("eOpenInterface returned:" + result2 + " for " + interfaceList[i]);
                if(result2 != 0)
                {
                    // A name whose open call fails at once is skipped without waiting.
                    continue;
                }
                myInterfaceEvent.Reset();
                bool waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
                
                if (!waitResult)
                {
                    // On a timeout the name is only logged and the loop goes on to the next one.
                    myLog.Error("eOpenInterface timedout for " + interfaceList[i]);
                }
                else
                {
                    if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
                    {
                        myLog.Debug("eOpenInterface message:" + myInterfaceMessage.rc + " for " + interfaceList[i]);
                    }
                    else
                    {
                        myInterfaceEvent.Reset();
                        // Reuses the outer result variable, so the list lookup's code is
                        // overwritten from here on.
                        result = WECMAPI.eSetActiveInterface(myInterfaceHandle);
                        myLog.Debug("eSetActiveInterface returned:" + result.ToString());
                        if (result != 0)
                        {
                            NetworkProviderException exception = GetNetworkProviderException(result);
                            throw exception;
                        }
                        waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
                        if (!waitResult)
                        {
                            throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
                        }
                        if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
                        {
                            throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myInterfaceMessage.rc.ToString());
                        }
                        return;
                    }
                }
            }
            // Reached when the list has been tried in full without a successful open, including
            // when it held a single name.
            throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
        }

        /// <summary>
        /// Looks up the connection's first interface, opens it, makes it active, then logs on,
        /// waiting on the window reply after each step. eErrAlreadyConnected from eOpenInterface (mapped
        /// to AlreadyConnecting below) is accepted and skips the open wait, since no open reply is
        /// expected then. A failure at any step throws a NetworkProviderException and leaves
        /// earlier steps in place.
        /// </summary>
        public void Logon(string connectionName, string userName, string password, string extraParams)
        {
            string interfaceName = GetDefaultInterfaceNameForConnection(connectionName);
            int result;
            IntPtr ifName = Marshal.StringToBSTR(interfaceName);
            result = WECMAPI.eOpenInterface(ifName, null, ref myInterfaceHandle);
            Marshal.FreeBSTR(ifName);
            myLog.Debug("eOpenInterface returned:" + result.ToString());
            // eErrAlreadyConnected is allowed through here; every other nonzero code is turned into a
            // NetworkProviderException.
            if (result != 0 && result != (int)WECMAPI.eRC.eErrAlreadyConnected)
            {
                NetworkProviderException exception = GetNetworkProviderException(result);

                throw exception;
            }
            if (result != (int)WECMAPI.eRC.eErrAlreadyConnected)
            {
                myInterfaceEvent.Reset();
                bool waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
                if (!waitResult)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
                }
                if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myInterfaceMessage.rc.ToString());
                }
            }
            // Cleared before eSetActiveInterface, so the wait below can only be satisfied by a
            // signal that arrives after this point.
            myInterfaceEvent.Reset();
            result = WECMAPI.eSetActiveInterface(myInterfaceHandle);
            myLog.Debug("eSetActiveInterface returned:" + result.ToString());
            if (result != 0)
            {
                NetworkProviderException exception = GetNetworkProviderException(result);

                throw exception;
            }
            {
                bool waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
                if (!waitResult)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
                }
                if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, myInterfaceMessage.rc.ToString());
                }
            }

            string finalParams = extraParams;

            IntPtr connectionNamePtr;
            IntPtr userNamePtr;
            IntPtr passwordPtr;
            IntPtr extraParamsPtr;
            
            connectionNamePtr = Marshal.StringToBSTR(connectionName);
            userNamePtr = Marshal.StringToBSTR(userName);
            passwordPtr = Marshal.StringToBSTR(password);
            extraParamsPtr = Marshal.StringToBSTR(finalParams);
            result = WECMAPI.eLogon(connectionNamePtr, userNamePtr, passwordPtr, extraParamsPtr);
            Marshal.FreeBSTR(connectionNamePtr);
            Marshal.FreeBSTR(userNamePtr);
            Marshal.FreeBSTR(passwordPtr);
            Marshal.FreeBSTR(extraParamsPtr);
            myLog.Debug("eLogon returned:" + result.ToString());
            if (result != 0)
            {
                // An immediate eLogon failure is always ConnectionError with the eRC name, without
                // the mapping used for the reply below.
                NetworkProviderException exception = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, ((WECMAPI.eRC)(result)).ToString());
                throw exception;
            }
            myLogonEvent.Reset();
            bool waitResult2 = FriendlyWait(myWECMTimeout, myLogonEvent);
            if (!waitResult2)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
            }
            if (myLogonMessage.rc != WECMAPI.eRC.eOK)
            {
                // The reply code is mapped. For example, eErrPassword becomes NotConnected and
                // eErrAccountUnknown becomes CurrentlyUnableToExecute.
                throw GetNetworkProviderException((int) myLogonMessage.rc);
            }
        }

        /// <summary>
        /// Queries the connection state and brings the service back to a logged-off, freshly opened
        /// state. A return of eErrCoreNotStarted closes and reopens the API
        /// once.
        /// CONNECTED_OFF_NETWORK and LOGGING_OFF close all interfaces. LOGGED_ON and LOGGING_ON
        /// force a logoff, wait for the shutdown message, then reopen the API. Any other state
        /// returns with nothing changed.
        /// </summary>
        public void Reset()
        {
            try
            {
                myLog.Debug("Resetting");
                // DefWndProc stores a state only from an eOK connection-info reply. Presetting
                // UNKNOWN means a failed reply leaves UNKNOWN, and the check below then throws.
                myConnectionState = WECMAPI.eConnInfo.UNKNOWN;
                int resultCode = WECMAPI.eGetConnectionInfo();
                // Nonzero codes other than eErrCoreNotStarted get no special handling, and the
                // method still waits for a connection-info reply.
                if (resultCode != 0)
                {
                    if (resultCode == (int)WECMAPI.eRC.eErrCoreNotStarted)
                    {
                        myLog.Debug("Core not started.  Closing API and initializing");
                        WECMAPI.eCloseApi();
                        // The API is opened again here, not through Initialize, whose Reset would
                        // query the state again and could reopen without end.
                        int refValue = 0;
                        // Success is recorded only when the reopen returns 0. The connection state
                        // is not queried again on this path.
                        myIsAPIOpened = (WECMAPI.eOpenApi(Handle, ref refValue) == 0);
                        return;
                    }
                }

                myConnectionStatusEvent.Reset();
                bool waitResult = FriendlyWait(myWECMTimeout, myConnectionStatusEvent);
                if (!waitResult)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
                }
                if (myConnectionState == WECMAPI.eConnInfo.UNKNOWN)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, "Unable to determine connection state");
                }
                if ((myConnectionState == WECMAPI.eConnInfo.CONNECTED_OFF_NETWORK)
                    || (myConnectionState == WECMAPI.eConnInfo.LOGGING_OFF))
                {
                    myLog.Debug("Closing interfaces in reset because logged off.");
                    int interfacesCount = 0;
                    // The flag and the event are cleared before closing, so only a shutdown
                    // message arriving after this point counts.
                    myShutdown = false;
                    myShutdownEvent.Reset();
                    // A close failure or timeout throws from CloseAllInterfaces and is logged and
                    // rethrown by the catch below.
                    interfacesCount = CloseAllInterfaces();
                    // When no interface was open, for example a count of 0, there is nothing to
                    // wait for and the method returns at once.
                    if ((interfacesCount > 0) && (myUseDefaultApi))
                    {
                        myLog.Debug("Waiting for artcore to end");
                        waitResult = FriendlyWait(myWECMTimeout, myShutdownEvent);
                        // In this branch a missed shutdown is only logged, whereas the LOGGED_ON
                        // branch below may throw.
                        if (!(waitResult && myShutdown))
                        {
                            myLog.Error("Looks like artcore did not shutdown gracefully");
                        }
                    }
                    return;
                }

                if ((myConnectionState == WECMAPI.eConnInfo.LOGGED_ON) || (myConnectionState == WECMAPI.eConnInfo.LOGGING_ON))
                {
                    myShutdown = false;
                    myShutdownEvent.Reset();
                    // The forced logoff swallows its own errors. Because myUseDefaultApi is true
                    // after Initialize, it also leaves the interfaces open.
                    Logoff(true);
                    waitResult = FriendlyWait(myWECMTimeout, myShutdownEvent);
                    if (!(waitResult && myShutdown))
                    {
                        myLog.Error("Looks like artcore did not shutdown gracefully");
                        resultCode = WECMAPI.eGetConnectionInfo();
                        // A missed shutdown is tolerated only if the service now reports eErrCoreNotStarted or eErrNotInitialized on
                        // a new state query. Any other code is treated as a timeout.
                        if ((resultCode != (int)WECMAPI.eRC.eErrCoreNotStarted) && (resultCode != (int)WECMAPI.eRC.eErrNotInitialized))
                        {
                            throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");

                        }
                    }
                    WECMAPI.eCloseApi();
                    // Blocks for 1.5 s without pumping messages, so window replies are not handled
                    // during this pause.
                    Thread.Sleep(1500);
                    // Initialize reopens the API, runs Reset again against the new state, and sets
                    // continueEvent once more.
                    Initialize();

                    return;
                }
            }
            catch (Exception e)
            {
                myLog.Error("Error in reset", e);
                // The bare throw keeps the original exception and its stack for the caller.
                throw;
            }
        }

        /// <summary>
        /// The non-forced form: any error or timeout reaches the caller.
        /// </summary>
        public void Logoff()
        {
            Logoff(false);
        }

        /// <summary>
        /// Sends eLogoff and waits for the logoff reply on myLogonEvent. Errors from the call or
        /// the reply, and a timeout, throw. With force, every exception is swallowed. Interfaces are
        /// closed afterwards only when myUseDefaultApi is false.
        /// </summary>
        public void Logoff(bool force)
        {
            int result;
            try
            {
                // Cleared before eLogoff is called, so a reply can arrive during the call itself
                // and still be seen by the wait.
                myLogonEvent.Reset();
                result = WECMAPI.eLogoff();
                myLog.Debug("eLogoff returned:" + result.ToString());
                if (result != 0)
                {
                    throw GetNetworkProviderException(result);
                }
                bool waitResult = FriendlyWait(myWECMTimeout, myLogonEvent);
                if (!waitResult)
                {
                    throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
                }
                // DefWndProc reports an eErrNoActiveInterface logoff to the provider as LOGOFF_OK,
                // but here it is still non-OK. Unless forced, it throws TransientUnableToExecute.
                if (myLogonMessage.rc != WECMAPI.eRC.eOK)
                {
                    throw GetNetworkProviderException((int) myLogonMessage.rc);
                }
            }
            catch
            {
                if (!force) throw;
            }

            if (!myUseDefaultApi)
            {
                CloseAllInterfaces();
            }
        }

        /// <summary>
        /// Closes each open handle in list order and waits for each close reply. The first failure,
        /// whether an immediate error, a timeout or a non-OK reply, throws and leaves the remaining
        /// handles open. Returns the number of handles found; on a normal return every one of them
        /// was closed.
        /// </summary>
        private int CloseAllInterfaces()
        {
            int result;
            ArrayList interfaces = null;
            interfaces = GetOpenInterfaces();

            myLog.Debug("Closing " + interfaces.Count + " interfaces.");

            for (int j = 0; j < interfaces.Count; j ++)
            {
                int ifHandle = (int) interfaces[j];

            result = WECMAPI.eCloseInterface(ifHandle);
                myLog.Debug("eCloseInterface returned:" + result + " for interface handle:" + ifHandle);
            if (result != 0)
            {
                NetworkProviderException exception = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, ((WECMAPI.eRC)(result)).ToString());
                throw exception;
            }
            // Cleared after eCloseInterface returns and before the wait, so a signal left from an
            // earlier reply is discarded.
            myInterfaceEvent.Reset();
            bool waitResult = FriendlyWait(myWECMTimeout, myInterfaceEvent);
            if (!waitResult)
            {
                throw new NetworkProviderException(NetworkProviderErrorCode.ExecutionTimeout, "");
            }
            if (myInterfaceMessage.rc != WECMAPI.eRC.eOK)
            {
                throw GetNetworkProviderException((int) myInterfaceMessage.rc);
            }
            }
            return interfaces.Count;
        }

        /// <summary>
        /// Needs the API to be open, and otherwise throws ConnectionError with an empty message.
        /// Reads the comma-separated connection names through a 1024-character BSTR buffer and
        /// builds one config per name, so "A,B" gives two configs. An empty name list still yields
        /// one config whose ConfigName is empty, because Split returns one empty element.
        /// </summary>
        public List<NetworkProviderConfig> GetConnectionConfigNames()
        {
            if (!myIsAPIOpened)
            {
                NetworkProviderException ex = new NetworkProviderException(NetworkProviderErrorCode.ConnectionError, "");
                throw ex;
            }
            const int size = 1024;
            string connectionNames = new string(' ', size);
            IntPtr connectionNamesPtr = Marshal.StringToBSTR(connectionNames);
            int result = WECMAPI.eGetConnectionNames(connectionNamesPtr, size);
            if (result != 0)
            {
                // Freed before the throw, because the normal free call below is skipped on this
                // path.
                Marshal.FreeBSTR(connectionNamesPtr);
                throw GetNetworkProviderException(result);
            }
            connectionNames = Marshal.PtrToStringBSTR(connectionNamesPtr);
            Marshal.FreeBSTR(connectionNamesPtr);
            connectionNames = CleanUpBstr(connectionNames);

            List<NetworkProviderConfig> configList = new List<NetworkProviderConfig>();

            string[] connectionNameList = connectionNames.Split(',');
            for (int i = 0; i < connectionNameList.Length; i++)
            {
                NetworkProviderConfig config = new NetworkProviderConfig();
                config.ConfigName = connectionNameList[i];
                // Every config gets the same DLL name and server hints; only ConfigName differs.
                config.ProviderDLL = "org.fentetix.lorretix.cmm.netprov.wecm.dll";
                config.FenteTixServerHint = "http://203.0.113.101";
                config.UpdateServerHint = "updates.example";
                configList.Add(config);
            }
            return configList;
        }

        

        /// <summary>
        /// Closes the API and then ends the message loop of the calling thread. The return code of
        /// eCloseApi is not checked, and any exception is only logged, so callers never see a
        /// failure.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                myLog.Debug("Shutdown is calling eCloseAPI");
                WECMAPI.eCloseApi();
                Application.ExitThread();

                    return;
            }
            catch (Exception e)
            {
                myLog.Error(e.Message);
            }
        }

        /// <summary>
        /// Handles only messages with this one number. LParam points to an ART_API_MESSAGE, and its
        /// msgId chooses which shared field and event are updated and which provider event fires.
        /// Every message, handled here or not, is then passed on to the base class.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == 9113)
            {
                WECMAPI.ART_API_MESSAGE apiMessage = new WECMAPI.ART_API_MESSAGE();
                try
                {
                    apiMessage = (WECMAPI.ART_API_MESSAGE) Marshal.PtrToStructure(m.LParam, typeof (WECMAPI.ART_API_MESSAGE));
                    // Packet traffic messages are left out of the debug log and only raise
                    // network-activity events.
                    if (apiMessage.msgId != WECMAPI.eMsg.eMsg_PacketReceived
                        && apiMessage.msgId != WECMAPI.eMsg.eMsg_PacketTransmitted)
                    {
                        myLog.Debug("Received WECM Message ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                    }
                    switch (apiMessage.msgId)
                    {
                        case WECMAPI.eMsg.eMsg_OpenInterface:
                            // The reply is stored before the event is set, so a waiter that wakes
                            // and reads myInterfaceMessage sees this reply.
                            myInterfaceMessage = apiMessage;
                            if (apiMessage.rc == WECMAPI.eRC.eOK)
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(
                                    NetworkConnectionState.CONNECT_OK, "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            else
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.CONNECT_FAIL,
                                                                                    "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            myInterfaceEvent.Set();
                            break;
                        case WECMAPI.eMsg.eMsg_CloseInterface:
                            myInterfaceMessage = apiMessage;
                            if (apiMessage.rc == WECMAPI.eRC.eOK)
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(
                                    NetworkConnectionState.DISCONNECT_OK, "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            else
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(
                                    NetworkConnectionState.DISCONNECT_FAIL, "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            myInterfaceEvent.Set();
                            break;
                        // A set-active reply fires no provider status event. It only feeds the
                        // wait in the logon paths.
                        case WECMAPI.eMsg.eMsg_SetActiveInterface:
                            myInterfaceMessage = apiMessage;
                            myInterfaceEvent.Set();
                            break;
                        case WECMAPI.eMsg.eMsg_Logon:
                            myLogonMessage = apiMessage;
                            if (apiMessage.rc == WECMAPI.eRC.eOK)
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.LOGIN_TENTEAVIE,
                                                                                    "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            else
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.LOGIN_ERROR,
                                                                                    "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            myLogonEvent.Set();
                            break;
                        case WECMAPI.eMsg.eMsg_Logoff:
                            myLogonMessage = apiMessage;
                            if (apiMessage.rc == WECMAPI.eRC.eOK)
                            {
                                myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.LOGOFF_OK,
                                                                                    "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            }
                            else
                            {
                                // For the provider, a logoff that fails with eErrNoActiveInterface
                                // is reported as LOGOFF_OK.
                                if (apiMessage.rc == WECMAPI.eRC.eErrNoActiveInterface)
                                {
                                    myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.LOGOFF_OK,
                                                                                        "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                                }
                                else
                                {
                                    myWirelessProvider.FireConnectionStatusChangedEvent(
                                        NetworkConnectionState.LOGOFF_FAIL, "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                                }
                            }
                            myLogonEvent.Set();
                            break;
                        case WECMAPI.eMsg.eMsg_ConnectionInfo:
                            if (apiMessage.rc == WECMAPI.eRC.eOK)
                            {
                                WECMAPI.ART_API_CONNECTION_INFO info = new WECMAPI.ART_API_CONNECTION_INFO();
                                // The connection-info payload follows the message struct in the
                                // same block, so it is read at LParam plus the size of
                                // ART_API_MESSAGE.
                                info =
                                    (WECMAPI.ART_API_CONNECTION_INFO)
                                    Marshal.PtrToStructure(
                                        new System.IntPtr(m.LParam.ToInt32() + Marshal.SizeOf(apiMessage)),
                                        typeof (WECMAPI.ART_API_CONNECTION_INFO));
                                myLog.Debug("Received connection info:" + info.ConnectionStatus);
                                myConnectionState = info.ConnectionStatus;
                            }
                            // Set even for a non-OK reply, so Reset stops waiting and then finds
                            // myConnectionState still UNKNOWN.
                            myConnectionStatusEvent.Set();
                            break;
                        case WECMAPI.eMsg.eMsg_PacketReceived:
                        case WECMAPI.eMsg.eMsg_PacketTransmitted:
                            myWirelessProvider.FireNetworkActivityEvent();
                            break;
                        case WECMAPI.eMsg.eMsg_NetworkInRange:
                            myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.NET_IN_RANGE,
                                                                                "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            break;
                        case WECMAPI.eMsg.eMsg_NetworkOutOfRange:
                            myWirelessProvider.FireConnectionStatusChangedEvent(NetworkConnectionState.NET_OUT_OF_RANGE,
                                                                                "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            break;
                        case WECMAPI.eMsg.eMsg_Shutdown:
                            // The flag is set before the event, so a waiter that wakes on the
                            // event also sees the flag.
                            myShutdown = true;
                            myShutdownEvent.Set();
                            break;
                        // Any msgId not listed above is forwarded as a generic
                        // CONNECTION_NOTIFICATION that carries its id and rc.
                        default:
                            myWirelessProvider.FireConnectionStatusChangedEvent(
                                NetworkConnectionState.CONNECTION_NOTIFICATION,
                                "ID:" + apiMessage.msgId + " RC:" + apiMessage.rc);
                            break;
                    }
                }
                catch (Exception e)
                {
                    myLog.Error("Message handling error:", e);
                }
                finally
                {
                    // Runs even when the handling above throws, so the event memory is handed back
                    // after every message with this number.
                    WECMAPI.eFreeEventMemory(ref apiMessage);
                }
            }
            base.DefWndProc(ref m);
        }

        /// <summary>
        /// Calls Shutdown when the object is finalized. Shutdown's own try/catch keeps its errors
        /// from leaving the finalizer.
        /// </summary>
        ~WECMProxy()
        {
            Shutdown();
        }

        /// <summary>
        /// Maps a native return code to a provider error code. For example, eErrTimeout becomes
        /// ExecutionTimeout, eErrCoreNotStarted becomes TimedOut and eErrInvalidConfiguration
        /// becomes AbsolutelyUnableToExecute. Codes not listed become ConnectionError. The message
        /// is always the eRC name, and a value with no named member prints as its number.
        /// </summary>
        private NetworkProviderException GetNetworkProviderException(int returnCode)
        {
            NetworkProviderErrorCode code = NetworkProviderErrorCode.ConnectionError;
            string message = "";
            switch (returnCode)
            {
                case (int)WECMAPI.eRC.eErrAlreadyConnected:
                    code = NetworkProviderErrorCode.AlreadyConnecting;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrInvalidConfiguration:
                    code = NetworkProviderErrorCode.AbsolutelyUnableToExecute;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrTimeout:
                    code = NetworkProviderErrorCode.ExecutionTimeout;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrPassword:
                    code = NetworkProviderErrorCode.NotConnected;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrAccountUnknown:
                    code = NetworkProviderErrorCode.CurrentlyUnableToExecute;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrCoreNotStarted:
                    code = NetworkProviderErrorCode.TimedOut;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                case (int)WECMAPI.eRC.eErrNoActiveInterface:
                    code = NetworkProviderErrorCode.TransientUnableToExecute;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
                default:
                    code = NetworkProviderErrorCode.ConnectionError;
                    message = ((WECMAPI.eRC) (returnCode)).ToString();
                    break;
            }
            return new NetworkProviderException(code, message);
        }
    }
}
