/*
 * A user control whose selection state changes only through its two events. A click raises
 * ControlSelected, and setting Selected raises ControlSelected or ControlDeselected; the control's
 * own handlers then update the stored flag. A container that subscribes to ControlSelected
 * therefore hears both clicks and selection set in code.
 */
namespace org.fentetix.lorretix.aum.controls 
{
	using System;
	using System.Windows.Forms;

	public class SelectableControl : System.Windows.Forms.UserControl 
	{
		public delegate void ControlSelectedEventHandler(SelectableControl selectedControl);
		public event ControlSelectedEventHandler ControlSelected;

		public delegate void ControlDeselectedEventHandler(SelectableControl deselectedControl);
		public event ControlDeselectedEventHandler ControlDeselected;

		private bool mySelected;

		public SelectableControl () : base()
		{
			this.mySelected = false;
			// These handlers are attached first, so they run before any outside subscriber, and
			// mySelected is already updated when a container reacts.
			this.ControlSelected += new ControlSelectedEventHandler(this.SelectableControl_ControlSelected);
			this.ControlDeselected += new ControlDeselectedEventHandler(this.SelectableControl_ControlDeselected);

			this.Click += new EventHandler(this.SelectableControl_Click);
		}

		/// <summary>
		/// For subclasses: recursively forwards Click from every nested child to this control's
		/// OnClick, which raises Click and so ControlSelected. Each call adds another handler per
		/// child, so calling it twice raises ControlSelected twice per click.
		/// </summary>
		protected void makeClickEventPropigateUp(Control control) 
		{
			foreach (Control childControl in control.Controls)
			{
				makeClickEventPropigateUp(childControl);
				childControl.Click += new EventHandler(this.component_Click);
			}
		}

		private void component_Click(Object sender, EventArgs e)
		{
			this.OnClick(e);
		}

		public bool Selected 
		{
			get { return this.mySelected; }
			set { 
				// The flag is not set here; it changes only through the event handlers.
				if (value)
				{
					ControlSelected(this);
				}
				else
				{
					ControlDeselected(this);
				}
			}
		}


		private void SelectableControl_Click(Object sender, EventArgs e)
		{
			ControlSelected(this);
		}

		private void SelectableControl_ControlSelected(SelectableControl selectedControl)
		{
			this.mySelected = true;
		}

		private void SelectableControl_ControlDeselected(SelectableControl deselectedControl)
		{
			this.mySelected = false;
		}

	}
}
