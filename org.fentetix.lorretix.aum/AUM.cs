namespace org.fentetix.lorretix.aum
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Security;
    using System.Threading;
    using System.Reflection;
    using System.Windows.Forms;
    using log4net;
    using org.fentetix.lorretix.aum.dm;
    using org.fentetix.lorretix.aum.gui.interfaces;
    using org.fentetix.lorretix.aum.utilities;
    using org.fentetix.lorretix.bdtm;
    using org.fentetix.lorretix.bdtm.manifest;
    using org.fentetix.lorretix.bdtm.utilities;
    using BG_JOB_STATE = org.fentetix.lorretix.bdtm.BITSInterop.BG_JOB_STATE;
    using BDTM_JOB_PRIORITY = org.fentetix.lorretix.bdtm.BITSInterop.BG_JOB_PRIORITY;
    using BG_JOB_PRIORITY = org.fentetix.lorretix.bdtm.manifest.SimplifiedManifest.BG_JOB_PRIORITY;

    public class AUM : IAUMInterface, IDisposable, IDeploymentCallback, IBDTMDownloadCallback
    {
        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary> Default name of file to save download queue journal for update section </summary>
        public static readonly string DEFAULT_UPDATE_DOWNLOADS_SAVEFILE = "updateFiles.xml";

        /// <summary> Default name of file to save download queue journal for staging section </summary>
        public static readonly string DEFAULT_STAGING_DOWNLOADS_SAVEFILE = "stagingFiles.xml";

        /// <summary> Manifest data used when no manifest data is available. </summary>
        private static readonly byte[] NULL_MANIFEST_DATA = new byte[0];
    
        /// <summary> Factor by which to multiply the potential size of a backgrounded download compared to what must
        /// be transferred in order to via the potential security and availablity issues by foregrounding that download. </summary>
        private const double BG_PRIORITY_ACCEPTABILITY_IN_FOREGROUND = 2;
        
        /// <summary> Sleep length for the foregrounder wait loop in milliseconds. </summary>
        private const int FOREGROUNDER_WAIT_LOOP_SLEEP_LENGTH = 300;
        
        /// <summary> How often the foreground wait loop should poll the BITS service outside of the regular 
        /// completion transfer poll, in milliseconds.  Given that the completion transfer poll operates only
        /// on jobs in the foreground, they don't trigger liveness checks on the BITS service client.  So the
        /// foreground wait loop trigger one explicitly every so often. </summary>
        private const int FOREGROUNDER_WAIT_LOOP_POLL_BDTM_FREQ = 5000;
        
        /// <summary> <see cref="FOREGROUNDER_WAIT_LOOP_POLL_BDTM_FREQ"/> </summary>
        private const int FOREGROUNDER_WAIT_LOOP_ITERATIONS_PER_POLL = 16;
                
        /// <summary> List storing the observers that need to be notified when what manifest to download is received from the update server. </summary>
        public event UpdateRetrievedStatusEventHandler UpdateRetrievedStatus;
        
        /// <summary> List storing the observers that need to be notified when switching into foreground mode. </summary>
        public event UpdateEnteringForegroundModeEventHandler UpdateEnteringForegroundMode;
        
        /// <summary> List storing the observers that need to be notified when an update progress message should be issued. </summary>
        public event UpdateProgressMessageEventHandler UpdateProgressMessage;
        
        /// <summary> List storing the observers that need to be notified when the update process finished successfully. </summary>
        public event UpdateFinishedSuccessfullyEventHandler UpdateFinishedSuccessfully;
        
        
        /// <summary> List storing the observers that need to be notified when an download transfer to request job state changes. </summary>
        public event DownloadStartedEventHandler DownloadStarted;
        
        /// <summary> List storing the observers that need to be notified when an download transfer to request job makes progress or its progress recieved. </summary>
        public event DownloadProgressEventHandler DownloadProgress;
        
        /// <summary> List storing the observers that need to be notified when an download transfer to request job completes. </summary>
        public event DownloadCompletedEventHandler DownloadCompleted;
        
        /// <summary> List storing the observers that need to be notified when an download transfer to request job is cancelled.  For instance, if removed.</summary>
        public event DownloadCancelledEventHandler DownloadCancelled;
        
        /// <summary> List storing the observers that need to be notified when an download transfer to request job errors. </summary>
        public event DownloadErrorEventHandler DownloadError;
        
        /// <summary> List storing the observers that need to be notified when deployment of a new version is started for health check reasons. </summary>
        public event DeploymentStartedEventHandler DeploymentStarted;

        /// <summary> List storing the observers that need to be notified when a deployment of a new version is proceeding. </summary>
        public event DeploymentProgressEventHandler DeploymentProgress;

        /// <summary> List storing the observers that need to be notified when deployment of a new version is completed for health check reasons. </summary>
        public event DeploymentCompletedEventHandler DeploymentCompleted;

        /// <summary> List storing the observers that need to be notified when deployment of a new version is cancelled for health check reasons. </summary>
        public event DeploymentCancelledEventHandler DeploymentCancelled;
        
        /// <summary> List storing the observers that need to be notified when an error deploying a new version is encountered. </summary>
        public event DeploymentErrorEventHandler DeploymentError;

        /// <summary> 
        /// Downloads queued for the update section of the update manifest, in both active or pending 
        /// download states, as well as downloads to be reported as completed.
        /// </summary>
        private DownloadMonitor myUpdateDownloadMonitor = null;

        /// <summary> 
        /// Downloads queued for the staging section of the update manifest, in both active or pending 
        /// download states, as well as downloads to be reported as completed.
        /// </summary>
        private DownloadMonitor myStagingDownloadMonitor = null;
        
        /// <summary> 
        /// Configuration file used to get initialze to the update manager.  In particular, contains the URL to lookup
        /// the manifest at.
        /// </summary>
        private AUMConfiguration myConfigFile = null;
        
        /// <summary> 
        /// Connection configuration used to set up connection to whatever service (web service, http client) an installed application 
        /// needs to function.
        /// </summary>
        private connectionConfig myConnectionConfigFile = null;
        
        /// <summary> Manifest for installed version. </summary>
        private Manifest myInstalledManifest = null;
        
        /// <summary> Data of manifest for installed version. </summary>
        private byte[] myInstalledManifestData = NULL_MANIFEST_DATA;

        /// <summary> Manifest for version currently queued for download and installation. </summary>
        private Manifest myTargetManifest = null;
        
        /// <summary> Data of manifest for version currently queued for download and installation. </summary>
        private byte[] myTargetManifestData = NULL_MANIFEST_DATA;
        
        /// <summary> Update status as queriued by the most recent check for update. </summary>
        private AUMUpdateStatus myUpdateStatus = AUMUpdateStatus.NoStatusCheckDone;
        
        /// <summary> current state of the update process as a whole.  Useful, so that updates can be resumed after being knocked back to a 
        /// background update by the user. </summary>
        private AUMUpdaterState myUpdaterState = AUMUpdaterState.NotStarted;
        
        /// <summary> Manager that does the heavy lifting on the task of deploying a downloaded update. </summary>
        private DeploymentManager myDeploymentManager = null;
        
        /// <summary> GUI form that should interact with the user during an update process. </summary>
        private IAUMGUIInterface myGuiForm = null;        
        
        /// <summary> Object that reattaches a BITSDownload to the BITS server in the background, once the AUM object has been initialized. </summary>
        private Thread myReattacher = null;
 
        /// <summary> boolean that tracks whether user manually cancelled update operation. </summary>
        private volatile bool myUpdateManualCancel = false;
        
        /// <summary> list of threads that should be aborted when cancelling update process. </summary>
        private ArrayList myAbortableThreads = new ArrayList();
        
        private AUMPathManager myPathManager = null;

        private Thread mydlStagingThread = null;
        private object   myDisposingLock = new object();
        private bool     myDisposing = false;

        /// <summary> Update manager constructor.  Doesn't have to be called / used if app will be using the .NET remoting interface. </summary>
        public AUM()
        {
			// Load old configuration files (pre-profiles)
			AUMUrlConfiguration aumConfig = LoadOldConfigFiles();

            // Load current configuration file.
			// Pass empty string to indicate AUM should load profile specified in configuration file.
            myConfigFile = new AUMConfiguration(string.Empty);

			AUMUrlConfiguration defaultAumConfig = myConfigFile.SelectedConfiguration;

			// copy configuration values from old config files if old configuration file exists
			if (aumConfig.ManifestURL != string.Empty)
			{
				// copy clone meta-manifest or manifest URL from default configuration if not set in old configuration file
				if (aumConfig.BootstrapManifestURL == string.Empty)
				{
					aumConfig.BootstrapMetaManifestURL	= defaultAumConfig.BootstrapMetaManifestURL;
					aumConfig.BootstrapManifestURL		= defaultAumConfig.BootstrapManifestURL;
					aumConfig.BootstrapVersionURL		= defaultAumConfig.BootstrapVersionURL;
				}

				// add new configuration to configuration file and set as current
				// saves configuration file
				myConfigFile.AddConfiguration(aumConfig);
				myConfigFile.SetCurrentConfiguration(aumConfig.Name);
				saveConfig();
			}

            myPathManager = new AUMPathManager(myConfigFile);

            initializeAUMInstance();

            // The timeout and proxy settings are set only by this constructor. The other
            // constructor leaves the MultiIPUtil settings untouched.
            MultiIPUtil.TimeoutInterval = myConfigFile.SelectedConfiguration.TimeoutIntervalInMS;
            myLog.Debug("  Timeout = " + MultiIPUtil.TimeoutInterval);

            MultiIPUtil.OverrideProxy = myConfigFile.SelectedConfiguration.OverrideProxy;
            myLog.Debug("  Proxy = " + MultiIPUtil.OverrideProxy);
        }

		/// <summary>
		/// Loads an old configuration file found at a well-known location.
		/// This method is part of the application backwards compatibility effort.
		/// </summary>
		/// <remarks>
		/// Used when tool config is in pre-profiles format.
		/// </remarks>
		/// <returns>Old configuration in new configuration format.</returns>
		private AUMUrlConfiguration LoadOldConfigFiles()
		{
			AUMUrlConfiguration aumConfig = new AUMUrlConfiguration("Original");
			aumConfig.MetaManifestURL				= string.Empty;
			aumConfig.ManifestURL					= string.Empty;
			aumConfig.VersionURL					= string.Empty;
			aumConfig.BootstrapMetaManifestURL		= string.Empty;
			aumConfig.BootstrapManifestURL			= string.Empty;
			aumConfig.BootstrapVersionURL			= string.Empty;
			aumConfig.MaintenancePage				= string.Empty;

			try
			{
				string aumConfigPath = Path.Combine(Application.StartupPath, "AUMConfiguration.conf");
				PreProfileAUMConfig oldAumConfig = Serializer.DeSerializeObj(aumConfigPath, typeof(PreProfileAUMConfig), SerializationMethod.XmlSerializer) as PreProfileAUMConfig;

				if (oldAumConfig != null)
				{
					myLog.Debug("Loaded legacy pre-profiles AUMConfiguration file.");

					aumConfig.MetaManifestURL		= oldAumConfig.MetaManifestURL;
					aumConfig.ManifestURL			= oldAumConfig.ManifestURL;
					aumConfig.VersionURL			= oldAumConfig.VersionURL;
					aumConfig.MaintenancePage		= oldAumConfig.MaintenancePage;

					myLog.Debug("  Pre-profiles manifest URL = " + aumConfig.ManifestURL);
				}
			}
			catch (Exception ex)
			{
				myLog.Warn("Failed to load existing AUMConfiguration.conf file into pre-profiles format.", ex);
			}

			try
			{
				string bootstrapCloneConfigPath = Path.Combine(Application.StartupPath, "cloneConfiguration.conf");

				// The clone file is optional. Its absence is not treated as an error.
				if (File.Exists(bootstrapCloneConfigPath))
				{
					PreProfileAUMConfig bootstrapCloneConfig = Serializer.DeSerializeObj(bootstrapCloneConfigPath, typeof(PreProfileAUMConfig), SerializationMethod.XmlSerializer) as PreProfileAUMConfig;

					if (bootstrapCloneConfig != null)
					{
						myLog.Debug("Loaded legacy pre-profiles cloneConfiguration file.");

						aumConfig.BootstrapMetaManifestURL	= bootstrapCloneConfig.MetaManifestURL;
						aumConfig.BootstrapManifestURL		= bootstrapCloneConfig.ManifestURL;
						aumConfig.BootstrapVersionURL		= bootstrapCloneConfig.VersionURL;

						myLog.Debug("  Pre-profiles clone manifest URL = " + aumConfig.BootstrapManifestURL);
					}
				}
				else
				{
					myLog.Info("Did not find an existing bootstrap clone configuration file."); // not an error
				}
			}
			catch (Exception ex)
			{
				myLog.Warn("Failed to load existing bootstrap clone configuration file into pre-profiles format.", ex);
			}

			return aumConfig;
		}

        /// <summary> Update manager constructor for old clientApps that expect XML-RPC. </summary>
        /// <param name="configFilename">The configuration file name</param>
        public AUM(String startPath, String configFilename)
        {
            myConfigFile = new AUMConfiguration(configFilename);
            myPathManager = new AUMPathManager(startPath, myConfigFile);

            initializeAUMInstance();
        }
        
        /// <summary> Does the initializations common to both constructors. </summary>
        private void initializeAUMInstance()
        {
            // Insure update and staging directories exist.
            myLog.Debug("Creating update and staging directories if they don't already exist.");
            if (!Directory.Exists(myPathManager.UpdateDirectory))
            {
                Directory.CreateDirectory(myPathManager.UpdateDirectory);
            }
            if (!Directory.Exists(myPathManager.StagingDirectory))
            {
                Directory.CreateDirectory(myPathManager.StagingDirectory);
            }
            myLog.Debug("Done with updates and staging directories.");

            // Load current installed version manifest.
			try
			{
				string installedManifestPath = Path.Combine(myPathManager.ClientApplicationRoot, AUMConstants.INSTALLED_MANIFEST_FILENAME);				
                myInstalledManifestData = SignedManifestManagerBase.loadLocalManifestData(installedManifestPath);
                myInstalledManifest = dm.SignedManifestManager.parseManifest(myInstalledManifestData);
                myLog.Debug("Loaded installed manifest, version " + myInstalledManifest.Version);
            }
            catch (Exception e)
            {
                myLog.Error("Could not load manifest for installed version.");
                myLog.Debug(e);
                myInstalledManifest = new Manifest();
                myInstalledManifestData = NULL_MANIFEST_DATA;
                myInstalledManifest.Version = new ApplicationVersion(0,0,0,0);
            }

			myUpdateDownloadMonitor = new DownloadMonitor();
            myStagingDownloadMonitor = new DownloadMonitor();

            myDeploymentManager = new DeploymentManager(this);
        }
        
        /// <summary> Destructor, frees of any resources not freed automatically. </summary>
        ~AUM()
        {
			Dispose(false);
        }

		public void Dispose()
		{
			// Disposing tears down the download listeners, so it is deferred while a staging
			// thread may still be attaching them. doDownloadStaging calls Dispose again when it
			// finishes.
			lock(myDisposingLock)
			{
				// Keep from disposing while a staging thread is running
				if(mydlStagingThread == null)
				{
					Dispose(true);
				}
				else
				{
					// Set Boolean to call Dispose later
					myDisposing = true;
				}
			}
			// Prevent finalizer from running if called explicitly
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not used. Managed listeners are disconnected on the finalizer path
		/// as well as on explicit disposal.
		/// </summary>
		private void Dispose(bool disposing)
		{
			try
			{
				// Unhook from callback interface
				myLog.Debug("Closing notification channels for ongoing downloads...");

				myLog.Debug("Update downloads monitor has " + myUpdateDownloadMonitor.Count + " entries.");
				foreach (ActiveDownload download in myUpdateDownloadMonitor)
				{
					if (download.getListener() != null)
					{
						myLog.Debug("Disconnecting callback for request " + download.RequestID);
						try
						{
							// The service-side disconnect can fail. The local listener is still
							// disconnected and cleared, so nothing keeps receiving callbacks.
							BDTMRemotingInterface.getInterface().disconnect(download.RequestID);
						}
						catch (Exception e)
						{
							myLog.Warn(e.Message, e);
						}

						download.getListener().disconnect();
						download.setListener(null);
					}
					else
					{
						myLog.Debug("No listener to close on request " + download.RequestID);
					}
				}

				myLog.Debug("Staging downloads monitor has " + myStagingDownloadMonitor.Count + " entries.");
				foreach (ActiveDownload download in myStagingDownloadMonitor)
				{
					if (download.getListener() != null)
					{
						myLog.Debug("Disconnecting callback for request " + download.RequestID);
						try
						{
							BDTMRemotingInterface.getInterface().disconnect(download.RequestID);
						}
						catch (Exception e)
						{
							myLog.Warn(e.Message, e);
						}

						download.getListener().disconnect();
						download.setListener(null);
					}
					else
					{
						myLog.Debug("No listener to close on request " + download.RequestID);
					}
				}
			}
			catch (Exception e)
			{
				myLog.Error("Exception during AUM.Dispose().", e);
			}

		}
      
        /// <summary> Adds a listener for updates events. </summary>
        /// <param name="listener">Object to notify about events.  Should implement IUpdateEvetsListener</param>
        public void registerUpdateListener(IUpdateEventsListener listener)
        {
            this.UpdateRetrievedStatus += new UpdateRetrievedStatusEventHandler(listener.OnUpdateRetrievedStatus);
            this.UpdateEnteringForegroundMode += new UpdateEnteringForegroundModeEventHandler(listener.OnUpdateEnteringForegroundMode);
            this.UpdateProgressMessage += new UpdateProgressMessageEventHandler(listener.OnUpdateProgressMessage);
            this.UpdateFinishedSuccessfully += new UpdateFinishedSuccessfullyEventHandler(listener.OnUpdateFinishedSuccessfully);
        }
      
        /// <summary> Adds a listener for download events. </summary>
        /// <param name="listener">Object to notify about events.  Should implement IDownloadEventsListener</param>
        public void registerDownloadListener(IDownloadEventsListener listener)
        {
            this.DownloadStarted += new DownloadStartedEventHandler(listener.OnDownloadStarted);
            this.DownloadProgress += new DownloadProgressEventHandler(listener.OnDownloadProgress);
            this.DownloadCompleted += new DownloadCompletedEventHandler(listener.OnDownloadCompleted);
            this.DownloadCancelled += new DownloadCancelledEventHandler(listener.OnDownloadCancelled);
            this.DownloadError += new DownloadErrorEventHandler(listener.OnDownloadError);
        }
        
        /// <summary> Adds a listener for deployment events. </summary>
        /// <param name="listener">Object to notify about events.  Should implement IDeploymentEventsListener</param>
        public void registerDeploymentListener(IDeploymentEventsListener listener)
        {
            this.DeploymentStarted += new DeploymentStartedEventHandler(listener.OnDeploymentStarted);
            this.DeploymentProgress += new DeploymentProgressEventHandler(listener.OnDeploymentProgress);
            this.DeploymentCompleted += new DeploymentCompletedEventHandler(listener.OnDeploymentCompleted);
            this.DeploymentCancelled += new DeploymentCancelledEventHandler(listener.OnDeploymentCancelled);
            this.DeploymentError += new DeploymentErrorEventHandler(listener.OnDeploymentError);
        }
        
        /// <summary> Removes a listener for updates events. </summary>
        /// <param name="listener">Object to stop notifying about events.  Should implement IUpdateEvetsListener</param>
        public void unregisterUpdateListener(IUpdateEventsListener listener)
        {
            this.UpdateRetrievedStatus -= new UpdateRetrievedStatusEventHandler(listener.OnUpdateRetrievedStatus);
            this.UpdateEnteringForegroundMode -= new UpdateEnteringForegroundModeEventHandler(listener.OnUpdateEnteringForegroundMode);
            this.UpdateProgressMessage -= new UpdateProgressMessageEventHandler(listener.OnUpdateProgressMessage);
            this.UpdateFinishedSuccessfully -= new UpdateFinishedSuccessfullyEventHandler(listener.OnUpdateFinishedSuccessfully);
        }
        
        /// <summary> Removes a listener for download events. </summary>
        /// <param name="listener">Object to stop notifying about events.  Should implement IDownloadEventsListener</param>
        public void unregisterDownloadListener(IDownloadEventsListener listener)
        {
            this.DownloadStarted -= new DownloadStartedEventHandler(listener.OnDownloadStarted);
            this.DownloadProgress -= new DownloadProgressEventHandler(listener.OnDownloadProgress);
            this.DownloadCompleted -= new DownloadCompletedEventHandler(listener.OnDownloadCompleted);
            this.DownloadCancelled -= new DownloadCancelledEventHandler(listener.OnDownloadCancelled);
            this.DownloadError -= new DownloadErrorEventHandler(listener.OnDownloadError);
        }   
        
        /// <summary> Removes a listener for deployment events. </summary>
        /// <param name="listener">Object to stop notifying about events.  Should implement IDeploymentEventsListener</param>
        public void unregisterDeploymentListener(IDeploymentEventsListener listener)
        {
            this.DeploymentStarted -= new DeploymentStartedEventHandler(listener.OnDeploymentStarted);
            this.DeploymentProgress -= new DeploymentProgressEventHandler(listener.OnDeploymentProgress);
            this.DeploymentCompleted -= new DeploymentCompletedEventHandler(listener.OnDeploymentCompleted);
            this.DeploymentCancelled -= new DeploymentCancelledEventHandler(listener.OnDeploymentCancelled);
            this.DeploymentError -= new DeploymentErrorEventHandler(listener.OnDeploymentError);
        }

        /// <summary> Method to initialize the AUM. </summary>
        /// <remarks> This method does what the constructor does not, but some other method needs performed:
        /// basically, finishing setup that shouldn't be done inside the .NET remoting constructor. </remarks>
        public void initialize()
        {
            initialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        }

        /// <summary> Method to initialize the AUM. </summary>
        /// <param name="downloadSavefilesPath"> Local directory in which the download save files should be stored. </param>
        /// <remarks> This method does what the constructor does not: basically, finishing setup that shouldn't be done inside
        /// the .NET remoting constructor. </remarks>
        public void initialize(string downloadSavefilesPath)
        {
            // The in-memory monitors created by the constructor are replaced here by
            // journal-backed ones. This method must run before downloads are queued, or the
            // journal is not kept.
            myUpdateDownloadMonitor = new DownloadMonitor(Path.Combine(downloadSavefilesPath, DEFAULT_UPDATE_DOWNLOADS_SAVEFILE));
            myStagingDownloadMonitor = new DownloadMonitor(Path.Combine(downloadSavefilesPath, DEFAULT_STAGING_DOWNLOADS_SAVEFILE));
            
            ThreadStart reattacherMethod = new ThreadStart(reattachDownloads);
            myReattacher = new Thread(reattacherMethod);
            myReattacher.Name = "Reattacher";
            myReattacher.Start();
        }

        /// <summary> Main routine of the background thread that spins on polling BITS for status and download progress 
        /// to reattach the download monitors managed by this object to the appropriate BITS downloads. </summary>
        private void reattachDownloads()
        {
            try
            {
                addCurrentThreadToAbortable();
                // Call something that checks if BDTM manager is alive.
                if (BDTMRemotingInterface.getInterface().isAlive())
                    myLog.Debug("Successfully connected to BDTM Service.");
            }
            catch (System.Threading.ThreadAbortException e)
            {
                // ResetAbort stops the abort from re-raising at the end of the catch block. It
                // also lets cancelUpdate's caller join this thread.
                Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join.
                myLog.Info(e.GetType().Name + ": User cancelled update process.", e);
                return; // immediately exit, don't do anything not enclosed by if around the abort-catching block.
            }
            catch (Exception e)
            {
                myLog.Error("Failed to connect to BDTM service.");
                myLog.Debug(e);
                return; // immediately exit, don't do anything not enclosed by if around the abort-catching block.
            }
            finally
            {
                // The thread is removed from the abortable list before validation starts. From
                // that point the queue validation below cannot be aborted by cancelUpdate.
                removeCurrentThreadFromAbortable();
            }
                            
            lock (myUpdateDownloadMonitor.SyncRoot)
            {
                // Entries are copied out first because removeDownload is called while iterating.
                // Removing from the monitor during its own enumeration would invalidate the
                // enumerator.
                ArrayList entries = new ArrayList();
                
                foreach (ActiveDownload existingDownload in myUpdateDownloadMonitor)
                    entries.Add(existingDownload);
                
                foreach (ActiveDownload existingDownload in entries)
                {
                    try
                    {
                        Guid requestID = existingDownload.RequestID;
                        myLog.Debug("Found existing update section request for " + existingDownload.File.Name + ", ID " + requestID + " state " + existingDownload.State);
                        // Saved journal entries whose service-side job no longer exists, or cannot
                        // be checked, are dropped. Later queuing then requests those files again.
                        if (!BDTMRemotingInterface.getInterface().exists(requestID))
                        {
                            myUpdateDownloadMonitor.removeDownload(existingDownload.RequestID);
                            myLog.Error("Failed to validate preexisting download job for " + existingDownload.File.Name);
                        }
                    }
                    catch (System.Threading.ThreadAbortException e)
                    {
                        Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join.
                        myLog.Info(e.GetType().Name + ": User cancelled update process.", e);
                        return; // immediately exit, don't do anything not enclosed by if around the abort-catching block.
                    }
                    catch (Exception e)
                    {
                        myUpdateDownloadMonitor.removeDownload(existingDownload.RequestID);
                        myLog.Error("Failed to validate preexisting download job for " + existingDownload.File.Name);
                        myLog.Debug(e);
                    }
                }
            }
            
            lock (myStagingDownloadMonitor.SyncRoot)
            {
                ArrayList entries = new ArrayList();

                foreach (ActiveDownload existingDownload in myStagingDownloadMonitor)
                    entries.Add(existingDownload);
                
                foreach (ActiveDownload existingDownload in entries)
                {
                    try
                    {
                        Guid requestID = existingDownload.RequestID;
                        myLog.Debug("Found existing update section request for " + existingDownload.File.Name + ", ID " + requestID);
                        if (!BDTMRemotingInterface.getInterface().exists(requestID))
                        {
                            myStagingDownloadMonitor.removeDownload(existingDownload.RequestID);
                            myLog.Error("Failed to validate preexisting download job for " + existingDownload.File.Name);
                        }
                    }
                    catch (System.Threading.ThreadAbortException e)
                    {
                        Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join.
                        myLog.Info(e.GetType().Name + ": User cancelled update process.", e);
                        return; // immediately exit, don't do anything not enclosed by if around the abort-catching block.
                    }
                    catch (Exception e)
                    {
                        myStagingDownloadMonitor.removeDownload(existingDownload.RequestID);
                    
                        myLog.Error("Failed to validate preexisting download job for " + existingDownload.File.Name);
                        myLog.Debug(e);
                    }
                }
            }
        }
      
        /// <summary> Method of sending user updates for issues other than progress on a pending update process. </summary>
        /// <param name="message">Message about what has happend.</param>
        public void reportGeneralUpdateMessage(String message)
        {
            OnUpdateProgressMessage(message);
        }
      
        /// <summary> Method of registering a graphical user interface form with automatic update manager. </summary>
        /// <param name="form">User interface form to notify about download and deployment events and interact with the user.</param>
        public void registerGUIForm(IAUMGUIInterface form)
        {
            if (myGuiForm != null)
            {
                // Removes the old form's event handlers and clears myGuiForm.
                unregisterGUIForm(myGuiForm);
            }
            
            myGuiForm = form;
            myDeploymentManager.setGuiForm(myGuiForm);
            registerDownloadListener(myGuiForm);
            registerDeploymentListener(myGuiForm);
            registerUpdateListener(myGuiForm);
        }
      
        /// <summary> Method to remove a user interface form for an update session. </summary>
        /// <param name="form">User interface Form to remove/</param>
        public void unregisterGUIForm(IAUMGUIInterface form)
        {
            if (myGuiForm != null)
            {
                unregisterDownloadListener(myGuiForm);
                unregisterDeploymentListener(myGuiForm);
                unregisterUpdateListener(myGuiForm);
                
                myGuiForm = null;
                myDeploymentManager.ClearGuiForm();
            }
        }
        
        /// <summary> Globally resets BITS, deleting all BITS jobs and stopping the BITS service. </summary>
        public void resetBDTM()
        {
            BDTMRemotingInterface.getInterface().resetBDTM();
        }
      
        /// <summary> This method inspects a remote update server, and if one is available and acceptable, does a complete sequence of download, deployment, and verification of on update.  </summary>
        public void update()
        {
            myUpdaterState = AUMUpdaterState.NotStarted;
            resumeUpdate();
        }
      
        /// <summary> Force this client to update to whatever is currently in manifest, regardless of version comparison. </summary>
        public void forceUpdate()
        {
            addCurrentThreadToAbortable();
            myLog.Debug("Forcing update...");
            try
            {
                // A forced update skips the version comparison and is always treated as mandatory.
                myTargetManifestData = grabCurrentManifestData();
                myTargetManifest = null;

                if (myTargetManifestData != null)
                {
                    myTargetManifest = SignedManifestManager.parseManifest(myTargetManifestData);
                }

                if (myTargetManifest == null)
                {
                    myLog.Error("Could not get fresh copy of remote manifest for forced update.");
                    throw new NoTargetManifestException("Failed to download remote manifest for update.");
                }

                myUpdaterState = AUMUpdaterState.StatusRecieved;
                myUpdateStatus = AUMUpdateStatus.UpdateMandatory;
                OnUpdateRetrievedStatus(myUpdateStatus);

                resumeUpdate();
            }
            catch (System.Threading.ThreadAbortException)
            {
                Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join
                throw new UserCancelledUpdateException("User cancelled check for update process.");
            }
            catch (Exception e)
            {
                myLog.Error("Failed to retrieve meta manifest or manifest.");
                myLog.Debug(e);
                throw e;
            }
            finally
            {
                removeCurrentThreadFromAbortable();
            }
        }
      
        /// <summary> This method inspects a remote update server, and if one is available and acceptable, does a complete sequence of download, deployment, and verification of on update.  </summary>
        public void resumeUpdate()
        {
            // The updater states are compared by order. Each stage runs only if a resumed call has
            // not yet passed it, so a resumed update skips work that is already done.
            if (myUpdaterState < AUMUpdaterState.StatusRecieved)
            {
                myUpdateStatus = checkForUpdates();
                OnUpdateRetrievedStatus(myUpdateStatus);
                myUpdaterState = AUMUpdaterState.StatusRecieved;
            }
            
            if (myUpdateStatus == AUMUpdateStatus.NoUpdate)
            {
                downloadStaging();
            }
            else if (myUpdateStatus == AUMUpdateStatus.UpdateAvailable) // This is the path we actually want to follow currently.
            {
                // Downloads done in background, by this system or any other prior to next reboot
                // No foreground operation (by default), to foreground operation if user initated.
                
                  if (myUpdaterState < AUMUpdaterState.DownloadsQueued) // queue the update downloads if haven't already
                  {
                      // DownloadQueuingStarted is set before queuing begins. If downloadUpdate
                      // throws, the state stays below DownloadsQueued and the next resume queues
                      // again.
                      myUpdaterState = AUMUpdaterState.DownloadQueuingStarted;
                      downloadUpdate();
                      myUpdaterState = AUMUpdaterState.DownloadsQueued;
                  }
                  
                  if (myUpdaterState < AUMUpdaterState.DeploymentFinished) // deploy, but only if no further prompting required... we don't want GUIs yet, IT services should be prompted!
                  {
                      if (CompletedCurrentDownloads)
                      {
                          myLog.Info("All current downloads for non-mandatory update completed.  Attempting deployment.");
                          if (myUpdaterState < AUMUpdaterState.DeploymentStarted)
                          {
                              OnUpdateEnteringForegroundMode();
                              // The state becomes DeploymentStarted before deployUpdate runs. A
                              // failed deployment is therefore resumed through resumeDeploy on the
                              // next call, not started over.
                              myUpdaterState = AUMUpdaterState.DeploymentStarted;
                              deployUpdate();
                          }
                          else // DeploymentStarted state, trying to pick up where we left off.
                          {
                              resumeDeploy();
                          }
                          // This is reached only if deployment returned normally. A
                          // RebootingNowException or a deployment error leaves the state at
                          // DeploymentStarted.
                          myUpdaterState = AUMUpdaterState.DeploymentFinished;
                      }
                      else
                      {
                          myLog.Info("Not all current downloads for non-mandatory update completed.  Skipping deployment.");
                          OnUpdateProgressMessage("Continuing update downloads in background.");
                      }
                  }
                                    
                  // Staging downloads start on a separate thread whichever branch ran. In the
                  // non-mandatory branch they start even when deployment was skipped for
                  // unfinished downloads.
                  downloadStaging(); // Spin off so that forced downloads, etc; can be supported.
            }
            else if (myUpdateStatus == AUMUpdateStatus.UpdateMandatory) // This is the rollback case, though not established to work just yet due to complications with unit test setup.
            {
                // Downloads done in foreground, no further operation until deployment.
                // If user initiated, all downloads (update and staging section) that are in
                // the regular BITS queue transferred to the foreground queue.

                if (myUpdaterState < AUMUpdaterState.DeploymentFinished)
                {
                    if (myUpdaterState < AUMUpdaterState.DownloadsFinished)
                    {
                        // The foreground event fires only on the first pass through the mandatory
                        // path, not when resuming after queuing has started.
                        if (myUpdaterState < AUMUpdaterState.DownloadQueuingStarted)
                            OnUpdateEnteringForegroundMode();

                        if (myUpdaterState < AUMUpdaterState.DownloadsQueued) // queue the update downloads if haven't already
                        {
                            myUpdaterState = AUMUpdaterState.DownloadQueuingStarted;
                            downloadUpdate();
                            myUpdaterState = AUMUpdaterState.DownloadsQueued;
                        }

                        // This blocks until the update queue is empty, or throws on cancel.
                        // DownloadsFinished is recorded only after a full, uncancelled foreground
                        // pass.
                        foregroundCurrentDownloads();
                        myUpdaterState = AUMUpdaterState.DownloadsFinished;
                    }
                
                    if (myUpdaterState < AUMUpdaterState.DeploymentFinished) // deploy, but only if not forgrounded so we can't do GUI..
                    {
                        if (myUpdaterState < AUMUpdaterState.DeploymentStarted)
                        {
                            myUpdaterState = AUMUpdaterState.DeploymentStarted;
                                deployUpdate();
                        }
                        else // DeploymentStarted state, trying to pick up where we left off.
                        {
                            resumeDeploy();
                        }

                        myUpdaterState = AUMUpdaterState.DeploymentFinished;
                    }
                }
                
                downloadStaging(); // Spin off so that forced downloads, etc; can be supported.
            }
        }
        /// <summary> This method cancels any pending downloads .</summary>
        public void cancelUpdate()
        {
            // Cancel is a one-way latch: the flag is never reset in this class. After one cancel,
            // every later download callback and foreground loop on this instance exits early.
            if (!myUpdateManualCancel)
            {
                myUpdateManualCancel = true;
                OnUpdateProgressMessage("Cancelled");
                
                try
                {
                    Thread[] threads;
                    // The thread list is copied under the lock and the threads are aborted outside
                    // it. An aborted thread removes itself in a finally block that takes this same
                    // lock.
                    lock (myAbortableThreads)
                    {   
                        threads = new Thread[myAbortableThreads.Count];
                        myAbortableThreads.CopyTo(threads);
                    }
                    foreach (Thread currentThread in threads)
                    {
                        if (currentThread.IsAlive)
                        {
                            currentThread.Abort();
                        }
                    }
                }
                catch (Exception e)
                {
                    myLog.Error("Exception on aborting myAbortableThread");
                    myLog.Debug(e);
                }
            }
        }
        
        
        
        /// <summary> Undoes the current update transaction.  This method should be used with caution, and as a last resort if needed at all. </summary>
        public void rollbackUpdate()
        {
            // First, make sure updaters internal state agregated state is sane..
            // We don't want any state changes that change what cancelling downloads and rollback deployments does, etc;
            // so we check for consistency before acting.
            if (myUpdaterState == AUMUpdaterState.DeploymentStarted && !myDeploymentManager.DeploymentStarted)
            {
                myLog.Warn("Updater state shows deployment started, but deployment manager does not.");
            }
            if (myUpdaterState != AUMUpdaterState.DeploymentStarted && myDeploymentManager.DeploymentStarted)
            {
                myLog.Info("Deployment manager shows deployment started, but updater deployment state does not.");
            }

            // Only the deployment manager's own flag decides whether a rollback runs. The mismatch
            // checks above only log.
            if (myDeploymentManager.DeploymentStarted)
            {
                OnUpdateProgressMessage("Rolling back deployment...");
                myDeploymentManager.cancelDeploy();
            }
        }     
      
        /// <summary> This method inspects the access to the update site for whether the .</summary>
        public void checkForMaintenancePage()
        {
            try
            {
                addCurrentThreadToAbortable();

                NoEventMultiIPUtil.multiIPHttpGetSize(myConfigFile.MaintenancePage);
            }
            catch (System.Threading.ThreadAbortException)
            {
                Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join
                throw new UserCancelledUpdateException("User cancelled during check for maintenence page.");
            }
            finally
            {
                removeCurrentThreadFromAbortable();
            }
        }
        
        /// <summary> This method inspects a remote update server, and if a newer version than what is currently installed (or specified in the correct constructor overload) is available sets the &lt;see ref="targetVersion" attribute accordingly/&gt;. </summary>
        /// <returns> Wether an update is available </returns>
        public AUMUpdateStatus checkForUpdates()
        {
            myTargetManifest = null;
            
            try
            {
                addCurrentThreadToAbortable();

				myLog.Debug("Installed version is " + myInstalledManifest.Version);

				if (myConfigFile.VersionURL != string.Empty)
				{
					try
					{
						myLog.Debug("Polling server for version at " + myConfigFile.VersionURL);
						ApplicationVersion targetVersionFromVersionFile = SignedManifestManager.retrieveCurrentVersion(myConfigFile.VersionURL);

						myLog.Debug("Remote update version from version file is " + targetVersionFromVersionFile);
						// The version-file shortcut can only end the check with NoUpdate when the
						// versions match. Any failure here is logged and ignored, and the full
						// manifest check runs instead.
						if (myInstalledManifest.Version == targetVersionFromVersionFile)
						{ 
							myLog.Debug("Installed version is current");
							return AUMUpdateStatus.NoUpdate;
						}
					}
					catch (WebException e)
					{
						myLog.Warn("Failed to retrieve version file " + myConfigFile.VersionURL);
						myLog.Debug(e);
					}
					catch (SecurityException e)
					{
						myLog.Warn("Version file from " + myConfigFile.VersionURL + " failed signature check.");
						myLog.Debug(e);
					}
					catch (System.Threading.ThreadAbortException)
					{
						Thread.ResetAbort();
						throw new UserCancelledUpdateException("User cancelled during check for updates."); 
					}
					catch (Exception e)
					{
						myLog.Warn("Failed to get version from " + myConfigFile.VersionURL);
						myLog.Debug(e);
					}
				}

				if (myConfigFile.MetaManifestURL != string.Empty)
				{
					myLog.Debug("Polling server for meta-manifest at " + myConfigFile.MetaManifestURL);
					MetaManifest metaManifest;
					try
					{
						metaManifest = SignedManifestManager.retrieveMetaManifest(myConfigFile.MetaManifestURL);
					}
					catch (WebException e)
					{
						myLog.Error("Failed to retrieve meta-manifest file " + myConfigFile.MetaManifestURL);
						myLog.Debug(e);
						throw new WebResourceUnavailableException("Failed to retrieve meta-manifest file " + myConfigFile.MetaManifestURL, e);
					}
					catch (SecurityException e)
					{
						myLog.Warn("Remote manifest failed signuature check.");
						myLog.Debug(e);
						throw new BadManifestSignatureException("Meta-manifest at " + myConfigFile.MetaManifestURL + " corrupted or not properly signed.", e);
					}

					myLog.Debug("Polling server for current version manifest at " + metaManifest.getCurrentManifest().Location);
					try
					{
						myTargetManifestData = SignedManifestManager.retrieveManifestData(metaManifest.getCurrentManifest().Location);
						myTargetManifest = SignedManifestManager.parseManifest(myTargetManifestData);
					}
					catch (WebException e)
					{
						myLog.Error("Failed to retrieve manifest file " + metaManifest.getCurrentManifest().Location);
						myLog.Debug(e);
						throw new WebResourceUnavailableException("Failed to retrieve manifest file " + metaManifest.getCurrentManifest().Location, e);
					}
					catch (SecurityException e)
					{
						myLog.Warn("Remote manifest failed signuature check.");
						myLog.Debug(e);
						// This message names ManifestURL, although the manifest was actually
						// fetched from the meta-manifest's current location.
						throw new BadManifestSignatureException("Manifest at " + myConfigFile.ManifestURL + " corrupted or not signed properly.", e);
					}

					return DecideWhetherToUpdate(myInstalledManifest.Version, myTargetManifest.Version, myTargetManifest.MinimumVersion, myTargetManifest.MaximumVersion);
				}
				else
				{
					if (myConfigFile.ManifestURL == String.Empty)
					{
						throw new ConfigurationErrorException("ManifestURL field not present in configuration file " + myConfigFile.getFileName());
					}

					myLog.Debug("Polling server for manifest at " + myConfigFile.ManifestURL);

					try
					{
						myTargetManifestData = SignedManifestManager.retrieveManifestData(myConfigFile.ManifestURL);
						myTargetManifest = SignedManifestManager.parseManifest(myTargetManifestData);
					}
					catch (WebException e)
					{
						myLog.Error("Failed to retrieve manifest file " + myConfigFile.ManifestURL);
						myLog.Debug(e);
						throw new WebResourceUnavailableException("Failed to retrieve manifest file " + myConfigFile.ManifestURL, e);
					}
					catch (SecurityException e)
					{
						myLog.Warn("Remote manifest failed signuature check.");
						myLog.Debug(e);
						throw new BadManifestSignatureException("Manifest at " + myConfigFile.ManifestURL + " corrupted or not signed properly.", e);
					}

					return DecideWhetherToUpdate(myInstalledManifest.Version, myTargetManifest.Version, myTargetManifest.MinimumVersion, myTargetManifest.MaximumVersion);
				}
            }
            catch (System.Threading.ThreadAbortException)
            {
                Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join
                throw new UserCancelledUpdateException("User cancelled check for update process.");
            }
          
            catch (Exception e)
            {
                myLog.Error("Failed to retrieve meta manifest or manifest.");
                myLog.Debug(e);
                throw e;
            }
            finally
            {
                removeCurrentThreadFromAbortable();
            }
        }

        /// <summary> completes an update download proceedure assuming a target manifest has been loaded.  Invoked by checkForUpdates.</summary>
        private AUMUpdateStatus DecideWhetherToUpdate(ApplicationVersion installedVersion, ApplicationVersion targetVersion, ApplicationVersion targetMinimum, ApplicationVersion targetMaximum)
        {
            myLog.Debug("Installed version locally is " + installedVersion);
            myLog.Debug("Current version from update manifest is " + targetVersion);
            myLog.Debug("Minimum version from update manifest is " + targetMinimum);
            myLog.Debug("Maximum version from update manifest is " + targetMaximum);
            
            // The minimum and maximum bounds are checked before the current version. Being outside
            // either bound makes the update mandatory even when the installed version equals the
            // current one.
            if (myTargetManifest.MinimumVersion != ApplicationVersion.NULL_VERSION &&
                installedVersion < targetMinimum)
            {
                myLog.Debug("Update server minimum version greater than installed version.");
                return AUMUpdateStatus.UpdateMandatory;
            }
            else if (myTargetManifest.MaximumVersion != ApplicationVersion.NULL_VERSION &&
                installedVersion > targetMaximum)
            {
                myLog.Debug("Update server maximum version less than installed version.");
                return AUMUpdateStatus.UpdateMandatory;
            }
            else if (installedVersion > targetVersion)
            {
                // A higher installed version with no maximum set forces a rollback. With a maximum
                // set, anything up to and including the maximum is left alone.
                if (targetMaximum == ApplicationVersion.NULL_VERSION)
                {
                    myLog.Debug("Update server current version less than installed version and no maximum version specified, rollback is mandatory.");
                    return AUMUpdateStatus.UpdateMandatory;
                }
                else if (installedVersion > targetMaximum)
                {
                    myLog.Debug("Update server maximum current version less than installed version, rollback is mandatory.");
                    return AUMUpdateStatus.UpdateMandatory;
                }
                else
                {
                    myLog.Debug("Update server maximum version greater or equal to installed version.");
                    return AUMUpdateStatus.NoUpdate;
                }
            }
            else if (installedVersion < targetVersion)
            {
                // The same rule applies upward: with no minimum every older install is forced to
                // upgrade. With a minimum set, installs at or above it only get UpdateAvailable.
                if (targetMinimum == ApplicationVersion.NULL_VERSION)
                {
                    myLog.Debug("Update server current version greater than installed version and no minimum version specified, upgrade is mandatory.");
                    return AUMUpdateStatus.UpdateMandatory;
                }
                else if (installedVersion < targetMinimum)
                {
                    myLog.Debug("Update server minimum current version greater than installed version, upgrade is mandatory.");
                    return AUMUpdateStatus.UpdateMandatory;
                }
                else
                {
                    myLog.Debug("Update server minimum version less or equal to installed version.");
                    return AUMUpdateStatus.UpdateAvailable;
                }
            }
            else
            {
                myLog.Debug("Update server current version equal to installed version.");
                return AUMUpdateStatus.NoUpdate;
            }
        }
      
        /// <summary> This method inspects a remote update server, and if a newer version than what is currently installed is available, takes action on that availablity.  Actions may be ignoring that fact, notifying the user (if <see cref="userInitiated" /> is unset, or forcing update if so. </summary>
        /// <returns> AUMUpdateStatus code </returns>
        public AUMUpdateStatus checkForUpdateWithStatus()
        {
            AUMUpdateStatus status = checkForUpdates();
            OnUpdateRetrievedStatus(status);
            return status;
        }

		public void downloadUpdate()
		{
			OnUpdateProgressMessage("Polling BDTM Service...");
			try
			{
				addCurrentThreadToAbortable();
				
				if (BDTMRemotingInterface.getInterface().isAlive())
				{
					myLog.Debug("Successfully connected to BDTM Service.");
					OnUpdateProgressMessage("Successfully connected to BDTM Service.");
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				Thread.ResetAbort(); // This is neccesary to reset the flag we just caught.  Else we can't call Thread.Join
				throw new UserCancelledUpdateException("User cancelled update process.");
			}
			finally
			{
				removeCurrentThreadFromAbortable();
			}

			// The reattacher must finish validating the saved queues before new entries are added.
			// Otherwise it could remove jobs, or race with this thread over the same monitors.
			if (myReattacher != null)
			{
				myReattacher.Join(); //exit, insure reattacher thread has completed
				myReattacher = null;
			}

			if (myTargetManifest == null)
			{
				throw new NoTargetManifestException("Must make successfully check for update before one can be downloaded.");
			}

			try
			{
				// Culling runs before queuing so stale jobs stop taking up queue size in the
				// free-space check. It also moves update entries that now belong to staging.
				cullOldDownloads();
			}
			catch (Exception e)
			{	// In case there is an error with cullOldDownloads, we just need to log the exception and move on rather than preventing updates.
				myLog.Warn("Error clearing old downloads in downloadUpdate.", e);
			}

			myLog.Debug("Queuing up files to download...");
			OnUpdateProgressMessage("Queuing up files to download...");
			ArrayList downloadQueue = new ArrayList();

			DateTime BEGIN_QUEUING = DateTime.Now;

			try
			{
				foreach (FileEntry file in myTargetManifest.UpdateList.Files)
				{
					OnUpdateProgressMessage("Locating file " + file.Name);

					// Queuing uses the fast size and time check for speed. deployUpdate later
					// repeats the location check with full hashing before deploying.
					AUMFileLocation fileStatus = locateFile(file, false); // do fast check on locateFile.

					OnUpdateProgressMessage(file.Name + " location status is " + fileStatus);
					myLog.Debug("downloadUpdate: " + file.Name + " location status is " + fileStatus);
					switch (fileStatus)
					{
						case AUMFileLocation.FileNotFound:
							Guid requestID = setUpUpdateFileDownload(file);
							if (requestID != Guid.Empty)
							{
								myUpdateDownloadMonitor.addDownload(file, requestID, file.Size, null);
								downloadQueue.Add(requestID);
								myLog.Debug("Queued " + file.Name + " for download.");
								// While a cancel is in progress, progress messages are suppressed.
								// The cancel check after the switch then throws.
								if(!myUpdateManualCancel)
								{
									OnUpdateProgressMessage("Queued " + file.Name + " for download.");
								}
							}
							break;
						case AUMFileLocation.FileQueuedToBDTM:
							moveDownloadToUpdateQueue(file);
							ActiveDownload download = myUpdateDownloadMonitor.getDownload(file);
							if (download == null)
							{
								myLog.Error("Failed to find download after " + fileStatus + " status for job in downloadUpdate.");
							}
							else
							{
								downloadQueue.Add(download.RequestID);
								myLog.Debug("Reconnected to download for " + file.Name + ".");
								OnUpdateProgressMessage("Reconnected to download for " + file.Name + ".");
							}

							break;
						case AUMFileLocation.FileInStaging:
							string stagingPath = Path.Combine(myPathManager.StagingDirectory, file.Name);
							string updatePath = Path.Combine(myPathManager.UpdateDirectory, file.Name);
							string destinationDir = Path.GetDirectoryName(updatePath);
							if (!Directory.Exists(destinationDir))
							{
								Directory.CreateDirectory(destinationDir);
							}
							// A file that was already fetched into staging is moved to the update
							// directory rather than downloaded again. Any queue entries for it are
							// then cancelled.
							File.Move(stagingPath, updatePath);
							myLog.Info("No need to download file " + file.Name + ", found in staging and moved to update directory.");
							myLog.Debug("Removing entries for already downloaded file " + file.Name + " (" + fileStatus + ") job from download queues.");
							clearFileFromDownloadQueues(file);
							break;
						case AUMFileLocation.FileInstalled:
						case AUMFileLocation.FileInUpdates:
							myLog.Debug("Removing entries for already downloaded file " + file.Name + " (" + fileStatus + ") job from download queues.");
							clearFileFromDownloadQueues(file);
							break;
						default:
							throw new Exception("Unhandled location status " + fileStatus);
					}
					if(myUpdateManualCancel)
					{
						throw new UserCancelledUpdateException("User cancelled update.");
					}
				}
			}
			finally
			{
				DateTime END_QUEUING = DateTime.Now;
				myLog.Info("END QUEUING " + (END_QUEUING - BEGIN_QUEUING));

				foreach (Guid requestID in downloadQueue)
				{
					ActiveDownload download = myUpdateDownloadMonitor.getDownload(requestID);
					if (download != null)
					{
						OnUpdateProgressMessage("Checking download status for " + download.File.Name + "...");
						setupNotification(download);
					}

					// A cancel during listener setup throws out of the finally block. That
					// replaces any exception already in flight from the queuing loop.
					if (myUpdateManualCancel)
					{
						throw new UserCancelledUpdateException("User cancelled update.");
					}
				}

				DateTime END_DL_CHECK = DateTime.Now;
				myLog.Info("END Check DL STATUS " + (END_DL_CHECK - END_QUEUING));
			}

			myLog.Debug("Done queuing up update section of manifest.");

			// This picks up any jobs that had already transferred before their listeners were
			// attached.
			completeTransferredUpdateDownloads();
		}

		public void downloadStaging()
		{
			if (myTargetManifest == null)
			{
				// Used when staging starts without a prior check. If the manifest cannot be
				// fetched, the installed manifest is staged so that downloading still makes
				// progress.
				myTargetManifest = grabCurrentManifest();

				if (myTargetManifest == null)
				{
					myLog.Warn("Could not get fresh copy of remote manifest, using installed current copy.");
					myTargetManifest = myInstalledManifest; //might as well start downloading something, since we couldn't get one to download the latest update
				}
				else
				{
					try
					{
						// Culling runs only on a freshly fetched manifest. A fallback to the
						// installed manifest does not delete files or jobs that a newer target
						// might need.
						cullOldDownloads();
						cullOldFiles();
					}
					catch (Exception e)
					{	// In case there is an error with cullOldDownloads or cullOldFiles, we just need to log the exception and move on rather than preventing updates.
						myLog.Warn("Error clearing old downloads/downloaded files.", e);
					}
				}
			}

			ThreadStart dlStagingThreadStart = new ThreadStart(doDownloadStaging);
			// mydlStagingThread is set without taking the disposing lock, and is cleared only at
			// the end of doDownloadStaging. Dispose defers itself while it is non-null.
			mydlStagingThread = new Thread(dlStagingThreadStart);
			mydlStagingThread.Start();
		}
      
		private void doDownloadStaging()
		{
			myLog.Debug("Started download staging");

			if (myReattacher != null)
			{
				myReattacher.Join(); //insure reattacher thread has completed
				myReattacher = null;
			}

			foreach (FileEntry file in myTargetManifest.StagingList.Files)
			{
				try
				{
					// Staging uses the full hash check. An exception for one file is logged, and
					// the remaining files are still processed.
					AUMFileLocation fileStatus = locateFile(file);
					switch (fileStatus)
					{
						case AUMFileLocation.FileNotFound:
							setUpStageFileDownload(file);
							break;
						case AUMFileLocation.FileQueuedToBDTM:
							ActiveDownload download = myStagingDownloadMonitor.getDownload(file);
							if (download != null)
							{
								setupNotification(download);
							}
							break;
						case AUMFileLocation.FileInstalled:
						case AUMFileLocation.FileInUpdates:
						case AUMFileLocation.FileInStaging:
							myLog.Debug("Removing entries for already downloaded file " + file.Name + " (" + fileStatus + ") job from download queues.");
							clearFileFromDownloadQueues(file);
							break;
						default:
							throw new Exception("Unhandled location status " + fileStatus);
					} //end of fileStatus switch
				}
				catch (Exception e)
				{
					myLog.Error("Exception on queuing " + file.Name + " in doDownloadStaging.", e);
				}
			}

			try
			{
				myLog.Debug("Done download staging");
				completeTransferredStagingDownloads();
			}
			catch(Exception e)
			{
				myLog.Error("Exception on completing transferred downloads in doDownloadStaging.", e);
			}			

			// Clearing the thread reference and checking myDisposing happen under the same lock
			// Dispose takes. A Dispose that comes in while staging runs is therefore replayed here
			// exactly once.
			lock(myDisposingLock)
			{
				mydlStagingThread = null;
				if(myDisposing)
				{
					Dispose();
				}
			}
		}
      
      /// <summary> This method takes a downloaded update and deploys it to the local system, using manifest manager. </summary>
      public void deployUpdate()
      {
         myLog.Debug("Starting update deployment.");
         
         foreach (FileEntry file in myTargetManifest.UpdateList.Files)
         {
            OnUpdateProgressMessage("Checking file " + file.Name + " for Deployment.");
            AUMFileLocation fileStatus = locateFile(file);
            switch (fileStatus)
            {
               case AUMFileLocation.FileInstalled:
                  break;
               case AUMFileLocation.FileInUpdates:
                  break;
               case AUMFileLocation.FileInStaging:
                    string stagingPath = Path.Combine(myPathManager.StagingDirectory, file.Name);
                    string updatePath = Path.Combine(myPathManager.UpdateDirectory, file.Name);
                    string destinationDir = Path.GetDirectoryName(updatePath);
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }
                    File.Move(stagingPath, updatePath);
                    break;
               case AUMFileLocation.FileQueuedToBDTM:
                  if (myUpdateDownloadMonitor.isDownloading(file) || myStagingDownloadMonitor.isDownloading(file))
                  {
                     throw new FatalDeploymentException("File " + file.Name + " needed for update is still being downloaded.", null);
                  }
                  else
                  {
                     throw new FatalDeploymentException("File " + file.Name + " needed for update is missing or corrupt.", null);
                  }
               case AUMFileLocation.FileNotFound: // Should be here due to corrupted hash or other reason.
                  myLog.Debug("Looking for downloaded file " + file.Name + " in " + myPathManager.UpdateDirectory);
                  OnUpdateProgressMessage("Looking for downloaded file " + file.Name);
                  
                  string filename = Path.Combine(myPathManager.UpdateDirectory, file.Name);
                  string expectedHash = file.Hash;
                  
                  // A missing file is queued again for next time, but this attempt still fails
                  // with a fatal deployment error.
                  if (!File.Exists(filename))
                  {
                    OnUpdateProgressMessage("Did not find needed file" + file.Name);
                    Guid requestID = setUpUpdateFileDownload(file);
                    if (requestID != Guid.Empty)
                    {
                        myUpdateDownloadMonitor.addDownload(file, requestID, file.Size, null);
                        myLog.Debug("Queued " + file.Name + " for download.");
                        OnUpdateProgressMessage("Queued " + file.Name + " for download.");
                        ActiveDownload download = myUpdateDownloadMonitor.getDownload(requestID);
                        if (download != null)
                        {
                            OnUpdateProgressMessage("Checking download status for " + download.File.Name + "...");
                            setupNotification(download);
                        }
                    }
                    throw new FatalDeploymentException("File " + file.Name + " needed for update was unavailable for download. Reseting file for download, please restart.", null);
                  }
                  else if ((expectedHash == System.String.Empty) || FileHasher.compareHash(filename, expectedHash))
                  {
                    OnUpdateProgressMessage("Failed to indentify succesfully downloaded file " + file.Name);
                    throw new RetryableDeploymentException("Failed to indentify succesfully downloaded file " + file.Name + " properly.", null);
                  }
                  else
                  {
                     throw new FatalDeploymentException("Downloaded file " + file.Name + " needed for update is corrupt.", new SecurityException("File " + file.Name + " failed hash check."));
                  }
            }
         } // for local files missing in downloads
         
         // The new manifest becomes the installed one only after deploy returns. A throwing deploy
         // leaves the target manifest in place for resumeDeploy.
         myDeploymentManager.setConfiguration(myPathManager, myTargetManifest, myTargetManifestData);
         myDeploymentManager.deploy();
         myInstalledManifest = myTargetManifest;
         myInstalledManifestData = myTargetManifestData;
         myTargetManifest = null;
         myTargetManifestData = NULL_MANIFEST_DATA;
         saveManifest();
         
         OnUpdateFinishedSuccessfully(myInstalledManifest.Version);
         
         // The reboot exception is thrown after the manifest has been saved and success has been
         // reported. Callers should treat it as completion, not as failure.
         if (myDeploymentManager.RebootingNow)
         {
            throw new RebootingNowException("Rebooting Now.");
         }
      }
      
      /// <summary> This method tries to resume a previously started deploy. </summary>
      public void resumeDeploy()
      {
         // resumeDeploy relies on the manager's own DeploymentStarted flag, not on this class's
         // updater state.
         if (!myDeploymentManager.DeploymentStarted)
         {
            myLog.Error("resumeDeploy() called without first successfully calling deployUpdate().");
            throw new DeploymentException("Cannot resume deployment:  No valid deployment job started.", null);
         }
         
         myDeploymentManager.deploy();
         myInstalledManifest = myTargetManifest;
         myInstalledManifestData = myTargetManifestData;
         myTargetManifest = null;
         myTargetManifestData = NULL_MANIFEST_DATA;
         saveManifest();
         
         OnUpdateFinishedSuccessfully(myInstalledManifest.Version);
         
         if (myDeploymentManager.RebootingNow)
         {
            throw new RebootingNowException("Rebooting Now.");
         }
      }
      
      /// <summary>
      /// Utility method to see wether a particular installation is valid for the manifest, by checking
      /// whether all the files in the manifest exist and match in hash.
      /// </summary>
      /// <returns>true if the interal manifest verifies all files installed on the local filesystem.</returns>
      public bool verifyInstallation()
      {
          foreach (FileEntry file in myInstalledManifest.UpdateList.Files)
          {
              string filePath = Path.Combine(myPathManager.ClientApplicationRoot, file.finalName());
              string fileHash = file.finalHash();
              if (!File.Exists(filePath))
              {
                  return false;
              }

              // Files that are not to be overwritten are only checked for existence, never for
              // their hash.
              if (fileHash != string.Empty && file.Overwrite)
              {
                  if (!FileHasher.compareHash(filePath, fileHash))
                  {
                      return false;
                  }
              }
          }
          return true;
      }
      
      /// <summary>This method tries to get the downloading currently enqueued in the update queue back into the foreground, if the download is close to finishing the update might be delayed to finish it up in the foreground.
      /// Should only be called when all buisness logic for the db (such as the manifest verification above) has already completed.</summary>
      public void foregroundCurrentDownloads()
      {
         while(!myUpdateManualCancel && !CompletedCurrentDownloads)
         {
            ActiveDownload topDownload;
            lock (myUpdateDownloadMonitor.SyncRoot)
            {
               // Head is read under the monitor lock. The loop condition has just confirmed the
               // queue is non-empty, because CompletedCurrentDownloads returned false.
               topDownload = myUpdateDownloadMonitor.Head;
               myLog.Debug("Foregrounding download of " + topDownload.File.Name);
               OnUpdateProgressMessage("Foreground download of " + topDownload.File.Name);
            }

            // Jobs that are already in error, cancelled, transferred or acknowledged are not
            // reprioritised or resumed. The loop only waits for them to leave the head of the
            // queue.
            if (topDownload.State != BG_JOB_STATE.BG_JOB_STATE_ERROR &&
                topDownload.State != BG_JOB_STATE.BG_JOB_STATE_CANCELLED &&
                topDownload.State != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED &&
                topDownload.State != BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
            {
               myLog.Debug(
                  "Comparing " + topDownload.Progress.BytesTransferred + " < " +
                  topDownload.Progress.TotalBytes + " * " + BG_PRIORITY_ACCEPTABILITY_IN_FOREGROUND + " for foreground acceptibility.");
               // A job whose total size is unknown (zero or negative) is always raised to
               // foreground. Otherwise the test is transferred < total * 2; transferred never
               // exceeds total, so in practice every job still in a transferable state gets
               // foreground priority, and the else branch only runs when the progress figures are
               // inconsistent.
               if (topDownload.Progress.TotalBytes <= 0 ||
                  topDownload.Progress.BytesTransferred < (topDownload.Progress.TotalBytes * BG_PRIORITY_ACCEPTABILITY_IN_FOREGROUND))
               {
                  myLog.Debug("Setting priority to foreground job for " + topDownload.File.Name);
                  BDTMRemotingInterface.getInterface().setPriority(topDownload.RequestID, BDTM_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
                  myLog.Debug("done.");
               }
               else
               {
                  myLog.Debug("Keeping priority of job in progress for " + topDownload.File.Name);
               }
                
               myLog.Debug("Resumming " + topDownload.File.Name);
               // A false return from resume aborts the whole foreground pass with a
               // DownloadException. The remaining queued jobs are not tried.
               if (!BDTMRemotingInterface.getInterface().resume(topDownload.RequestID))
               {
                  throw new DownloadException(
                     "Failed to resume download job for " + topDownload.File.Name + Environment.NewLine +
                     "Last download job known state: " + topDownload.State, null);
               }
               myLog.Debug("Resumed job for " + topDownload.File.Name);
            }
            
            
            myLog.Debug("Entering download wait loop.");
            // The counter starts at 16 and counts down once per 300 ms sleep, so the service is
            // pinged about every 4.8 seconds. The loop ends as soon as the head of the update
            // queue is no longer this download, or on a manual cancel.
            for (int ctr = FOREGROUNDER_WAIT_LOOP_ITERATIONS_PER_POLL; (!myUpdateManualCancel && myUpdateDownloadMonitor.Head == topDownload); )
            {
               // Completing transferred downloads here is what removes the finished head from the
               // update queue, which is what ends this wait loop. If it is not called, the loop
               // spins until cancel.
               completeTransferredUpdateDownloads();
               Thread.Sleep(FOREGROUNDER_WAIT_LOOP_SLEEP_LENGTH);
               ctr--;
               if (ctr == 0)
               {
                  // The return value is ignored. The call is made only for its liveness effect on
                  // the service client, because completion polling alone does not trigger that.
                  BDTMRemotingInterface.getInterface().isAlive();
                  ctr = FOREGROUNDER_WAIT_LOOP_ITERATIONS_PER_POLL;
               }
            }
            if (myUpdateManualCancel)
            {
               myLog.Warn("User cancelled upate");
            }
            else
            {
               myLog.Debug("Done with foreground of " + topDownload.File.Name);
            }
         }
         
         // A cancel seen either inside the wait loop or by the outer loop condition ends here as
         // UserCancelledUpdateException. This keeps a cancelled run from being reported as
         // finished downloads.
         if (myUpdateManualCancel)
         {
            throw new UserCancelledUpdateException("User cancelled update.");
         }
      }

      /// <summary> Whether all downloads in the update queue have completed, after completing any transferred ones. </summary>
      public bool CompletedCurrentDownloads
      {
         get
         {
            completeTransferredUpdateDownloads();
            return myUpdateDownloadMonitor.Count == 0;
         }
      }

      /// <summary> Manifest for installed version. </summary>
      public Manifest InstalledManifest
      {
         get
         {
            return myInstalledManifest;
         }
      }

      /// <summary> Configuration file of the update manager. </summary>
      public AUMConfiguration ConfigFile
      {
         get
         {
            return myConfigFile;
         }
      }

      /// <summary> Download monitor for the update section queue. </summary>
      public DownloadMonitor UpdateDownloadQueueMonitor
      {
         get
         {
            return myUpdateDownloadMonitor;
         }
      }

      /// <summary> Download monitor for the staging section queue. </summary>
      public DownloadMonitor StagingDownloadQueueMonitor
      {
         get
         {
            return myStagingDownloadMonitor;
         }
      }

      /// <summary> Update status as queried by the most recent check for update. </summary>
      public AUMUpdateStatus UpdateStatus
      {
         get
         {
            return myUpdateStatus;
         }
      }

      /// <summary> Current state of the update process. </summary>
      public AUMUpdaterState UpdaterState
      {
         get
         {
            return myUpdaterState;
         }
      }

      /// <summary> Path manager used by the update manager. </summary>
      public AUMPathManager PathManager
      {
         get
         {
            return myPathManager;
         }
      }

      private void addCurrentThreadToAbortable()
      {
         lock (myAbortableThreads)
         {
            myLog.Debug("Adding thread " + Thread.CurrentThread.ManagedThreadId + " (" + Thread.CurrentThread.Name + ") to abortable list.");
            myAbortableThreads.Add(Thread.CurrentThread);
         }
      }
      
      private void removeCurrentThreadFromAbortable()
      {
         lock (myAbortableThreads)
         {
            myLog.Debug("Removing thread " + Thread.CurrentThread.ManagedThreadId + " (" + Thread.CurrentThread.Name + ") from abortable list.");
            myAbortableThreads.Remove(Thread.CurrentThread);
         }
      }
      
      private byte[] grabCurrentManifestData()
      {
         byte[] manifestData = null;
         
         myLog.Debug("Grabbing current manifest data from update server.");
         try
         {
            if (myConfigFile.MetaManifestURL != String.Empty)
            {
               MetaManifest metaManifest = SignedManifestManager.retrieveMetaManifest(myConfigFile.MetaManifestURL);
               manifestData = SignedManifestManager.retrieveManifestData(metaManifest.getCurrentManifest().Location);
               return manifestData;
            }
            else
            {
               if (myConfigFile.ManifestURL == String.Empty)
               {
                  throw new ConfigurationErrorException("ManifestURL field not present in configuration file " + myConfigFile.getFileName());
               }
               manifestData = SignedManifestManager.retrieveManifestData(myConfigFile.ManifestURL);
               return manifestData;
            }
         }
         catch (ThreadAbortException te)
         {
            // Rethrowing with throw te resets the stack trace. The abort itself is still re-raised
            // at the end of the catch block in any case.
            throw te;
         }
         catch (WebException e)
         {
            myLog.Error("Failed to retrieve current manifest file.", e);
         }
         catch (SecurityException e)
         {
            myLog.Error("Remote manifest failed signuature check.", e);
         }
         catch (Exception e)
         {
            myLog.Error("Failed to retrieve current manifest file.", e);
         }
         // Every failure other than an abort returns null. forceUpdate turns that null into
         // NoTargetManifestException.
         return null;   
      }
      
      /// <summary>Method that returns current manifest</summary>
      private Manifest grabCurrentManifest()
      {
         Manifest manifest = null;
         
         myLog.Debug("Grabbing current manifest from update server.");
         try
         {
            if (myConfigFile.MetaManifestURL != String.Empty)
            {
               MetaManifest metaManifest = SignedManifestManager.retrieveMetaManifest(myConfigFile.MetaManifestURL);
               manifest = SignedManifestManager.retrieveManifest(metaManifest.getCurrentManifest().Location);
               return manifest;
            }
            else
            {
               if (myConfigFile.ManifestURL == String.Empty)
               {
                  throw new ConfigurationErrorException("ManifestURL field not present in configuration file " + myConfigFile.getFileName());
               }
               manifest = SignedManifestManager.retrieveManifest(myConfigFile.ManifestURL);
               return manifest;
            }
         }
         catch (WebException e)
         {
            myLog.Error("Failed to retrieve current manifest file.", e);
         }
         catch (SecurityException e)
         {
            myLog.Error("Remote manifest failed signuature check.", e);
         }
         catch (Exception e)
         {
            myLog.Error("Failed to retrieve current manifest file.", e);
         }
         return null;   
      }
      
      /// <summary> Inspects whether a local file used by this update manager is present.
      /// Equivalent to the call locateFile(file, true).</summary>
      /// <param name="file"> Manifest reference to file to locate.</param>
      /// <returns>File location opaque code above, or FileNotFound if not present.</returns>
      private AUMFileLocation locateFile(FileEntry file)
      {
          return locateFile(file, true);
      }
      
      
      /// <summary> Inspects whether a local file used by this update manager is present.
      /// </summary>
      /// <param name="file"> Manifest reference to file to locate.</param>
      /// <param name="fullHashCheck"> full checksum check done if true, fast check (simple size check) if false. </param>
      /// <returns>File location opaque code above, or FileNotFound if not present.</returns>
      private AUMFileLocation locateFile(FileEntry file, bool fullHashCheck)
      {
         string logMessage = "Looking for file " + (file.Name);
         if (file.Destination != string.Empty)
         {
            logMessage += " / " + file.Destination;
         }
         myLog.Debug(logMessage);

         try
         {
            string fileName = Path.Combine(myPathManager.ClientApplicationRoot, file.finalName());
            string fileHash = file.finalHash();

            if (File.Exists(fileName)) //check location and size of install version
            {
                try
                {
                    // An installed file marked not to be overwritten counts as installed without
                    // any hash or size check. Its contents are treated as acceptable whatever they
                    // are.
                    if (((fileHash == string.Empty) || file.Overwrite == false || checkHash(fileName, file.finalSize(), file.LastModificationTime, fileHash, fullHashCheck)) == true)
                    {
                        if (file.Overwrite)
                        {
                            myLog.Debug("Found " + file.finalName() + " installed.");
                        }
                        else
                        {
                            myLog.Debug("Found " + file.finalName() + " installed.  Did not check hash, because file is not to be overwritten.");
                        }
                        return AUMFileLocation.FileInstalled;
                    }

                    myLog.Debug("Found " + file.finalName() + " installed, but hash doesn't match.");
                }
                catch (Exception hashCheckException)
                {
                    // A hash-check failure is logged and the search continues to the next
                    // location. A file whose check throws is therefore reported under a later
                    // status, not as installed.
                    myLog.Warn("Failed to check hash on installed file " + file.finalName() + ".", hashCheckException); // This doesn't stop us unless we found the file and had the hash mismatch.
                }
            }

            // The update and staging directories are keyed by the manifest Name and Hash. The
            // installed location uses finalName and finalHash, which can differ when a Destination
            // is set.
            fileName = Path.Combine(myPathManager.UpdateDirectory, file.Name);
            fileHash = file.Hash;

            if (File.Exists(fileName))
            {
                try
                {
                    if ((fileHash == String.Empty || checkHash(fileName, file.Size, file.LastModificationTime, fileHash, fullHashCheck)) == true)
                    {
                        myLog.Debug("Found " + file.Name + " in update directory.");
                        return AUMFileLocation.FileInUpdates;
                    }

                    myLog.Debug("Found " + file.Name + " in update directory, but hash doesn't match.");
                }
                catch (Exception hashCheckException)
                {
                    myLog.Warn("Failed to check hash on file " + file.finalName() + " in update directory.", hashCheckException); // This doesn't stop us unless we found the file and had the hash mismatch.
                }
            }

            fileName = Path.Combine(myPathManager.StagingDirectory, file.Name);
            fileHash = file.Hash;

            if (File.Exists(fileName))
            {
                try
                {
                    // Files in the staging directory are always fully hashed, whatever fullHashCheck is
                    // set to. The size and time shortcut applies only to the installed and update
                    // locations.
                    if ((fileHash == String.Empty || FileHasher.compareHash(fileName, fileHash)) == true)
                    {
                        myLog.Debug("Found " + file.Name + " in staging directory.");
                        return AUMFileLocation.FileInStaging;
                    }

                    myLog.Debug("Found " + file.Name + " in staging directory, but hash doesn't match.");
                }
                catch (Exception hashCheckException)
                {
                    myLog.Warn("Failed to check hash on file " + file.finalName() + " in staging directory.", hashCheckException); // This doesn't stop us unless we found the file and had the hash mismatch.
                }
            }

            // Check download queues, to see if download is in progress.
            bool downloadingInUpdateQueue  = myUpdateDownloadMonitor.isDownloading(file);
            bool downloadingInStagingQueue = myStagingDownloadMonitor.isDownloading(file);
            if (downloadingInUpdateQueue || downloadingInStagingQueue)
            {
                if (downloadingInUpdateQueue)
                {
                    myLog.Debug("Found " + file.Name + " in update download queue.");
                }
                if (downloadingInStagingQueue)
                {
                    myLog.Debug("Found " + file.Name + " in staging download queue.");
                }
                return AUMFileLocation.FileQueuedToBDTM;
            }

            myLog.Debug("Did not find " + file.Name);
            return AUMFileLocation.FileNotFound;
        }
        catch (ArgumentException e)
        {
            throw new ManifestFormatException("There are bad characters in the manifest or configuration file.", e);
        }
      }
      
      /// <summary> Check if file has the correct hash</summary>
      protected bool checkHash(string fileLocation, long requiredSize, DateTime fileModifyTime, string fileHash, bool fullHashCheck)
      {
          // attach a stopwatch / timer / clock
          DateTime start = DateTime.Now;

          FileInfo fileInfo = new FileInfo(fileLocation);

          // make some possibly needed DateTimes down to the second.
          DateTime fileModifyTimeSeconds = new System.DateTime(fileModifyTime.Year, fileModifyTime.Month, fileModifyTime.Day, fileModifyTime.Hour, fileModifyTime.Minute, fileModifyTime.Second, 0, fileModifyTime.Kind);
          DateTime fileInfoSeconds = new System.DateTime(fileInfo.LastWriteTime.Year, fileInfo.LastWriteTime.Month, fileInfo.LastWriteTime.Day, fileInfo.LastWriteTime.Hour, fileInfo.LastWriteTime.Minute, fileInfo.LastWriteTime.Second, 0, fileInfo.LastWriteTime.Kind);

          // lowest bar to pass.
          bool sizeCheck = (fileInfo.Length == requiredSize) && (System.Math.Abs((fileModifyTimeSeconds - fileInfoSeconds).TotalSeconds) < 5);

          if(fullHashCheck)
            {
                bool hashCheck = FileHasher.compareHash(fileLocation, fileHash);

                // only reset the date when the quick check passed but the hash did not.  setting the date can be expensive.
                if(sizeCheck && !hashCheck) fileInfo.LastWriteTime = System.DateTime.Parse("1979-01-01");

                myLog.Info("Hash Time: " + (System.DateTime.Now - start));

                return hashCheck;
            }
            else return sizeCheck;
        }
      
      /// <summary> Removes stale entries from the downloadQueue. </summary>
      private void cullOldDownloads()
      {
        myLog.Debug("Culling old downloads");
        Hashtable currentDownloads = new Hashtable();
        foreach (FileEntry file in myTargetManifest.UpdateList.Files)
            if(!currentDownloads.Contains(file.Name + file.Hash))
               currentDownloads.Add(
                  file.Name + file.Hash,
                  file);

        Hashtable currentStagingDownloads = new Hashtable();
        foreach (FileEntry file in myTargetManifest.StagingList.Files)
            if(!currentStagingDownloads.Contains(file.Name + file.Hash))
               currentStagingDownloads.Add(
                  file.Name + file.Hash,
                  file);

        ArrayList entriesForUpdateDownloadsToRemove = new ArrayList();
        lock (myUpdateDownloadMonitor.SyncRoot)
        {
            foreach (ActiveDownload download in myUpdateDownloadMonitor)
            {
                myLog.Debug("Looking for update queued download " + download.File.Name + " in either section of target manifest.");
                if (!currentDownloads.Contains(download.File.Name + download.File.Hash))
                {
                    if (!currentStagingDownloads.Contains(download.File.Name + download.File.Hash))
                    {
                        entriesForUpdateDownloadsToRemove.Add(download.RequestID);
                        myLog.Debug("Did not find download for " + download.File.Name + " in either update or staging section of target manifest.  Culling.");
                    }
                    else
                    {
                        // Removing from the monitor inside the enumeration of the same monitor
                        // depends on DownloadMonitor tolerating it.
                        myUpdateDownloadMonitor.removeDownload(download.RequestID);
                        myStagingDownloadMonitor.addDownload(download.File, download.RequestID, download.FileSize, null);
                        myLog.Debug("Found download currently queued to update for " + download.File.Name + " in staging section of target manifest.  Moving to staging.");
                    }
                }
                else
                {
                    myLog.Debug("Found download currently queued to update for " + download.File.Name + " in update section of target manifest.");
                }
            }

            foreach (Guid id in entriesForUpdateDownloadsToRemove)
            {
                try
                {
                    BDTMRemotingInterface.getInterface().cancel(id);
                }
                catch (Exception e)
                {
                    myLog.Error("Failed to cull obsolete request.");
                    myLog.Debug(e);
                }
                // The queued size is subtracted before the entry is removed, so the free-space
                // totals stop counting culled jobs.
                myUpdateDownloadMonitor.subtractFilesize(id);
                myUpdateDownloadMonitor.removeDownload(id);
            }
        }

        ArrayList entriesForStagingDownloadsToRemove = new ArrayList();
        lock (myStagingDownloadMonitor.SyncRoot)
        {
            foreach (ActiveDownload download in myStagingDownloadMonitor)
            {
                myLog.Debug("Looking for staging queued download " + download.File.Name + " in either section of target manifest.");
                if (!currentDownloads.Contains(download.File.Name + download.File.Hash))
                {
                    if (!currentStagingDownloads.Contains(download.File.Name + download.File.Hash))
                    {
                        entriesForStagingDownloadsToRemove.Add(download.RequestID);
                        myLog.Debug("Did not find download for " + download.File.Name + " in either update or staging section of target manifest.  Culling.");
                    }
                    else
                    {
                        myLog.Debug("Found download currently queued to staging for " + download.File.Name + " in staging section of target manifest.");
                    }
                }
                else
                {
                    myLog.Debug("Found download currently queued to staging for " + download.File.Name + " in update section of target manifest.");
                }
            }

            foreach (Guid id in entriesForStagingDownloadsToRemove)
            {
                try
                {
                    BDTMRemotingInterface.getInterface().cancel(id);
                }
                catch (Exception e)
                {
                    myLog.Error("Failed to cull obsolete request.");
                    myLog.Debug(e);
                }
                myStagingDownloadMonitor.subtractFilesize(id);
                myStagingDownloadMonitor.removeDownload(id);
            }
        }
      }
      
      /// <summary> Removes files from download based on the current manifest. </summary>
      private void cullOldFiles()
      {
         try
         {
             myLog.Debug("Culling old download files");

             Hashtable currentDownloads = new Hashtable();

             // Put a hash of the current manifest
             foreach (FileEntry file in myTargetManifest.UpdateList.Files)
             {
                 // Keys are lowercased names and destinations. A file on disk is kept if it
                 // matches either one, without regard to case.
                 if (currentDownloads.Contains(file.Name.ToLower()) == false)
                 {
                     currentDownloads.Add(file.Name.ToLower(), file);
                 }

                 if (file.Destination != string.Empty)
                 {
                     if (currentDownloads.Contains(file.Destination.ToLower()) == false)
                     {
                         currentDownloads.Add(file.Destination.ToLower(), file);
                     }
                 }
             }

             // Put a hash of the current manifest
             foreach (FileEntry file in myTargetManifest.StagingList.Files)
             {
                 if (currentDownloads.Contains(file.Name.ToLower()) == false)
                 {
                     currentDownloads.Add(file.Name.ToLower(), file);
                 }

                 if (file.Destination != string.Empty)
                 {
                     if (currentDownloads.Contains(file.Destination.ToLower()) == false)
                     {
                         currentDownloads.Add(file.Destination.ToLower(), file);
                     }
                 }
             }

			 // Recursively go through both folders to see if any files need to be deleted.
             recursiveRemoveOldFiles(myPathManager.UpdateDirectory, string.Empty, currentDownloads);
             recursiveRemoveOldFiles(myPathManager.StagingDirectory, string.Empty, currentDownloads);
         }
         catch (Exception e)
         {
             myLog.Warn("Error occured while culling old files.");
             myLog.Warn(e.GetType().Name + ": " + e.Message);
             myLog.Debug(e);
         }
      }

      private void recursiveRemoveOldFiles(string basePath, string subPath, Hashtable currentDownloadsList)
      {
         // Only a sub-path beginning with an underscore is skipped. A top-level file or directory
         // name starting with one is still culled.
         if (subPath.StartsWith("_"))
         {
            return; // Don't touch the _ folder.
         }
         string path = Path.Combine(basePath, subPath);
         DirectoryInfo dirInfo = new DirectoryInfo(path);
         DirectoryInfo[] subDirectories = dirInfo.GetDirectories();
         for (int ctr = 0; ctr < subDirectories.Length; ctr++)
         {
            recursiveRemoveOldFiles(basePath, Path.Combine(subPath, subDirectories[ctr].Name), currentDownloadsList);
         }

	 	 // Delete all of the files that are not in the list of current downloads.
         FileInfo[] fileInfos = dirInfo.GetFiles();
         for (int ctr = 0; ctr < fileInfos.Length; ctr++)
         {
            FileInfo currFile = fileInfos[ctr];
            string currentFilename = Path.Combine(subPath, currFile.Name).ToLower();
            myLog.Debug("Found file " + currentFilename + " while culling.");

            // Both separator forms are tried, because manifest names may use either slash style
            // while disk paths use backslashes.
            FileEntry currFileEntry = (FileEntry)currentDownloadsList[currentFilename.Replace('/', '\\').ToLower()];

            if (currFileEntry == null)
            {
               currFileEntry = (FileEntry)currentDownloadsList[currentFilename.Replace('\\', '/').ToLower()];
            }

            if (currFileEntry == null)
            {
               myLog.Debug("Could not find file " + currentFilename + " in current downloads list... deleting.");
               FileUtilities.deleteFileAggressive(currFile.FullName);
            }
            else
            {
               myLog.Debug("Found entry for file " + currentFilename + " in the current list of files to download.");
            }
         }

         // refresh the DirectoryInfo info.  It could have changed during the deletion
         dirInfo.Refresh();

		 // Delete the directory if the directory is empty and it is not the base directory
         if (dirInfo.GetFiles().Length == 0 &&
             dirInfo.GetDirectories().Length == 0 &&
             subPath != string.Empty)
         {
            myLog.Debug("Deleting empty directory " + dirInfo.FullName);

            FileUtilities.deleteAggressive(dirInfo.FullName);
         }
      }
      
      /// <summary>Method that moves a queued bdtm download object in staging into the update queue.</summary>
      private void moveDownloadToUpdateQueue(FileEntry file)
      {
         ActiveDownload downloadInStaging = myStagingDownloadMonitor.getDownload(file);
         if (downloadInStaging != null)
         {
            myLog.Debug("Removing entry for " + downloadInStaging.File.Name + " job from staging queue.");
            myStagingDownloadMonitor.removeDownload(downloadInStaging.RequestID);
            // A staging entry is moved only if the update queue has no job for the file. When both
            // hold different jobs, the staging job is cancelled and the update job is kept.
            if (!myUpdateDownloadMonitor.isDownloading(downloadInStaging.File))
            {
               myLog.Debug("Transferring entry for " + downloadInStaging.File.Name + " job from staging to update queue.");
               myUpdateDownloadMonitor.addDownload(downloadInStaging.File, downloadInStaging.RequestID, downloadInStaging.FileSize, downloadInStaging.getListener());
            }
            else
            {
               ActiveDownload downloadInUpdate = myUpdateDownloadMonitor.getDownload(downloadInStaging.File);
               // When both queues hold the same request ID, the staging entry is simply dropped.
               // The update entry stays and the job is not cancelled.
               if (downloadInStaging.RequestID != downloadInUpdate.RequestID)
               {
                  myLog.Error("Managed to queue a file twice... dropping staging request.");
                  try
                  {
                     BDTMRemotingInterface.getInterface().cancel(downloadInStaging.RequestID);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Failed to cancel duplicate request.");
                     myLog.Debug(e);
                  }
               }
            }
         }
      }
      
      /// <summary>Method that clears a queue of bdtm download jobs of an entry matching the indicated file.</summary>
      private void clearFileFromDownloadQueues(FileEntry file)
      {
         ActiveDownload downloadInUpdate = myUpdateDownloadMonitor.getDownload(file);
         if (downloadInUpdate != null)
         {
            myLog.Debug("Removing entry for file " + file.Name + " job from update queue.");
            try
            {
               BDTMRemotingInterface.getInterface().cancel(downloadInUpdate.RequestID);
            }
            catch (Exception e)
            {
               myLog.Error("Failed to remove request for file " + file.Name + " from update queue.");
               myLog.Debug(e);
            }
            // The local entry is removed even when cancelling the service-side job failed, so the
            // queue does not keep a file that is already present.
            myUpdateDownloadMonitor.removeDownload(downloadInUpdate.RequestID);
         }
         ActiveDownload downloadInStaging = myStagingDownloadMonitor.getDownload(file);
         if (downloadInStaging != null)
         {
            myLog.Debug("Removing entry for file " + file.Name + " job from staging queue.");
            try
            {
               BDTMRemotingInterface.getInterface().cancel(downloadInStaging.RequestID);
            }
            catch (Exception e)
            {
               myLog.Error("Failed to remove request for file " + file.Name + " from update staging.");
               myLog.Debug(e);
            }
            myStagingDownloadMonitor.removeDownload(downloadInStaging.RequestID);
         }
      }

      /// <summary>Creates a callback object to listen for publication of download events from the remote
      /// BITS server. </summary>
      /// <param name="requestID">Request ID of BITS transaction to check for session with.</param>
      /// <returns>The callback object thus registered with the remote BITS server.</returns>
      private BDTMClientCallback createCallback(Guid requestID)
      {
         myLog.Debug("Creating callback object on request " + requestID);
         BDTMClientCallback callback = null;
         try
         {
            callback = new BDTMClientCallback();
            // A false registration is only logged. The callback is still returned and used.
            bool registered = callback.registerClient(this, requestID);
            if (!registered)
            {
               myLog.Error("Failed to register client listener for BDTM request " + requestID);
            }
         }
         catch(Exception e)
         {
            if (callback != null)
            {
               callback.disconnect();
            }
            myLog.Error("Failed to register client listener for BDTM request " + requestID);
            myLog.Debug(e);
            return null;
         }

         return callback;
      }
    
      /// <summary>Creates a callback object to listen for publication of download events from the remote
      /// BITS server, if such an object does not already exist.</summary>
      /// <param name="download">Active download to create a callback for.</param>
      /// <returns>Whether such a callback was created.</returns>
      private bool setupNotification(ActiveDownload download)
      {
         Guid requestID = download.RequestID;
         if (download.getListener() == null) // If not already listening
         {
            myLog.Debug("Creating listener for unconnected request " + download.RequestID);
            BDTMClientCallback callback = createCallback(requestID);
            if (callback == null)
            {
                myLog.Debug("Failed to create callback with job for file " + download.File.Name);
                return false;
            }
            else
            {
                // The listener is attached before the notify port is set. On a port failure the
                // callback is disconnected and detached from the download, so a later
                // setupNotification tries this download again.
                download.setListener(callback);
                myLog.Debug("Setting notify on request " + requestID);
                try
                {
                    if (!BDTMRemotingInterface.getInterface().setNotifyPort(requestID, callback.Port))
                    {
                        myLog.Debug("Failed to set notify port for BDTM request " + requestID);
                        callback.disconnect();
                        download.setListener(null);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    if (callback != null)
                    {
                        callback.disconnect();
                    }
                    download.setListener(null);
                    myLog.Error("Failed to reattach download job for request " + requestID);
                    myLog.Debug(e);
                    return false;
                }
                return true;
            }
         }
         return true;
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="UpdateRetrievedStatusEventHandler" />.</summary>
      /// <param name="status"> </param>
      private void OnUpdateRetrievedStatus(AUMUpdateStatus status)
      {
         if (UpdateRetrievedStatus != null)
         {
            UpdateRetrievedStatus(status);
         }
      }

      /// <summary>Event publishing method that sends a message on <seealso cref="UpdateEnteringForegroundModeEventHandler" />.</summary>
      private void OnUpdateEnteringForegroundMode()
      {
         if (UpdateEnteringForegroundMode != null)
         {
            UpdateEnteringForegroundMode();
         }
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="UpdateProgressMessageEventHandler" />.</summary>
      /// <param name="message"> message to include in event </param>
      private void OnUpdateProgressMessage(string message)
      {
         if (UpdateProgressMessage != null)
         {
            UpdateProgressMessage(message);
         }
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="UpdateFinishedSuccessfullyEventHandler" />.</summary>
      /// <param name="newVersion"> version the update updated to </param>
      private void OnUpdateFinishedSuccessfully(ApplicationVersion newVersion)
      {
         if (UpdateFinishedSuccessfully != null)
         {
            UpdateFinishedSuccessfully(newVersion);
         }
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="DeploymentErrorEventHandler" />.
      /// Generated by the Deploy Manager, and passed along.
      /// </summary>
      public void OnDeployCmdError(DeploymentCommand command, Manifest manifest, DeploymentException exception)
      {
         if (DeploymentError != null)
         {
            DeploymentError(manifest, command, exception);
         }
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="DeploymentProgressEventHandler" />.
      /// Generated by the Deploy Manager, and passed along.
      /// </summary>
      public void OnDeployCmdProgress(DeploymentCommand command, Manifest manifest, CommandProgress progress)
      {
         if (DeploymentProgress != null)
         {
            DeploymentProgress(manifest, command, progress);
         }
      }
      
      /// <summary>Event publishing method that sends a message on <seealso cref="DeploymentCompletedEventHandler" />.
      /// Generated by the Deploy Manager, and passed along.
      /// </summary>
      public void OnDeployCmdFinished(DeploymentCommand command, Manifest manifest)
      {
         if (DeploymentCompleted != null)
         {
            DeploymentCompleted(manifest, command);
         }
      }

      /// <summary>Callback method that translates notifications from BITS client callback object into
      /// notifications about the download monitor this AUM object is maintaining.  In this method
      /// the BITS callback notifies the download monitor (and the GUI monitoring it) that a particular BITS job has 
      /// started.</summary>
      /// <remarks>Unfortunately, notification ordering isn't guaranteed by the BITS server, hence there can be threading
      /// issues on the reporting client end... be careful, particularly on processing progress notifications and on 
      /// completing jobs, that a start or a progress notification isn't waitng to be processed from before.  Those notes 
      /// are stale and qualified often be more recent progress or completion notifications, meaning to ignore a progress or
      /// start notification is usually safe in the event that it violates the expectation of order in messages.</remarks>
      public void OnDownloadStarted(Guid reqID)
      {
         // After a manual cancel all service notifications are ignored, including completion.
         if (myUpdateManualCancel)
         {
            return;
         }

         // The update queue is checked first. A request ID found there is never also reported for
         // staging.
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myUpdateDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myUpdateDownloadMonitor.OnDownloadStarted(myTargetManifest, download);
               if (DownloadStarted != null)
               {
                  try
                  {
                     DownloadStarted(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Cancelled.", e);
                  }
               }
               return;
            }
         }
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myStagingDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myStagingDownloadMonitor.OnDownloadStarted(myTargetManifest, download);
               if (DownloadStarted != null)
               {
                  try
                  {
                     DownloadStarted(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Cancelled.", e);
                  }
               }
               return;
            }
         }
      }
      
      /// <summary>Callback method that translates notifications from BITS client callback object into
      /// notifications about the download monitor this AUM object is maintaining.  In this method
      /// the BITS callback notifies the download monitor (and the GUI monitoring it) of progress wrt a particular BITS job.
      /// </summary>
      /// <remarks>Unfortunately, notification ordering isn't guaranteed by the BITS server, hence there can be threading
      /// issues on the reporting client end... be careful, particularly on processing progress notifications and on 
      /// completing jobs, that a start or a progress notification isn't waitng to be processed from before.  Those notes 
      /// are stale and qualified often be more recent progress or completion notifications, meaning to ignore a progress or
      /// start notification is usually safe in the event that it violates the expectation of order in messages.</remarks>
      public void OnDownloadProgress(Guid reqID, BG_JOB_STATE jobState, long bytesTransferred, long bytesTotal)
      {
         if (myUpdateManualCancel)
         {
            return;
         }

         myLog.Debug("OnDownloadProgress: AUM OnDownloadProgress callback");
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            myLog.Debug("OnDownloadProgress: Got update queue progress notification");
            ActiveDownload download = myUpdateDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myUpdateDownloadMonitor.OnDownloadProgress(myTargetManifest, download, jobState, new DownloadPosition(bytesTransferred, download.FileSize, myUpdateDownloadMonitor.TotalTransferredBytes, myUpdateDownloadMonitor.TotalBytes));
               if (DownloadProgress != null)
               {
                  try
                  {
                     DownloadProgress(myTargetManifest, download, jobState, new DownloadPosition(bytesTransferred, download.FileSize, myUpdateDownloadMonitor.TotalTransferredBytes, myUpdateDownloadMonitor.TotalBytes));
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Progress.", e);
                  }
               }
               return;
            }
         }
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            myLog.Debug("OnDownloadProgress: Got staging queue progress notification");
            ActiveDownload download = myStagingDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myStagingDownloadMonitor.OnDownloadProgress(myTargetManifest, download, jobState, new DownloadPosition(bytesTransferred, download.FileSize, myStagingDownloadMonitor.TotalTransferredBytes, myStagingDownloadMonitor.TotalBytes));
               if (DownloadProgress != null)
               {
                  try
                  {
                     DownloadProgress(myTargetManifest, download, jobState, new DownloadPosition(bytesTransferred, download.FileSize, myStagingDownloadMonitor.TotalTransferredBytes, myStagingDownloadMonitor.TotalBytes));
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Progress.", e);
                  }
               }
               return;
            }
         }
      }
      
      /// <summary>Method that transfers all the files in the completed download queue for the update downloads, 
      /// to the local (presumably update) directory.<para/></summary>
      /// <remarks>Should this method fail on a transfer it will throw a DownloadException.</remarks>
      private void completeTransferredUpdateDownloads()
      {
         ActiveDownload[] currentDownloadsArray;
         
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            currentDownloadsArray = new ActiveDownload[myUpdateDownloadMonitor.CompletedDownloads.Count];
            myUpdateDownloadMonitor.CompletedDownloads.CopyTo(currentDownloadsArray, 0);
         }
         foreach (ActiveDownload download in currentDownloadsArray)
         {
            myLog.Debug("Completing download " + download.File.Name + ".");
            string destination = Path.Combine(myPathManager.UpdateDirectory, download.File.Name);
            {
               // DirectoryInfo is used only to get an absolute path, because the service writes
               // the file to the destination it is given.
               DirectoryInfo dirInfo = new DirectoryInfo(destination);
               destination = dirInfo.FullName;
            }

            DateTime beforeCompleteTime = DateTime.Now;
            try
            {
               myLog.Debug("Completing file " + download.File.Name + " to " + destination);
               bool completed = BDTMRemotingInterface.getInterface().complete(download.RequestID, destination);
               if (!completed)
               {
                  myLog.Error("No such BDTM job on complete file " + download.File.Name);
                  myLog.Debug("Removing non-existant copy job from update queue.");
                  myUpdateDownloadMonitor.removeDownload(download.RequestID);
                  throw new Exception("Completed download not found in BDTM.");
               }
               else
               {
                  DateTime afterCompleteTime = DateTime.Now;
                  myLog.Debug("BDTM complete invocation took " + (afterCompleteTime - beforeCompleteTime).TotalMilliseconds + " ms.");
                  if (!File.Exists(destination))
                  {
                     myLog.Error("Failed to complete " + destination);
                  }

                  FileInfo fileInfo = new FileInfo(destination);
                  // The file's timestamp is set to the manifest time so that the quick size and
                  // time check in locateFile accepts the file later.
                  fileInfo.LastWriteTime = download.File.LastModificationTime;

                  myUpdateDownloadMonitor.removeDownload(download.RequestID);
               }
            }
            catch (Exception e)
            {
               myLog.Error("Failed to complete file " + download.File.Name + ": " + e.Message);
               myLog.Debug(e);
               myUpdateDownloadMonitor.OnDownloadError(myTargetManifest, download, new DownloadException("Failed to retrieve downloaded file " + download.File.Name + " from BDTM service.", e));
               if (DownloadError != null)
               {
                  try
                  {
                     DownloadError(myTargetManifest, download, new DownloadException("Failed to retrieve downloaded file " + download.File.Name + " from BDTM service.", e));
                  }
                  catch (Exception ex)
                  {
                     myLog.Error("Exception on Download Error.", ex);
                  }
               }
               myLog.Debug("Moving failed to complete copy job from update to staging.");
               // A job that fails to complete is moved to the staging queue, which keeps it out of
               // the update queue's foreground wait, and the failure is then rethrown.
               myUpdateDownloadMonitor.removeDownload(download.RequestID);
               myStagingDownloadMonitor.addDownload(download.File, download.RequestID, download.FileSize, null);
               throw new DownloadException("Failed to retrieve downloaded file " + download.File.Name + " from BDTM service.", e);
            }
            // The entry is removed from the completed list only after a successful completion. A
            // rethrow above leaves it there, to be retried on the next pass.
            myUpdateDownloadMonitor.CompletedDownloads.Remove(download);
            if (download.File.Hash != String.Empty)
            {
               if (!FileHasher.compareHash(destination, download.File.Hash)) //Hash check should have already occured before we got the callback, but let's not rely on that.
               {
                  throw new DownloadFailedHashCheckException("Downloaded file " + download.File.Name + " (from " + myTargetManifest.UpdateList.FileBaseLocation + ") is corrupt.", new SecurityException("File " + download.File.Name + " failed hash check."));
               }
            }
         }
      }

      protected void setUpStageFileDownload (FileEntry file)
      {
          string location = StringFormatting.URLCombine(myTargetManifest.StagingList.FileBaseLocation, file.Name);
          myLog.Info("Requesting file " + location);

          long sizeInQueue = 0;
          if(file.Size > 0)
              sizeInQueue = file.Size;

          long freeSpace = 0, totalSize = 0, totalFreeSpace = 0;

          FileUtilities.getFreeDiskSpace(myPathManager.UpdateDirectory, out freeSpace, out totalSize, out totalFreeSpace);
          // Space needed counts what is still outstanding in both queues. For example, 100 MB
          // queued with 40 MB transferred, plus a 30 MB file, needs more than 90 MB free.
          long queuedSizeForDrive = myUpdateDownloadMonitor.TotalBytes - myUpdateDownloadMonitor.TotalTransferredBytes + myStagingDownloadMonitor.TotalBytes - myStagingDownloadMonitor.TotalTransferredBytes;

          // On the staging path, low disk space is only logged and the request still goes ahead.
          // The update path throws at the same check.
          if (freeSpace <= sizeInQueue + queuedSizeForDrive) //Tell the user they are gonna be messed up...
          {
             DirectoryInfo dInfo = new DirectoryInfo(myPathManager.UpdateDirectory);
             myLog.Error(
                new DestinationDriveOutOfSpaceException(
                   "Not enough space on drive " + dInfo.Root + " for currently queued downloads plus " + file.Name + 
                   " (" + StringFormatting.formatSize(sizeInQueue+queuedSizeForDrive) + " bytes required, " + 
                    StringFormatting.formatSize(freeSpace) + " free).").ToString());
          }

          // Priority is taken from the file if set, otherwise from the section, and defaults to
          // normal.
          BG_JOB_PRIORITY priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
          if (file.DownloadPriority != BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED)
          {
             priority = file.DownloadPriority;
          }
          else if (myTargetManifest.StagingList.DownloadPriority != BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED)
          {
             priority = myTargetManifest.StagingList.DownloadPriority;
          }

          DateTime beforeRequestTime = DateTime.Now;
          Guid requestID;
          try
          {
              try
              {
                  requestID = BDTMRemotingInterface.getInterface().request(location, file.Hash, priority, myConfigFile.SelectedConfiguration.OverrideProxy);
              }
              catch
              {
                  myLog.Debug("Trying old request method");
                  requestID = BDTMRemotingInterface.getInterface().request(location, file.Hash, priority);
              }
          }
          catch (FormatException e)
          {
             myLog.Error("Bad formatting on location or hash from manifest: " + e.Message);
             myLog.Debug(e);
             throw new ManifestFormatException("Bad formatting on location or hash from manifest.", e);
          }
          DateTime afterRequestTime = DateTime.Now;
          myLog.Debug("BDTM request invocation took " + (afterRequestTime - beforeRequestTime).TotalMilliseconds + " ms.");

          // An empty request ID means nothing was queued, so no entry or listener is created.
          if (requestID != Guid.Empty)
          {
              myStagingDownloadMonitor.addDownload(file, requestID, sizeInQueue, null);

              ActiveDownload download = myStagingDownloadMonitor.getDownload(file);
              setupNotification(download);
          }
      }
      
      /// <summary>Method that sets up a BITS transfer for a particular file from the manifest in the update section.
      /// This particular file is not virifed to still be missing or otherwise be downloaded.</summary>
      /// <param name="file">The manifest reference to a missing file the update transaction needs.</param>
      /// <returns>Request ID of the transfer job that was queued.</returns>
      protected Guid setUpUpdateFileDownload(FileEntry file)
      {
         string location = StringFormatting.URLCombine(myTargetManifest.UpdateList.FileBaseLocation, file.Name);
         myLog.Info("Requesting file " + location);
         OnUpdateProgressMessage("Requesting file " + location);

         long sizeInQueue = 0;
         if(file.Size > 0)
             sizeInQueue = file.Size;

         long freeSpace = 0, totalSize = 0, totalFreeSpace = 0;

         FileUtilities.getFreeDiskSpace(myPathManager.UpdateDirectory, out freeSpace, out totalSize, out totalFreeSpace);
         long queuedSizeForDrive = myUpdateDownloadMonitor.TotalBytes - myUpdateDownloadMonitor.TotalTransferredBytes + myStagingDownloadMonitor.TotalBytes - myStagingDownloadMonitor.TotalTransferredBytes;

         if (freeSpace <= sizeInQueue + queuedSizeForDrive) //Tell the user they are gonna be messed up...
         {
            DirectoryInfo dInfo = new DirectoryInfo(myPathManager.UpdateDirectory);
            throw new DestinationDriveOutOfSpaceException(
               "Not enough space on drive " + dInfo.Root + " for currently queued downloads plus " + file.Name + 
               " (" + StringFormatting.formatSize(sizeInQueue+queuedSizeForDrive) + " bytes required, " + 
               StringFormatting.formatSize(freeSpace) + " free).");
         }

         BG_JOB_PRIORITY priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
         if (file.DownloadPriority != BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED)
         {
            priority = file.DownloadPriority;
         }
         else if (myTargetManifest.UpdateList.DownloadPriority != BG_JOB_PRIORITY.BG_JOB_PRIOIRTY_UNSPECIFIED)
         {
            priority = myTargetManifest.UpdateList.DownloadPriority;
         }

         DateTime beforeRequestTime = DateTime.Now;
         Guid requestID;
         try
         {
             try
             {
                 requestID = BDTMRemotingInterface.getInterface().request(location, file.Hash, priority, myConfigFile.SelectedConfiguration.OverrideProxy);
             }
             catch
             {
                 myLog.Debug("Trying old request method");
                 requestID = BDTMRemotingInterface.getInterface().request(location, file.Hash, priority);
             }
         }
         catch (FormatException e)
         {
            myLog.Error("Bad formatting on location or hash from manifest: " + e.Message);
            myLog.Debug(e);
            throw new ManifestFormatException("Bad formatting on location or hash from manifest.", e);
         }
         DateTime afterRequestTime = DateTime.Now;
         myLog.Debug("BDTM request invocation took " + (afterRequestTime - beforeRequestTime).TotalMilliseconds + " ms.");
         return requestID;
      }
      
      private void completeTransferredStagingDownloads()
      {
         ActiveDownload[] currentDownloadsArray;
         
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            currentDownloadsArray = new ActiveDownload[myStagingDownloadMonitor.CompletedDownloads.Count];
            myStagingDownloadMonitor.CompletedDownloads.CopyTo(currentDownloadsArray, 0);
         }
         foreach (ActiveDownload download in currentDownloadsArray)
         {
            string destination = Path.Combine(myPathManager.StagingDirectory, download.File.Name);
            {
               DirectoryInfo dirInfo = new DirectoryInfo(destination);
               destination = dirInfo.FullName;
            }

            DateTime beforeCompleteTime = DateTime.Now;
            try
            {
               myLog.Debug("Completing file " + download.File.Name + " to " + destination);
               bool completed = BDTMRemotingInterface.getInterface().complete(download.RequestID, destination);
               // Unlike the update path, a failed staging completion still goes on to set the time
               // and remove the entry, which may make the timestamp step throw.
               if (!completed)
               {
                  myLog.Error("No such BDTM job on complete file " + download.File.Name);
                  myLog.Debug("Removing non-existant copy job from staging queue.");
               }

               DateTime afterCompleteTime = DateTime.Now;
               myLog.Debug("BDTM complete invocation took " + (afterCompleteTime - beforeCompleteTime).TotalMilliseconds + " ms.");
               if (!File.Exists(destination))
               {
                  myLog.Error("Failed to complete " + destination);
               }

               FileInfo fileInfo = new FileInfo(destination);
               fileInfo.LastWriteTime = download.File.LastModificationTime;

               myStagingDownloadMonitor.removeDownload(download.RequestID);
            }
            catch (Exception e)
            {
               myLog.Error("Failed to complete file " + download.File.Name + ": " + e.Message);
               myLog.Debug(e);
               myStagingDownloadMonitor.OnDownloadError(myTargetManifest, download, new DownloadException("Failed to retrieve downloaded file " + download.File.Name + " from BDTM service.", e));
               if (DownloadError != null)
               {
                  try
                  {
                     DownloadError(myTargetManifest, download, new DownloadException("Failed to retrieve downloaded file " + download.File.Name + " from BDTM service.", e));
                  }
                  catch (Exception ex)
                  {
                     myLog.Error("Exception on Download Progress.", ex);
                  }
               }
            }
            myStagingDownloadMonitor.CompletedDownloads.Remove(download);
            // A staging hash mismatch is only reported as an error event. The corrupt file stays
            // in the staging directory, where locateFile's full hash check will then reject it.
            if (download.File.Hash != String.Empty)
            {
               if (!FileHasher.compareHash(destination, download.File.Hash)) //Hash check should have already occured before we got the callback, but let's not rely on that.
               {
                  myStagingDownloadMonitor.OnDownloadError(myTargetManifest, download, new DownloadException("Downloaded file " + download.File.Name + " (from " + myTargetManifest.StagingList.FileBaseLocation + ") is corrupt.", new SecurityException("File " + download.File.Name + " failed hash check.")));
                  if (DownloadError != null)
                  {
                     try
                     {
                        DownloadError(myTargetManifest, download, new DownloadException("Downloaded file " + download.File.Name + " (from " + myTargetManifest.StagingList.FileBaseLocation + ") is corrupt.", new SecurityException("File " + download.File.Name + " failed hash check.")));
                     }
                     catch (Exception e)
                     {
                        myLog.Error("Exception on Download Progress.", e);
                     }
                  }
               }
            }
         }
      }
      
      /// <summary>Callback method that translates notifications from BITS client callback object into
      /// notifications about the download monitor this AUM object is maintaining.  In this method
      /// the BITS callback notifies the download monitor (and the GUI monitoring it) that a particular BITS job is
      /// completed.</summary>
      /// <remarks>Unfortunately, notification ordering isn't guaranteed by the BITS server, hence there can be threading
      /// issues on the reporting client end... be careful, particularly on processing progress notifications and on 
      /// completing jobs, that a start or a progress notification isn't waitng to be processed from before.  Those notes 
      /// are stale and qualified often be more recent progress or completion notifications, meaning to ignore a progress or
      /// start notification is usually safe in the event that it violates the expectation of order in messages.</remarks>
      /// <param name="reqID">Request ID of job reporting its completion.</param>
      public void OnDownloadCompleted(Guid reqID)
      {
         if (myUpdateManualCancel)
         {
            return;
         }

         myLog.Debug("OnDownloadCompleted: AUM OnDownloadCompleted callback");
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myUpdateDownloadMonitor.getDownload(reqID);
            myLog.Debug("OnDownloadCompleted: Got completion notification on update section request " + reqID);
            if (download != null)
            {
               myLog.Debug("Found download in update download monitor.");
               myUpdateDownloadMonitor.OnDownloadCompleted(myTargetManifest, download);
               if (DownloadCompleted != null)
               {
                  try
                  {
                     DownloadCompleted(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on download complete");
                     myLog.Error(e);
                  }
               }
               return;
            }
         }
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myStagingDownloadMonitor.getDownload(reqID);
            myLog.Debug("OnDownloadCompleted: Got completion notification on staging section request " + reqID);
            if (download != null)
            {
               myLog.Debug("Found download in staging download monitor.");
               myStagingDownloadMonitor.OnDownloadCompleted(myTargetManifest, download);
               if (DownloadCompleted != null)
               {
                  try
                  {
                     DownloadCompleted(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on download complete");
                     myLog.Error(e);
                  }
               }
               return;
            }
         }
      }
      

      /// <summary>Callback method that translates notifications from BITS client callback object into
      /// notifications about the download monitor this AUM object is maintaining.  In this method
      /// the BITS callback notifies the download monitor (and the GUI monitoring it) that a particular BITS job is
      /// cancelled.</summary>
      /// <remarks>Unfortunately, notification ordering isn't guaranteed by the BITS server, hence there can be threading
      /// issues on the reporting client end... be careful, particularly on processing progress notifications and on 
      /// completing jobs, that a start or a progress notification isn't waitng to be processed from before.  Those notes 
      /// are stale and qualified often be more recent progress or completion notifications, meaning to ignore a progress or
      /// start notification is usually safe in the event that it violates the expectation of order in messages.</remarks>
      /// <param name="reqID">Request ID of job reporting its cancellation.</param>
      public void OnDownloadCancelled(Guid reqID)
      {
         if (myUpdateManualCancel)
         {
            return;
         }

         myLog.Debug("OnDownloadCancelled: AUM OnDownloadCancelled callback");
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myUpdateDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myUpdateDownloadMonitor.OnDownloadCancelled(myTargetManifest, download);
               if (DownloadCancelled != null)
               {
                  try
                  {
                     DownloadCancelled(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Cancelled.", e);
                  }
               }
               // A cancelled job is removed locally after listeners are told, so handlers still
               // see the entry during the event.
               myUpdateDownloadMonitor.removeDownload(reqID);
               return;
            }
         }
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myStagingDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               myStagingDownloadMonitor.OnDownloadCancelled(myTargetManifest, download);
               if (DownloadCancelled != null)
               {
                  try
                  {
                     DownloadCancelled(myTargetManifest, download);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Cancelled.", e);
                  }
               }
               myStagingDownloadMonitor.removeDownload(reqID);
               return;
            }
         }
      }
      
      /// <summary>Callback method that translates notifications from BITS client callback object into
      /// notifications about the download monitor this AUM object is maintaining.  In this method
      /// the BITS callback notifies the download monitor (and the GUI monitoring it) that a particular BITS job has 
      /// errored.</summary>
      /// <remarks>Unfortunately, notification ordering isn't guaranteed by the BITS server, hence there can be threading
      /// issues on the reporting client end... be careful, particularly on processing progress notifications and on 
      /// completing jobs, that a start or a progress notification isn't waitng to be processed from before.  Those notes 
      /// are stale and qualified often be more recent progress or completion notifications, meaning to ignore a progress or
      /// start notification is usually safe in the event that it violates the expectation of order in messages.</remarks>
      /// <param name="reqID">Request ID of job reporting its error.</param>
      public void OnDownloadError(Guid reqID, BITSDownloadException downloadException)
      {
         if (myUpdateManualCancel)
         {
            return;
         }

         myLog.Debug("OnDownloadError: AUM OnDownloadError callback");
         lock (myUpdateDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myUpdateDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
                string message;

                // Only a fatal error state moves an update job into the staging queue. Transient
                // errors keep it in the update queue, where the foreground wait still covers it.
                if (downloadException.ErrorState == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                {
                    message = "Fatal error while downloading " + download.File.Name + ".";
                    message += "  Moving download to background transfer queue.";
                }
                else
                {
                    message = "Recoverable error while downloading " + download.File.Name + ".";
                }

                DownloadException downloadError = new DownloadException(message, downloadException);
                myUpdateDownloadMonitor.OnDownloadError(myTargetManifest, download, downloadError);
                if (DownloadError != null)
                {
                    try
                    {
                        DownloadError(myTargetManifest, download, downloadError);
                    }
                    catch (Exception e)
                    {
                        myLog.Error("Exception on Download Progress.", e);
                    }
                }
                if (downloadException.ErrorState == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                {
                    myUpdateDownloadMonitor.removeDownload(download.RequestID);
                    myStagingDownloadMonitor.addDownload(download.File, download.RequestID, download.FileSize, null);
                }
                else
                {
                    myLog.Debug("Keeping download with transient error in update queue.");
                }
                return;
            }
         }
         lock (myStagingDownloadMonitor.SyncRoot)
         {
            ActiveDownload download = myStagingDownloadMonitor.getDownload(reqID);
            if (download != null)
            {
               DownloadException downloadError = new DownloadException("Error downloading " + download.File.Name, downloadException);
               myStagingDownloadMonitor.OnDownloadError(myTargetManifest, download, downloadError);
               if (DownloadError != null)
               {
                  try
                  {
                     DownloadError(myTargetManifest, download, downloadError);
                  }
                  catch (Exception e)
                  {
                     myLog.Error("Exception on Download Progress.", e);
                  }
               }
               // Staging jobs are dropped from the monitor on any error, whether fatal or
               // transient.
               myStagingDownloadMonitor.removeDownload(reqID);
               return;
            }
         }
      }

      private void saveConfig()
      {
         try
         {
            myConfigFile.save();
         }
         catch (Exception e)
         {
            myLog.Warn("Could not save copy of configuration file to disk.");
            myLog.Debug(e);
         }
      }
        private void saveManifest()
        {
            try
            {
                string installedManifestPath = Path.Combine(myPathManager.ClientApplicationRoot, AUMConstants.INSTALLED_MANIFEST_FILENAME);				
                SignedManifestManagerBase.saveLocalManifestData(installedManifestPath, myInstalledManifestData);
            }
            catch (Exception e)
            {
                myLog.Error("Could not save manifest for installed version.");
                myLog.Debug(e);
            }

         
      }
    }
}
