using org.fentetix.lorretix.aum.dm;
using org.fentetix.lorretix.aum.gui.interfaces;

namespace org.fentetix.lorretix.aum
{
	/// <summary>
	/// A form that follows an update: it hears every update, download and deployment event and
	/// answers the update manager's questions.
	/// </summary>
	public interface IAUMGUIInterface : IUpdateEventsListener, IDownloadEventsListener, IDeploymentEventsListener, IInteractiveInterface
	{
	}
}
