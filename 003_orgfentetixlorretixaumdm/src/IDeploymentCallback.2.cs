namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Receives progress, completion and errors for one command.
	/// </summary>
	public interface IDeploymentCallback
	{
		void	OnDeployCmdProgress(DeploymentCommand command, Manifest manifest, CommandProgress progress);
		void	OnDeployCmdFinished(DeploymentCommand command, Manifest manifest);
		void	OnDeployCmdError(DeploymentCommand command, Manifest manifest, DeploymentException exception);
	}
}
