/*
 * Paints a pill-shaped button: a fill from backing(), the optional glass image stretched over it,
 * and white centred text. Every setter, the enabled change and each timer tick only call
 * Invalidate and leave the drawing to OnPaint. While Flashing is on, the timer flips myFlashOn on
 * each tick, and backing() turns the fill dark grey in the off phase.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace org.fentetix.client.voip.controls
{
	/// <summary>
	/// A glass button: the glass image over a backing colour, with its text in the middle. While
	/// Flashing it blinks between the backing colour and grey every FlashInterval milliseconds.
	/// </summary>
	public class GlassControl : Control
	{
		public enum BackingColors { Green, Gray, Orange, Blue, Red, Yellow }

		private string myControlText = string.Empty;
		private BackingColors myBacking = BackingColors.Gray;
		private Image myGlassImage = null;
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread, so its handler can invalidate the control
		/// directly; Dispose releases it.
		/// </summary>
		private readonly Timer myFlashTimer = new Timer();
		private bool myFlashOn = false;

		public GlassControl()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
				| ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			Size = new Size(90, 40);
			myFlashTimer.Interval = 300;
			myFlashTimer.Tick += delegate { myFlashOn = !myFlashOn; Invalidate(); };
		}

		public string ControlText
		{
			get { return myControlText; }
			set { myControlText = value ?? string.Empty; Invalidate(); }
		}

		public bool Flashing
		{
			get { return myFlashTimer.Enabled; }
			// myFlashOn is reset so that turning flashing off never leaves the button stuck in its
			// grey phase.
			set { myFlashTimer.Enabled = value; myFlashOn = false; Invalidate(); }
		}

		public int FlashInterval
		{
			get { return myFlashTimer.Interval; }
			set { myFlashTimer.Interval = value; }
		}

		public Image GlassImage
		{
			get { return myGlassImage; }
			set { myGlassImage = value; Invalidate(); }
		}

		public BackingColors SelectedBacking
		{
			get { return myBacking; }
			set { myBacking = value; Invalidate(); }
		}

		private Color backing()
		{
			// A disabled button gets the same dark grey as the off phase of a flash, whatever its
			// backing colour.
			if (!Enabled || myFlashOn) return Color.DarkGray;
			switch (myBacking)
			{
				case BackingColors.Green: return Color.ForestGreen;
				case BackingColors.Orange: return Color.DarkOrange;
				case BackingColors.Blue: return Color.RoyalBlue;
				case BackingColors.Red: return Color.Firebrick;
				case BackingColors.Yellow: return Color.Gold;
				default: return Color.Gray;
			}
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The width and height are reduced by one so that the shape's right and bottom edges
			// fall inside the control.
			Rectangle area = new Rectangle(0, 0, Width - 1, Height - 1);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath shape = new GraphicsPath())
			{
				// r is half the shorter side, and the two half-ellipses make round ends. For the
				// default 90x40 size the area is 89x39 and r is 19, so the left arc sits in a
				// 38-wide box at x 0 and the right arc in one at x 51.
				int r = Math.Min(area.Height, area.Width) / 2;
				shape.AddArc(area.X, area.Y, 2 * r, area.Height, 90, 180);
				shape.AddArc(area.Right - 2 * r, area.Y, 2 * r, area.Height, 270, 180);
				shape.CloseFigure();
				using (Brush fill = new SolidBrush(backing()))
					e.Graphics.FillPath(fill, shape);
			}
			if (myGlassImage != null)
				e.Graphics.DrawImage(myGlassImage, area);
			TextRenderer.DrawText(e.Graphics, myControlText, Font, area, Color.White,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) myFlashTimer.Dispose();
			base.Dispose(disposing);
		}
	}
}
