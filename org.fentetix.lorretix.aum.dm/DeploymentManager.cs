using System;
//
//  LORRETIX.AUM.DeploymentManager.DeploymentManager
//

using System.Collections;
using System.Reflection;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using log4net;
namespace org.fentetix.lorretix.aum.dm
{
    ///<summary>
    ///  Performs updates to the current application.  Relies on IDeploymentCallback interface
    ///  to provide communication to GUI componenets.
    ///</summary>
	public class DeploymentManager
	{
        /// <summary>Constructs the manager.</summary>
        /// <param name="receiver">IDeploymentCallback - used to call a GUI class and provide interaction with the user.</param>
        public DeploymentManager(IDeploymentCallback receiver)
		{
			// Save reference to the form that lets the update manager send deployment command information to an appropriate GUI form
			this.myUpdateRecipient = receiver;
		}
        #region Public Properties
        /// <summary>If true, a non-returnable deployment is being executed.</summary>
        public bool DeploymentStarted
        {
            get
            {
                return this.myDeploymentStarted;
            }
        }
		/// <summary>Returns a flag indicating whether we are rebooting now or not.</summary>
		public bool RebootingNow
		{
			get
			{
				return this.myRebootingNow;
			}
		}
        #endregion
        #region Public Operations
        /// <summary>Set the graphical interface object used by deployment commands to communicate to the user.</summary>
        /// <param name="guiForm">IInteractiveInterface - graphical interface object.</param>
        public void setGuiForm(IInteractiveInterface guiForm)
		{
			this.myGuiForm = guiForm;
		}
        /// <summary>Clears the GUI linkage.</summary>
        public void ClearGuiForm()
        {
            this.myGuiForm = null;
        }
        /// <summary>Provides the deployment manager the manifest that is to be deployed.</summary>
        /// <param name="pathManager">AUMPathManager - paths associated with this manfiests deployment.</param>
        /// <param name="manifest">Manifest - an Application Update manifest as a Manifest object</param>
        /// <param name="manifestData">byte[] - content of the manifest used to create the command list.</param>
		public void setConfiguration(AUMPathManager pathManager, Manifest manifest, byte[] manifestData)
		{
            // keep the manifest
			this.myManifestToDeploy = manifest;
            // initialize for not yet deploying any command yet
            this.myDeploymentStarted = false;

            // create lists
            this.myTodoCommands = new ArrayList();
            this.myCompletedCommands = new ArrayList();

			// loop through the manifest adding all the commands to our todo list
			foreach(DeploymentCommand myCommand in manifest.Commands)
			{
                // add the command to our todo list
                this.myTodoCommands.Add(myCommand);
				// set up the command
                myCommand.configure(pathManager, this.myManifestToDeploy, manifestData, this.myGuiForm);
			}
		}
        /// <summary>Deploys the DeploymentCommands in the configuration manifest.</summary>
		public void deploy()
		{
			// make sure the we have a manifest to deploy
			if(this.myManifestToDeploy == null)
			{
				throw new FatalDeploymentException("Manifest must be valid before deployment can be attempted.", null);
			}
			// we've now started
            this.myDeploymentStarted = true;
            // loop over the commands list until there are no more commands left
            while(this.myTodoCommands.Count != 0)
            {
                // get a command to deploy
                DeploymentCommand myCommand = (DeploymentCommand)myTodoCommands[0];
                // register for callbacks
                myCommand.registerCallbacks(this.myUpdateRecipient);
                // notify "loading command"
				this.myUpdateRecipient.OnDeployCmdProgress(myCommand, this.myManifestToDeploy, new CommandProgress("Loading command", 0, myCommand.getNumberOfSteps()));
				// deploy the command
                try
                {
                    myCommand.execute();
                }
                catch (RebootingNowException ex)
                {
                    // we are actually rebooting now, so flag it
					myLog.Debug ("Caught rebooting now exception.  Setting rebooting flag.", ex);
                    this.myRebootingNow = true;
                }
                catch (FatalDeploymentException ex)
                {
                    // undo and cleanup this command
                    undoAndCleanup(myCommand);
                    // undo all the previously completed commands
                    undoAllCompleted();
                    // throw the exception back for the caller
                    throw ex;
                }
                catch (RetryableDeploymentException ex)
                {
                    // undo and cleanup this command
                    undoAndCleanup(myCommand);
                    // we leave the entire command list in tact to allow a retry of the entire deployment
                    // throw the exception back for the caller
                    throw ex;
                }
                catch (WarningDeploymentException ex)
                {
                    // undo and cleanup this command
                    undoAndCleanup(myCommand);
                    // move this command to completed
                    this.myCompletedCommands.Add(myCommand);
                    this.myTodoCommands.Remove(myCommand);
                    // throw the exception back for the caller
                    throw ex;
                }
                catch (OptionalDeploymentException ex)
                {
                    // undo and cleanup this command
                    undoAndCleanup(myCommand);
                    // move this command to completed
                    this.myCompletedCommands.Add(myCommand);
                    this.myTodoCommands.Remove(myCommand);
                    // throw the exception back for the caller
                    throw ex;
                }
                catch(Exception ex)
                {
                    // undo and cleanup the command
                    undoAndCleanup(myCommand);
					myLog.Info ("Caught unexpected exception during " + myCommand.GetType().Name + " deployment command.");
					myLog.Info (ex.Message);
					myLog.Debug (ex);
					// choose which exception to convert this normal exception to
					switch (myCommand.Priority)
					{
						case DeploymentPriority.Optional :
						{
							// move this command to completed
							this.myCompletedCommands.Add(myCommand);
							this.myTodoCommands.Remove(myCommand);
							// convert exception
							throw new OptionalDeploymentException(ex.Message, ex);
						}
						case DeploymentPriority.WarnOnError :
						{
							// move this command to completed
							this.myCompletedCommands.Add(myCommand);
							this.myTodoCommands.Remove(myCommand);
							// convert exception
							throw new WarningDeploymentException(ex.Message, ex);
						}
						case DeploymentPriority.AllowRetryOnError :
						{
							// convert exception (no need to move command to completed - because we do a full retry)
							throw new RetryableDeploymentException(ex.Message, ex);
						}
						case DeploymentPriority.CancelOnError :
						{
							// undo and cleanup all the previously completed commands
							foreach(DeploymentCommand cmd in this.myCompletedCommands)
							{
								undoAndCleanup(cmd);
							}
							// convert exception
							throw new FatalDeploymentException(ex.Message, ex);
						}
					}
                }
                // add the command to our completed list
                this.myCompletedCommands.Add(myCommand);
                // remove it from our todo list
                this.myTodoCommands.Remove(myCommand);
            }
        	this.myDeploymentStarted = false;
        	// clean up all completed commands
            cleanUpAllCompleted();
		}
        /// <summary>Cancels a deployment.  Only provides for canceling non-retryable deployments.</summary>
		public void cancelDeploy()
		{
			// undo all completed commands
			undoAllCompleted();
		}
        #endregion
		#region Private Helper Operations
        /// <summary>Undoes and cleans up a deployment command.</summary>
        /// <param name="command">DeploymentCommand - the command to undo and cleanup.</param>
        private void undoAndCleanup(DeploymentCommand command)
        {
			try
			{
				command.undo();
			}
			catch(Exception ex)
			{
				myLog.Error ("Failed on call to undo for command of type " + command.GetType().Name);
				myLog.Error (ex);
			}
			try
			{
				command.cleanup();
			}
			catch(Exception ex)
			{
				myLog.Error ("Exception on call to cleanup for command of type " + command.GetType().Name);
				myLog.Error (ex);
			}
        }
        /// <summary>Undoes all previously executed commands.</summary>
        private void undoAllCompleted()
        {
            foreach(DeploymentCommand cmd in this.myCompletedCommands)
            {
				// undo and cleanup the command
                undoAndCleanup(cmd);
            }
        }
        /// <summary>Cleans up all executed commands.</summary>
        private void cleanUpAllCompleted()
        {
            foreach(DeploymentCommand cmd in this.myCompletedCommands)
            {
				try
				{
	                cmd.cleanup();
				}
				catch(Exception ex)
				{
					myLog.Error ("Exception on call to cleanup for command of type " + cmd.GetType().Name);
					myLog.Error (ex);
				}
            }
        }
		#endregion
		#region Private Members
        private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region Private Type Members
        private IDeploymentCallback myUpdateRecipient = null;
		private IInteractiveInterface myGuiForm = null;
		private Manifest myManifestToDeploy = null;
		private ArrayList myTodoCommands = null;
		private ArrayList myCompletedCommands = null;
		private bool myDeploymentStarted = false;
		private bool myRebootingNow = false;
        #endregion
		#endregion
	}
}
