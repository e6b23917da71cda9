namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Constants indicating different Types of PubSub related Actions.
	/// </summary>
	public enum PubSubActionType
	{
		/// <summary>
		/// Constant indicating a subscribe pubsub message.
		/// </summary>
		Subscribe = 0,
		/// <summary>
		/// Constant indicating an unsubscribe pubsub message.
		/// </summary>
		Unsubscribe = 1
	}
}
