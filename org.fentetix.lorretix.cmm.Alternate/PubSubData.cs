using System.Collections;
using jabber.client;

namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Contents of a received PubSub notification.
	/// </summary>
	public struct PubSubData
	{
		/// <summary>
		/// true if this object came from an offline message queue upon initial messaging server ChatManager connection.
		/// false if the messaging occured while online.
		/// </summary>
		public bool OfflineMessage;
			
		/// <summary>
		/// Type of PubSub message received.
		/// </summary>
		public PubSubMessageTypes MessageType;

		/// <summary>
		/// Array of Incident Ids (key values) that this payload contains.
		/// </summary>
		public ArrayList AffectedIncidentIDsArrayList;

		/// <summary>
		/// Array of Incidents that the payload contains.
		/// </summary>
		public ArrayList AffectedIncidentsArrayList;

		/// <summary>
		/// Array of Log entries that the payload contains.
		/// </summary>
		public PubSubLogEntry [] LogEntryArray;

		/// <summary>
		/// Raw message body in xml format.
		/// </summary>
		public string RawMessageXml;		
	}

	/// <summary>
	/// Log entries that match the restriction oriterion when emitted from server.
	/// </summary>
	public struct PubSubLogEntry
	{
		/// <summary>
		/// ID [key] of the Log entry
		/// </summary>
		public string ID;

		/// <summary>
		/// Type of the log entry [MessageTypeEqualsIndicentStatus, 
		/// MessageTypeEqualsDesignatedSupervisor, MessageTypeEqualsIncidentLogAction]
		/// </summary>
		public string Type;

		/// <summary>
		/// Full Date of when the server received the message.
		/// </summary>
		public string ReceivedDate;

		/// <summary>
		/// Full Date of when the source generated the message.
		/// </summary>
		public string SourceDate;

		/// <summary>
		/// Source type of the log message [StateUpdateSourceSYSTEM or StateUpdateSourceOPERATOR]
		/// </summary>
		public string SourceType;

		/// <summary>
		/// Username of the person that generated the log entry
		/// Should be the Operator logged in
		/// </summary>
		public string User;

		/// <summary>
		/// Descriptive textual message detailing the log action.
		/// </summary>
		public string Text;
	}
}
