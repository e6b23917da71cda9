// Data types of the client's web-service proxies (incident and chat-room services) that the
// messaging helper hands on; the services themselves are not part of the back end, and no
// member of these types is read here.
namespace org.fentetix.client.ws.IncidentAPI
{
	/// <summary>The chat room of an incident, as the incident service describes it.</summary>
	public class IncidentRoom
	{
	}
}

namespace org.fentetix.client.ws.ChatRoomAPI
{
	/// <summary>A chat room, as the chat-room service describes it.</summary>
	public class ChatRoom
	{
	}
}
