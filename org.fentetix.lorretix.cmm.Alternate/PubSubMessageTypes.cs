namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Constants that enumerate the supported PubSub notification message types.
	/// </summary>
	public enum PubSubMessageTypes
	{
		/// <summary>
		/// Undefined pubsub notification type.
		/// </summary>
		Undefined,
		/// <summary>
		/// New pubsub notification type.
		/// </summary>
		New,
		/// <summary>
		/// Update pubsub notification type.
		/// </summary>
		Update,
		/// <summary>
		/// Delete pubsub notification type.
		/// </summary>
		Delete
	}
}
