/*
 * Shows one control per phone line held by the shared VOIPManager. From that pane the user dials a
 * user name or digit number, answers, rejects or hangs up calls, builds conferences,
 * blind-transfers the active call and changes the preferred codec. The constructor builds the line
 * controls; Load fills the codec combo, clears the VOIP alert and starts VOIP only when the
 * manager is not yet initialized, while Reset and codec Apply reinitialize it. Conference building
 * keeps state in myAddConfMode and two marked lines: the Conference button sets it, and the next
 * pick-up click transfers the marked lines and clears it. Handlers log exceptions instead of
 * letting them propagate.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using org.fentetix.client.messaging;
using org.fentetix.client.voip.controls;
using org.fentetix.voip;
using org.fentetix.client.common;
using org.fentetix.client.gui;
using org.fentetix.client.gui.controls.incident;
using org.fentetix.lorretix.cmm;
using org.fentetix.lorretix;
using log4net;

namespace org.fentetix.client.voip
{
    /// <summary>
    /// Work pane form; its constructor passes its four flags to frmWorkPane plus a fixed false as
    /// the fifth argument.
    /// </summary>
    public class frmVOIP : frmWorkPane
    {
        /// <summary>
        /// One logger shared by all instances, named after the declaring type; every catch block in
        /// the form writes to it.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private Panel myLinePanel;
        private GlassControl mybtnReset; 
        private TextBox mytxtCallInput;
        private GlassControl mybtnCall;
        private GroupBox myLogGroupBox;
        private ScrollingRichTextBox myScrollingLog;
        /// <summary>
        /// Holds the PhoneLineControl built for each PhoneLine, in the manager's order; startup,
        /// conference and transfer code all iterate it.
        /// </summary>
        private ArrayList myLineControls = new ArrayList();
        private GlassControl mybtnViewLog;
        private System.ComponentModel.IContainer components = null;
        private C1.Win.C1Command.C1DockingTab myDockingTabVOIP;
        private C1.Win.C1Command.C1DockingTabPage myDTPLines;
        private C1.Win.C1Command.C1DockingTabPage myDTPConfig;
        private Label mylblPreferredCodec;
        private C1.Win.C1List.C1Combo mycboCodecs;
        private GraphicalButton mybtnAccept;
        private GraphicalButton mybtnCancel;
        private Hashtable myQueuedRejects = new Hashtable();
        private GlassControl mybtnConference;
        private GlassControl mybtnConfTransfer;
        /// <summary>
        /// True from the first Conference click until a second click or a pick-up click; while
        /// true, clicking a line's pick-up adds it to a conference instead of answering it.
        /// </summary>
        private bool myAddConfMode = false;
        /// <summary>
        /// Line that was selected when conference mode began; myConfAddLine2 is the line whose
        /// pick-up was clicked. Each is set back to null right after its transfer.
        /// </summary>
        private PhoneLine myConfAddLine1 = null;
        private PhoneLine myConfAddLine2 = null;

        /// <summary>
        /// Line controls are built here, before Load, so StartupVOIP can free them. The log and the
        /// log button start hidden.
        /// </summary>
        public frmVOIP(bool doZOrder, bool showInTaskBar, bool isDocked, bool isModalDialog) : base(doZOrder, showInTaskBar, isDocked, isModalDialog, false)
        {
            InitializeComponent();

            GenerateLines();
            myLogGroupBox.Visible = false;
            mybtnViewLog.Visible = false;

            // Hiding the tab keeps the codec page out of reach through the tab strip.
            myDTPConfig.TabVisible = false;
            
            Load += new EventHandler(frmVOIP_Load);
            // The manager is a shared instance, so this subscription keeps it referring to this
            // form until the form is disposed.
            VOIPManager.GetInstance().VOIPOnText += new VOIPManager.VOIPOnTextDelegate(frmVOIP_VOIPOnText);
        }

        #region GUI Init

        private void InitializeComboBoxes()
        {
            // Sized to the enum's member count, so each codec gets exactly one slot, filled in
            // order by i.
            ListItem[] voiceCodec = new ListItem[Enum.GetValues(typeof(IAX_AudioFormats)).Length];

            int i = 0;
            string text;
            foreach (IAX_AudioFormats codec in Enum.GetValues(typeof(IAX_AudioFormats)))
            {
                // Display text swaps underscores for dots, but the value keeps the enum name so
                // Enum.Parse in mybtnAccept_Click can turn it back; a member A_B shows as "A.B"
                // with value "A_B".
                text = codec.ToString().Replace('_', '.');
                voiceCodec[i++] = new ListItem(text, codec.ToString());
            }

            Utils.SetC1CboLook(mycboCodecs);
            Utils.PopulateC1Cbo(mycboCodecs, voiceCodec);
            // Setting the value can raise SelectedValueChanged, which enables Apply and Cancel;
            // the next line disables them again, so it must come after this one.
            mycboCodecs.SelectedValue = ClientConfig.GetInstance().PreferredCodec;

            mybtnAccept.Enabled = mybtnCancel.Enabled = false;
        }

        /// <summary>
        /// Called by the manager's VOIPOnText event; it writes the message with its type in
        /// brackets, and callNo is not used. Append failures are logged, not rethrown.
        /// </summary>
        private void frmVOIP_VOIPOnText(string type, string message, int callNo)
        {
            try
            {
                myScrollingLog.AppendLine(message + " [" + type + "]");
            }
            catch (Exception ge)
            {
                myLog.Error("Exception on appending new VOIP message to log control.", ge);
            }
        }

        /// <summary>
        /// Runs once, after the form is created. If the manager is already initialized, it only
        /// enables the dial controls instead of restarting VOIP.
        /// </summary>
        private void frmVOIP_Load(object sender, EventArgs e)
        {
            InitializeComboBoxes();
            WorkPaneManager.GetInstance().TurnOffAlert(ButtonTypes.VOIP);
            VisibleChanged += new EventHandler(frmVOIP_VisibleChanged);

            if (!VOIPManager.GetInstance().IsInitialized)
            {
                StartupVOIP();
            }
            else
            {
                SetConnectedControls();
            }
        }

        private void frmVOIP_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                WorkPaneManager.GetInstance().TurnOffAlert(ButtonTypes.VOIP);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The manager subscription is removed only on managed disposal. Passing a new delegate
            // still removes it, because delegates compare equal by target and method.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                VOIPManager.GetInstance().VOIPOnText -= new VOIPManager.VOIPOnTextDelegate(frmVOIP_VOIPOnText);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmVOIP));
            C1.Win.C1List.Style style1 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style2 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style3 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style4 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style5 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style6 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style7 = new C1.Win.C1List.Style();
            C1.Win.C1List.Style style8 = new C1.Win.C1List.Style();
            this.myLinePanel = new System.Windows.Forms.Panel();
            this.mybtnReset = new org.fentetix.client.voip.controls.GlassControl();
            this.mytxtCallInput = new System.Windows.Forms.TextBox();
            this.mybtnCall = new org.fentetix.client.voip.controls.GlassControl();
            this.myLogGroupBox = new System.Windows.Forms.GroupBox();
            this.myScrollingLog = new org.fentetix.client.messaging.ScrollingRichTextBox();
            this.mybtnViewLog = new org.fentetix.client.voip.controls.GlassControl();
            this.myDockingTabVOIP = new C1.Win.C1Command.C1DockingTab();
            this.myDTPLines = new C1.Win.C1Command.C1DockingTabPage();
            this.mybtnConfTransfer = new org.fentetix.client.voip.controls.GlassControl();
            this.mybtnConference = new org.fentetix.client.voip.controls.GlassControl();
            this.myDTPConfig = new C1.Win.C1Command.C1DockingTabPage();
            this.mybtnAccept = new org.fentetix.client.gui.GraphicalButton();
            this.mybtnCancel = new org.fentetix.client.gui.GraphicalButton();
            this.mycboCodecs = new C1.Win.C1List.C1Combo();
            this.mylblPreferredCodec = new System.Windows.Forms.Label();
            this.myLogGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.myDockingTabVOIP)).BeginInit();
            this.myDockingTabVOIP.SuspendLayout();
            this.myDTPLines.SuspendLayout();
            this.myDTPConfig.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mycboCodecs)).BeginInit();
            this.SuspendLayout();
            // 
            // myLinePanel
            // 
            this.myLinePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.myLinePanel.Location = new System.Drawing.Point(5, 120);
            this.myLinePanel.Name = "myLinePanel";
            this.myLinePanel.Size = new System.Drawing.Size(504, 513);
            this.myLinePanel.TabIndex = 0;
            // 
            // mybtnReset
            // 
            this.mybtnReset.BackColor = System.Drawing.Color.Transparent;
            this.mybtnReset.ControlText = "Reset";
            this.mybtnReset.Flashing = false;
            this.mybtnReset.FlashInterval = 300;
            this.mybtnReset.GlassImage = global::org.fentetix.client.voip.Properties.Resources.oval_button_glass2;
            this.mybtnReset.Location = new System.Drawing.Point(8, 8);
            this.mybtnReset.Name = "mybtnReset";
            this.mybtnReset.SelectedBacking = org.fentetix.client.voip.controls.GlassControl.BackingColors.Green;
            this.mybtnReset.Size = new System.Drawing.Size(100, 50);
            this.mybtnReset.TabIndex = 2;
            this.mybtnReset.Click += new System.EventHandler(this.mybtnReset_Click);
            // 
            // mytxtCallInput
            // 
            this.mytxtCallInput.Enabled = false;
            this.mytxtCallInput.Location = new System.Drawing.Point(21, 73);
            this.mytxtCallInput.Name = "mytxtCallInput";
            this.mytxtCallInput.Size = new System.Drawing.Size(379, 29);
            this.mytxtCallInput.TabIndex = 3;
            this.mytxtCallInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.mytxtCallInput_KeyPress);
            this.mytxtCallInput.TextChanged += new System.EventHandler(this.mytxtCallInput_TextChanged);
            // 
            // mybtnCall
            // 
            this.mybtnCall.BackColor = System.Drawing.Color.Transparent;
            this.mybtnCall.ControlText = "Call";
            this.mybtnCall.Enabled = false;
            this.mybtnCall.Flashing = false;
            this.mybtnCall.FlashInterval = 300;
            this.mybtnCall.GlassImage = ((System.Drawing.Image)(resources.GetObject("mybtnCall.GlassImage")));
            this.mybtnCall.Location = new System.Drawing.Point(406, 64);
            this.mybtnCall.Name = "mybtnCall";
            this.mybtnCall.SelectedBacking = org.fentetix.client.voip.controls.GlassControl.BackingColors.Gray;
            this.mybtnCall.Size = new System.Drawing.Size(100, 50);
            this.mybtnCall.TabIndex = 4;
            this.mybtnCall.Click += new System.EventHandler(this.mybtnCall_Click);
            // 
            // myLogGroupBox
            // 
            this.myLogGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.myLogGroupBox.Controls.Add(this.myScrollingLog);
            this.myLogGroupBox.Location = new System.Drawing.Point(5, 464);
            this.myLogGroupBox.Name = "myLogGroupBox";
            this.myLogGroupBox.Size = new System.Drawing.Size(504, 169);
            this.myLogGroupBox.TabIndex = 5;
            this.myLogGroupBox.TabStop = false;
            this.myLogGroupBox.Text = "Log";
            // 
            // myScrollingLog
            // 
            this.myScrollingLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.myScrollingLog.Location = new System.Drawing.Point(3, 25);
            this.myScrollingLog.Name = "myScrollingLog";
            this.myScrollingLog.ScrollToBottomOnResize = false;
            this.myScrollingLog.Size = new System.Drawing.Size(498, 141);
            this.myScrollingLog.TabIndex = 0;
            this.myScrollingLog.Text = "";
            // 
            // mybtnViewLog
            // 
            this.mybtnViewLog.BackColor = System.Drawing.Color.Transparent;
            this.mybtnViewLog.ControlText = "Hide Log";
            this.mybtnViewLog.Flashing = false;
            this.mybtnViewLog.FlashInterval = 300;
            this.mybtnViewLog.GlassImage = global::org.fentetix.client.voip.Properties.Resources.oval_button_glass2;
            this.mybtnViewLog.Location = new System.Drawing.Point(129, 8);
            this.mybtnViewLog.Name = "mybtnViewLog";
            this.mybtnViewLog.SelectedBacking = org.fentetix.client.voip.controls.GlassControl.BackingColors.Orange;
            this.mybtnViewLog.Size = new System.Drawing.Size(108, 50);
            this.mybtnViewLog.TabIndex = 6;
            this.mybtnViewLog.Click += new System.EventHandler(this.mybtnViewLog_Click);
            // 
            // myDockingTabVOIP
            // 
            this.myDockingTabVOIP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.myDockingTabVOIP.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.myDockingTabVOIP.Controls.Add(this.myDTPLines);
            this.myDockingTabVOIP.Controls.Add(this.myDTPConfig);
            this.myDockingTabVOIP.Location = new System.Drawing.Point(4, 4);
            this.myDockingTabVOIP.Name = "myDockingTabVOIP";
            this.myDockingTabVOIP.Padding = new System.Drawing.Point(2, 2);
            this.myDockingTabVOIP.SelectedIndex = 0;
            this.myDockingTabVOIP.Size = new System.Drawing.Size(517, 671);
            this.myDockingTabVOIP.TabIndex = 7;
            // 
            // myDTPLines
            // 
            this.myDTPLines.Controls.Add(this.mybtnViewLog);
            this.myDTPLines.Controls.Add(this.mybtnConfTransfer);
            this.myDTPLines.Controls.Add(this.mybtnConference);
            this.myDTPLines.Controls.Add(this.mybtnReset);
            this.myDTPLines.Controls.Add(this.myLogGroupBox);
            this.myDTPLines.Controls.Add(this.mytxtCallInput);
            this.myDTPLines.Controls.Add(this.mybtnCall);
            this.myDTPLines.Controls.Add(this.myLinePanel);
            this.myDTPLines.Location = new System.Drawing.Point(1, 32);
            this.myDTPLines.Name = "myDTPLines";
            this.myDTPLines.Size = new System.Drawing.Size(515, 638);
            this.myDTPLines.TabIndex = 0;
            this.myDTPLines.Text = "Lines";
            // 
            // mybtnConfTransfer
            // 
            this.mybtnConfTransfer.BackColor = System.Drawing.Color.Transparent;
            this.mybtnConfTransfer.ControlText = "Transfer";
            this.mybtnConfTransfer.Flashing = false;
            this.mybtnConfTransfer.FlashInterval = 300;
            this.mybtnConfTransfer.GlassImage = ((System.Drawing.Image)(resources.GetObject("mybtnConfTransfer.GlassImage")));
            this.mybtnConfTransfer.Location = new System.Drawing.Point(256, 8);
            this.mybtnConfTransfer.Name = "mybtnConfTransfer";
            this.mybtnConfTransfer.SelectedBacking = org.fentetix.client.voip.controls.GlassControl.BackingColors.Blue;
            this.mybtnConfTransfer.Size = new System.Drawing.Size(122, 50);
            this.mybtnConfTransfer.TabIndex = 8;
            this.mybtnConfTransfer.Click += new System.EventHandler(this.mybtnConfTransfer_Click);
            // 
            // mybtnConference
            // 
            this.mybtnConference.BackColor = System.Drawing.Color.Transparent;
            this.mybtnConference.ControlText = "Conference";
            this.mybtnConference.Flashing = false;
            this.mybtnConference.FlashInterval = 300;
            this.mybtnConference.GlassImage = ((System.Drawing.Image)(resources.GetObject("mybtnConference.GlassImage")));
            this.mybtnConference.Location = new System.Drawing.Point(384, 8);
            this.mybtnConference.Name = "mybtnConference";
            this.mybtnConference.SelectedBacking = org.fentetix.client.voip.controls.GlassControl.BackingColors.Blue;
            this.mybtnConference.Size = new System.Drawing.Size(122, 50);
            this.mybtnConference.TabIndex = 7;
            this.mybtnConference.Click += new System.EventHandler(this.mybtnConference_Click);
            // 
            // myDTPConfig
            // 
            this.myDTPConfig.Controls.Add(this.mybtnAccept);
            this.myDTPConfig.Controls.Add(this.mybtnCancel);
            this.myDTPConfig.Controls.Add(this.mycboCodecs);
            this.myDTPConfig.Controls.Add(this.mylblPreferredCodec);
            this.myDTPConfig.Location = new System.Drawing.Point(1, 32);
            this.myDTPConfig.Name = "myDTPConfig";
            this.myDTPConfig.Size = new System.Drawing.Size(515, 638);
            this.myDTPConfig.TabIndex = 1;
            this.myDTPConfig.Text = "Configuration";
            // 
            // mybtnAccept
            // 
            this.mybtnAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mybtnAccept.BackColor = System.Drawing.SystemColors.Control;
            this.mybtnAccept.Enabled = false;
            this.mybtnAccept.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mybtnAccept.HotTracking = true;
            this.mybtnAccept.Location = new System.Drawing.Point(261, 567);
            this.mybtnAccept.Name = "mybtnAccept";
            this.mybtnAccept.ShowFocusRect = false;
            this.mybtnAccept.Size = new System.Drawing.Size(112, 56);
            this.mybtnAccept.TabIndex = 44;
            this.mybtnAccept.Text = "Apply";
            this.mybtnAccept.Click += new System.EventHandler(this.mybtnAccept_Click);
            // 
            // mybtnCancel
            // 
            this.mybtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mybtnCancel.BackColor = System.Drawing.SystemColors.Control;
            this.mybtnCancel.Enabled = false;
            this.mybtnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mybtnCancel.HotTracking = true;
            this.mybtnCancel.Location = new System.Drawing.Point(388, 567);
            this.mybtnCancel.Name = "mybtnCancel";
            this.mybtnCancel.ShowFocusRect = false;
            this.mybtnCancel.Size = new System.Drawing.Size(112, 56);
            this.mybtnCancel.TabIndex = 45;
            this.mybtnCancel.Text = "Cancel";
            this.mybtnCancel.Click += new System.EventHandler(this.mybtnCancel_Click);
            // 
            // mycboCodecs
            // 
            this.mycboCodecs.AddItemSeparator = ';';
            this.mycboCodecs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mycboCodecs.Caption = "";
            this.mycboCodecs.CaptionHeight = 17;
            this.mycboCodecs.CaptionStyle = style1;
            this.mycboCodecs.CharacterCasing = System.Windows.Forms.CharacterCasing.Normal;
            this.mycboCodecs.ColumnCaptionHeight = 17;
            this.mycboCodecs.ColumnFooterHeight = 17;
            this.mycboCodecs.ContentHeight = 24;
            this.mycboCodecs.DeadAreaBackColor = System.Drawing.Color.Empty;
            this.mycboCodecs.EditorBackColor = System.Drawing.SystemColors.Window;
            this.mycboCodecs.EditorFont = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mycboCodecs.EditorForeColor = System.Drawing.SystemColors.WindowText;
            this.mycboCodecs.EditorHeight = 24;
            this.mycboCodecs.EvenRowStyle = style2;
            this.mycboCodecs.FlatStyle = C1.Win.C1List.FlatModeEnum.Standard;
            this.mycboCodecs.FooterStyle = style3;
            this.mycboCodecs.GapHeight = 2;
            this.mycboCodecs.HeadingStyle = style4;
            this.mycboCodecs.HighLightRowStyle = style5;
            this.mycboCodecs.Images.Add(((System.Drawing.Image)(resources.GetObject("mycboCodecs.Images"))));
            this.mycboCodecs.ItemHeight = 15;
            this.mycboCodecs.Location = new System.Drawing.Point(170, 18);
            this.mycboCodecs.MatchEntryTimeout = ((long)(2000));
            this.mycboCodecs.MaxDropDownItems = ((short)(5));
            this.mycboCodecs.MaxLength = 32767;
            this.mycboCodecs.MouseCursor = System.Windows.Forms.Cursors.Default;
            this.mycboCodecs.Name = "mycboCodecs";
            this.mycboCodecs.OddRowStyle = style6;
            this.mycboCodecs.PartialRightColumn = false;
            this.mycboCodecs.RowDivider.Color = System.Drawing.Color.DarkGray;
            this.mycboCodecs.RowDivider.Style = C1.Win.C1List.LineStyleEnum.None;
            this.mycboCodecs.RowSubDividerColor = System.Drawing.Color.DarkGray;
            this.mycboCodecs.SelectedStyle = style7;
            this.mycboCodecs.Size = new System.Drawing.Size(337, 30);
            this.mycboCodecs.Style = style8;
            this.mycboCodecs.TabIndex = 4;
            this.mycboCodecs.SelectedValueChanged += new System.EventHandler(this.mycboCodecs_SelectedValueChanged);
            this.mycboCodecs.PropBag = resources.GetString("mycboCodecs.PropBag");
            // 
            // mylblPreferredCodec
            // 
            this.mylblPreferredCodec.AutoSize = true;
            this.mylblPreferredCodec.Location = new System.Drawing.Point(10, 21);
            this.mylblPreferredCodec.Name = "mylblPreferredCodec";
            this.mylblPreferredCodec.Size = new System.Drawing.Size(154, 24);
            this.mylblPreferredCodec.TabIndex = 0;
            this.mylblPreferredCodec.Text = "Preferred Codec:";
            // 
            // frmVOIP
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(9, 22);
            this.ClientSize = new System.Drawing.Size(525, 679);
            this.Controls.Add(this.myDockingTabVOIP);
            this.Name = "frmVOIP";
            this.Text = "VOIP";
            this.myLogGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.myDockingTabVOIP)).EndInit();
            this.myDockingTabVOIP.ResumeLayout(false);
            this.myDTPLines.ResumeLayout(false);
            this.myDTPLines.PerformLayout();
            this.myDTPConfig.ResumeLayout(false);
            this.myDTPConfig.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mycboCodecs)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        #region VOIP Startup

        /// <summary>
        /// Reinitializes VOIP whatever its current state.
        /// </summary>
        private void mybtnReset_Click(object sender, EventArgs e)
        {
            StartupVOIP();
        }

        /// <summary>
        /// InitializeVOIP runs first. If it throws, the lines are not freed and the call input
        /// stays disabled as the designer set it.
        /// </summary>
        private void StartupVOIP()
        {
            try
            {
                VOIPManager.GetInstance().InitializeVOIP();
                
                foreach (PhoneLineControl lineControl in myLineControls)
                {
                    lineControl.SetLineToFree();
                }
                
                SetConnectedControls();
            }
            catch (Exception e)
            {
                myLog.Error("Exception on VOIP Initialization.", e);
            }
        }

        // Sets the buttons and textboxes that should be visible when the IAX2 Lib is connected.
        private void SetConnectedControls()
        {
            // Clearing the text raises TextChanged, which disables and greys the Call button until
            // something is typed.
            mybtnReset.SelectedBacking = GlassControl.BackingColors.Green;
            mybtnReset.Enabled = true;

            mytxtCallInput.Text = String.Empty;
            mytxtCallInput.Enabled = true;
        }

        #endregion

        #region Line Generation

        // Generates a line control for each phone line.
        private void GenerateLines()
        {
            // Running y position of the next control, in panel pixels.
            int offset = 0;

            // Both collections are cleared so a repeat call does not stack duplicate controls.
            myLineControls.Clear();
            myLinePanel.Controls.Clear();

            foreach (PhoneLine phoneLine in VOIPManager.GetInstance().PhoneLines)
            {
                try
                {
                    PhoneLineControl newLineControl = new PhoneLineControl();
                    myLinePanel.Controls.Add(newLineControl);
                    newLineControl.Location = new System.Drawing.Point(0, offset);
                    // Scales the control's height by the same factor its width is stretched to
                    // fill the panel: a 252-wide, 40-high control in a 504-wide panel gives ratio
                    // 2 and height 80.
                    double ratio = (double)myLinePanel.Width / (double)newLineControl.Width;
                    newLineControl.Width = myLinePanel.Width;
                    newLineControl.Height = (int)Math.Round(ratio * newLineControl.Height);
                    newLineControl.Anchor = ((System.Windows.Forms.AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));

                    // Attach the actual voip thread's object to this PhoneLineControl
                    newLineControl.SetPhoneLineObject(phoneLine);

                    // Set events for the pickupbutton and the text display to try to pickup voip calls.
                    EventHandler myHandlePickUpClick = delegate(object sender, EventArgs args) { this.PickUpButtonClicked(phoneLine.LineNo, newLineControl); };
                    // The handler passes this line's number and this control, so each button acts
                    // only on its own line. Clicking the text display does the same as the pick-up
                    // button.
                    newLineControl.PickUpButton.Click += myHandlePickUpClick;
                    newLineControl.TextDisplay.Click += myHandlePickUpClick;

                    EventHandler myHandleHangupClick = delegate(object sender, EventArgs args) { this.HangUpButtonClicked(phoneLine.LineNo, newLineControl); };
                    newLineControl.HangUpButton.Click += myHandleHangupClick;

                    myLineControls.Add(newLineControl);

                    // Leaves a one-pixel gap between stacked line controls.
                    offset += (newLineControl.Height + 1);
                }
                catch (Exception e)
                {
                    // A failing line is logged and the loop goes on with the remaining lines.
                    myLog.Error("Failed to initialize VOIP line " + phoneLine + " control.", e);
                }
            }
        }

        #endregion

        #region Button and Text Input Callbacks

        // Handles the case where we want to answer a call.
        private void PickUpButtonClicked(int line, PhoneLineControl lineControl)
        {
            try
            {
                // In conference mode, the clicked line and the line marked when the mode began are
                // both blind-transferred to the "thecof" plus user name target.
                if (myAddConfMode)
                {
                    // A line whose remote name starts with "thecof" is not marked, so the
                    // conference leg itself is not transferred back to its own target.
                    if (!lineControl.PhoneLineObject.RemoteName.StartsWith("thecof"))
                    {
                        myConfAddLine2 = lineControl.PhoneLineObject;
                    }

                    if (myConfAddLine1 != null)
                    {
                        // Uses the same target that CallUser dials below when no conference line
                        // exists yet.
                        VOIPWrapper.BlindTransfer(myConfAddLine1.LineNo, "thecof" + LORRETIXManager.GetInstance().CMM.Username);
                        myConfAddLine1 = null;
                    }

                    if (myConfAddLine2 != null)
                    {
                        VOIPWrapper.BlindTransfer(myConfAddLine2.LineNo, "thecof" + LORRETIXManager.GetInstance().CMM.Username);
                        myConfAddLine2 = null;
                    }

                    // Determine if there was already a conference line.
                    PhoneLine confLine = null;
                    // If several lines report IsMyConferenceLine, the last one in the list wins.
                    foreach (PhoneLineControl plc in myLineControls)
                    {
                        if (plc.PhoneLineObject.IsMyConferenceLine)
                        {
                            confLine = plc.PhoneLineObject;
                        }
                    }

                    // If so, then this means we are just merging two callers into an existing conference.  Set the
                    //        conf line to be the active line.
                    if (confLine != null)
                    {
                        VOIPWrapper.SetSelectedCall(confLine.LineNo);
                    }
                    else
                    {
                        // Create a new conference line and call self, which merges with lines picked up previously.
                        VOIPManager.GetInstance().CallUser("thecof" + LORRETIXManager.GetInstance().CMM.Username);
                    }

                    // Conference mode ends after a single pick-up click, whichever branch ran.
                    ResetAddConfMode();
                }
                else
                {
                    // Outside conference mode, the line is answered and then made the selected
                    // call.
                    VOIPWrapper.Answer(line);
                    VOIPWrapper.SetSelectedCall(line);
                }
            }
            catch (Exception e)
            {
                myLog.Error("PickupButtonClicked caused exception.", e);
            }
        }

        // Handles the case where a voip call is already connected, and we would like to hang up.
        private void HangUpCall(int line, PhoneLineControl lineControl)
        {
            try
            {
                // HangUp takes no line number, so the line must be selected first or a different
                // call would be dropped.
                VOIPWrapper.SetSelectedCall(line);
                VOIPWrapper.HangUp();
            }
            catch (Exception thrown)
            {
                myLog.Error("HangUpCall caused Exception", thrown);
            }
        }

        // Depending on the type of line (busy, ringing, or reserved) the button will either hangup the line, or Reject it.
        private void HangUpButtonClicked(int line, PhoneLineControl lineControl)
        {
            try
            {
                // A disabled button does nothing. A ringing line is rejected; any other state is
                // hung up through HangUpCall.
                if (lineControl.HangUpButton.Enabled)
                {
                    if (lineControl.PhoneLineObject.LineState == PhoneLineState.Ringing)
                    {
                        VOIPWrapper.Reject(line);
                    }
                    else
                    {
                        HangUpCall(line, lineControl);
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("HangupButtonClicked caused exception.", e);
            }
        }

        // The command button is enabled when some text is input and reset when the text is cleared.
        private void mytxtCallInput_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // A non-empty text turns the Call button on and red; an empty text turns it off
                // and grey.
                if (mytxtCallInput.Text != String.Empty)
                {
                    mybtnCall.Enabled = true;
                    mybtnCall.SelectedBacking = GlassControl.BackingColors.Red;
                }
                else
                {
                    mybtnCall.Enabled = false;
                    mybtnCall.SelectedBacking = GlassControl.BackingColors.Gray;
                }
            }
            catch (Exception thrown)
            {
                myLog.Error("Caller name input text changed exception.", thrown);
            }
        }

        // Calls the person entered.
        private void mybtnCall_Click(object sender, EventArgs e)
        {
            CallEnteredPerson();
        }

        private void CallEnteredPerson()
        {
            try
            {
                // Digits-only input goes to CallNumber; anything else, such as "bob" or "12-34",
                // goes to CallUser. The Enabled check also guards the Enter-key path, which does
                // not go through the button.
                if (mytxtCallInput.Text != String.Empty && mybtnCall.Enabled)
                {
                    // Check to see if we are dialing a user name or an explicit phone number.
                    if (System.Text.RegularExpressions.Regex.IsMatch(mytxtCallInput.Text, @"^\d+$"))
                    {
                        VOIPManager.GetInstance().CallNumber(mytxtCallInput.Text);
                    }
                    else
                    {
                        VOIPManager.GetInstance().CallUser(mytxtCallInput.Text);
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error("Call button click exception.", e);
            }
        }

        // Button hides or shows the log panel.
        private void mybtnViewLog_Click(object sender, EventArgs e)
        {
            // The button text always names the action the next click will perform.
            if (myLogGroupBox.Visible)
            {
                myLogGroupBox.Visible = false;
                mybtnViewLog.ControlText = "Show Log";
            }
            else
            {
                myLogGroupBox.Visible = true;
                mybtnViewLog.ControlText = "Hide Log";
            }
        }

        private void mytxtCallInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A carriage return dials. Marking it handled stops the TextBox from processing the
            // key further.
            if (e.KeyChar == '\r')
            {
                CallEnteredPerson();
                e.Handled = true;
            }
        }

        #endregion

        private void mybtnAccept_Click(object sender, EventArgs e)
        {
            try
            {
                // If the user chooses Cancel, nothing changes and Apply and Cancel stay enabled.
                string newCodecStr = (string)mycboCodecs.SelectedValue;
                DialogResult result = MessageBox.Show("Clicking OK will change the preferred codec and reset your existing voice connections.",
                    "Reset VOIP with new codec?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (result == DialogResult.OK)
                {
                    // Order: parse, set the codec, reinitialize, then persist. If any step throws,
                    // the later steps are skipped, the buttons stay enabled and the error is
                    // logged.
                    IAX_AudioFormats newCodec = (IAX_AudioFormats)Enum.Parse(typeof(IAX_AudioFormats), newCodecStr);
                    VOIPManager.GetInstance().SetPreferredCodec(newCodec);

                    VOIPManager.GetInstance().InitializeVOIP();

                    Config.WriteConfigInfo("voip", "preferredCodec", newCodecStr, SettingType.CM);

                    mybtnAccept.Enabled = false;
                    mybtnCancel.Enabled = false;
                }
            }
            catch (Exception f)
            {
                myLog.Error("Exception on parsing new preferred codec value", f);
            }
        }

        private void mybtnCancel_Click(object sender, EventArgs e)
        {
            // Reverting can raise SelectedValueChanged and re-enable the buttons, so they are
            // disabled after the revert.
            mycboCodecs.SelectedValue = ClientConfig.GetInstance().PreferredCodec;
            mybtnAccept.Enabled = false;
            mybtnCancel.Enabled = false;
        }

        private void mycboCodecs_SelectedValueChanged(object sender, EventArgs e)
        {
            // Any change enables Apply and Cancel, including changes made in code.
            mybtnAccept.Enabled = true;
            mybtnCancel.Enabled = true;
        }

        // Toggles conference add mode: the active line is marked for the conference
        //   and the other lines can be added to it with their pick up buttons.
        private void mybtnConference_Click(object sender, EventArgs e)
        {
            try
            {
                // The second click of a pair takes the else branch and restores the normal pick-up
                // labels.
                myAddConfMode = !myAddConfMode;

                if (myAddConfMode)
                {
                    PhoneLine confLine = null;
                    // Conference lines are skipped. Among lines that can be hung up, the selected
                    // one becomes myConfAddLine1 and is shown yellow, blank and disabled; the
                    // others become enabled blue "Add" buttons.
                    foreach (PhoneLineControl plc in myLineControls)
                    {
                        if (plc.PhoneLineObject.IsMyConferenceLine)
                        {
                            confLine = plc.PhoneLineObject;
                        }
                        else
                        {
                            if (plc.PhoneLineObject.CanBeHungUp)
                            {
                                if (plc.PhoneLineObject.Selected)
                                {
                                    myConfAddLine1 = plc.PhoneLineObject;

                                    plc.PickUpButtonColor = GlassControl.BackingColors.Yellow;
                                    plc.PickUpButton.ControlText = "";
                                    plc.PickUpButton.Enabled = false;
                                    plc.TextDisplay.Enabled = false;
                                }
                                else
                                {
                                    plc.PickUpButton.ControlText = "Add";
                                    plc.PickUpButtonColor = GlassControl.BackingColors.Blue;
                                    plc.PickUpButton.Enabled = true;
                                    plc.TextDisplay.Enabled = true;
                                }
                            }
                        }
                    }

                    mybtnConference.SelectedBacking = GlassControl.BackingColors.Yellow;
                }
                else
                {
                    ResetAddConfMode();
                }
            }
            catch (Exception ex)
            {
                myLog.Error("Exception on Conference button click.", ex);
            }
        }

        /// <summary>
        /// Relabels lines that can be hung up: the selected one is a disabled red "Active", the
        /// rest are enabled "Pick Up". Other lines are left as they are.
        /// </summary>
        private void ResetAddConfMode()
        {
            try
            {
                foreach (PhoneLineControl plc in myLineControls)
                {
                    if (plc.PhoneLineObject.CanBeHungUp)
                    {
                        if (plc.PhoneLineObject.Selected)
                        {
                            plc.PickUpButton.ControlText = "Active";
                            plc.PickUpButtonColor = GlassControl.BackingColors.Red;
                            plc.PickUpButton.Enabled = false;
                            plc.TextDisplay.Enabled = false;
                        }
                        else
                        {
                            plc.PickUpButton.ControlText = "Pick Up";
                            plc.PickUpButtonColor = GlassControl.BackingColors.Blue;
                            plc.PickUpButton.Enabled = true;
                            plc.TextDisplay.Enabled = true;
                        }
                    }
                }

                mybtnConference.SelectedBacking = GlassControl.BackingColors.Blue;
            }
            catch (Exception thrown)
            {
                myLog.Error("ResetAddConfMode threw exception.", thrown);
            }

            // Kept outside the try so the mode is cleared even if relabeling throws.
            myAddConfMode = false;
        }

        private void mybtnConfTransfer_Click(object sender, EventArgs e)
        {
            try
            {
                PhoneLine transferLine = null;

                // Picks the selected line that can be hung up; if several qualify, the last one
                // wins. If none does, no dialog is shown.
                foreach (PhoneLineControl plc in myLineControls)
                {
                    if (plc.PhoneLineObject.CanBeHungUp)
                    {
                        if (plc.PhoneLineObject.Selected)
                        {
                            transferLine = plc.PhoneLineObject;
                        }
                    }
                }

                if (transferLine != null)
                {
                    frmInputNumberDialog inputNumberDialog = new frmInputNumberDialog();
                    inputNumberDialog.ShowDialog(this);
                    if (inputNumberDialog.DialogResult == DialogResult.OK && inputNumberDialog.TransferNumber != String.Empty)
                    {
                        // A digits-only number gets "9" prepended before the blind transfer, so
                        // "1234" becomes "91234"; anything else is passed on as entered.
                        if (System.Text.RegularExpressions.Regex.IsMatch(inputNumberDialog.TransferNumber, @"^\d+$"))
                        {
                            VOIPManager.GetInstance().BlindTransfer(transferLine.LineNo, "9" + inputNumberDialog.TransferNumber);
                        }
                        else
                        {
                            VOIPManager.GetInstance().BlindTransfer(transferLine.LineNo, inputNumberDialog.TransferNumber);
                        }
                    }
                    // The modal dialog is disposed here once its result has been read.
                    inputNumberDialog.Dispose();
                }
            }
            catch (Exception thrown)
            {
                myLog.Error("Exception on Conf Transfer button click.", thrown);
            }
        }
    }
}
