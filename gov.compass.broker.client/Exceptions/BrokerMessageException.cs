namespace gov.compass.broker.client.Exceptions
{
    /// <summary>A broker message that cannot be read.</summary>
    public class BrokerMessageException : System.ApplicationException
    {
        public BrokerMessageException(string message) : base(message) {}
    }
}
