/*
 * Plain holder for the source system name and ID carried in message metadata.
 */
namespace gov.compass.broker.client.Messages
{
    public class Metadata  {
        public string SourceSystemName;
        public string CoMPASSID;
    }
}
