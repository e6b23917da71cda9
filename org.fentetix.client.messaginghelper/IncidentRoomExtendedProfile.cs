/*
 * Bundles an incident room with its incident name and display ID as read-only values set once in
 * the constructor, the form in which incident-room activation requests carry a room.
 */
using org.fentetix.client.ws.IncidentAPI;

namespace org.fentetix.client.messaginghelper
{
    public class IncidentRoomExtendedProfile
    {
        public readonly string AssociatedIncidentName;
        public readonly string IncidentRoomDisplayID;
        public readonly IncidentRoom IncidentRoom;

        public IncidentRoomExtendedProfile(string associatedIncidentName, string roomDisplayID, IncidentRoom room)
        {
            this.AssociatedIncidentName = associatedIncidentName;
            this.IncidentRoomDisplayID = roomDisplayID;
            this.IncidentRoom = room;
        }
    }
}
