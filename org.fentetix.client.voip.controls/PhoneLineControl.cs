/*
 * Shows one PhoneLine as a label, a pick-up GlassControl and a red hang-up GlassControl. The line
 * raises Changed on the engine's thread, and lineChanged moves each change to the UI thread before
 * show redraws. show routes free lines, and a missing line, to SetLineToFree; for other states it
 * sets the text and the pick-up button's caption, colour, flashing and enabled state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace org.fentetix.client.voip.controls
{
	/// <summary>
	/// Shows one phone line: its state and far end, a pick-up button and a hang-up button. It
	/// follows its PhoneLine, whose changes come on the engine's thread, on the UI thread.
	/// </summary>
	public class PhoneLineControl : UserControl
	{
		private readonly GlassControl myPickUp = new GlassControl();
		private readonly GlassControl myHangUp = new GlassControl();
		private readonly Label myText = new Label();
		private PhoneLine myLine = null;

		public PhoneLineControl()
		{
			Size = new Size(252, 40);
			myText.SetBounds(0, 0, 132, 40);
			myText.TextAlign = ContentAlignment.MiddleLeft;
			myText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			myPickUp.SetBounds(134, 2, 56, 36);
			myPickUp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			myHangUp.SetBounds(194, 2, 56, 36);
			myHangUp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			myHangUp.ControlText = "Hang Up";
			myHangUp.SelectedBacking = GlassControl.BackingColors.Red;
			Controls.Add(myText);
			Controls.Add(myPickUp);
			Controls.Add(myHangUp);
			// No line is attached yet, so the control starts in the free look with the text "Line:
			// free".
			SetLineToFree();
		}

		public GlassControl PickUpButton { get { return myPickUp; } }
		public GlassControl HangUpButton { get { return myHangUp; } }
		public Control TextDisplay { get { return myText; } }
		public PhoneLine PhoneLineObject { get { return myLine; } }

		public GlassControl.BackingColors PickUpButtonColor
		{
			set { myPickUp.SelectedBacking = value; }
		}

		public void SetPhoneLineObject(PhoneLine line)
		{
			// The handler is detached from the previous line so that its changes stop redrawing
			// this control. line must not be null, since the next step subscribes to it.
			if (myLine != null) myLine.Changed -= lineChanged;
			myLine = line;
			myLine.Changed += lineChanged;
			show();
		}

		private void lineChanged(object sender, EventArgs e)
		{
			if (InvokeRequired)
			{
				// A change that arrives before the handle exists, or after disposal, is dropped;
				// SetPhoneLineObject has already shown the state at the time of attaching.
				if (IsHandleCreated && !IsDisposed) BeginInvoke(new MethodInvoker(show));
			}
			else
			{
				show();
			}
		}

		/// <summary>Shows the line as free.</summary>
		public void SetLineToFree()
		{
			myText.Text = (myLine == null ? "Line" : "Line " + (myLine.LineNo + 1)) + ": free";
			myPickUp.ControlText = "Pick Up";
			myPickUp.SelectedBacking = GlassControl.BackingColors.Gray;
			myPickUp.Flashing = false;
			myPickUp.Enabled = false;
			myText.Enabled = false;
			myHangUp.Enabled = false;
		}

		private void show()
		{
			if (myLine == null || myLine.LineState == PhoneLineState.Free)
			{
				SetLineToFree();
				return;
			}
			string prefix = "Line " + (myLine.LineNo + 1) + ": ";
			switch (myLine.LineState)
			{
				case PhoneLineState.Ringing: myText.Text = prefix + "call from " + myLine.RemoteName; break;
				case PhoneLineState.Dialing: myText.Text = prefix + "calling " + myLine.RemoteName; break;
				default: myText.Text = prefix + myLine.RemoteName; break;
			}
			// Only a ringing line blinks its pick-up button.
			myPickUp.Flashing = myLine.LineState == PhoneLineState.Ringing;
			// A selected line that is dialing or connected shows a disabled red "Active" button. A
			// ringing line keeps the blue "Pick Up" button even when it is selected.
			if (myLine.Selected && myLine.LineState != PhoneLineState.Ringing)
			{
				myPickUp.ControlText = "Active";
				myPickUp.SelectedBacking = GlassControl.BackingColors.Red;
				myPickUp.Enabled = false;
				myText.Enabled = false;
			}
			else
			{
				myPickUp.ControlText = "Pick Up";
				myPickUp.SelectedBacking = GlassControl.BackingColors.Blue;
				myPickUp.Enabled = true;
				myText.Enabled = true;
			}
			// Free lines have already returned above, so at this point hang-up is always enabled.
			myHangUp.Enabled = myLine.CanBeHungUp;
		}
	}
}
