namespace org.fentetix.lorretix.cmm
{
  /// <summary>
  /// Constants pertaining to throughout the PubSub Session.
  /// </summary>
  public struct PubSubConstants
  {
    /// <summary>
    /// Pubsub uri namespace
    /// </summary>
    public const string PUBSUB_URI = "http://jabber.org/protocol/pubsub";

    /// <summary>
    /// Ping uri namespace.
    /// urn:xmpp:ping
    /// </summary>
    public const string PING_URI = "urn:xmpp:ping";
  }
}
