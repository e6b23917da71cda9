/*
 * Points the shared install logic at the client application root: configure fills in the
 * destination directory from the path manager, then hands off to the base configuration, which
 * creates the backup folder.
 */
namespace org.fentetix.lorretix.aum.dm
{
    using System;

    using org.fentetix.lorretix.aum.gui.interfaces;
    using org.fentetix.lorretix.aum.utilities;
    using org.fentetix.lorretix.bdtm.manifest;


    [Serializable]
    public class InstallFiles : InstallFilesBase
    {
        public InstallFiles() : base()
        {
        }

        public InstallFiles(DeploymentPriority priority) : base(priority)
        {
        }

        public override void configure(AUMPathManager pathManager, Manifest manifest, byte[] manifestData, IInteractiveInterface guiForm)
        {
            // Set first, because execute and undo in the base class resolve every file against
            // this directory.
            this.InstallDestinationDirectory = pathManager.ClientApplicationRoot;
            base.configure (pathManager, manifest, manifestData, guiForm);
        }
    }
}
