/*
 * Maps a driver's license record between this object and a namespaced XML message, in both
 * directions. Serialize parses the LicenseQuery template fresh on each call. It finds each target
 * element by namespace-qualified XPath, overwrites the element's text from the fields and the
 * nested Metadata, name, LicenseInformation and Address objects, and returns the markup.
 * Deserialize runs the same XPath queries against a received message, builds a new object with
 * every nested object created, and copies the text back, converting dates, enums, booleans and the
 * quantity. Both methods rely on GetNamespaceManager, so a path changed in one method must change
 * in the other for the round trip to hold.
 */
using System;
using System.Xml;

namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// Holds one license record as public fields grouped into nested objects. Serialize needs
    /// Metadata, DriverName, DriverAlternateName, LicenseInformation and Address all assigned,
    /// because it reads from each of them without checking for null.
    /// </summary>
    public class DriversLicense : BrokerMessage
    {
        /// <summary>
        /// Filled from the ns5 Metadata element, the one part of a message that Deserialize treats
        /// as required.
        /// </summary>
        public Metadata Metadata;

        // PersonName for the driver
        public DriverName DriverName;
        // PersonAlternateName for the driver
        public DriverAlternateName DriverAlternateName;

        /// <summary>
        /// Only the date part is carried: Serialize formats it as yyyy-MM-dd, so 1980-03-07 14:30
        /// goes out as 1980-03-07 and comes back as midnight of that day.
        /// </summary>
        public DateTime PersonBirthdate;
        public String PersonBirthLocation; // LocationAddress/ns9:AddressFullText

        /// <summary>
        /// These code and description strings are copied as element text with no validation or
        /// conversion in either direction.
        /// </summary>
        public String PersonOrganDonorCode;
        public String PersonEyeColorCode;
        public String PersonHairColorCode;

        /// <summary>
        /// Enum fields travel as member names, written with ToString and read back with Enum.Parse.
        /// </summary>
        public PersonRaceCode PersonRaceCode;
        public PersonSexCode PersonSexCode;
        public String PersonWeightDescriptionText;
        /// <summary>
        /// The weight and height measure strings go into the WeightUnitCode and LengthUnitCode
        /// children of their Measure elements, not into the Measure elements themselves.
        /// </summary>
        public String PersonWeightMeasure;
        public String PersonHeightDescriptionText;
        public String PersonHeightMeasure;
        public String PersonMedicalDescriptionText;
        public String PersonSSNIdentification;
        public String PersonResidentCode;

        // License info
        public LicenseInformation LicenseInformation;

        // Address for the driver
        public Address Address;

        /// <summary>
        /// Get the namespace manager
        /// </summary>
        /// <returns></returns>
        private XmlNamespaceManager GetNamespaceManager(XmlNameTable table)
        {
            // Binds the prefixes used by the XPath queries below to namespace URIs. XPath matching
            // is by URI, so the XML being read may use any prefixes of its own. The manager is
            // built on the document's own name table so that it shares the document's atomized
            // names.
            XmlNamespaceManager ns = new XmlNamespaceManager(table);
            ns.AddNamespace("ns1", "http://niem.gov/niem/appinfo/2.0");
            ns.AddNamespace("ns2", "http://niem.gov/niem/proxy/xsd/2.0");
            ns.AddNamespace("ns3", "http://niem.gov/niem/fips_6-4/2.0");
            ns.AddNamespace("ns4", "http://niem.gov/niem/structures/2.0");
            ns.AddNamespace("ns5", "http://niem.gov/niem/nga/2.0");
            ns.AddNamespace("ns6", "http://niem.gov/niem/fips_5-2/2.0");
            // ns7 serves the license extension elements, ns9 the person, permit and address
            // elements, and ns5 the Metadata; the remaining prefixes are registered but no query
            // here uses them.
            ns.AddNamespace("ns7", "http://compass.gov/barcodes/driverslicense/1");
            ns.AddNamespace("ns8", "http://niem.gov/niem/fbi/2.0");
            ns.AddNamespace("ns9", "http://niem.gov/niem/niem-core/2.0");
            ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            return ns;
        }

        /// <summary>
        /// Serialize the message to XML.
        /// </summary>
        /// <remarks>Based on the LicenseQuery.xml template.</remarks>
        /// <returns>The XML representation of the message</returns>
        public override String Serialize()
        {
            // A new document is parsed from the template on every call, so earlier calls leave no
            // trace and the object itself is never modified.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Templates.LicenseQuery);
            XmlNamespaceManager ns = GetNamespaceManager(doc.NameTable);
            XmlNode node = null;

            // populate the Metadata element
            node = doc.SelectSingleNode("//ns5:Metadata/ns5:SourceSystemName", ns);
            // Every lookup in this method assumes the template contains the element. Otherwise
            // SelectSingleNode returns null and setting InnerText throws NullReferenceException,
            // which is also what happens when the nested object being read is null.
            node.InnerText = Metadata.SourceSystemName;
            node = doc.SelectSingleNode("//ns5:Metadata/ns5:CoMPASSID", ns);
            node.InnerText = Metadata.CoMPASSID;

            // populate the PersonAlternateName element from the DriverAlternateName object
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNamePrefixText", ns);
            node.InnerText = DriverAlternateName.PersonNamePrefix;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonGivenName", ns);
            node.InnerText = DriverAlternateName.PersonGivenName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonMiddleName", ns);
            node.InnerText = DriverAlternateName.PersonMiddleName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonSurName", ns);
            node.InnerText = DriverAlternateName.PersonSurName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNameSuffixTest", ns);
            node.InnerText = DriverAlternateName.PersonNameSuffix;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonFullName", ns);
            // Only the alternate-name group carries PersonFullName; the primary DriverName mapping
            // below has no full-name element.
            node.InnerText = DriverAlternateName.PersonFullName;

            // populate the PersonBirthDate element from the Person data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthDate/ns9:Date", ns);
            // MM is the month, so 7 March 1980 becomes 1980-03-07, the form that DateTime.Parse
            // reads back in Deserialize.
            node.InnerText = PersonBirthdate.ToString("yyyy-MM-dd");
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthLocation/ns9:LocationAddress/ns9:AddressFullText", ns);
            // The birth location is kept as one free-text address string, not as structured
            // address fields.
            node.InnerText = PersonBirthLocation;

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonOrganDonorCode", ns);
            node.InnerText = PersonOrganDonorCode;

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonEyeColorCode", ns);
            node.InnerText = PersonEyeColorCode;

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHairColorCode", ns);
            node.InnerText = PersonHairColorCode;

            // populate the height measure data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightDescriptionText", ns);
            node.InnerText = PersonHeightDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", ns);
            node.InnerText = PersonHeightMeasure;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonMedicalDescriptionText", ns);
            node.InnerText = PersonMedicalDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", ns);
            node.InnerText = PersonHeightMeasure;

            // populate the Name element from the Name object
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNamePrefixText", ns);
            node.InnerText = DriverName.PersonNamePrefix;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonGivenName", ns);
            node.InnerText = DriverName.PersonGivenName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonMiddleName", ns);
            node.InnerText = DriverName.PersonMiddleName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonSurName", ns);
            node.InnerText = DriverName.PersonSurName;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNameSuffixTest", ns);
            node.InnerText = DriverName.PersonNameSuffix;

            // populate the PersonRaceCode element from the PersonRaceCode enum
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonRaceCode", ns);
            // Enum ToString gives the member name, or the number as text for a value with no named
            // member; Enum.Parse in Deserialize accepts either form, so both round-trip.
            node.InnerText = PersonRaceCode.ToString();

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonResidentCode", ns);
            node.InnerText = PersonResidentCode;

            // populate the PersonSexCode element from the PersonSexCode enum
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSexCode", ns);
            node.InnerText = PersonSexCode.ToString();

            // populate the person SSN Identification element
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSSNIdentification/ns9:IdentificationID", ns);
            node.InnerText = PersonSSNIdentification;

            // populate the person weight measure data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightDescriptionText", ns);
            node.InnerText = PersonWeightDescriptionText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightMeasure/ns9:WeightUnitCode", ns);
            node.InnerText = PersonWeightMeasure;

            // populate the license number element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIdentification/ns9:IdentificationID", ns);
            node.InnerText = LicenseInformation.LicenseNumber;

            // populate the license endorsement code element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementCode", ns);
            node.InnerText = LicenseInformation.EndorsementCode;

            // populate the license endorsement text element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementText", ns);
            node.InnerText = LicenseInformation.EndorsementText;

            // populate the license expiration date element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseExpirationDate/ns9:Date", ns);
            // License dates follow the same yyyy-MM-dd rule; a DateTime that was never assigned is
            // written as 0001-01-01.
            node.InnerText = LicenseInformation.ExpirationDate.ToString("yyyy-MM-dd");

            // populate the license issue date element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIssueDate/ns9:Date", ns);
            node.InnerText = LicenseInformation.IssueDate.ToString("yyyy-MM-dd");

            // populate the license restrictions code element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionCode", ns);
            // Code and description are separate children of DriverLicenseRestriction; if several
            // restriction elements exist, each lookup reaches only the first one's child.
            node.InnerText = LicenseInformation.Restrictions;

            // populate the license restrictions text element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionDescriptionText", ns);
            node.InnerText = LicenseInformation.RestrictionDescription;

            // populate the license onhand qty element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermitQuantity", ns);
            // The quantity is written as plain digits, for example 3 becomes "3", and is read back
            // with Int32.Parse.
            node.InnerText = LicenseInformation.PermitQuantity.ToString();



            // populate the Address element from the Address object
            XmlNodeList addressNodes = doc.SelectNodes("//ns9:Address/ns9:StructuredAddress/ns9:LocationStreet/ns9:StreetFullText", ns);
            // SelectNodes returns every matching StreetFullText in document order, so the first
            // match receives Street1 and the second Street2. Item returns null when fewer than two
            // matches exist, which makes the second assignment throw.
            addressNodes.Item(0).InnerText = Address.Street1;
            addressNodes.Item(1).InnerText = Address.Street2;

            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCityName", ns);
            node.InnerText = Address.City;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationStateNCICLISCode", ns);
            // State is written as its enum member name, which Deserialize parses back into
            // IdentificationJurisdictionNCICLSTACode.
            node.InnerText = Address.State.ToString();
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCountryName", ns);
            node.InnerText = Address.Country;
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationPostalCode", ns);
            node.InnerText = Address.PostalCode;

            // populate the commercial vehicle codes
            node = doc.SelectSingleNode("//ns7:CommercialVehicleCodes", ns);
            // The ns7 elements are found anywhere in the document by name and namespace, so only
            // the first occurrence of each name is filled.
            node.InnerText = LicenseInformation.CommercialVehicleCodes;

            // populate the weight range
            node = doc.SelectSingleNode("//ns7:WeightRange", ns);
            node.InnerText = LicenseInformation.WeightRange;

            // populate the document descriminator
            node = doc.SelectSingleNode("//ns7:DocumentDiscriminator", ns);
            node.InnerText = LicenseInformation.DocumentDiscriminator;

            // populate the audit information
            node = doc.SelectSingleNode("//ns7:AuditInformation", ns);
            node.InnerText = LicenseInformation.AuditInformation;

            // populate the inventory control number
            node = doc.SelectSingleNode("//ns7:InventoryControlNumber", ns);
            node.InnerText = LicenseInformation.InventoryControlNumber;

            // populate the info about truncation
            node = doc.SelectSingleNode("//ns7:FamilyNameTruncation", ns);
            // The three truncation values are kept as one string per name part and copied as text
            // without any interpretation.
            node.InnerText = LicenseInformation.FamilyNameTruncation;
            node = doc.SelectSingleNode("//ns7:FirstNameTruncation", ns);
            node.InnerText = LicenseInformation.FirstNameTruncation;
            node = doc.SelectSingleNode("//ns7:MiddleNameTruncation", ns);
            node.InnerText = LicenseInformation.MiddleNameTruncation;

            // populate the compliance type
            node = doc.SelectSingleNode("//ns7:ComplianceType", ns);
            node.InnerText = LicenseInformation.ComplianceType;

            // populate the card revision date
            node = doc.SelectSingleNode("//ns7:CardRevisionDate/ns9:Date", ns);
            // The card revision and hazmat dates wrap the value in an ns9:Date child, in the same
            // way as the core dates above.
            node.InnerText = LicenseInformation.CardRevisionDate.ToString("yyyy-MM-dd");

            // populate the hazmat endorsement expiration date
            node = doc.SelectSingleNode("//ns7:HazmatEndorsementExpirationDate/ns9:Date", ns);
            node.InnerText = LicenseInformation.HazmatEndorsementExpirationDate.ToString("yyyy-MM-dd");

            // populate the limmited duration document
            node = doc.SelectSingleNode("//ns7:LimitedDureationDocumentIndicator", ns);
            node.InnerText = LicenseInformation.LimitedDurationDocumentIndicator;

            // populate the AMVA version number
            node = doc.SelectSingleNode("//ns7:AAMVAVersionNumber", ns);
            node.InnerText = LicenseInformation.AAMVAVersionNumber;

            // populate the person under 21 info
            node = doc.SelectSingleNode("//ns7:Under21", ns);
            // Booleans are written by ToString as True or False, which Boolean.Parse in
            // Deserialize reads back.
            node.InnerText = LicenseInformation.Under21.ToString();
            node = doc.SelectSingleNode("//ns7:Under18", ns);
            node.InnerText = LicenseInformation.Under18.ToString();
            node = doc.SelectSingleNode("//ns7:VehicleClassCode", ns);
            node.InnerText = LicenseInformation.VehicleClassCode;
            node = doc.SelectSingleNode("//ns7:VehicleClassDescription", ns);
            node.InnerText = LicenseInformation.VehicleClassDescription;

            // InnerXml returns the markup of the whole document as a single string, without added
            // indentation.
            return doc.InnerXml;
        }

        /// <summary>
        /// Static method to deserialize a message from the PSP and create a new DriversLicense object
        /// </summary>
        /// <param name="message">The XML received from the PSP</param>
        /// <returns>A new DriversLicense object</returns>
        public static DriversLicense Deserialize(String message)
        {
            XmlDocument doc = new XmlDocument();
            // Malformed XML throws XmlException here, before any object is built.
            doc.LoadXml(message);

            // Fields whose elements are absent keep their defaults: null strings,
            // DateTime.MinValue dates, false booleans, a zero quantity and the zero value of each
            // enum.
            DriversLicense driversLicense = new DriversLicense();

            // The helper reads no instance state; it is called on the new object only because it
            // is an instance method.
            XmlNamespaceManager ns = driversLicense.GetNamespaceManager(doc.NameTable);
            driversLicense.Metadata = new Metadata();

            // populate the Metadata element of the object with data from the XML doc
            XmlNode node = doc.SelectSingleNode("//ns5:Metadata/ns5:SourceSystemName", ns);
            // Metadata is required. These two lookups have no null check, so a message that lacks
            // either element throws NullReferenceException, unlike every lookup after them.
            driversLicense.Metadata.SourceSystemName = node.InnerText;
            node = doc.SelectSingleNode("//ns5:Metadata/ns5:CoMPASSID", ns);
            driversLicense.Metadata.CoMPASSID = node.InnerText;

            // Each nested object is created before its lookups, so all of them exist on the
            // returned object even when the message has none of their elements.
            driversLicense.DriverAlternateName = new DriverAlternateName();
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNamePrefixText", ns);

            // An optional element is copied only when present, and the field keeps its default
            // otherwise; an element that is present but empty yields an empty string, not null.
            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonNamePrefix = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonGivenName", ns);

            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonGivenName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonMiddleName", ns);

            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonMiddleName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonSurName", ns);

            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonSurName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonNameSuffixTest", ns);

            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonNameSuffix = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonAlternateName/ns9:PersonFullName", ns);

            if (node != null)
            {
                driversLicense.DriverAlternateName.PersonFullName = node.InnerText;
            }

            // populate the PersonBirthDate element
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthDate/ns9:Date", ns);
            // DateTime.Parse reads the yyyy-MM-dd text that Serialize writes. Text it cannot parse
            // throws FormatException and aborts the whole call, so no partial object is returned.
            if (node != null) driversLicense.PersonBirthdate = DateTime.Parse(node.InnerText);

            // populate the PersonBirthLocation element
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonBirthLocation/ns9:LocationAddress/ns9:AddressFullText", ns);
            if (node != null) driversLicense.PersonBirthLocation = node.InnerText;

            // populate off the person health/organ donor data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonOrganDonorCode", ns);
            // Code fields are taken as raw text with no check against any code list.
            if (node != null) driversLicense.PersonOrganDonorCode = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonEyeColorCode", ns);
            if (node != null) driversLicense.PersonEyeColorCode = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHairColorCode", ns);
            if (node != null) driversLicense.PersonHairColorCode = node.InnerText;

            // populate the person height measure data
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightDescriptionText", ns);
            if (node != null) driversLicense.PersonHeightDescriptionText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", ns);
            if (node != null) driversLicense.PersonHeightMeasure = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonMedicalDescriptionText", ns);
            if (node != null) driversLicense.PersonMedicalDescriptionText = node.InnerText;
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonHeightMeasure/ns9:LengthUnitCode", ns);
            if (node != null) driversLicense.PersonHeightMeasure = node.InnerText;

            // populate the Name element of the object with data form the messages
            driversLicense.DriverName = new DriverName();
            // The primary name is read from PersonName, separately from PersonAlternateName above,
            // and no full-name element is mapped for it.
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNamePrefixText", ns);

            if (node != null)
            {
                driversLicense.DriverName.PersonNamePrefix = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonGivenName", ns);

            if (node != null)
            {
                driversLicense.DriverName.PersonGivenName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonMiddleName", ns);

            if (node != null)
            {
                driversLicense.DriverName.PersonMiddleName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonSurName", ns);

            if (node != null)
            {
                driversLicense.DriverName.PersonSurName = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonName/ns9:PersonNameSuffixTest", ns);

            if (node != null)
            {
                driversLicense.DriverName.PersonNameSuffix = node.InnerText;
            }


            // populate the PersonRaceCode enum element with the data in the PersonRaceCode
            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonRaceCode", ns);

            if (node != null)
            {
                // Enum.Parse is case-sensitive here and accepts a member name or a number. An
                // unknown name or empty text throws ArgumentException.
                driversLicense.PersonRaceCode = (PersonRaceCode)Enum.Parse(typeof(PersonRaceCode), node.InnerText);
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonResidentCode", ns);

            if (node != null)
            {
                driversLicense.PersonResidentCode = node.InnerText;
            }


            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSexCode", ns);

            if (node != null)
            {
                driversLicense.PersonSexCode = (PersonSexCode)Enum.Parse(typeof(PersonSexCode), node.InnerText);
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonSSNIdentification/ns9:IdentificationID", ns);

            if (node != null)
            {
                driversLicense.PersonSSNIdentification = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightDescriptionText", ns);
            if (node != null) driversLicense.PersonWeightDescriptionText = node.InnerText;

            node = doc.SelectSingleNode("//ns9:DriverLicensePerson/ns9:PersonWeightMeasure/ns9:WeightUnitCode", ns);
            if (node != null) driversLicense.PersonWeightMeasure = node.InnerText;

            // LicenseInformation is created unconditionally, as the name and address objects are.
            driversLicense.LicenseInformation = new LicenseInformation();
            // populate the license number element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIdentification/ns9:IdentificationID", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.LicenseNumber = node.InnerText;
            }

            // populate the license endorsement code element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementCode", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.EndorsementCode = node.InnerText;
            }

            // populate the license endorsement text element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseEndorsementText", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.EndorsementText = node.InnerText;
            }

            // populate the license expiration date element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseExpirationDate/ns9:Date", ns);

            if (node != null)
            {
                // The expiration and issue dates take the same DateTime.Parse path as the birth
                // date, so one malformed date fails the whole message.
                driversLicense.LicenseInformation.ExpirationDate = DateTime.Parse(node.InnerText);
            }

            // populate the license issue date element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseIssueDate/ns9:Date", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.IssueDate = DateTime.Parse(node.InnerText);
            }

            // populate the license restrictions code element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionCode", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.Restrictions = node.InnerText;
            }

            // populate the license restrictions text element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermit/ns9:DriverLicenseRestriction/ns9:DrivingRestrictionDescriptionText", ns);

            if (node != null)
            {
                driversLicense.LicenseInformation.RestrictionDescription = node.InnerText;
            }

            // populate the license onhand qty element
            node = doc.SelectSingleNode("//ns9:DriverLicensePermitQuantity", ns);

            if (node != null)
            {
                // Int32.Parse throws FormatException on text that is not an integer and
                // OverflowException past the Int32 range, for example on 2147483648.
                driversLicense.LicenseInformation.PermitQuantity = Int32.Parse(node.InnerText);
            }

            // populate the Address element of the object with dat formthe messages
            driversLicense.Address = new Address();
            // Street lines are taken by position in document order. The Count checks mean that
            // zero or one street element leaves the missing lines null instead of throwing.
            XmlNodeList addressNodes = doc.SelectNodes("//ns9:Address/ns9:StructuredAddress/ns9:LocationStreet/ns9:StreetFullText", ns);
            if (addressNodes.Count > 0)
            {
                driversLicense.Address.Street1 = addressNodes.Item(0).InnerText;
            }
            if (addressNodes.Count > 1)
            {
                driversLicense.Address.Street2 = addressNodes.Item(1).InnerText;
            }

            // City, state, country and postal code each come from the first match of the same //
            // path that Serialize writes to.
            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCityName", ns);

            if (node != null)
            {
                driversLicense.Address.City = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationStateNCICLISCode", ns);

            if (node != null)
            {
                // The state text must name an IdentificationJurisdictionNCICLSTACode member or be
                // a number; otherwise Enum.Parse throws ArgumentException.
                driversLicense.Address.State = (IdentificationJurisdictionNCICLSTACode)Enum.Parse(typeof(IdentificationJurisdictionNCICLSTACode), node.InnerText);
            }


            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationCountryName", ns);

            if (node != null)
            {
                driversLicense.Address.Country = node.InnerText;
            }

            node = doc.SelectSingleNode("//ns9:Address/ns9:StructuredAddress/ns9:LocationPostalCode", ns);

            if (node != null)
            {
                driversLicense.Address.PostalCode = node.InnerText;
            }



            // populate the commercial vehicle codes
            node = doc.SelectSingleNode("//ns7:CommercialVehicleCodes", ns);
            // Each ns7 extension element is optional, so a message without them still yields a
            // complete object with those fields left at their defaults.
            if (node != null) driversLicense.LicenseInformation.CommercialVehicleCodes = node.InnerText;

            // populate the weight range
            node = doc.SelectSingleNode("//ns7:WeightRange", ns);
            if (node != null) driversLicense.LicenseInformation.WeightRange = node.InnerText;

            // populate the document descriminator
            node = doc.SelectSingleNode("//ns7:DocumentDiscriminator", ns);
            if (node != null) driversLicense.LicenseInformation.DocumentDiscriminator = node.InnerText;

            // populate the audit information
            node = doc.SelectSingleNode("//ns7:AuditInformation", ns);
            if (node != null) driversLicense.LicenseInformation.AuditInformation = node.InnerText;

            // populate the inventory control number
            node = doc.SelectSingleNode("//ns7:InventoryControlNumber", ns);
            if (node != null) driversLicense.LicenseInformation.InventoryControlNumber = node.InnerText;

            // populate the info about truncation
            node = doc.SelectSingleNode("//ns7:FamilyNameTruncation", ns);
            if (node != null) driversLicense.LicenseInformation.FamilyNameTruncation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:FirstNameTruncation", ns);
            if (node != null) driversLicense.LicenseInformation.FirstNameTruncation = node.InnerText;
            node = doc.SelectSingleNode("//ns7:MiddleNameTruncation", ns);
            if (node != null) driversLicense.LicenseInformation.MiddleNameTruncation = node.InnerText;

            // populate the compliance type
            node = doc.SelectSingleNode("//ns7:ComplianceType", ns);
            if (node != null) driversLicense.LicenseInformation.ComplianceType = node.InnerText;

            // populate the card revision date
            node = doc.SelectSingleNode("//ns7:CardRevisionDate/ns9:Date", ns);
            // Extension dates are parsed like the core dates. An absent element leaves
            // DateTime.MinValue, which a later Serialize writes as 0001-01-01.
            if (node != null) driversLicense.LicenseInformation.CardRevisionDate = DateTime.Parse(node.InnerText);

            // populate the hazmat endorsement expiration date
            node = doc.SelectSingleNode("//ns7:HazmatEndorsementExpirationDate/ns9:Date", ns);
            if (node != null) driversLicense.LicenseInformation.HazmatEndorsementExpirationDate = DateTime.Parse(node.InnerText);

            // populate the limmited duration document
            node = doc.SelectSingleNode("//ns7:LimitedDureationDocumentIndicator", ns);
            if (node != null) driversLicense.LicenseInformation.LimitedDurationDocumentIndicator = node.InnerText;

            // populate the AMVA version number
            node = doc.SelectSingleNode("//ns7:AAMVAVersionNumber", ns);
            if (node != null) driversLicense.LicenseInformation.AAMVAVersionNumber = node.InnerText;

            // populate the person under 21 info
            node = doc.SelectSingleNode("//ns7:Under21", ns);
            // Boolean.Parse accepts True or False in any letter case, ignoring surrounding
            // whitespace; values such as 1 or yes throw FormatException.
            if (node != null) driversLicense.LicenseInformation.Under21 = Boolean.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:Under18", ns);
            if (node != null) driversLicense.LicenseInformation.Under18 = Boolean.Parse(node.InnerText);
            node = doc.SelectSingleNode("//ns7:VehicleClassCode", ns);
            if (node != null) driversLicense.LicenseInformation.VehicleClassCode = node.InnerText;
            node = doc.SelectSingleNode("//ns7:VehicleClassDescription", ns);
            if (node != null) driversLicense.LicenseInformation.VehicleClassDescription = node.InnerText;

            // The caller receives a fully built object, because any failing parse above throws
            // before this point is reached.
            return driversLicense;
        }
    }
}
