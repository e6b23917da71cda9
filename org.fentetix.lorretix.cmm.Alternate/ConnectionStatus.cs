namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// Conveys messaging server connection status.
	/// </summary>
	public enum ConnectionStatus
	{
		/// <summary>
		/// Conditions are right and the ChatManager is connected with the messaging server.
		/// </summary>
		Connected,
		/// <summary>
		/// ChatManager is not connected with the messaging server.
		/// </summary>
		Disconnected,
		/// <summary>
		/// Active attempt to connect a ChatManager with the messaging server.
		/// </summary>
		Connecting
	}
}
