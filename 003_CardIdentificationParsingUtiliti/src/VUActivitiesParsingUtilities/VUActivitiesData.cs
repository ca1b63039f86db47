/*
 * Holds one decoded day of vehicle-unit activity data as plain mutable objects: card insertion and
 * withdrawal cycles, activity changes, place entries and specific conditions, followed by a
 * signature block. There is no parsing or validation here. Every nested object and list starts out
 * as an empty instance, so a freshly created VUActivitiesData can be walked without null checks.
 * Each collection has its own count property, and nothing in these classes keeps that count equal
 * to the length of its list.
 */
namespace VUActivitiesParsingUtilities
{
    public class VUActivitiesData
    {
        /// <summary>
        /// TimeReal is already a DateTime here, so whatever fills it must convert the raw seconds
        /// count first.
        /// </summary>
        public DateTime TimeReal { get; set; }
        public int OdometerValueMidnight { get; set; }
        public VUCardIWData VUCardIWData { get; set; } = new VUCardIWData();
        public VUActivityDailyData VUActivityDailyData { get; set; } = new VUActivityDailyData();
        public VUPlaceDailyWorkPeriodData VUPlaceDailyWorkPeriodData { get; set; } = new VUPlaceDailyWorkPeriodData();
        public VUSpecificConditionData VUSpecificConditionData { get; set; } = new VUSpecificConditionData();
        /// <summary>
        /// Starts as 128 zero bytes; assigning a new array replaces it, so the length is not
        /// enforced.
        /// </summary>
        public byte[] Signature { get; set; } = new byte[128];
    }

    public class VUCardIWData
    {
        /// <summary>
        /// Held apart from VUCardIWRecords.Count, so a reader that trusts this count must check it
        /// against the list itself.
        /// </summary>
        public ushort NoOfVUCardIWRecords { get; set; }
        public List<VUCardIWRecord> VUCardIWRecords { get; set; } = new List<VUCardIWRecord>();
    }

    public class VUCardIWRecord
    {
        public HolderName CardHolderName { get; set; } = new HolderName();
        public FullCardNumber FullCardNumber { get; set; } = new FullCardNumber();
        public DateTime CardExpiryDate { get; set; }
        public DateTime CardInsertionTime { get; set; }
        public int VehicleOdometerValueAtInsertion { get; set; }
        public CardSlotNumber CardSlotNumber { get; set; }
        public DateTime CardWithdrawalTime { get; set; }
        public int VehicleOdometerValueAtWithdrawal { get; set; }
        /// <summary>
        /// Carries its own CardWithdrawalTime, separate from the withdrawal time of the enclosing
        /// record.
        /// </summary>
        public PreviousVehicleInfo PreviousVehicleInfo { get; set; } = new PreviousVehicleInfo();
        public ManualInputFlag ManualInputFlag { get; set; }
    }

    public class HolderName
    {
        public Name HolderSurname { get; set; } = new Name();
        public Name HolderFirstNames { get; set; } = new Name();
    }

    /// <summary>
    /// Separate from the Name class in CardDrivingLicenceInformationParsingUtilities; the two have
    /// the same shape, but this one defaults Value to an empty string instead of null.
    /// </summary>
    public class Name
    {
        public byte CodePage { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    public class FullCardNumber
    {
        public byte CardType { get; set; }
        public byte CardIssuingMemberState { get; set; }
        public string CardNumber { get; set; } = string.Empty;
    }

    public class PreviousVehicleInfo
    {
        public VehicleRegistrationIdentification VehicleRegistrationIdentification { get; set; } = new VehicleRegistrationIdentification();
        public DateTime CardWithdrawalTime { get; set; }
    }

    public class VehicleRegistrationIdentification
    {
        public byte VehicleRegistrationNation { get; set; }
        public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; } = new VehicleRegistrationNumber();
    }
    
    public class VehicleRegistrationNumber
    {
        public byte CodePage { get; set; }
        public string VehicleRegNumber { get; set; } = string.Empty;
    }
    
    public class VUActivityDailyData
    {
        public ushort NoOfActivityChanges { get; set; }
        public List<ActivityChangeInfo> ActivityChangeInfos { get; set; } = new List<ActivityChangeInfo>();
    }

    public class ActivityChangeInfo
    {
        /// <summary>
        /// RawValue keeps the undecoded 16-bit word next to the decoded fields. Nothing in this
        /// class derives one from the other, so they can disagree if they are set separately.
        /// </summary>
        public ushort RawValue { get; set; }
        public SlotType Slot { get; set; }
        public DrivingStatus DrivingStatus { get; set; }
        public CardStatus DriverCardStatus { get; set; }
        public ActivityType Activity { get; set; }
        public ushort TimeOfChange { get; set; }
    }
    
    public class VUPlaceDailyWorkPeriodData
    {
        /// <summary>
        /// This count is a byte, so it can record at most 255 places, even though the list below
        /// has no limit.
        /// </summary>
        public byte NoOfPlaceRecords { get; set; }
        public List<VUPlaceDailyWorkPeriodRecord> VUPlaceDailyWorkPeriodRecords { get; set; } = new List<VUPlaceDailyWorkPeriodRecord>();
    }

    public class VUPlaceDailyWorkPeriodRecord
    {
        public FullCardNumber FullCardNumber { get; set; } = new FullCardNumber();
        public PlaceRecord PlaceRecord { get; set; } = new PlaceRecord();
    }

    public class PlaceRecord
    {
        public DateTime EntryTime { get; set; }
        public EntryTypeDailyWorkPeriod EntryTypeDailyWorkPeriod { get; set; }
        public byte DailyWorkPeriodCountry { get; set; }
        public byte DailyWorkPeriodRegion { get; set; }
        public int VehicleOdometerValue { get; set; }
    }
    
    public class VUSpecificConditionData
    {
        public ushort NoOfSpecificConditionRecords { get; set; }
        public List<SpecificConditionRecord> SpecificConditionRecords { get; set; } = new List<SpecificConditionRecord>();
    }

    /// <summary>
    /// Not the same type as SpecificConditionRecord in SpecificConditionsParsingUtilities, which
    /// stores a raw uint time and a byte type instead of a DateTime and a SpecificConditionType.
    /// </summary>
    public class SpecificConditionRecord
    {
        public DateTime EntryTime { get; set; }
        public SpecificConditionType SpecificConditionType { get; set; }
    }
}
