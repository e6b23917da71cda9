namespace org.fentetix.lorretix.bdtm.service
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.IO;
    using System.ServiceProcess;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Remoting.Channels;
    using org.fentetix.lorretix.bdtm;
    using log4net;
    using log4net.Config;


    #region CLASS:BDTMService
    public class BDTMService : System.ServiceProcess.ServiceBase
    {
        #region MEMBERS

        /// <summary>
        /// a log4net.ILog instance to write log messages for this class through.
        /// </summary>
        private static readonly ILog myLog =
         LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The location of the file that contains the settings to use for log4net logging.
        /// </summary>
        private static string myLogFile = "";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// The BDTM instance this service object holds
        /// </summary>
        private BDTM myBDTMInstance = null;

        /// <summary>
        /// The remoting channel used to publish the service with
        /// </summary>
        private TcpChannel myChannel = null;

        #endregion /* MEMBERS */

        #region CONSTRUCTORS
        public BDTMService()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            try { EventLog.WriteEntry(myLogFile); }
            catch (Exception e)
            {
                myLog.Warn("Could not write to event log");
                myLog.Debug(e);
            }
            myBDTMInstance = new BDTM();
        }

        #endregion /* CONSTRUCTORS */

        #region METHODS

        // The main entry point for the process
        private static void Main()
        {
            // Source directory for logging configuration (logging.xml)
            string binDir = new FileInfo(
                Assembly.GetExecutingAssembly().Location).DirectoryName;

            myLogFile = Path.Combine(binDir, "logging.xml");

            // Configure log4net
            XmlConfigurator.ConfigureAndWatch(new FileInfo(myLogFile));
            FileInfo theAssemblyInfo =
             new FileInfo(Assembly.GetEntryAssembly().Location);
            myLog.Info("BDTM Service built on " +
                theAssemblyInfo.LastWriteTime.ToShortDateString() + " " +
                theAssemblyInfo.LastWriteTime.ToShortTimeString());

            myLog.Info("Attempting to create and run BDTMService object");
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new BDTMService() };
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "BDTMService";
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

        /// <summary>
        /// Sets things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Attempt to load the TcpChannel
            int bdtmServicePort = BDTM.DEFAULT_BDTM_SERVICE_PORT;
            while (myChannel == null)
            {
                try
                {
                    IDictionary properties = new Hashtable();

                    properties["name"] = typeof(BDTM).Name;
                    properties["port"] = bdtmServicePort.ToString();
                    properties["rejectRemoteRequests"] = "true";
                    myChannel = new TcpChannel(properties, null, null);

                    ChannelServices.RegisterChannel(myChannel, false);
                }
                catch (Exception e)
                {
                    myLog.Error("BDTM could not get port " +
                        bdtmServicePort);
                    myLog.Error(e.GetType().Name + ": " + e.Message);
                    myLog.Debug(e);
                    myChannel = null;

                    bdtmServicePort++;
                    if (bdtmServicePort > (BDTM.DEFAULT_BDTM_SERVICE_PORT +
                        BDTM.DEFAULT_BDTM_PORT_RANGE))
                    {
                        throw new Exception("Could not find open port for BDTM in range " +
                            BDTM.DEFAULT_BDTM_SERVICE_PORT + "-" +
                            (BDTM.DEFAULT_BDTM_SERVICE_PORT +
                            BDTM.DEFAULT_BDTM_PORT_RANGE));
                    }
                }
            }

            // Publish the service
            string serviceURIpath =
                string.Format("{0}.rem", typeof(BDTM).Name);
            ObjRef thisBDTMRef = RemotingServices.Marshal(
                myBDTMInstance, serviceURIpath);

            myBDTMInstance.start();

            myLog.Info("OnStart: Started BDTM Service");
            myLog.Debug("Publishing service at " +
                myChannel.GetUrlsForUri(thisBDTMRef.URI)[0]);
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        protected override void OnStop()
        {
            if (myBDTMInstance != null)
            {
                myBDTMInstance.stop();
                RemotingServices.Disconnect(myBDTMInstance);
                myBDTMInstance = null;
            }
            if (myChannel != null)
            {
                ChannelServices.UnregisterChannel(myChannel);
                myChannel = null;
            }

            myLog.Info("OnStop: Stopped BDTM Service");
        }

        #endregion /* METHODS */
    }
    #endregion /* CLASS:BDTMService */
}
