/*
 * Codes for vehicle unit event and fault records: why a record was kept and what kind of event or
 * fault it holds.
 */
namespace VUEventsFaultsParsingUtilities
{
    /// <summary>
    /// Codes 0x00 to 0x07 cover every member, and no gaps exist in this range.
    /// </summary>
    public enum EventFaultRecordPurpose : byte
    {
        OneOfTenMostRecent = 0x00,
        LongestEventOneOfLastTenDays = 0x01,
        OneOfFiveLongestEventsLast365Days = 0x02,
        LastEventOneOfLastTenDays = 0x03,
        MostSeriousEventOneOfLastTenDays = 0x04,
        OneOfFiveMostSeriousEventsLast365Days = 0x05,
        FirstEventAfterLastCalibration = 0x06,
        ActiveOngoingEvent = 0x07
    }

    /// <summary>
    /// Values are grouped by hex tens: 0x0_ for general events, 0x1_ for vehicle unit security,
    /// 0x2_ for sensor security, 0x3_ for device faults and 0x40 for the card fault. Codes such as
    /// 0x0A to 0x0F have no member, so casting an unlisted byte gives an unnamed value that
    /// Enum.IsDefined rejects.
    /// </summary>
    public enum EventFaultType : byte
    {
        NoFurtherDetails = 0x00,
        InsertionOfNonValidCard = 0x01,
        CardConflict = 0x02,
        TimeOverlap = 0x03,
        DrivingWithoutAppropriateCard = 0x04,
        CardInsertionWhileDriving = 0x05,
        LastCardSessionNotCorrectlyClosed = 0x06,
        OverSpeeding = 0x07,
        PowerSupplyInterruption = 0x08,
        MotionDataError = 0x09,
        VUSecurityBreach = 0x10,
        MotionSensorAuthenticationFailure = 0x11,
        TachographCardAuthenticationFailure = 0x12,
        UnauthorisedChangeOfMotionSensor = 0x13,
        CardDataInputIntegrityError = 0x14,
        StoredUserDataIntegrityError = 0x15,
        InternalDataTransferError = 0x16,
        UnauthorisedCaseOpening = 0x17,
        HardwareSabotage = 0x18,
        SensorSecurityBreach = 0x20,
        SensorAuthenticationFailure = 0x21,
        SensorStoredDataIntegrityError = 0x22,
        SensorInternalDataTransferError = 0x23,
        SensorUnauthorisedCaseOpening = 0x24,
        SensorHardwareSabotage = 0x25,
        ControlDeviceFault = 0x30,
        VUInternalFault = 0x31,
        PrinterFault = 0x32,
        DisplayFault = 0x33,
        DownloadingFault = 0x34,
        SensorFault = 0x35,
        CardFault = 0x40
    }
}
