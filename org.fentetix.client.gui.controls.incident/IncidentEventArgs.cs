/*
 * Holds an immutable pair of incident id and text, which IncidentLookup passes to IncidentSelected
 * handlers after a pick.
 */
namespace org.fentetix.client.gui.controls.incident {
    public class IncidentEventArgs {
        public readonly string SelectedIncidentId;
        public readonly string SelectedIncidentText;

        public IncidentEventArgs(string selectedIncidentId, string selectedIncidentText) {
            SelectedIncidentId = selectedIncidentId;
            SelectedIncidentText = selectedIncidentText;
        }
    }
}
