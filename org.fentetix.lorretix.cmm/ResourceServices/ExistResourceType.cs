// Types of the resource web service's proxy that PubSubData names; nothing reads their values.
namespace org.fentetix.lorretix.cmm.ResourceServices
{
	/// <summary>The kind of resource a publish-subscribe message is about.</summary>
	public enum ExistResourceType
	{
	}
}
