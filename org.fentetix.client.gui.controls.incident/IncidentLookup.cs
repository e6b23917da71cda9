using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


namespace org.fentetix.client.gui.controls.incident{
	/// <summary>
	/// Provides a incident lookup user control
	/// </summary>
    public class IncidentLookup : System.Windows.Forms.UserControl {
        public delegate void IncidentSelectedEventHandler(object sender, IncidentEventArgs e);
        public event IncidentSelectedEventHandler IncidentSelected;


        /// <summary>
        /// Set when the list opens; the closing click disposes it and resets it to null.
        /// </summary>
        public Form myIncidentsListForm;
        private string mySelectedIncidentText;
        private string mySelectedIncidentId;
        private System.Windows.Forms.PictureBox pbxIcon;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Constructor of the incident lookup user control
		/// </summary>
		public IncidentLookup() {
			InitializeComponent();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IncidentLookup));
            this.pbxIcon = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbxIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // pbxIcon
            // 
            this.pbxIcon.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pbxIcon.Image = ((System.Drawing.Image)(resources.GetObject("pbxIcon.Image")));
            this.pbxIcon.Location = new System.Drawing.Point(0, 0);
            this.pbxIcon.Name = "pbxIcon";
            this.pbxIcon.Size = new System.Drawing.Size(36, 36);
            this.pbxIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbxIcon.TabIndex = 1;
            this.pbxIcon.TabStop = false;
            this.pbxIcon.Click += new System.EventHandler(this.pbxIcon_Click);
            // 
            // IncidentLookup
            // 
            this.Controls.Add(this.pbxIcon);
            this.Name = "IncidentLookup";
            this.Size = new System.Drawing.Size(36, 36);
            ((System.ComponentModel.ISupportInitialize)(this.pbxIcon)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion


        /// <summary>
        /// Called when the control is clicked
        /// </summary>
        /// <param name="sender">Control that sent the click event, pixture box</param>
        /// <param name="e">Event args</param>
        private void pbxIcon_Click(object sender, System.EventArgs e) {
            // Toggle the list first, then raise the control's own Click for outside handlers.
            OpenLookupList(e);

            // fire the base event handler
            OnClick(e);
        }

        /// <summary>
        /// Opens the incidents lookup list if not open
        /// Closes the incidents lookup list if open
        /// </summary>
        /// <param name="e"></param>
        private void OpenLookupList(EventArgs e) {
            // The icon border doubles as the open flag: Fixed3D means the list is showing,
            // FixedSingle means it is closed.
            if (pbxIcon.BorderStyle == BorderStyle.Fixed3D) {
                pbxIcon.BorderStyle = BorderStyle.FixedSingle;
                myIncidentsListForm.Close();
                myIncidentsListForm.Dispose();
                myIncidentsListForm = null;
            } else if (pbxIcon.BorderStyle == BorderStyle.FixedSingle) {
                pbxIcon.BorderStyle = BorderStyle.Fixed3D;

                myIncidentsListForm = new frmIncidentsList(this);

                // The list's top right corner sits at the pointer, e.g. pointer at (500, 300) and
                // form width 292 puts its left edge at 208.
                myIncidentsListForm.Top = System.Windows.Forms.Cursor.Position.Y;
                myIncidentsListForm.Left = System.Windows.Forms.Cursor.Position.X - myIncidentsListForm.Width;

                myIncidentsListForm.Show();
            }
        }

        /// <summary>
        /// Provides the selected incident text when incident selected
        /// </summary>
        public string SelectedIncidentText {
            get { return mySelectedIncidentText; }
        }

        /// <summary>
        /// Provides the selected incident id when incident selected
        /// </summary>
        public string SelectedIncidentId {
            get { return mySelectedIncidentId; }
        }

        /// <summary>
        /// Sets the selected incident id and text
        /// </summary>
        public void SetSelectedIncident(string incidentId, string incidentText) {
            // Values are stored before listeners are told, so the getters already return the new
            // selection.
            mySelectedIncidentText = incidentText;
            mySelectedIncidentId = incidentId;

            myIncidentsListForm.Close();
            // Resetting the border makes the next icon click open a new list.
            pbxIcon.BorderStyle = BorderStyle.FixedSingle;

            FireIncidentSelectedEvent(incidentId, incidentText);
        }

        /// <summary>
        /// Fires the incident selected event to all listeners
        /// </summary>
        /// <param name="selectedIncidentId">Id of the selected incident</param>
        /// <param name="selectedIncidentText">Text of the selected incident</param>
        protected void FireIncidentSelectedEvent(string selectedIncidentId, string selectedIncidentText) {
            if (IncidentSelected != null) {
                IncidentEventArgs selectedIncident = new IncidentEventArgs(selectedIncidentId, selectedIncidentText);

                // Each control target is called through Invoke on its UI thread, which waits until
                // the handler returns; a disposed control is skipped because Invoke on it throws.
                foreach (IncidentSelectedEventHandler handler in IncidentSelected.GetInvocationList()) {
                    if (handler.Target is Control) {
                        Control targetControl = handler.Target as Control;
                        if (!targetControl.IsDisposed) {
                            targetControl.Invoke(handler, new object[] { this, selectedIncident });
                        }
                    } else {
                        // Other subscribers are called directly on the current thread.
                        handler(this, selectedIncident);
                    }
                }
            }
        }
    }
}
