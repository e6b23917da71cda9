// Stand-in for ComponentOne's C1Command docking tab (a commercial control): a WinForms TabControl
// and TabPage with the members the VoIP pane sets. A page whose TabVisible is false leaves the
// tab strip.
using System.ComponentModel;
using System.Windows.Forms;

namespace C1.Win.C1Command
{
	public class C1DockingTab : TabControl, ISupportInitialize
	{
		public BorderStyle BorderStyle { get; set; }
		public void BeginInit() {}
		public void EndInit() {}
	}

	public class C1DockingTabPage : TabPage
	{
		private TabControl myOwner;
		private int myIndex;

		public bool TabVisible
		{
			get { return Parent != null; }
			set
			{
				if (!value && Parent is TabControl)
				{
					myOwner = (TabControl)Parent;
					myIndex = myOwner.TabPages.IndexOf(this);
					myOwner.TabPages.Remove(this);
				}
				else if (value && Parent == null && myOwner != null)
				{
					myOwner.TabPages.Insert(System.Math.Min(myIndex, myOwner.TabPages.Count), this);
				}
			}
		}
	}
}
