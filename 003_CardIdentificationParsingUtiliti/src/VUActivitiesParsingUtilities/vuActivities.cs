/*
 * Codes for vehicle unit activity records: activity kind, card slot, card and driving status, work
 * period entry types, manual input and specific conditions.
 */
namespace VUActivitiesParsingUtilities
{
    public enum ActivityType : byte
    {
        BreakRest = 0x00,
        Availability = 0x01,
        Work = 0x02,
        Driving = 0x03
    }

    public enum CardSlotNumber : byte
    {
        DriverSlot = 0x00,
        CoDriverSlot = 0x01
    }

    /// <summary>
    /// Unlike the byte-backed enums, CardStatus, DrivingStatus and SlotType are int-based, with
    /// values 0 and 1.
    /// </summary>
    public enum CardStatus
    {
        Inserted = 0,
        NotInserted = 1
    }

    public enum DrivingStatus
    {
        Single = 0,
        Crew = 1
    }

    /// <summary>
    /// These are the same codes under the same name as the PlacesParsingUtilities enum, but with
    /// different member names.
    /// </summary>
    public enum EntryTypeDailyWorkPeriod : byte
    {
        BeginCardInsertionOrTimeOfEntry = 0x00,
        EndCardWithdrawalOrTimeOfEntry = 0x01,
        BeginManuallyEnteredStartTime = 0x02,
        EndManuallyEnteredEndTime = 0x03,
        BeginTimeAssumedByVU = 0x04,
        EndTimeAssumedByVU = 0x05
    }

    public enum ManualInputFlag : byte
    {
        NoEntry = 0x00,
        ManualEntries = 0x01
    }

    public enum SlotType
    {
        Driver = 0,
        CoDriver = 1
    }

    public enum SpecificConditionType : byte
    {
        RFU = 0x00,
        OutOfScopeBegin = 0x01,
        OutOfScopeEnd = 0x02,
        FerryTrainCrossing = 0x03
    }
}
