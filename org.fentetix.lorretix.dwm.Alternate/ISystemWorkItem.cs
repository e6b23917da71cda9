namespace org.fentetix.lorretix.dwm
{
	/// <summary>
	/// This interface implemented by all system work items in order to
	/// be able to recognize them from all other common work items e.g.
	/// ChatMessageWorkItem etc. 
	/// </summary>
	public interface ISystemWorkItem
	{
		/// <summary>
		/// When the rename work item can't be executed, for example, because 
		/// web server is down, it will retry execution till server become up
		/// again, because we really really wanna do the rename operation
		/// </summary>
		bool RetryInfinitely
		{
			// A work item reports here whether it keeps retrying with no limit, for example until
			// a server it needs is reachable again.
			get;
		}
	}
}
