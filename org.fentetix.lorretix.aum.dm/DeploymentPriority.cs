namespace org.fentetix.lorretix.aum.dm
{
	/// <summary>
	/// How a failure of a deployment command is to be treated.
	/// </summary>
	public enum DeploymentPriority : int
	{
		Optional			= 0,
		WarnOnError			= 1,
		AllowRetryOnError	= 2,
		CancelOnError		= 3,
	}
}
