// A data type of the client's chat-room service proxy that the messaging helper hands on; the service
// itself is not part of the back end, and no member of this type is read here.
namespace org.fentetix.client.ws.ChatRoomAPI
{
	/// <summary>A chat room, as the chat-room service describes it.</summary>
	public class ChatRoom
	{
	}
}
