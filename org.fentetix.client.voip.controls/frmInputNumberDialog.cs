/*
 * A fixed-size modal dialog with one text box and OK and Cancel buttons. The buttons' DialogResult
 * values close the dialog when it is shown with ShowDialog, and Enter and Escape press them
 * through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace org.fentetix.client.voip.controls
{
	/// <summary>Asks for the number or user a call is transferred to.</summary>
	public class frmInputNumberDialog : Form
	{
		private readonly TextBox myNumber = new TextBox();

		public frmInputNumberDialog()
		{
			Text = "Transfer to";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(260, 80);
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			myNumber.SetBounds(10, 10, 240, 24);
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			ok.SetBounds(94, 44, 75, 26);
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			cancel.SetBounds(175, 44, 75, 26);
			Controls.AddRange(new Control[] { myNumber, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>The number or user typed in.</summary>
		public string TransferNumber
		{
			// The text is trimmed when it is read, so "  bob " gives "bob"; the setter stores the
			// value as given.
			get { return myNumber.Text.Trim(); }
			set { myNumber.Text = value; }
		}
	}
}
