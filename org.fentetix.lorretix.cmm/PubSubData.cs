using System;
using System.Text.RegularExpressions;

namespace org.fentetix.lorretix.cmm
{
    public enum PubSubMessageTypes
    {
        /// if top-level:    event 

        /// event:           items (Event Node), 
        ///					 purge (Node);
        /// items:           item(s)
        /// item:            a publish element(s) contained
        /// publish:         (Publish fromEntity = sender, Node=target node, body)

        /// moved in to lorretix namespace
        /// lorretix:provisioning group|user|app|device version=inthe|lastmod=datatime/
        /// lorretix:group membership (attributes are changed from sender to entity) fromEntity="sender" action="invite/cancel/accept/deny"
        /// lorretix:user users
        /// lorretix:device devices
        /// lorretix:app applications

        myApplication,
        Application,
        myApplications,
        MyApplications,
        myDevice,
        Device,
        myDevices,
        MyDevices,
        myGroup,
        Group,
        myGroups,
        MyGroups,
        myUser,
        User,
        myUsers,
        MyUsers,
        Membership,
        Undefined
    }

    /// <summary>
    ///  This class holds all PUBSUB event data. For "incident" and "location" types, 
    ///  use the additional PubSubIncidentInfo and PubSubLocationInfo structures 
    /// defined below:
    /// </summary>
    public partial struct PubSubData
    {
        /// <summary>
        /// The Pub/Sub message type.
        /// </summary>
        public PubSubMessageTypes MessageType;

        /// <summary>
        /// The resource id for this pubsub message.  Note that this field is actually
        /// a direct copy of one of the resources below. Allows for easy/quick access
        /// instead of checking all the below resourceId references.
        /// </summary>
        public string ResourceId;

        /// <summary>
        /// The resource id for the pub/sub target.
        /// </summary>
        public string TargetId;

        /// <summary>
        /// The resource id for the source.
        /// </summary>
        public string SourceId;

        /// <summary>
        /// The object type for the object being communicated through the pub-sub.
        /// </summary>
        public ResourceServices.ExistResourceType ObjResType;

        /// <summary>
        /// Whether to remove the current collection of pubsub message is for
        /// removing data from a pub-sub node.
        /// 
        /// 1/18/2010 - only applies to version control
        /// 
        /// </summary>
        public Boolean IsRemoved;

        /// <summary>
        /// The the membership pending/accepted/denied/cancelled change.
        /// </summary>
        public PendingResponseAction MembershipState;

        //for parsing the message in the publisher
        /// <summary>
        /// The entity from whom the message came.
        /// </summary>
        public string FromEntity;

        /// <summary>
        /// The time the message was sent.
        /// 
        /// JAVA only - in seconds
        /// </summary>
        public Int64 TimeStamp;

        /// <summary>
        /// 
        /// 1/18/2010 - only applies to version control
        /// </summary>
        public int Version;

        /// <summary>
        /// 1/18/2010 - only applies to version control
        /// </summary>
        public DateTimeOffset LastModified;

        /// <summary>
        /// The incident ID (optional).
        /// </summary>
        public PubSubIncidentInfo IncidentInfo;

        /// <summary>
        /// The location information (optional).
        /// </summary>
        public PubSubLocationInfo LocationInfo;

        /// <summary>
        /// Raw XML returned.
        /// </summary>
        public string RawMessageXml;
    };

    /// <summary>
    /// Stores additional information related to incidents.
    /// </summary>
    public struct PubSubIncidentInfo
    {
        /// <summary>
        /// The incident ID.
        /// </summary>
        public int IncidentId;

        /// <summary>
        /// The name of the caller that sent in the request for service.
        /// </summary>
        public string Caller;

        /// <summary>
        /// The status of the incident.
        /// </summary>
        public string Status;
    };


    /// <summary>
    ///  Stores additional information related to locations.
    /// </summary>
    public struct PubSubLocationInfo
    {
        /// <summary>
        /// The longitude of the location.
        /// </summary>
        public double Longitude;

        /// <summary>
        /// The latitude of the location.
        /// </summary>
        public double Latitude;

        /// <summary>
        /// The RF mode of the location.
        /// </summary>
        public int RfMode;

        /// <summary>
        /// The battery level of the location.
        /// </summary>
        public string BatteryLevel;
    };
}
