using System;
using System.Xml.Serialization;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm.utilities;
using log4net;
//
//  LORRETIX.AUM.DeploymentManager.DeploymentCommand
//
namespace org.fentetix.lorretix.aum.dm
{
    ///<summary>
    ///  This class is the base class for all commands used by the DeploymentManager class.
    ///  It provides common members and operations that deployment commands need.
    ///</summary>
    [Serializable, XmlInclude(typeof(InstallGzippedFiles)), XmlInclude(typeof(InstallServiceFiles)),
    XmlInclude(typeof(ServiceControlCommand)), XmlInclude(typeof(VerifyFiles)), 
    XmlInclude(typeof(InstallFiles)), XmlInclude(typeof(ThrowExceptionCommand)),
    XmlInclude(typeof(BackupApplication)), XmlInclude(typeof(DecompressFile))]
    public abstract class DeploymentCommand
    {
        /// <summary>Constructs a command with the default priority.</summary>
        public DeploymentCommand()
        {
        }
        /// <summary>Constructs a command with the given priority.</summary>
        /// <param name="priority">DeploymentPriority - the priority of this command.</param>
        public DeploymentCommand(DeploymentPriority priority)
        {
            // The priority decides which DeploymentException subtype throwDefaultException raises.
            this.myPriority = priority;
        }
        #region Abstract Members
        /// <summary>Retrieves the number of major steps this command takes.</summary>
        ///<returns>The number of major steps in this command.</returns>
        public abstract int getNumberOfSteps();
        #endregion
        #region Overridden Members
        /// <summary>Configures this deployment command.</summary>
        /// <param name="pathManager">AUMPathManager - paths relevant to this deployment.</param>
        /// <param name="manifest">Manifest - manifest of this deployment.</param>
        /// <param name="manifestData">byte[] - content of the manifest used to create this command.</param>
        /// <param name="guiForm">IInteractiveInterface - gui reference for user interaction.</param>
        public virtual void configure(AUMPathManager pathManager, Manifest manifest, byte[] manifestData, IInteractiveInterface guiForm)
        {
            // Overrides should call this base method, because notify, notifyError and the step
            // counter rely on these fields.
            this.myPathManager = pathManager;
            this.myManifest = manifest;
            this.myManifestData = manifestData;
            // Configuring again restarts the progress count, so listeners see steps counted from
            // 0.
            this.myStepProgress = 0;
            this.myGuiForm = guiForm;
        }
		/// <summary>Executes this deployment command.</summary>
        public virtual void execute()
        {
            // don't do anything
        }
		/// <summary>Called if the deployment fails and this command must undo its actions, as much as possible.</summary>
        public virtual void undo()
        {
			// This base undo only rewinds the step counter. Reversing the work is left to each
			// subclass.
			this.myStepProgress = 0;
            // don't do anything
        }
		/// <summary>Really nuke everything associated with this command and make it ready to go away or not used more.</summary>
        public virtual void cleanup()
        {
            // don't do anything
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Commands built without a priority, or read from XML with no priority attribute, count as
        /// CancelOnError and so raise FatalDeploymentException.
        /// </summary>
        private DeploymentPriority myPriority = DeploymentPriority.CancelOnError;
        /// <summary>DeploymentPriority - the priority of this command.</summary>
        [XmlAttribute("priority")]
        public DeploymentPriority Priority
        {
			get
			{
				return this.myPriority;
			}
			set
			{
				this.myPriority = value;
			}
        }
        #endregion
        #region Public Operations
        /// <summary>Register for notification callbacks that tell when sections of this command begin or end.</summary>
        /// <param name="receiver">IDeploymentCallback - a callback interface.</param>
        public void registerCallbacks(IDeploymentCallback receiver)
        {
            // Only one receiver is kept. A second registration replaces the first, and passing
            // null stops all notices.
            this.myNotificationReceiver = receiver;
        }
        #endregion
        #region Protected Operations
        /// <summary>Increments the step counter.</summary>
        protected void incStep()
        {
			// keep from going off the end of this deployment command's step list
			if (this.myStepProgress < this.getNumberOfSteps())
				this.myStepProgress++;
        }
        /// <summary>Called to notify update listeners of progress through the deployment of this command.</summary>
        /// <param name="message">string - the update message to deliver to listeners.</param>
        protected void notify(string message)
        {
            // The message is logged whether or not a receiver is registered.
            myLog.Debug("Deployment message from command " + this.GetType().Name + ": " + message);
            // don't post if there's no one to listen
            if (this.myNotificationReceiver != null)
                this.myNotificationReceiver.OnDeployCmdProgress(this, this.myManifest, new CommandProgress(message, this.myStepProgress, getNumberOfSteps()));
        }
        /// <summary>Notifies update listeners that the command is finished.</summary>
        protected void notifyFinished()
        {
            // The command's manifest goes to the receiver, so one receiver can tell apart commands
            // from different manifests.
            myLog.Debug("Deployment finished for command " + this.GetType().Name);
            // don't post if there's no one to listen
            if (this.myNotificationReceiver != null)
                this.myNotificationReceiver.OnDeployCmdFinished(this, this.myManifest);
        }
        /// <summary>Notifies about an error that ocurred in DeploymentManager.</summary>
        /// <param name="exception">DeploymentException - the exception reporting the error.</param>
        protected void notifyError(DeploymentException exception)
        {
            // Only the message goes to the error log. The full exception, with its inner
            // exception, goes to the debug log below.
            myLog.Error("Deployment error for command " + this.GetType().Name + ": " + exception.Message);
            myLog.Debug(exception);
            // don't post if there's no one to listen
            if (this.myNotificationReceiver != null)
                this.myNotificationReceiver.OnDeployCmdError(this, this.myManifest, exception);
        }
        /// <summary>Called to throw a standard kind of exception associated with this type of command.</summary>
        /// <param name="exceptionMessage">string - message for the exception.</param>
        /// <param name="innerEx">Exception - inner excepton describing internal error.</param>
        protected void throwDefaultException(string exceptionMessage, Exception innerEx)
        {
            // This method never returns normally. It always reports through notifyError and then
            // throws.
            DeploymentException ex;
            // decide which kind of exception to throw based on our priority
            switch (this.Priority)
            {
                case DeploymentPriority.Optional :
                    ex = new OptionalDeploymentException(exceptionMessage, innerEx);
                    break;
                case DeploymentPriority.WarnOnError :
                    ex = new WarningDeploymentException(exceptionMessage, innerEx);
                    break;
                case DeploymentPriority.AllowRetryOnError :
                    ex = new RetryableDeploymentException(exceptionMessage, innerEx);
                    break;
                case DeploymentPriority.CancelOnError :
                    ex = new FatalDeploymentException(exceptionMessage, innerEx);
                    break;
                // Priority values outside the named cases, such as an integer cast to the enum,
                // are treated as fatal.
                default :
                    ex = new FatalDeploymentException(exceptionMessage, innerEx);
                    break;
            }
            // report the error
            this.notifyError(ex);
            // throw the exception
            throw ex;
        }
        #endregion
        /// <summary>
        /// The logger is named after DeploymentCommand, not the concrete subclass, so all commands
        /// share it. Messages use GetType().Name to tell commands apart.
        /// </summary>
        protected static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		#region Protected Members
		/// <summary>The deployment manager that is handling us.</summary>
		protected IDeploymentCallback myNotificationReceiver;
		/// <summary>Manifest - the manifest object that is the basis of this deployment.</summary>
		protected Manifest myManifest = null;
		/// <summary>byte[] - the raw XML of the manifest that is the basis of this deployment.</summary>
		protected byte[] myManifestData = null;
		/// <summary>AUMPathManager - object to help access locations for various files to be deployed.</summary>
		protected AUMPathManager myPathManager = null;
		/// <summary>Used to communicate with the client.</summary>
		protected IInteractiveInterface myGuiForm = null;
		/// <summary>The step we're on for executing this command.</summary>
		protected int myStepProgress = 0;
		#endregion
	}
}
