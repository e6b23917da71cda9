/*
 * Deployment command whose execute always ends in throwDefaultException after base.execute. Undo
 * and cleanup only call the base, and one step is reported.
 */
using System;

namespace org.fentetix.lorretix.aum.dm
{
	[Serializable]
	public class ThrowExceptionCommand : DeploymentCommand
	{
		public ThrowExceptionCommand() : base()
		{
			;
		}

		public ThrowExceptionCommand(DeploymentPriority priority)
			: base(priority)
		{
			;
		}

		#region IDeploymentCommand Members

		public override void execute ()
		{
			base.execute ();
			// The inner exception is null, so the thrown exception carries only this message.
			throwDefaultException("ThrowExceptionCommand command has thrown an exception.", null);
		}

		public override void undo ()
		{
			base.undo ();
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
