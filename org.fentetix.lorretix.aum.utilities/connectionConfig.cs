namespace org.fentetix.lorretix.aum.utilities
{
	/// <summary>Connection settings of the installed application; the update manager keeps none yet.</summary>
	public class connectionConfig
	{
	}
}
