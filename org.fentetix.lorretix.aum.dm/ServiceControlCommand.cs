/*
 * Starts or stops a named Windows service through ServiceController. The service is first brought
 * from a transitional state to a settled one, then the command is applied. execute runs the
 * configured command, and undo runs the opposite command through the same method. Each wait is
 * bounded by a fixed timeout, and one progress step is counted per run.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using log4net;
using org.fentetix.lorretix.aum.gui.interfaces;
using org.fentetix.lorretix.aum.utilities;
using org.fentetix.lorretix.bdtm;
using org.fentetix.lorretix.bdtm.manifest;

namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Implements IDeploymentCommand by starting or stopping a windows service.
	/// </summary>
	/// <remarks>
	/// This command can be used to stop or start a windows service without
	/// the windows services GUI being needed.  It can also be used to stop
	/// a processes before doing other installation steps.
	/// </remarks>
	[Serializable]
	public class ServiceControlCommand : DeploymentCommand
	{
		/// <summary>
		/// Bound for each WaitForStatus call. When the status is not reached in time, WaitForStatus
		/// throws a System.ServiceProcess.TimeoutException, which is not caught here.
		/// </summary>
		readonly TimeSpan TIME_TO_WAIT_ON_SERVICE_COMMANDS	= TimeSpan.FromSeconds(15);

		/// <summary>
		/// Both fields are set by the full constructor or through the XML-serialized properties;
		/// the parameterless constructor leaves an empty name and Start.
		/// </summary>
		private string							myServiceName		= string.Empty;
		private ServiceControllerCommands		myControllerCommand = ServiceControllerCommands.Start;

		public ServiceControlCommand() : base()
		{
			;
		}

		public ServiceControlCommand(string serviceName, ServiceControllerCommands command, DeploymentPriority priority)
			: base(priority)
		{
			myServiceName = serviceName;
			myControllerCommand = command;
		}

		[System.Xml.Serialization.XmlAttribute("serviceName")]
		public string ServiceName
		{
			get { return myServiceName; }
			set { myServiceName = value; }
		}

		[System.Xml.Serialization.XmlElement("command")]
		public ServiceControllerCommands ControllerCommand
		{
			get { return myControllerCommand; }
			set { myControllerCommand = value; }
		}

		#region IDeploymentCommand Members

		public override void configure(AUMPathManager pathManager, Manifest manifest, byte[] manifestData, IInteractiveInterface guiForm)
		{
			base.configure(pathManager, manifest, manifestData, guiForm);
		}

		public override void execute()
		{
			base.execute ();
			executeCommand(myControllerCommand);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="Stick-out method with exception handling code that makes it overly complex")]
		private void executeCommand(ServiceControllerCommands controllerCommand)
		{
			// Refresh loads the current status. After each wait, the code refreshes again so the
			// next check sees the settled state and not a cached one.
			ServiceController sc = new ServiceController(myServiceName);
			sc.Refresh();
			myLog.Debug("Service is in state "+sc.Status);

			#region STOP OR PAUSE A RUNNING SERVICE

			// Do command if already stopped
			if( controllerCommand == ServiceControllerCommands.Start )
			{
				// Start path: a service that is stopping is awaited and then started. Paused or
				// pausing services are resumed through Continue. A service already Running falls
				// through with no action.
				if( sc.Status == ServiceControllerStatus.StopPending )
				{
					notify("Waiting for service to finish stopping before restarting...");
					sc.WaitForStatus(ServiceControllerStatus.Stopped, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
					sc.Refresh();
				}
				if( sc.Status == ServiceControllerStatus.Stopped )
				{
					sc.Start();
					notify("Starting service "+myServiceName+"...");
					sc.WaitForStatus(ServiceControllerStatus.Running, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
					notify("Service started.");
				}
				else
				{
					// Once a ContinuePending service reaches Running, the Paused check below no
					// longer matches, so nothing more is done.
					if( sc.Status == ServiceControllerStatus.ContinuePending )
					{
						notify("Waiting for service to finish unpausing...");
						sc.WaitForStatus(ServiceControllerStatus.Running, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						sc.Refresh();
					}
					if( sc.Status == ServiceControllerStatus.PausePending )
					{
						notify("Waiting for service to finish pausing before restarting...");
						sc.WaitForStatus(ServiceControllerStatus.Paused, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						sc.Refresh();
					}
					if( sc.Status == ServiceControllerStatus.Paused )
					{
						sc.Continue();
						notify("Unpausing service...");
						sc.WaitForStatus(ServiceControllerStatus.Running, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						notify("Service started.");
					}
				}
			}
			// Do command if already started
			else if( controllerCommand == ServiceControllerCommands.Stop )
			{
				// Stop path mirrors the start path. A service already Stopped or StopPending falls
				// through every check, and nothing is done.
				if( sc.Status == ServiceControllerStatus.StartPending )
				{
					notify("Waiting for service to finish starting before stopping...");
					sc.WaitForStatus(ServiceControllerStatus.Running, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
					sc.Refresh();
				}
				if( sc.Status == ServiceControllerStatus.Running )
				{
					sc.Stop();
					notify("Stopping service "+myServiceName+"...");
					sc.WaitForStatus(ServiceControllerStatus.Stopped, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
					notify("Service stopped.");
				}
				else
				{
					// A service that is pausing or paused is waited on until paused, then stopped
					// directly.
					if( sc.Status == ServiceControllerStatus.PausePending || sc.Status == ServiceControllerStatus.Paused )
					{
						notify("Waiting for service to finish pausing...");
						sc.WaitForStatus(ServiceControllerStatus.Paused, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						sc.Stop();
						notify("Stopping service "+myServiceName+"...");
						sc.WaitForStatus(ServiceControllerStatus.Stopped, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						// Refreshing here shows Stopped, so the ContinuePending and Running checks
						// below are skipped.
						sc.Refresh();
					}
					if( sc.Status == ServiceControllerStatus.ContinuePending )
					{
						notify("Waiting for service to finish unpausing before stopping...");
						sc.WaitForStatus(ServiceControllerStatus.Running, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						sc.Refresh();
					}
					// Catches a service that has just reached Running out of ContinuePending.
					if( sc.Status == ServiceControllerStatus.Running )
					{
						sc.Stop();
						notify("Stopping service...");
						sc.WaitForStatus(ServiceControllerStatus.Stopped, TIME_TO_WAIT_ON_SERVICE_COMMANDS);
						notify("Service stopped.");
					}
				}
			}
			else
			{
				// Any value other than Start or Stop, such as an enum cast from 2, fails here.
				throwDefaultException("Bad controller command for service controller: "+controllerCommand.ToString(), null);
			}

			#endregion
			// The step is counted for every state, including when nothing needed doing.
			incStep();
			notifyFinished();
		}

		public override void undo ()
		{
			base.undo ();
			// Reverses the configured command; any other value matches no case, and undo then does
			// nothing beyond the base call.
			switch(myControllerCommand)
			{
				case ServiceControllerCommands.Stop:
					executeCommand(ServiceControllerCommands.Start);
					break;
				case ServiceControllerCommands.Start:
					executeCommand(ServiceControllerCommands.Stop);
					break;
			}
		}

		public override void cleanup ()
		{
			base.cleanup();
		}

		public override int getNumberOfSteps ()
		{
			return 1;
		}

		#endregion
	}
}
