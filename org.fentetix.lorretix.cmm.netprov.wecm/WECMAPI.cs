using System;
using System.Runtime.InteropServices;
using System.Linq;

namespace org.fentetix.lorretix.cmm.netprov.wecm
{
    class WECMAPI
    {
        internal enum eMsg
        {
            eMsg_Unassigned = 256,
            eMsg_AdapterInitialized,
            eMsg_AdapterResetInProgress,
            eMsg_BatteryMode,
            eMsg_BatteryStrength,
            eMsg_ChangePassword,
            eMsg_ConnectionInfo,
            eMsg_CloseApi,
            eMsg_CloseInterface,
            eMsg_CloseMe,
            eMsg_DisableTransmitter,
            eMsg_EnableTransmitter,
            eMsg_EnterSleepMode,
            eMsg_ExitSleepMode,
            eMsg_GetStatistics,
            eMsg_HardwareEvent,
            eMsg_Logon,
            eMsg_Logoff,
            eMsg_NetworkCapabilities,
            eMsg_NetworkMessage,
            eMsg_NetworkSpecific,
            eMsg_NetworkStatus,
            eMsg_NetworkCongested,
            eMsg_NetworkInRange,
            eMsg_NetworkNoLongerCongested,
            eMsg_NetworkOutOfRange,
            eMsg_OpenApi,
            eMsg_OpenInterface,
            eMsg_Packet,
            eMsg_PacketReceived,
            eMsg_PacketTransmitted,
            eMsg_PacketReceiveFailed,
            eMsg_PacketTransmitFailed,
            eMsg_RedialAttempt,
            eMsg_ResetInterface,
            eMsg_ResetStatistics,
            eMsg_ResumeInterface,
            eMsg_SetActiveInterface,
            eMsg_SetBatteryMode,
            eMsg_Shutdown,
            eMsg_SignalQuality,
            eMsg_SignalStrength,
            eMsg_SuspendInterface,
            eMsg_NotifyTray,
            eMsg_RadiusAuthentication,
            eMsg_Adapters,
            eMsg_RFModemStatus,
            eMsg_RFModemStatistics,
            eMsg_WlpConfiguration,
            eMsg_SetInterfaceInactive,
            eMsg_InterfaceWarningMsg,
            eMsg_CertAuthentication,
            eMsg_ApiClosed,
            eMsg_ReactivateInterface,
            eMsg_MaxNumber,
            // Control messages used only during the processor to processor
            // communication inside the radio management services.
            ControlbatteryStatus = 311,            // battery status
            Controlcongested,                       // network congested
            Controlconnection,                      // modem connection established
            Controlcontact,                         // modem is in contact
            Controlcoverage,                        // radio signal is strong enough
            ControlfadeOut,                         // radio signal is not strong enough
            Controlflow,                            // smartcard enabled
            ControlhardwareEvent,                   // Radio management service has gone through
            // a cold restart.
            ControlmodemConnected,                  // modem is reporting it's connected
            ControlmodemFrame,                      // modem frame error
            ControlmodemInfo,                       // modem information
            ControlmodemStatus,                     // status code from the modem
            ControlnetworkMsg,                      // network message
            ControlnetworkStatus,                   // network status code
            ControlnoModem,                         // modem is disconnected
            ControlnoSupport,                       // modem driver does not support an API call
            ControlpowerMode,                       // power mode status
            ControlresetInProgress,                 // radio management soft reset in progress
            Controlresume,                          // resume exchange to smartcard
            ControlrxInfo,                          // rx information
            ControlsetPowerMode,                    // setting the power mode
            Controlshutdown,                        // shutdown in progress
            ControlshutdownDone,                    // peer processor shutdown done
            ControlsignalStrength,                  // signal strength
            ControlsleepMode,                       // sleep mode status
            Controlstartup,                         // startup message to control
            Controlsuspend,                         // suspend exchange to smartcard
            ControltxControl,                       // transmitter control status
            ControltxDisabled,                      // transmitter disabled/enabled status
            ControltxInfo,                          // tx information
            ControlEnterMaintenance,                // enter maintenance mode

