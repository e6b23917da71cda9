namespace gov.compass.broker.client.Messages
{
    /// <summary>A message to the broker, sent as the XML that Serialize gives.</summary>
    public abstract class BrokerMessage
    {
        public abstract string Serialize();
    }

    /// <summary>A driver's name as the licence gives it.</summary>
    public class DriverName
    {
        public string PersonNamePrefix;
        public string PersonGivenName;
        public string PersonMiddleName;
        public string PersonSurName;
        public string PersonNameSuffix;
    }

    /// <summary>Another name of the driver, with the name in full.</summary>
    public class DriverAlternateName : DriverName
    {
        public string PersonFullName;
    }

    /// <summary>The licence itself: number, dates, endorsements, restrictions and barcode fields.</summary>
    public class LicenseInformation
    {
        public string LicenseNumber;
        public string EndorsementCode;
        public string EndorsementText;
        public string Restrictions;
        public string RestrictionDescription;
        public string CommercialVehicleCodes;
        public string WeightRange;
        public string DocumentDiscriminator;
        public string AuditInformation;
        public string InventoryControlNumber;
        public string FamilyNameTruncation;
        public string FirstNameTruncation;
        public string MiddleNameTruncation;
        public string ComplianceType;
        public string LimitedDurationDocumentIndicator;
        public string AAMVAVersionNumber;
        public string VehicleClassCode;
        public string VehicleClassDescription;
        public System.DateTime ExpirationDate;
        public System.DateTime IssueDate;
        public System.DateTime CardRevisionDate;
        public System.DateTime HazmatEndorsementExpirationDate;
        public int PermitQuantity;
        public bool Under21;
        public bool Under18;
    }

    /// <summary>The driver's address.</summary>
    public class Address
    {
        public string Street1;
        public string Street2;
        public string City;
        public IdentificationJurisdictionNCICLSTACode State;
        public string Country;
        public string PostalCode;
    }
}
