using System;
using System.Windows.Forms;

namespace org.fentetix.client.messaging
{
	/// <summary>A log box that appends lines and keeps the last one in view; any thread may append.</summary>
	public class ScrollingRichTextBox : RichTextBox
	{
		public bool ScrollToBottomOnResize { get; set; }

		public void AppendLine(string line)
		{
			if (InvokeRequired)
			{
				if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action<string>(AppendLine), line);
				return;
			}
			AppendText(line + Environment.NewLine);
			SelectionStart = TextLength;
			ScrollToCaret();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (ScrollToBottomOnResize)
			{
				SelectionStart = TextLength;
				ScrollToCaret();
			}
		}
	}
}
