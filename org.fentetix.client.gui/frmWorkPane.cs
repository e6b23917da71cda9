using System.Windows.Forms;

namespace org.fentetix.client.gui
{
	/// <summary>A work pane of the client: a form that keeps on top, shows in the task bar, docks or is modal as it is made.</summary>
	public class frmWorkPane : Form
	{
		private readonly bool myIsDocked, myIsModalDialog;

		public frmWorkPane() : this(false, true, false, false, false) {}

		public frmWorkPane(bool doZOrder, bool showInTaskBar, bool isDocked, bool isModalDialog, bool resizable)
		{
			TopMost = doZOrder;
			ShowInTaskbar = showInTaskBar;
			myIsDocked = isDocked;
			myIsModalDialog = isModalDialog;
			if (!resizable && isDocked)
				FormBorderStyle = FormBorderStyle.None;
		}

		public bool IsDocked { get { return myIsDocked; } }
		public bool IsModalDialog { get { return myIsModalDialog; } }
	}
}
