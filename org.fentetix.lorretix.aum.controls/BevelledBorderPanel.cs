/*
 * A panel that paints a raised 3D border around its client area and repaints all of it on every
 * resize.
 */
namespace org.fentetix.lorretix.aum.controls
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class BevelledBorderPanel : Panel
	{
		
		private System.ComponentModel.Container components = null;

		public BevelledBorderPanel() : base ()
		{
			InitializeComponent();

			// Without a full redraw on resize, only newly exposed areas are repainted and the old
			// border edges would stay inside the panel.
			this.SetStyle(ControlStyles.ResizeRedraw, true);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Size = new System.Drawing.Size(300,300);
			this.Text = "BevelledBorderPanel";
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// The border is drawn after the base paint, so it sits on top of the background.
			ControlPaint.DrawBorder3D( e.Graphics, this.ClientRectangle, Border3DStyle.Raised);
		}
	}
}