            eMsg_UpperLimit = 1024
        }
        internal enum eRC
        {
            eOK,
            eOperationPending,
            eErrFailed,
            eErrMemoryFailure,
            eErrInvalidParameter,
            eErrQueueAlreadyRegistered,
            eErrForcePasswordChange,
            eErrCoreNotStarted,
            eErrNotInitialized,
            eErrNotSupported,
            eErrModemInitFailed,
            eErrCommPort,
            eErrTooManyInterfaces,
            eErrInvalidConfiguration,
            eErrBadState,
            eErrNdisNotConfigured,
            eErrNoActiveInterface,
            eErrTimeout,
            eErrPassword,
            eErrProtocol,
            eErrAuthorizationRequired,
            eErrGatewayDown,
            eErrAccountDeleted,
            eErrAccountUnknown,
            eErrAlreadyConnected,
            eErrOperator,
            eErrVersion,
            eErrAccountLocked,
            eErrAccountExpired,
            eErrInvalidNewPassword,
            eErrInitUnknown,
            eErrModemConnectFailed,
            eErrAddressNotAvailable,
            eErrAddressInUse,
            eErrInvalidDestination,

            eErrBufferTooSmall,
            eErrForceRadiusAuthentication,
            eErrRadiusAuthenticationChallenge,
            eErrIdleTimeout,
            eErrLoggedOnAgain,
            eErrOptionsMismatch,
            eErrMissingPrerequisite,
            eErrForceCertAuthentication,
            eErrMaintenanceRequired,
            eErrPlatform,

            eErrMaximumErrorNumber,
            eErrUpperLimit = 1024
        }

        internal enum eConnInfo
        {
            LOGGED_OFF,     // ROVER is not logged on to a SUAG.
            LOGGING_ON,     // ROVER is logging on to a SUAG.
            LOGGED_ON,      // ROVER is logged on to a SUAG.
            LOGGING_OFF,    // ROVER is logging off of a SUAG.
            UNKNOWN,        // Unknown state.
            CONNECTED_OFF_NETWORK   // Interfaces open, but not logged on to the network.
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct ART_API_CONNECTION_INFO
        {
            public eConnInfo ConnectionStatus;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct ART_API_MESSAGE
        {
            public eMsg msgId;
            public int hInterface;
            public eRC rc;
            /// <summary>
            /// APIEvent for SIGNAL_QUALITY or interface handle for TX_CONTROL
            /// </summary>
            public int value1;
            public int value2;
            public int chDataLen;
        };
        [DllImport("artapi.dll")]
        public static extern int eOpenApi(IntPtr hwnd, ref int version);
        [DllImport("artapi.dll")]
        public static extern int eCloseApi();
        [DllImport("artapi.dll")]
        public static extern int eOpenInterface(IntPtr interfaceName, string destinationOverride , ref int hInterface);
        [DllImport("artapi.dll")]
        public static extern int eSetActiveInterface(int hInterface);

        [DllImport("artapi.dll")]
        public static extern int eGetProfileParam(IntPtr section, IntPtr key, IntPtr value, int valueLen);
        [DllImport("artapi.dll")]
        public static extern int eFreeEventMemory(ref ART_API_MESSAGE pAPIEvent);

        [DllImport("artapi.dll")]
        public static extern int eGetConnectionNames(System.IntPtr buffer, int buffSize);
        [DllImport("artapi.dll")]
        public static extern int eGetInterfaceNames(System.IntPtr connection, System.IntPtr buffer, int buffSize);

        [DllImport("artapi.dll")]
        public static extern int eLogon(IntPtr connectionConfigName, IntPtr userID, IntPtr password, IntPtr organization_unit);
        [DllImport("artapi.dll")]
        public static extern int eLogoff();

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct GET_10_INTERFACE_HANDLES
        {
            public int handle1;
            public int handle2;
            public int handle3;
            public int handle4;
            public int handle5;
            public int handle6;
            public int handle7;
            public int handle8;
            public int handle9;
            public int handle10;
        };

        [DllImport("artapi.dll")]
        public static extern int eCloseInterface(int hInterface);

        [DllImport("artapi.dll")]
        public static extern int eGetAllInterfaceHandles(ref int count, IntPtr handles);

        [DllImport("artapi.dll")]
        public static extern int eGetConnectionInfo();
    }
}
