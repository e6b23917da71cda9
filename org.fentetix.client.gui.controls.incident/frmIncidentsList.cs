/*
 * Shows the borderless, 80% opaque drop-down that IncidentLookup opens under the cursor. On Load
 * it styles the C1Combo, binds nine ListItem entries and opens the list. A change of selected
 * value reads the item's Value and Text, closes the list and hands both to the owning
 * IncidentLookup. SetSelectedIncident then closes this form and raises IncidentSelected. The
 * lookup must therefore be given through the public constructor before any selection happens.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using C1.Win.C1List;

using log4net;
using System.Reflection;

namespace org.fentetix.client.gui.controls.incident{
	/// <summary>
	/// Provides a incident lookup list
	/// </summary>
	public class frmIncidentsList : System.Windows.Forms.Form {
        /// <summary>
        /// Static so the static SetC1CboLook can also log through it.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The control that opened this form. It receives the chosen incident and is set only by
        /// the public constructor.
        /// </summary>
        private IncidentLookup myIncidentLookup;
        private C1.Win.C1List.C1Combo c1cboIncidents;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Constructor 
		/// </summary>
		private frmIncidentsList() {
            InitializeComponent();
		}

        public frmIncidentsList(IncidentLookup incidentLookup) {
            InitializeComponent();
            // The selection handler calls back through this reference, so a null lookup makes
            // every selection fail.
            myIncidentLookup = incidentLookup;
        }
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            C1.Win.C1List.Style style1 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style2 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style3 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style4 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style5 = new C1.Win.C1List.Style();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmIncidentsList));
            C1.Win.C1List.Style style6 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style7 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style8 = new C1.Win.C1List.Style();
            this.c1cboIncidents = new C1.Win.C1List.C1Combo();
            ((System.ComponentModel.ISupportInitialize)(this.c1cboIncidents)).BeginInit();
            this.SuspendLayout();
            // 
            // c1cboIncidents
            // 
            this.c1cboIncidents.AddItemSeparator = ';';
            this.c1cboIncidents.AutoDropDown = true;
            this.c1cboIncidents.Caption = "";
            this.c1cboIncidents.CaptionHeight = 17;
            this.c1cboIncidents.CaptionStyle = style1;
            this.c1cboIncidents.CharacterCasing = System.Windows.Forms.CharacterCasing.Normal;
            this.c1cboIncidents.ColumnCaptionHeight = 17;
            this.c1cboIncidents.ColumnFooterHeight = 17;
            this.c1cboIncidents.ComboStyle = C1.Win.C1List.ComboStyleEnum.DropdownList;
            this.c1cboIncidents.ContentHeight = 24;
            this.c1cboIncidents.DeadAreaBackColor = System.Drawing.Color.Empty;
            this.c1cboIncidents.EditorBackColor = System.Drawing.SystemColors.Window;
            this.c1cboIncidents.EditorFont = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.c1cboIncidents.EditorForeColor = System.Drawing.SystemColors.WindowText;
            this.c1cboIncidents.EditorHeight = 24;
            this.c1cboIncidents.EvenRowStyle = style2;
            this.c1cboIncidents.FlatStyle = C1.Win.C1List.FlatModeEnum.Standard;
            this.c1cboIncidents.FooterStyle = style3;
            this.c1cboIncidents.GapHeight = 2;
            this.c1cboIncidents.HeadingStyle = style4;
            this.c1cboIncidents.HighLightRowStyle = style5;
            this.c1cboIncidents.Images.Add(((System.Drawing.Image)(resources.GetObject("c1cboIncidents.Images"))));
            this.c1cboIncidents.ItemHeight = 24;
            this.c1cboIncidents.Location = new System.Drawing.Point(0, 0);
            this.c1cboIncidents.MatchEntryTimeout = ((long)(2000));
            this.c1cboIncidents.MaxDropDownItems = ((short)(5));
            this.c1cboIncidents.MaxLength = 32767;
            this.c1cboIncidents.MouseCursor = System.Windows.Forms.Cursors.Default;
            this.c1cboIncidents.Name = "c1cboIncidents";
            this.c1cboIncidents.OddRowStyle = style6;
            this.c1cboIncidents.PartialRightColumn = false;
            this.c1cboIncidents.RowDivider.Color = System.Drawing.Color.DarkGray;
            this.c1cboIncidents.RowDivider.Style = C1.Win.C1List.LineStyleEnum.None;
            this.c1cboIncidents.RowSubDividerColor = System.Drawing.Color.DarkGray;
            this.c1cboIncidents.SelectedStyle = style7;
            this.c1cboIncidents.Size = new System.Drawing.Size(292, 30);
            this.c1cboIncidents.Style = style8;
            this.c1cboIncidents.TabIndex = 7;
            this.c1cboIncidents.SelectedValueChanged += new System.EventHandler(this.c1cboIncidents_SelectedValueChanged);
            this.c1cboIncidents.PropBag = resources.GetString("c1cboIncidents.PropBag");
            // 
            // frmIncidentsList
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(9, 22);
            this.ClientSize = new System.Drawing.Size(292, 31);
            this.Controls.Add(this.c1cboIncidents);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmIncidentsList";
            this.Opacity = 0.8;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmIncidentsList_Closing);
            this.Load += new System.EventHandler(this.frmIncidentsList_Load);
            ((System.ComponentModel.ISupportInitialize)(this.c1cboIncidents)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion
		private void PopulateIncidents() {
            ArrayList listItems = new ArrayList();

             listItems.Add(new ListItem("Incident one", Convert.ToString(1)));
            listItems.Add(new ListItem("Incident two", Convert.ToString(2)));
            listItems.Add(new ListItem("Incident three", Convert.ToString(3)));
        }

        /// <summary>
        /// Each Load creates new GUID values, so the same incident text gets a different id every
        /// time the form opens.
        /// </summary>
        private void PopulateIncidentsC1() {
            ArrayList listItems = new ArrayList();

            listItems.Add(new ListItem("Incident one", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident two", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident three", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident four", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident five", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident six", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident seven", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident eight", Guid.NewGuid().ToString()));
            listItems.Add(new ListItem("Incident nine", Guid.NewGuid().ToString()));

            // The old binding and items are cleared first. The member names are set before the new
            // DataSource so the binding reads ListItem.Text for display and ListItem.Value for
            // SelectedValue.
            c1cboIncidents.DataSource = null;
            c1cboIncidents.ClearItems();
            c1cboIncidents.DisplayMember = "Text";
            c1cboIncidents.ValueMember = "Value";
            c1cboIncidents.DataSource = listItems;

        }

        /// <summary>
        /// Any exception while styling is logged and swallowed, so Load goes on to bind and open
        /// the list.
        /// </summary>
        public static void SetC1CboLook(C1.Win.C1List.C1Combo cbo) {
            try {
                cbo.Text = "";
                cbo.CaptionVisible = false;
                cbo.ColumnHeaders = false;
                cbo.ColumnFooters = false;
                // Rows are exactly one font line high.
                cbo.ItemHeight = cbo.Font.Height;
                cbo.OddRowStyle.Font = cbo.Font;
                cbo.EvenRowStyle.Font = cbo.Font ;
                // This is three times the control width, so with the designer's 292 pixels the
                // default column is 876 pixels wide, and the horizontal scrollbar is hidden below.
                cbo.DefColWidth = cbo.Width * 3;
                cbo.HScrollBar.Style = C1.Win.C1List.ScrollBarStyleEnum.None;
                cbo.ExtendRightColumn = true;
                cbo.ComboStyle = ComboStyleEnum.DropdownList;
                cbo.VScrollBar.Width = 40;
                cbo.ScrollTips = true;
                cbo.CellTips = CellTipEnum.None;
            } catch (Exception ex) {
                myLog.Error("Failed to set c1 combo look", ex );
            }
        }

        private void cboIncidents_SelectionChangeCommitted(object sender, System.EventArgs e) {
        }

        /// <summary>
        /// Styling comes before binding, and the drop-down opens only once it has items to show.
        /// </summary>
        private void frmIncidentsList_Load(object sender, System.EventArgs e) {
            SetC1CboLook(c1cboIncidents);


            PopulateIncidentsC1();

            c1cboIncidents.OpenCombo();


        }

        private void frmIncidentsList_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
        }
        private void cboIncidents_SelectedIndexChanged(object sender, System.EventArgs e) {
            myLog.Debug("cboIncidents_SelectedIndexChanged");
        }

        private void cboIncidents_SelectedValueChanged(object sender, System.EventArgs e) {
            myLog.Debug("cboIncidents_SelectedValueChanged");
        }

        private void c1cboIncidents_SelectedValueChanged(object sender, System.EventArgs e) {
            // SelectedValue is the bound ListItem.Value, which is the GUID string.
            string incidentId = c1cboIncidents.SelectedValue.ToString();
            string incidentText = c1cboIncidents.Text;

            // The drop-down is closed before the callback, because SetSelectedIncident closes this
            // whole form.
            c1cboIncidents.CloseCombo();

            myIncidentLookup.SetSelectedIncident(incidentId, incidentText);
        }


	}

    /// <summary>
    /// Provides a combo box item
    /// </summary>
    public class ListItem {
        /// <summary>
        /// Supplies the Text and Value properties that the combo's DisplayMember and ValueMember
        /// bind to.
        /// </summary>
        private string myText;
        private string myValue;

        public ListItem(string text, string value) {
            myText = text;
            myValue = value;
        }

        public string Text {
            get { return myText; }
        }
        public string Value {
            get { return myValue; }
        }

        /// <summary>
        /// Returning the text means the item renders as its label wherever ToString is used.
        /// </summary>
        public override string ToString() {
            return myText;
        }
    }
}
