/*
 * A variant of the stacked, single-selection list that does its own scrolling with a separate
 * VScrollBar instead of panel auto-scroll. Scrolling moves every item by an offset.
 * myTopCoordinate records the total shift, which is zero or negative, and ScrollValue is its
 * negation. Both coordinates move together, so the content height myLastYCoordinate -
 * myTopCoordinate stays fixed. Add, Remove and Clear raise ScrollStateChanged and then call
 * updateScrollBar, which resets the range, clamps the position and syncs the bar; the bar's Scroll
 * event and panel resizes also lead back into ScrollValue and updateScrollBar.
 */
namespace org.fentetix.lorretix.aum.controls
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class ControlsListBoxCustomScroll : System.Windows.Forms.UserControl
	{
		public delegate void SelectionChangedEventHandler(SelectableControl selectedControl);
		public event SelectionChangedEventHandler SelectionChanged;

		public delegate void ScrollStateChangedEventHandler();
		public event ScrollStateChangedEventHandler ScrollStateChanged;

		private System.Windows.Forms.Panel mypnlContents;
		private System.ComponentModel.Container components = null;

		private ArrayList myControlList = new ArrayList(3);
		private int mySelectedIndex = -1;
		private int myLastYCoordinate = 0;
		/// <summary>
		/// myTopCoordinate is 0 at the top and -n after scrolling down n pixels. myLastYCoordinate
		/// is the bottom of the last item in the current, shifted coordinates.
		/// </summary>
		private int myTopCoordinate = 0;
		private System.Windows.Forms.VScrollBar myScrollBar;
	

		#region "Construction and Destruction"
		public ControlsListBoxCustomScroll() : base ()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion 

		#region "Component Designer generated code"

		private void InitializeComponent()
		{
			this.mypnlContents = new System.Windows.Forms.Panel();
			this.myScrollBar = new System.Windows.Forms.VScrollBar();
			this.SuspendLayout();
			// 
			// mypnlContents
			// 
			this.mypnlContents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.mypnlContents.Location = new System.Drawing.Point(0, 0);
			this.mypnlContents.Name = "mypnlContents";
			this.mypnlContents.Size = new System.Drawing.Size(424, 342);
			this.mypnlContents.TabIndex = 0;
			this.mypnlContents.Resize += new System.EventHandler(this.mypnlContents_Resize);
			// 
			// myScrollBar
			// 
			this.myScrollBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.myScrollBar.Location = new System.Drawing.Point(424, 0);
			this.myScrollBar.Name = "myScrollBar";
			this.myScrollBar.Size = new System.Drawing.Size(40, 344);
			this.myScrollBar.TabIndex = 1;
			this.myScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.myScrollBar_Scroll);
			// 
			// ControlsListBoxCustomScroll
			// 
			this.Controls.Add(this.myScrollBar);
			this.Controls.Add(this.mypnlContents);
			this.Name = "ControlsListBoxCustomScroll";
			this.Size = new System.Drawing.Size(464, 344);
			this.ResumeLayout(false);

		}
		#endregion

		public void Add(SelectableControl newControl)
		{

			myControlList.Add(newControl);
			this.mypnlContents.Controls.Add(newControl);
			
			int autoScrollerPosition = this.mypnlContents.AutoScrollPosition.Y;
			// myLastYCoordinate is already shifted by any scroll, so the new item lands directly
			// below the last one at any scroll position.
			newControl.Location = new Point(0, autoScrollerPosition + myLastYCoordinate);
			newControl.Width = this.mypnlContents.Width;
			newControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			myLastYCoordinate = myLastYCoordinate + newControl.Height;

			newControl.ControlSelected += new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);

			// Listeners are notified before updateScrollBar has reset the range and re-clamped the
			// position.
			if (ScrollStateChanged != null)
				ScrollStateChanged();

			updateScrollBar();
		}

		public void Remove(SelectableControl control) 
		{
			int selectedControlIndex = this.IndexOf(control);
			if ( selectedControlIndex == -1)
				return; //not found so do nothing

			this.myControlList.Remove(control);
			control.ControlSelected -= new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);
			// The selected index moves down by one when an earlier item is removed, and is cleared
			// when the selected item itself is removed.
			if (this.mySelectedIndex == selectedControlIndex) 
			{
				this.mySelectedIndex = -1;
			}
			else if (this.mySelectedIndex > selectedControlIndex)
			{
				this.mySelectedIndex--;
			}
			this.mypnlContents.Controls.Remove(control);

			//Update remaining contents locations
			for ( int i = selectedControlIndex; i < this.mypnlContents.Controls.Count; i++) 
			{
				SelectableControl updateControl = (SelectableControl)this.myControlList[i];
				// Later items move up by the removed item's height.
				updateControl.Location = new Point(updateControl.Location.X, updateControl.Location.Y - control.Height);
			}

			this.myLastYCoordinate = this.myLastYCoordinate - control.Height;
			if (this.SelectionChanged != null)
				this.SelectionChanged(null);

			if (ScrollStateChanged != null)
				ScrollStateChanged();

			updateScrollBar();
		}

		public void Clear()
		{
			foreach(SelectableControl control in this.myControlList)
			{
				this.mypnlContents.Controls.Remove(control);
				control.ControlSelected -= new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);
			}

			this.myControlList.Clear();
			this.myLastYCoordinate = 0;
			// The top offset is reset along with the bottom, so an empty list has zero content
			// height and no scroll shift.
			this.myTopCoordinate = 0;
			this.mySelectedIndex = -1;

			if (this.SelectionChanged != null)
				this.SelectionChanged(null);

			if (ScrollStateChanged != null)
				ScrollStateChanged();

			
			updateScrollBar();
		}

		private void newControl_ControlSelected(SelectableControl selectedControl)
		{
			if (mySelectedIndex != -1 && selectedControl == (SelectableControl)myControlList[mySelectedIndex])
			{
				return; //already this one;
			}

			mySelectedIndex = -1;
			//find the index of selectedControl and deselect the previously selected one
			for (int i = 0; i < myControlList.Count; i++)
			{
				SelectableControl control = (SelectableControl)myControlList[i];
				if (control != selectedControl) 
				{
					if (control.Selected == true) 
					{
						control.Selected = false;
					}
				}
				else 
				{
					mySelectedIndex = i;
				}
			}

			if (mySelectedIndex == -1) 
			{
				throw new Exception("SelectableControl not found in ControlListBox");
			}

			if (SelectionChanged != null) {
				SelectionChanged(selectedControl);
			}
		}

		public int IndexOf(SelectableControl control) 
		{
			for (int i = 0; i < myControlList.Count; i++)
				if (control == (SelectableControl)myControlList[i])
					return i;
			return -1;
		}

		public SelectableControl SelectedControl
		{
			get
			{ 
				if (mySelectedIndex == -1) 
				{
					return null;
				}
				else 
				{
					return (SelectableControl)myControlList[mySelectedIndex];
				}
			}
		}

		public int SelectedIndex
		{
			get {return mySelectedIndex;}
		}

		public ArrayList ControlList
		{
			get { return myControlList; }
		}

		public int Count
		{
			get {return myControlList.Count;}
		}


		public IEnumerator GetEnumerator() 
		{
			return myControlList.GetEnumerator();
		}


		public int ScrollMinimum
		{
			get { return 0;}
		}

		/// <summary>
		/// Equals the content height, because scrolling shifts both coordinates by the same offset;
		/// e.g. three 50-pixel items give 150 at any scroll position.
		/// </summary>
		public int ScrollMaximum
		{
			get 
			{ 
				int max = myLastYCoordinate - myTopCoordinate;
				if (max < 0)
					return 0;
				else
					return max;

			}
		}

		public int ScrollValue
		{
			get 
			{ 
				return -myTopCoordinate;
			}
			// Moves every item by the difference between the current position and the requested
			// one, clamped to ScrollMinimum..ScrollMaximum. Example: three 50-pixel items at the
			// top and a value of 40 give offset -(0 + 40) = -40. The items move up 40,
			// myTopCoordinate becomes -40 and myLastYCoordinate becomes 110, so ScrollValue reads
			// 40 and ScrollMaximum stays 150.
			set
			{
				// A value of zero or below returns to the top by undoing the whole current shift.
				if (value <= ScrollMinimum)
				{
					int offset = -myTopCoordinate;
					if (offset != 0)
					{
						foreach(SelectableControl control in myControlList)
						{
							control.Location = new Point(control.Location.X,control.Location.Y + offset);
						}
						myTopCoordinate = ScrollMinimum;
						myLastYCoordinate += offset;
					}
				}
				else if (value >= ScrollMaximum)
				{
					// The shift leaves myTopCoordinate at -ScrollMaximum; e.g. a top of -40 with a
					// maximum of 150 gives an offset of -110.
					int offset = -ScrollMaximum -myTopCoordinate;
					if (offset != 0)
					{
						foreach(SelectableControl control in myControlList)
						{
							control.Location = new Point(control.Location.X,control.Location.Y + offset);
						}
						myTopCoordinate = -ScrollMaximum;
						myLastYCoordinate += offset;
					}
				}
				else
				{
					int offset =  -(myTopCoordinate + value);
					if (offset != 0)
					{
						foreach(SelectableControl control in myControlList)
						{
							control.Location = new Point(control.Location.X,control.Location.Y + offset);
						}
						myTopCoordinate += offset;
						myLastYCoordinate += offset;
					}
				}
			}
		}

		public int ScrollLargeChange
		{
			get 
			{ 
				return this.mypnlContents.Height;
			}
		}

		/// <summary>
		/// One step is the height of the first item. With no items it falls back to a tenth of the
		/// panel height, e.g. 342 / 10 = 34.
		/// </summary>
		public int ScrollSmallChange
		{
			get 
			{ 
				if (Count > 0)
					return ((SelectableControl)myControlList[0]).Height;
				else
					return this.mypnlContents.Height / 10;
			}
			
		}

		/// <summary>
		/// Must run after any change to the items or to the panel size, because the bar's range,
		/// position and step sizes all come from the current content and panel height.
		/// </summary>
		private void updateScrollBar()
		{
			myScrollBar.Minimum = ScrollMinimum;
			myScrollBar.Maximum = ScrollMaximum;
			// Keeps a full page in view: with 1000 pixels of content, a 342-pixel panel and
			// position 800, the position is pulled back to 658. If the content is shorter than the
			// panel the target goes negative, e.g. 150 - 342 = -192, and the setter returns to the
			// top.
			if (ScrollValue + this.mypnlContents.Height > ScrollMaximum)
			{
				ScrollValue = ScrollMaximum - this.mypnlContents.Height;
			}
			myScrollBar.Value = this.ScrollValue;
			myScrollBar.LargeChange = ScrollLargeChange;
			myScrollBar.SmallChange = ScrollSmallChange;
		}

		private void myScrollBar_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
		{
			// The bar's new position drives the item offsets; updateScrollBar is not called here.
			this.ScrollValue  = e.NewValue;
		}

		private void mypnlContents_Resize(object sender, System.EventArgs e)
		{
			// A resize changes the page size, and with it the clamp, the large change and the
			// fallback small change.
			updateScrollBar();
		}

	}
}
