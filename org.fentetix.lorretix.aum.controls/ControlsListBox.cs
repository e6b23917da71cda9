/*
 * Keeps a vertical stack of SelectableControl items inside an auto-scrolling panel and allows only
 * one of them to be selected. Add places each item directly below the previous one, using a
 * running bottom coordinate, and subscribes to the item's ControlSelected event. Remove and Clear
 * drop that subscription and close the gap. The selected index is kept alongside the list and must
 * be adjusted whenever an item before it is removed. SelectionChanged reports the newly selected
 * item, or null after Remove or Clear.
 */
namespace org.fentetix.lorretix.aum.controls
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class ControlsListBox : System.Windows.Forms.UserControl
	{
		public delegate void SelectionChangedEventHandler(SelectableControl selectedControl);
		public event SelectionChangedEventHandler SelectionChanged;

		private System.Windows.Forms.Panel mypnlContents;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// myControlList holds the items in display order, and mySelectedIndex is -1 when nothing
		/// is selected. myLastYCoordinate is the bottom edge of the last item, which is the y at
		/// which the next item is placed.
		/// </summary>
		private ArrayList myControlList = new ArrayList(3);
		private int mySelectedIndex = -1;
		private int myLastYCoordinate = 0;

		#region "Construction and Destruction"
		public ControlsListBox() : base ()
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
			this.SuspendLayout();
			// 
			// mypnlContents
			// 
			this.mypnlContents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.mypnlContents.AutoScroll = true;
			this.mypnlContents.Location = new System.Drawing.Point(0, 0);
			this.mypnlContents.Name = "mypnlContents";
			this.mypnlContents.Size = new System.Drawing.Size(462, 342);
			this.mypnlContents.TabIndex = 0;
			// 
			// ControlsListBox
			// 
			this.Controls.Add(this.mypnlContents);
			this.Name = "ControlsListBox";
			this.Size = new System.Drawing.Size(464, 344);
			this.ResumeLayout(false);
		}
		#endregion

		public void Add(SelectableControl newControl)
		{

			myControlList.Add(newControl);
			this.mypnlContents.Controls.Add(newControl);
			
			// AutoScrollPosition.Y is zero or negative, so adding it turns the unscrolled stacking
			// position into current panel coordinates; e.g. scrolled down 100 with the bottom at
			// 300 gives y = 200.
			int autoScrollerPosition = this.mypnlContents.AutoScrollPosition.Y;
			newControl.Location = new Point(0, autoScrollerPosition + myLastYCoordinate);
			newControl.Width = this.mypnlContents.Width;
			newControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			myLastYCoordinate = myLastYCoordinate + newControl.Height;

			// This subscription is what lets a click on the item reach the selection logic in
			// newControl_ControlSelected.
			newControl.ControlSelected += new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);
		}

		public void Remove(SelectableControl control) 
		{
			int selectedControlIndex = this.IndexOf(control);
			if ( selectedControlIndex == -1)
				return; //not found so do nothing

			this.myControlList.Remove(control);
			control.ControlSelected -= new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);
			// Keeps the index on the same item: with item 3 selected and item 1 removed, the
			// selection becomes index 2. Removing the selected item itself clears the selection.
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
				// Each item after the removed one moves up by the removed item's height, which
				// closes the gap.
				updateControl.Location = new Point(updateControl.Location.X, updateControl.Location.Y - control.Height);
			}

			this.myLastYCoordinate = this.myLastYCoordinate - control.Height;
			// Raised with null after every successful removal, even when the removed item was not
			// the selected one.
			if (this.SelectionChanged != null)
				this.SelectionChanged(null);
		}

		public void Clear()
		{
			// Only panel children that are in the list are removed, and their selection events
			// are detached.
			foreach(SelectableControl control in this.myControlList)
			{
				this.mypnlContents.Controls.Remove(control);
				control.ControlSelected -= new SelectableControl.ControlSelectedEventHandler(this.newControl_ControlSelected);
			}

			this.myControlList.Clear();
			this.myLastYCoordinate = 0;
			this.mySelectedIndex = -1;

			if (this.SelectionChanged != null)
				this.SelectionChanged(null);
		}

		/// <summary>
		/// Runs when an item raises ControlSelected, which happens on a click or when its Selected
		/// is set to true. It sets Selected to false on every other selected item, records the new
		/// index, and throws if the item is not in the list.
		/// </summary>
		private void newControl_ControlSelected(SelectableControl selectedControl)
		{
			// The early return stops SelectionChanged from being raised again when the item that
			// is already selected is clicked a second time.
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

		/// <summary>
		/// Null when nothing is selected.
		/// </summary>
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

		/// <summary>
		/// Returns the live list itself, so adding or removing items through it skips the placement
		/// and event wiring done by Add and Remove.
		/// </summary>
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
	}
}
