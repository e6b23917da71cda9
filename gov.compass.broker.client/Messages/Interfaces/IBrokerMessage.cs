namespace gov.compass.broker.client.Messages.Interfaces
{
    /// <summary>Marks the message classes that the broker sends and receives.</summary>
    public interface IBrokerMessage
    {
    }
}
