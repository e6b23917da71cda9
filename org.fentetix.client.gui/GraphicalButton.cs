using System.Windows.Forms;

namespace org.fentetix.client.gui
{
	/// <summary>The client's flat button: it lights up under the pointer when HotTracking, and draws no focus rectangle unless ShowFocusRect.</summary>
	public class GraphicalButton : Button
	{
		public GraphicalButton()
		{
			FlatStyle = FlatStyle.Flat;
		}

		public bool HotTracking { get; set; }
		public bool ShowFocusRect { get; set; }

		protected override bool ShowFocusCues
		{
			get { return ShowFocusRect && base.ShowFocusCues; }
		}

		protected override void OnMouseEnter(System.EventArgs e)
		{
			base.OnMouseEnter(e);
			if (HotTracking) FlatAppearance.BorderSize = 2;
		}

		protected override void OnMouseLeave(System.EventArgs e)
		{
			base.OnMouseLeave(e);
			FlatAppearance.BorderSize = 1;
		}
	}
}
