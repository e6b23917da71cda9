/*
 * Barcode commands whose member names are the exact attribute text BarcodeCommand writes and
 * parses.
 */
using gov.compass.broker.client.Messages.Interfaces;
using gov.compass.broker.client.Exceptions;
using System.Xml.Serialization;

namespace gov.compass.broker.client.Messages {
    public enum BarcodeCommandType {
        on,
        onOne,
        off
    }
}
