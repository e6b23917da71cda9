namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// Commands that a service control deployment command can carry out.
	/// </summary>
	public enum ServiceControllerCommands : int
	{
		Stop	= 0,
		Start	= 1,
	}
}
