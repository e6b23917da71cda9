// A data type of the client's incident service proxy that the messaging helper hands on; the service
// itself is not part of the back end, and no member of this type is read here.
namespace org.fentetix.client.ws.IncidentAPI
{
	/// <summary>The chat room of an incident, as the incident service describes it.</summary>
	public class IncidentRoom
	{
	}
}
