/*
 * Callback contract for observers of a deployment run. Every callback receives the manifest and
 * the command concerned, plus the progress or the DeploymentException where one applies.
 */
namespace org.fentetix.lorretix.aum.dm
{
	public interface IDeploymentEventsListener
	{
		void	OnDeploymentStarted(Manifest manifest, DeploymentCommand command);
		void	OnDeploymentProgress(Manifest manifest, DeploymentCommand command, CommandProgress progress);
		void	OnDeploymentCompleted(Manifest manifest, DeploymentCommand command);
		void	OnDeploymentCancelled(Manifest manifest, DeploymentCommand command);
		void	OnDeploymentError(Manifest manifest, DeploymentCommand command, DeploymentException exception);
	}
}
