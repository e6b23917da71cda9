/*
 * Turns a barcode command into XML by loading the stored template and setting its compbar:Command
 * attribute to the enum member's name, and reads that attribute back into a new instance.
 */
using System;
using System.Xml;
using log4net;

namespace gov.compass.broker.client.Messages {
    public class BarcodeCommand : BrokerMessage {
        public BarcodeCommandType CommandType;

        private XmlNamespaceManager GetNamespaceManager(XmlNameTable table) {
            XmlNamespaceManager manager = new XmlNamespaceManager(table);

            manager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            manager.AddNamespace("compbar", "http://compass.gov/brokerbarcode/1");
            manager.AddNamespace("ns3", "http://niem.gov/niem/fips_6-4/2.0");

            return manager;
        }

        public override string Serialize() {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(Templates.BarcodeCommand);
            XmlNamespaceManager manager = GetNamespaceManager(xmlDocument.NameTable);

            XmlNode commandNode = xmlDocument.SelectSingleNode("*");

            // Attributes are looked up by their qualified name as written in the template, so the
            // template must use the compbar prefix; onOne is written as "onOne".
            commandNode.Attributes["compbar:Command"].Value = CommandType.ToString();

            return xmlDocument.InnerXml;
        }

        public static BarcodeCommand Deserialize(string message) {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(message);

            BarcodeCommand result = new BarcodeCommand();

            result.GetNamespaceManager(xmlDocument.NameTable);

            XmlNode commandNode = xmlDocument.SelectSingleNode("*");

            // Enum.Parse here is case-sensitive, so "off" parses but "Off" or an unknown value
            // throws ArgumentException.
            result.CommandType = (BarcodeCommandType) Enum.Parse(typeof(BarcodeCommandType), commandNode.Attributes["compbar:Command"].Value);

            return result;
        }
    }
}
