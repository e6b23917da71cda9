using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace org.fentetix.client.gui.controls.incident{
	/// <summary>
	/// Provides a incident lookup list
	/// </summary>
	public class frmIncidentLookupList : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox lstIncidents;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Constructor 
		/// </summary>
		public frmIncidentLookupList() {
            InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			// Components are only disposed on an explicit Dispose call, not from the finalizer,
			// where the managed objects may already be gone.
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			// The base form then releases the window handle and child controls such as
			// lstIncidents.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lstIncidents = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// lstIncidents
			// 
			this.lstIncidents.ItemHeight = 24;
			this.lstIncidents.Location = new System.Drawing.Point(8, 8);
			this.lstIncidents.Name = "lstIncidents";
			this.lstIncidents.Size = new System.Drawing.Size(272, 244);
			this.lstIncidents.TabIndex = 0;
			// 
			// frmIncidentLookupList
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(9, 22);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.ControlBox = false;
			this.Controls.Add(this.lstIncidents);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmIncidentLookupList";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
