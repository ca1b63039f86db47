/*
 * Plain mutable classes hold the parsed technical data of a recording unit download, with no
 * parsing or validation logic of their own. VUTechnicalData is the root and composes
 * identification, the paired sensor, calibration data and the signature bytes. Every
 * reference-typed property starts as an empty object, empty string or empty list, so a freshly
 * built tree can be walked without null checks. ExtendedSerialNumber, Name and Address are reused
 * across the unit, sensor and workshop records, and unset DateTime members read as
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace VUTechnicalDataParsingUtilities
{
    public class VUTechnicalData
    {
        public VUIdentification VUIdentification { get; set; } = new VUIdentification();
        public SensorPaired SensorPaired { get; set; } = new SensorPaired();
        public VUCalibrationData VUCalibrationData { get; set; } = new VUCalibrationData();
        /// <summary>
        /// Starts as a zero-filled 128-byte array, but the setter accepts an array of any length or
        /// null, so that size is not enforced.
        /// </summary>
        public byte[] Signature { get; set; } = new byte[128];
    }

    public class VUIdentification
    {
        public Name VUManufacturerName { get; set; } = new Name();
        public Address VUManufacturerAddress { get; set; } = new Address();
        public string VUPartNumber { get; set; } = string.Empty;
        /// <summary>
        /// The same ExtendedSerialNumber type also identifies the paired sensor, so a change to its
        /// shape affects both.
        /// </summary>
        public ExtendedSerialNumber VUSerialNumber { get; set; } = new ExtendedSerialNumber();
        public VUSoftwareIdentification VUSoftwareIdentification { get; set; } = new VUSoftwareIdentification();
        public DateTime VUManufacturingDate { get; set; }
        public string VUApprovalNumber { get; set; } = string.Empty;
    }

    public class VUSoftwareIdentification
    {
        public string VUSoftwareVersion { get; set; } = string.Empty;
        public DateTime VUSoftInstallationDate { get; set; }
    }

    public class ExtendedSerialNumber
    {
        public uint SerialNumber { get; set; }
        public byte Type { get; set; }
        public byte ManufacturerCode { get; set; }
        /// <summary>
        /// Kept as text rather than a date, so no parsing or range check happens on it here.
        /// </summary>
        public string MonthYear { get; set; } = string.Empty;
    }

    public class SensorPaired
    {
        public ExtendedSerialNumber SensorSerialNumber { get; set; } = new ExtendedSerialNumber();
        public DateTime SensorPairingDateFirst { get; set; }
        public string SensorApprovalNumber { get; set; } = string.Empty;
    }

    public class VUCalibrationData
    {
        /// <summary>
        /// Holds 0 to 255 and is set separately from VUCalibrationRecords; nothing here keeps it
        /// equal to the list's Count.
        /// </summary>
        public byte NoOfVUCalibrationRecords { get; set; }
        /// <summary>
        /// Starts empty, and records keep the order in which the filler appends them.
        /// </summary>
        public List<VUCalibrationRecord> VUCalibrationRecords { get; set; } = new List<VUCalibrationRecord>();
    }

    public class VUCalibrationRecord
    {
        public CalibrationPurpose CalibrationPurpose { get; set; }
        public Name WorkshopName { get; set; } = new Name();
        public Address WorkshopAddress { get; set; } = new Address();
        public FullCardNumber WorkshopCardNumber { get; set; } = new FullCardNumber();
        public DateTime WorkshopCardExpiryDate { get; set; }
        public string VehicleIdentificationNumber { get; set; } = string.Empty;
        public VehicleRegistrationIdentification VehicleRegistrationIdentification { get; set; } = new VehicleRegistrationIdentification();
        /// <summary>
        /// These three ushort values range from 0 to 65535.
        /// </summary>
        public ushort WVehicleCharacteristicConstant { get; set; }
        public ushort KConstantOfRecordingEquipment { get; set; }
        public ushort LTyreCircumference { get; set; }
        public string TyreSize { get; set; } = string.Empty;
        public byte AuthorisedSpeed { get; set; }
        public int OldOdometerValue { get; set; }
        public int NewOdometerValue { get; set; }
        public DateTime OldTimeValue { get; set; }
        public DateTime NewTimeValue { get; set; }
        public DateTime NextCalibrationDate { get; set; }
    }

    public class VehicleRegistrationIdentification
    {
        public byte VehicleRegistrationNation { get; set; }
        public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; } = new VehicleRegistrationNumber();
    }

    public class VehicleRegistrationNumber
    {
        /// <summary>
        /// The code page byte is stored beside the text and is not applied to it by these classes;
        /// Name and Address follow the same pattern.
        /// </summary>
        public byte CodePage { get; set; }
        public string VehicleRegNumber { get; set; } = string.Empty;
    }

    public class FullCardNumber
    {
        public byte CardType { get; set; }
        public byte CardIssuingMemberState { get; set; }
        public string CardNumber { get; set; } = string.Empty;
    }

    public class Name
    {
        public byte CodePage { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    public class Address
    {
        public byte CodePage { get; set; }
        public string Value { get; set; } = string.Empty;
    }
}
