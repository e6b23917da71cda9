/*
 * One shared instance keeps the set of work-pane buttons that show an alert, so turning an alert
 * on twice, or off when it is already off, changes nothing; every access locks the set, so any
 * thread may call these methods.
 */
using System.Collections.Generic;

namespace org.fentetix.client.gui
{
	/// <summary>The client's work-pane buttons.</summary>
	public enum ButtonTypes { Messaging, Incidents, VOIP }

	/// <summary>Keeps which work-pane buttons show an alert.</summary>
	public class WorkPaneManager
	{
		private static readonly WorkPaneManager myInstance = new WorkPaneManager();
		private readonly HashSet<ButtonTypes> myAlerts = new HashSet<ButtonTypes>();

		public static WorkPaneManager GetInstance()
		{
			return myInstance;
		}

		public void TurnOnAlert(ButtonTypes button)
		{
			lock (myAlerts) myAlerts.Add(button);
		}

		public void TurnOffAlert(ButtonTypes button)
		{
			lock (myAlerts) myAlerts.Remove(button);
		}

		public bool IsAlertOn(ButtonTypes button)
		{
			lock (myAlerts) return myAlerts.Contains(button);
		}
	}
}
