namespace org.fentetix.lorretix.cmm
{
	/// <summary>
	/// How a connection provider connects.
	/// </summary>
	public enum ConnProviderConnectionType
	{
		/// <summary>
		/// Automatic connection.
		/// </summary>
		Auto,
		/// <summary>
		/// Manual connection.
		/// </summary>
		Manual
	}
}
