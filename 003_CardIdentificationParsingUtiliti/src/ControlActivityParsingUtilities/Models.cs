/*
 * Defines the object tree that ControlActivityDataParser fills: a record holding raw time values,
 * a full card number wrapping either a driver or an owner card number, and a vehicle registration
 * whose number carries its code page.
 */
namespace ControlActivityParsingUtilities
{
    /// <summary>
    /// Represents a complete control activity data record
    /// </summary>
    public class CardControlActivityDataRecord
    {
        /// <summary>
        /// For example, a byte 0x10 is stored as "10".
        /// </summary>
        public string ControlType { get; set; }  // Using hex string representation
        /// <summary>
        /// Seconds since 1970-01-01 UTC; FormatRecordToString converts it, as it does both download
        /// period bounds.
        /// </summary>
        public uint ControlTime { get; set; }    // Raw time value
        public FullCardNumber ControlCardNumber { get; set; }
        public VehicleRegistrationIdentification ControlVehicleRegistration { get; set; }
        public uint ControlDownloadPeriodBegin { get; set; }
        public uint ControlDownloadPeriodEnd { get; set; }
    }

    /// <summary>
    /// Represents a full card number structure including type and issuing state
    /// </summary>
    public class FullCardNumber
    {
        public byte CardType { get; set; }
        public byte CardIssuingMemberState { get; set; }
        /// <summary>
        /// Which CardNumber fields are set depends on the first card number byte: driver fields
        /// when it is nonzero, owner fields otherwise.
        /// </summary>
        public CardNumber CardNumber { get; set; }
    }

    /// <summary>
    /// Represents a card number which can be either driver or owner format
    /// </summary>
    public class CardNumber
    {
        // For driver card
        public string DriverIdentification { get; set; }
        public string CardReplacementIndex { get; set; }
        public string CardRenewalIndex { get; set; }

        // For owner card
        public string OwnerIdentification { get; set; }
        public string CardConsecutiveIndex { get; set; }
    }

    /// <summary>
    /// Represents vehicle registration identification data
    /// </summary>
    public class VehicleRegistrationIdentification
    {
        public byte VehicleRegistrationNation { get; set; }
        /// <summary>
        /// Unlike the class of the same name in CalibrationParsingUtilities, the number is a nested
        /// object that also keeps the code page byte.
        /// </summary>
        public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; }
    }

    /// <summary>
    /// Represents a vehicle registration number with code page
    /// </summary>
    public class VehicleRegistrationNumber
    {
        public byte CodePage { get; set; }
        public string VehicleRegNumber { get; set; }
    }
}
