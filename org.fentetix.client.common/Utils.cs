using System.Collections;
using C1.Win.C1List;
using org.fentetix.client.gui.controls.incident;

namespace org.fentetix.client.common
{
	/// <summary>Helpers the client's panes share; the combo look is the incident picker's.</summary>
	public class Utils
	{
		public static void SetC1CboLook(C1Combo cbo)
		{
			frmIncidentsList.SetC1CboLook(cbo);
		}

		/// <summary>Binds the items to the combo, each row's text and value from ListItem.Text and Value.</summary>
		public static void PopulateC1Cbo(C1Combo cbo, ListItem[] items)
		{
			cbo.DataSource = null;
			cbo.ClearItems();
			cbo.DisplayMember = "Text";
			cbo.ValueMember = "Value";
			cbo.DataSource = new ArrayList(items);
		}
	}
}
