/*
 * Read-only holder that pairs an IncidentRoom with its incident name and a display ID, passed
 * whole to handlers of incident-room activation requests.
 */
using System;
using org.fentetix.client.ws.IncidentAPI;


namespace org.fentetix.client.messaginghelper
{
    public class IncidentRoomExtendedProfile
    {
        public readonly String AssociatedIncidentName;
        /// <summary>
        /// Stored as given, separately from the room; nothing here checks it against the room.
        /// </summary>
        public readonly String IncidentRoomDisplayID;
        public readonly IncidentRoom IncidentRoom;

        public IncidentRoomExtendedProfile(String associatedIncidentName, string roomDisplayID, IncidentRoom room)
        {
            this.AssociatedIncidentName = associatedIncidentName;
            this.IncidentRoomDisplayID = roomDisplayID;
            this.IncidentRoom = room;
        }
    }
}
