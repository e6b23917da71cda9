// Stand-in for ComponentOne's C1List combo (a commercial control): a WinForms ComboBox with the
// members that the incident picker and the VoIP pane set. Binding a data source selects no row
// and raises no SelectedValueChanged; Text is the chosen row's text. The look-and-feel members are
// kept as plain values.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1List
{
	public enum ComboStyleEnum { DropdownCombo, SimpleCombo, DropdownList }
	public enum FlatModeEnum { Flat, Standard, Popup, System }
	public enum LineStyleEnum { None, Single, Double, Raised, Inset }
	public enum ScrollBarStyleEnum { None, Always, Automatic }
	public enum CellTipEnum { None, Anchored, Floating }

	/// <summary>How rows, captions and the editor look.</summary>
	public class Style
	{
		public Font Font { get; set; }
	}

	public class RowDivider
	{
		public Color Color { get; set; }
		public LineStyleEnum Style { get; set; }
	}

	public class ScrollBarSettings
	{
		public ScrollBarStyleEnum Style { get; set; }
		public int Width { get; set; }
	}

	public class C1Combo : ComboBox, System.ComponentModel.ISupportInitialize
	{
		private bool myBinding = false;

		public C1Combo()
		{
			DropDownStyle = ComboBoxStyle.DropDownList;
		}

		/// <summary>The rows; binding selects none of them.</summary>
		public new object DataSource
		{
			get { return base.DataSource; }
			set
			{
				myBinding = true;
				try
				{
					// The combo binds its rows itself, also before it is placed on a form.
					if (BindingContext == null)
						BindingContext = new BindingContext();
					base.DataSource = value;
					SelectedIndex = -1;
				}
				finally
				{
					myBinding = false;
				}
			}
		}

		protected override void OnSelectedValueChanged(EventArgs e)
		{
			if (!myBinding)
				base.OnSelectedValueChanged(e);
		}

		public void ClearItems()
		{
			if (base.DataSource == null)
				Items.Clear();
		}

		public void OpenCombo() { DroppedDown = true; }
		public void CloseCombo() { DroppedDown = false; }

		public void BeginInit() {}
		public void EndInit() {}

		public char AddItemSeparator { get; set; }
		public bool AutoDropDown { get; set; }
		public string Caption { get; set; }
		public int CaptionHeight { get; set; }
		public Style CaptionStyle { get; set; } = new Style();
		public bool CaptionVisible { get; set; }
		public CharacterCasing CharacterCasing { get; set; }
		public int ColumnCaptionHeight { get; set; }
		public int ColumnFooterHeight { get; set; }
		public bool ColumnHeaders { get; set; }
		public bool ColumnFooters { get; set; }
		public ComboStyleEnum ComboStyle { get; set; }
		public int ContentHeight { get; set; }
		public Color DeadAreaBackColor { get; set; }
		public int DefColWidth { get; set; }
		public Color EditorBackColor { get; set; }
		public Font EditorFont { get; set; }
		public Color EditorForeColor { get; set; }
		public int EditorHeight { get; set; }
		public Style EvenRowStyle { get; set; } = new Style();
		public Style OddRowStyle { get; set; } = new Style();
		public Style FooterStyle { get; set; } = new Style();
		public Style HeadingStyle { get; set; } = new Style();
		public Style HighLightRowStyle { get; set; } = new Style();
		public Style SelectedStyle { get; set; } = new Style();
		public Style Style { get; set; } = new Style();
		public bool ExtendRightColumn { get; set; }
		public new FlatModeEnum FlatStyle { get; set; }
		public int GapHeight { get; set; }
		public List<Image> Images { get; } = new List<Image>();
		public long MatchEntryTimeout { get; set; }
		public Cursor MouseCursor { get; set; }
		public bool PartialRightColumn { get; set; }
		public string PropBag { get; set; }
		public RowDivider RowDivider { get; } = new RowDivider();
		public Color RowSubDividerColor { get; set; }
		public bool ScrollTips { get; set; }
		public CellTipEnum CellTips { get; set; }
		public ScrollBarSettings HScrollBar { get; } = new ScrollBarSettings();
		public ScrollBarSettings VScrollBar { get; } = new ScrollBarSettings();
	}
}
