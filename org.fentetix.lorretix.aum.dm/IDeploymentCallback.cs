//
//  LORRETIX.AUM.DeploymentManager.IDeploymentCallback
//

namespace org.fentetix.lorretix.aum.dm
{
    /// <summary>Interface to allow listeners to catch information from the deployment manager.</summary>
    public interface IDeploymentCallback
    {
        /// <summary>Indicates progress in the deployment process.</summary>
        /// <param name="sourceCommand">DeploymentCommand - the command sending the notice.</param>
    	/// <param name="sourceManifest">Manifest - the manifest being processed.</param>
        /// <param name="progress">CommandProgress - the progress we've made in the current command.</param>
        void OnDeployCmdProgress(DeploymentCommand sourceCommand, Manifest sourceManifest, CommandProgress progress);
        /// <summary>Indicates that a section has finished.</summary>
        /// <param name="sourceCommand">DeploymentCommand - the command sending the notice.</param>
    	/// <param name="sourceManifest">Manifest - the manifest being processed.</param>
    	void OnDeployCmdFinished(DeploymentCommand sourceCommand, Manifest sourceManifest);
        /// <summary>Gets information about errors in the deployment process.</summary>
        /// <param name="sourceCommand">DeploymentCommand - the command sending the notice.</param>
		/// <param name="sourceManifest">Manifest - the manifest being processed.</param>
		/// <param name="exception">DeploymentException - the error being reported by the DeploymentManager.</param>
		void OnDeployCmdError(DeploymentCommand sourceCommand, Manifest sourceManifest, DeploymentException exception);
    }
}
