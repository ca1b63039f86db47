/*
 * Holds the decoded workshop calibration data: a header with the stored record count and
 * newest-record pointer, a list of fixed-layout records, and the nested registration and extended
 * serial number objects each record carries. CalibrationParser fills these with values already
 * normalised, so all-ones and padding fields appear as 0, empty strings or the Unix epoch rather
 * than raw bytes.
 */
namespace CalibrationParsingUtilities
{
    /// <summary>
    /// Represents the complete calibration data structure as defined in Annex 1C
    /// </summary>
    public class WorkshopCardCalibrationData
    {
        /// <summary>
        /// Total number of calibration records
        /// </summary>
        public ushort CalibrationTotalNumber { get; set; }

        /// <summary>
        /// Pointer to newest calibration record
        /// </summary>
        public byte CalibrationPointerNewestRecord { get; set; }

        /// <summary>
        /// List of calibration records
        /// </summary>
        public List<WorkshopCardCalibrationRecord> CalibrationRecords { get; set; } = new List<WorkshopCardCalibrationRecord>();
    }

    /// <summary>
    /// Represents a single calibration record containing all parameters
    /// </summary>
    public class WorkshopCardCalibrationRecord
    {
        /// <summary>
        /// Purpose of the calibration (activation, initialisation, etc.)
        /// </summary>
        public byte CalibrationPurpose { get; set; }

        /// <summary>
        /// Vehicle Identification Number
        /// </summary>
        public string VehicleIdentificationNumber { get; set; }

        /// <summary>
        /// Vehicle registration identification
        /// </summary>
        public VehicleRegistrationIdentification VehicleRegistration { get; set; }

        /// <summary>
        /// W factor of the vehicle
        /// </summary>
        public ushort WVehicleCharacteristicConstant { get; set; }

        /// <summary>
        /// K factor of recording equipment
        /// </summary>
        public ushort KConstantOfRecordingEquipment { get; set; }

        /// <summary>
        /// Tyre circumference
        /// </summary>
        public ushort LTyreCircumference { get; set; }

        /// <summary>
        /// Tyre size description
        /// </summary>
        public string TyreSize { get; set; }

        /// <summary>
        /// Authorised speed of the vehicle
        /// </summary>
        public byte AuthorisedSpeed { get; set; }

        /// <summary>
        /// Old vehicle odometer value
        /// </summary>
        public int OldOdometerValue { get; set; }

        /// <summary>
        /// New vehicle odometer value
        /// </summary>
        public int NewOdometerValue { get; set; }

        /// <summary>
        /// Time of old odometer value
        /// </summary>
        public DateTime OldTimeValue { get; set; }

        /// <summary>
        /// Time of new odometer value
        /// </summary>
        public DateTime NewTimeValue { get; set; }

        /// <summary>
        /// Next calibration date
        /// </summary>
        public DateTime NextCalibrationDate { get; set; }

        /// <summary>
        /// Vehicle unit part number
        /// </summary>
        public string VuPartNumber { get; set; }

        /// <summary>
        /// Vehicle unit serial number
        /// </summary>
        public ExtendedSerialNumber VuSerialNumber { get; set; }

        /// <summary>
        /// Sensor serial number
        /// </summary>
        public ExtendedSerialNumber SensorSerialNumber { get; set; }
    }

    /// <summary>
    /// Represents vehicle registration identification data
    /// </summary>
    public class VehicleRegistrationIdentification
    {
        /// <summary>
        /// Raw nation byte, printed in decimal.
        /// </summary>
        public byte VehicleRegistrationNation { get; set; }
        /// <summary>
        /// Empty when all 13 registration bytes are 0x00, 0xFF or '?'; otherwise ASCII text with
        /// NUL, space and '?' padding trimmed from both ends.
        /// </summary>
        public string VehicleRegistrationNumber { get; set; }
    }

    /// <summary>
    /// Represents an extended serial number with manufacturer info
    /// </summary>
    public class ExtendedSerialNumber
    {
        /// <summary>
        /// Read as four big-endian bytes; 0xFFFFFFFF is stored as 0.
        /// </summary>
        public uint SerialNumber { get; set; }
        /// <summary>
        /// Four characters, one per nibble of two bytes, such as "0324" from 03 24, or empty when
        /// both bytes were 0xFF.
        /// </summary>
        public string MonthYear { get; set; } // BCD format
        /// <summary>
        /// A 0xFF byte is stored as 0; printed as two hex digits.
        /// </summary>
        public byte Type { get; set; }
        /// <summary>
        /// Two uppercase hex digits of one byte, such as "1A", or empty when the byte was 0xFF.
        /// </summary>
        public string ManufacturerCode { get; set; }
    }
}
