/*
 * Declares the contract between a GUI and an update backend. It defines delegate types for update,
 * download and deployment notifications. IAUMInterface groups the backend's update, download and
 * deploy operations, listener registration and read-only state properties, and it extends
 * IDisposable. Separate listener interfaces receive download and update events.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

using log4net;

using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.bdtm.utilities;
using org.fentetix.lorretix.aum.utilities;

using org.fentetix.lorretix.bdtm.BITSInterop;

namespace org.fentetix.lorretix.aum
{
    /// <summary>
    /// Update delegates carry only the status, a text message or the new ApplicationVersion. Three
    /// of them share their parameter lists with methods of IUpdateEventsListener.
    /// </summary>
    public delegate void UpdateRetrievedStatusEventHandler(AUMUpdateStatus status);
    public delegate void UpdateEnteringForegroundModeEventHandler();
    public delegate void UpdateProgressMessageEventHandler(string message);
    public delegate void UpdateSkippingDeploymentEventHandler();
    public delegate void UpdateFinishedSuccessfullyEventHandler(ApplicationVersion newVersion);

    /// <summary>
    /// Every download delegate receives both the Manifest and the ActiveDownload, so one handler
    /// can tell several downloads apart. Progress also carries the BITS job state and a
    /// DownloadPosition, and errors carry a DownloadException.
    /// </summary>
    public delegate void DownloadStartedEventHandler(Manifest manifest, ActiveDownload download);
    public delegate void DownloadProgressEventHandler(Manifest manifest, ActiveDownload download, BG_JOB_STATE state, DownloadPosition position);
    public delegate void DownloadErrorEventHandler(Manifest manifest, ActiveDownload download, DownloadException bitsEx);
    public delegate void DownloadCompletedEventHandler(Manifest manifest, ActiveDownload download);
    public delegate void DownloadCancelledEventHandler(Manifest manifest, ActiveDownload download);

    /// <summary>
    /// Deployment delegates pair the Manifest with the DeploymentCommand involved. Progress adds a
    /// CommandProgress, and errors add a DeploymentException.
    /// </summary>
    public delegate void DeploymentStartedEventHandler(Manifest manifest, DeploymentCommand command);
    public delegate void DeploymentProgressEventHandler(Manifest manifest, DeploymentCommand command, CommandProgress progress);
    public delegate void DeploymentCompletedEventHandler(Manifest manifest, DeploymentCommand command);
    public delegate void DeploymentCancelledEventHandler(Manifest manifest, DeploymentCommand command);
    public delegate void DeploymentErrorEventHandler(Manifest manifest, DeploymentCommand command, DeploymentException exception);

    /// <summary>
    /// Interface exposed to GUIs
    /// </summary>
    public interface IAUMInterface : IDisposable
    {
        #region Backend State Handling Methods

        /// <summary>
        /// Initializes the Backend
        /// </summary>
        void initialize();

        /// <summary>
        /// Overload of the parameterless initialize that takes a path as a string.
        /// </summary>
        void initialize(string downloadSavefilesPath);

        void update();

        void forceUpdate();

        void cancelUpdate();

        void rollbackUpdate();

        void resumeUpdate();

        void checkForMaintenancePage();

        /// <summary>
        /// Both status checks return an AUMUpdateStatus to the caller rather than being declared
        /// void like the other operations.
        /// </summary>
        AUMUpdateStatus checkForUpdates();

        AUMUpdateStatus checkForUpdateWithStatus();

        void downloadUpdate();

        void downloadStaging();

        void foregroundCurrentDownloads();

        void deployUpdate();

        void resumeDeploy();

        bool verifyInstallation();

        void resetBDTM();

        /// <summary>
        /// Registers a listener to receive main update events
        /// </summary>
        void registerUpdateListener(IUpdateEventsListener listener);

        /// <summary>
        ///  Registers a listener to receive download events
        /// </summary>
        void registerDownloadListener(IDownloadEventsListener listener);

        /// <summary>
        /// Each register method has an unregister counterpart taking the same type. A GUI form is
        /// registered through its own pair, separate from the three listener kinds.
        /// </summary>
        void registerDeploymentListener(IDeploymentEventsListener listener);

        void registerGUIForm(IAUMGUIInterface form);

        void unregisterUpdateListener(IUpdateEventsListener listener);

        void unregisterDownloadListener(IDownloadEventsListener listener);

        void unregisterDeploymentListener(IDeploymentEventsListener listener);

        void unregisterGUIForm(IAUMGUIInterface form);

        void reportGeneralUpdateMessage(string message);

        #endregion

        #region Backend State Exposure Properties

        /// <summary>
        /// The state is exposed through get-only properties, so this interface gives callers no way
        /// to replace these objects.
        /// </summary>
        Manifest InstalledManifest { get; }

        AUMConfiguration ConfigFile { get; }

        /// <summary>
        /// The update queue and the staging queue each have their own DownloadMonitor, paralleling
        /// the separate downloadUpdate and downloadStaging operations.
        /// </summary>
        DownloadMonitor UpdateDownloadQueueMonitor { get; }

        DownloadMonitor StagingDownloadQueueMonitor { get; }

        bool CompletedCurrentDownloads { get; }

        AUMUpdateStatus UpdateStatus { get; }

        AUMUpdaterState UpdaterState { get; }

        AUMPathManager PathManager { get; }

        #endregion
    }

    /// <summary>
    /// DownloadEventsListener
    /// </summary>
    public interface IDownloadEventsListener
    {
        /// <summary>
        /// These methods have the same parameter lists as the download delegates above, so an
        /// implementation's methods can be bound to those delegate types directly.
        /// </summary>
        void OnDownloadStarted(Manifest manifest, ActiveDownload download);

        void OnDownloadProgress(Manifest manifest, ActiveDownload download, BG_JOB_STATE state, DownloadPosition position);

        void OnDownloadCompleted(Manifest manifest, ActiveDownload download);

        void OnDownloadCancelled(Manifest manifest, ActiveDownload download);

        void OnDownloadError(Manifest manifest, ActiveDownload download, DownloadException downloadEx);
    }

    /// <summary>
    /// UpdateEventsListener
    /// </summary>
    public interface IUpdateEventsListener
    {
        /// <summary>
        /// The retrieved-status, progress-message and finished methods match the update delegates'
        /// signatures.
        /// </summary>
        void OnUpdateRetrievedStatus(AUMUpdateStatus status);

        void OnUpdateEnteringForegroundMode();

        void OnUpdateProgressMessage(string message);

        /// <summary>
        /// OnUpdateSetTopmost takes no arguments.
        /// </summary>
        void OnUpdateSetTopmost();

        void OnUpdateFinishedSuccessfully(ApplicationVersion newVersion);
    }

}
