/*
 * Shared constants: card type codes as two-character hex text, plus byte sizes, a service
 * identifier and response type codes used when reading vehicle unit downloads.
 */
namespace GeneralParsing
{
    /// <summary>
    /// These codes are strings so they can be compared with hex text directly. The
    /// VUOverviewParsingUtilities enum of the same name holds the same codes as bytes, so code that
    /// imports both namespaces must qualify CardType.
    /// </summary>
    public static class CardType
    {
        public const string DriverCard = "01";
        public const string WorkshopCard = "02";
        public const string ControlCard = "03";
        public const string CompanyCard = "04";
    }

    public static class VUParsingConstants
    {
        /// <summary>
        /// Each size below counts bytes of a field in a download.
        /// </summary>
        public const int TIME_REAL_SIZE = 4;
        public const int SIGNATURE_SIZE = 128;
        public const int FULL_CARD_NUMBER_SIZE = 18;
        public const int NAME_SIZE = 36;
        public const int ADDRESS_SIZE = 36;
        public const int ODOMETER_SHORT_SIZE = 3;
        public const int CERTIFICATE_SIZE = 194;
        public const int VIN_SIZE = 17;
        public const int VEHICLE_REGISTRATION_SIZE = 15;
        public const int CARD_SLOTS_STATUS_SIZE = 1;
        public const int SPEED_SIZE = 1;
        public const int EVENT_FAULT_TYPE_SIZE = 1;
        public const int EVENT_FAULT_RECORD_PURPOSE_SIZE = 1;
        public const int SIMILAR_EVENTS_NUMBER_SIZE = 1;
        public const int OVERSPEED_NUMBER_SIZE = 1;
        public const int CERTIFICATE_PUBLIC_KEY_REMAINDER_SIZE = 58;
        public const int CERTIFICATE_CA_REFERENCE_SIZE = 8;
        public const int PROTOCOL_HEADER_SIZE = 2;
        public const byte VU_SERVICE_ID = 0x76;
        /// <summary>
        /// Each response type byte names one download part: overview, activities, events and
        /// faults, detailed speed, or technical data.
        /// </summary>
        public const byte RESPONSE_TYPE_OVERVIEW = 0x01;
        public const byte RESPONSE_TYPE_ACTIVITIES = 0x02;
        public const byte RESPONSE_TYPE_EVENTS_FAULTS = 0x03;
        public const byte RESPONSE_TYPE_DETAILED_SPEED = 0x04;
        public const byte RESPONSE_TYPE_TECHNICAL_DATA = 0x05;
    }
}
