/*
 * Enums for connection state and fix type; fix names starting with a digit take a leading
 * underscore, since C# identifiers cannot begin with one.
 */
using gov.compass.broker.client.Messages.Interfaces;
using gov.compass.broker.client.Exceptions;
using System.Xml.Serialization;

namespace gov.compass.broker.client.Messages {
    public enum ConnectionType {
        connected,
        disconnected
    }

    public enum FixType {
        none,
        _2d,
        _3d,
        dgps,
        pps
    }
}
