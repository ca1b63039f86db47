/*
 * Converts a vehicle unit technical data block between its fixed-layout, big-endian byte form and
 * a VUTechnicalData object graph, and renders that graph as a text report. Parsing moves one
 * shared offset, passed by ref, through these parts in order: identification, paired sensor, a
 * counted list of calibration records and an optional 128-byte signature. Each field reader checks
 * bounds and advances the offset by its exact width. Writing uses the same field order and widths,
 * padding or truncating text and zero-filling a missing signature, so a parsed object writes back
 * with the same layout. The hex entry point skips a two-byte tag before parsing, and the DDD
 * writer prepends one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VUTechnicalDataParsingUtilities
{
    /// <summary>
    /// Holds no state besides constants, so the public methods can be called in any order and do
    /// not depend on each other's earlier calls.
    /// </summary>
    public static class VUTechnicalDataParser
    {
        // Define constants
        private const int NAME_SIZE = 36;        // 1 byte codePage + 35 bytes value
        /// <summary>
        /// Name and Address share this 36-byte layout. The text part is always written as exactly
        /// 35 bytes, space-padded or truncated, whatever the code page byte says.
        /// </summary>
        private const int ADDRESS_SIZE = 36;     // 1 byte codePage + 35 bytes value
        /// <summary>
        /// Also used as the 16-byte card number width when reading and writing FullCardNumber.
        /// </summary>
        private const int VU_PART_NUMBER_SIZE = 16;
        private const int VU_SOFTWARE_VERSION_SIZE = 4;
        private const int VU_APPROVAL_NUMBER_SIZE = 8;
        private const int SENSOR_APPROVAL_NUMBER_SIZE = 8;
        /// <summary>
        /// Split as 4 bytes serial number, 2 BCD bytes month/year, 1 type byte and 1 manufacturer
        /// code byte.
        /// </summary>
        private const int EXTENDED_SERIAL_NUMBER_SIZE = 8;
        /// <summary>
        /// Two BCD bytes hold four decimal digits, e.g. month 03 and year 24 as "0324".
        /// </summary>
        private const int BCD_STRING_SIZE = 2;
        private const int MANUFACTURER_CODE_SIZE = 1;
        private const int VIN_SIZE = 17;
        private const int VEHICLE_REGISTRATION_SIZE = 15;
        private const int TYRE_SIZE_SIZE = 15;
        private const int FULL_CARD_NUMBER_SIZE = 18;  // 1 byte type + 1 byte nation + 16 bytes number
        private const int CALIBRATION_PURPOSE_SIZE = 1;
        private const int W_VEHICLE_CHARACTERISTIC_CONSTANT_SIZE = 2;
        private const int K_CONSTANT_SIZE = 2;
        private const int L_TYRE_CIRCUMFERENCE_SIZE = 2;
        private const int SPEED_SIZE = 1;
        private const int ODOMETER_SHORT_SIZE = 3;

        /// <summary>
        /// Parses VU technical data from a binary response.
        /// </summary>
        /// <param name="data">Binary data containing VU technical data information.</param>
        /// <param name="startPosition">Starting position in the data array.</param>
        /// <returns>Parsed VU technical data object and new offset position.</returns>
        public static (VUTechnicalData technicalData, int nextPosition) Parse(byte[] data, int startPosition)
        {
            // Any exception thrown by a field reader, such as a bounds ArgumentException, lands in
            // the catch below and yields (null, startPosition). Callers therefore detect failure by
            // the null object, not by the returned offset.
            try
            {
                // The minimum of 137 bytes from GetMinimumSize is compared with the bytes remaining
                // after startPosition. Shortfalls beyond that are caught by the per-field bounds
                // checks and end in the catch.
                if (data == null || data.Length - startPosition < GetMinimumSize())
                {
                    Console.WriteLine($"VUTechnicalDataParser.Parse: Input data is too short. Expected minimum {GetMinimumSize()} bytes, got {data?.Length - startPosition ?? 0}");
                    return (null, startPosition);
                }

                var technicalData = new VUTechnicalData();
                // One running offset is shared by the three readers below. They must run in this
                // order because each starts exactly where the previous one stopped.
                int offset = startPosition;
                
                // Parse VUIdentification
                technicalData.VUIdentification = ParseVUIdentification(data, ref offset);
                
                // Parse SensorPaired
                technicalData.SensorPaired = ParseSensorPaired(data, ref offset);
                
                // Parse VUCalibrationData
                technicalData.VUCalibrationData = ParseVUCalibrationData(data, ref offset);
                
                // Parse Signature (last 128 bytes)
                if (offset + 128 <= data.Length)
                {
                    // If fewer than 128 bytes remain after the calibration records, no signature
                    // is assigned and the returned offset points just past the records.
                    technicalData.Signature = ParseSignature(data, ref offset);
                }
                
                // With one calibration record and startPosition 2, the offset ends at 2 + 116
                // (identification) + 20 (sensor) + 1 (count) + 167 (record) + 128 (signature) =
                // 434.
                return (technicalData, offset);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUTechnicalDataParser.Parse: Error parsing VU technical data: {ex.Message}");
                return (null, startPosition);
            }
        }
        
        /// <summary>
        /// Parses VU technical data from a hex string.
        /// </summary>
        /// <param name="hexString">Hex string containing VU technical data information.</param>
        /// <returns>Parsed VU technical data object.</returns>
        public static (VUTechnicalData technicalData, int nextPosition) Parse(string hexString)
        {
            try
            {
                // Null or empty input returns offset 0, not 2, because no tag was skipped.
                if (string.IsNullOrEmpty(hexString))
                {
                    Console.WriteLine("VUTechnicalDataParser.Parse: Input hex string is null or empty");
                    return (null, 0);
                }
                
                // A non-hex character makes Convert.ToByte throw FormatException, which the catch
                // below turns into (null, 0).
                byte[] data = HexStringToByteArray(hexString);
                
                // VU technical data starts with a two-byte tag, skip these bytes
                int startPosition = 2; // Skip the tag
                
                // Skipping two bytes matches the 0x76, 0x05 tag that GetBinaryDataInDDD writes, so
                // hex of that output parses back. The input must therefore start with those two
                // tag bytes, or the first two data bytes are lost.
                return Parse(data, startPosition);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUTechnicalDataParser.Parse: Error converting hex string: {ex.Message}");
                return (null, 0);
            }
        }
        
        /// <summary>
        /// Converts VU technical data to a byte array.
        /// </summary>
        /// <param name="technicalData">VU technical data object to convert.</param>
        /// <returns>Byte array representation of the technical data.</returns>
        public static byte[] ToBytes(VUTechnicalData technicalData)
        {
            // Only the top-level object is checked here. A null nested part, such as a null
            // VUIdentification, throws NullReferenceException inside the try, which is logged and
            // rethrown.
            if (technicalData == null)
            {
                throw new ArgumentNullException(nameof(technicalData));
            }
            
            // Output length is 137 + 167 per calibration record + 128. For example, two records
            // give 137 + 334 + 128 = 599 bytes.
            var bytes = new List<byte>();
            
            try
            {
                // Convert VUIdentification
                bytes.AddRange(VUIdentificationToBytes(technicalData.VUIdentification));
                
                // Convert SensorPaired
                bytes.AddRange(SensorPairedToBytes(technicalData.SensorPaired));
                
                // Convert VUCalibrationData
                bytes.AddRange(VUCalibrationDataToBytes(technicalData.VUCalibrationData));
                
                // Add Signature (must be exactly 128 bytes)
                if (technicalData.Signature != null && technicalData.Signature.Length == 128)
                {
                    // Only a signature of exactly 128 bytes is copied. Any other length, or none,
                    // becomes 128 zero bytes, so the block keeps its fixed size and Parse reads a
                    // signature back.
                    bytes.AddRange(technicalData.Signature);
                }
                else
                {
                    bytes.AddRange(new byte[128]);
                }
                
                return bytes.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUTechnicalDataParser.ToBytes: Error converting to bytes: {ex.Message}");
                // Unlike Parse, this rethrows after logging, so the caller sees the failure. One
                // source is a non-digit MonthYear reaching int.Parse in BCDStringToBytes.
                throw;
            }
        }
        
        /// <summary>
        /// Converts VU technical data to DDD file format.
        /// </summary>
        /// <param name="technicalData">VU technical data object to convert.</param>
        /// <returns>Byte array with DDD format headers and technical data.</returns>
        public static byte[] GetBinaryDataInDDD(VUTechnicalData technicalData)
        {
            // The two tag bytes come first, so the result is always two bytes longer than ToBytes,
            // e.g. 601 bytes for two calibration records.
            var bytes = new List<byte>
            {
                // Add DDD tag for VU technical data (0x76) and length
                0x76, 0x05
            };
            
            // A null argument throws ArgumentNullException from ToBytes. Nothing is caught here.
            bytes.AddRange(ToBytes(technicalData));
            
            return bytes.ToArray();
        }
        
        // Converting methods from VUTechnicalData to byte arrays
        
        private static byte[] VUIdentificationToBytes(VUIdentification vuIdentification)
        {
            // Always writes 116 bytes: 36 + 36 + 16 + 8 + 8 + 4 + 8, in the same order
            // ParseVUIdentification reads them.
            var bytes = new List<byte>();
            
            // Manufacturer name (36 bytes)
            bytes.AddRange(NameToBytes(vuIdentification.VUManufacturerName));
            
            // Manufacturer address (36 bytes)
            bytes.AddRange(AddressToBytes(vuIdentification.VUManufacturerAddress));
            
            // Part number (16 bytes)
            bytes.AddRange(IA5StringToBytes(vuIdentification.VUPartNumber, VU_PART_NUMBER_SIZE));
            
            // Serial number (8 bytes: 4 for sequence number + 2 for month/year + 1 for type + 1 for manufacturer code)
            bytes.AddRange(ExtendedSerialNumberToBytes(vuIdentification.VUSerialNumber));
            
            // Software identification (8 bytes: 4 for version + 4 for installation date)
            bytes.AddRange(VUSoftwareIdentificationToBytes(vuIdentification.VUSoftwareIdentification));
            
            // Manufacturing date (4 bytes)
            bytes.AddRange(TimeRealToBytes(vuIdentification.VUManufacturingDate));
            
            // Approval number (8 bytes)
            bytes.AddRange(IA5StringToBytes(vuIdentification.VUApprovalNumber, VU_APPROVAL_NUMBER_SIZE));
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Writes 8 bytes: the version space-padded to 4 ASCII bytes, then the installation time as
        /// 4 big-endian seconds, matching ParseVUSoftwareIdentification.
        /// </summary>
        private static byte[] VUSoftwareIdentificationToBytes(VUSoftwareIdentification softwareId)
        {
            var bytes = new List<byte>();
            
            // Software version (4 bytes)
            bytes.AddRange(IA5StringToBytes(softwareId.VUSoftwareVersion, VU_SOFTWARE_VERSION_SIZE));
            
            // Software installation date (4 bytes)
            bytes.AddRange(TimeRealToBytes(softwareId.VUSoftInstallationDate));
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Produces 8 bytes: SerialNumber big-endian, so 0x00012345 becomes 00 01 23 45, then two
        /// BCD bytes of MonthYear, then Type and ManufacturerCode. The parser reads these bytes
        /// back from the same positions.
        /// </summary>
        private static byte[] ExtendedSerialNumberToBytes(ExtendedSerialNumber extendedSerial)
        {
            var bytes = new List<byte>
            {
                // Serial number (4 bytes - in big-endian)
                (byte)((extendedSerial.SerialNumber >> 24) & 0xFF),
                (byte)((extendedSerial.SerialNumber >> 16) & 0xFF),
                (byte)((extendedSerial.SerialNumber >> 8) & 0xFF),
                (byte)(extendedSerial.SerialNumber & 0xFF),
                
                // Month year (2 bytes - BCD format)
            };
            
            // MonthYear "0324" becomes 0x03 0x24, and a null string writes 0x00 0x00.
            bytes.AddRange(BCDStringToBytes(extendedSerial.MonthYear, BCD_STRING_SIZE));
            
            // Type (1 byte)
            bytes.Add(extendedSerial.Type);
            
            // Manufacturer code (1 byte)
            bytes.Add(extendedSerial.ManufacturerCode);
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Always 20 bytes: 8 for the serial number, 8 for the approval number and 4 for the
        /// pairing time, matching ParseSensorPaired.
        /// </summary>
        private static byte[] SensorPairedToBytes(SensorPaired sensorPaired)
        {
            var bytes = new List<byte>();
            
            // Sensor serial number (8 bytes)
            bytes.AddRange(ExtendedSerialNumberToBytes(sensorPaired.SensorSerialNumber));
            
            // Sensor approval number (8 bytes)
            bytes.AddRange(IA5StringToBytes(sensorPaired.SensorApprovalNumber, SENSOR_APPROVAL_NUMBER_SIZE));
            
            // Pairing date (4 bytes)
            bytes.AddRange(TimeRealToBytes(sensorPaired.SensorPairingDateFirst));
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// The count byte is taken from NoOfVUCalibrationRecords, not from the list size. The two
        /// must agree for Parse to read the output back, and a list shorter than the count is what
        /// ParseVUCalibrationData leaves after a record fails. A null list throws in the foreach.
        /// </summary>
        private static byte[] VUCalibrationDataToBytes(VUCalibrationData calibrationData)
        {
            var bytes = new List<byte>
            {
                // Number of calibration records (1 byte)
                calibrationData.NoOfVUCalibrationRecords
            };
            
            // Calibration records
            Console.WriteLine($"VUTechnicalDataParser.ToBytes: Writing {calibrationData.NoOfVUCalibrationRecords} calibration records");
            
            foreach (var record in calibrationData.VUCalibrationRecords)
            {
                bytes.AddRange(VUCalibrationRecordToBytes(record));
            }
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Writes exactly 167 bytes in the order ParseVUCalibrationRecord reads them: 1 + 36 + 36 +
        /// 18 + 4 + 17 + 15 + 2 + 2 + 2 + 15 + 1 + 3 + 3 + 4 + 4 + 4.
        /// </summary>
        private static byte[] VUCalibrationRecordToBytes(VUCalibrationRecord record)
        {
            var bytes = new List<byte>
            {
                // Calibration purpose (1 byte)
                (byte)record.CalibrationPurpose
            };
            
            // Workshop name (36 bytes)
            bytes.AddRange(NameToBytes(record.WorkshopName));
            
            // Workshop address (36 bytes)
            bytes.AddRange(AddressToBytes(record.WorkshopAddress));
            
            // Workshop card number (18 bytes)
            bytes.AddRange(FullCardNumberToBytes(record.WorkshopCardNumber));
            
            // Workshop card expiry date (4 bytes)
            bytes.AddRange(TimeRealToBytes(record.WorkshopCardExpiryDate));
            
            // Vehicle identification number (17 bytes)
            bytes.AddRange(IA5StringToBytes(record.VehicleIdentificationNumber, VIN_SIZE));
            
            // Vehicle registration identification (15 bytes)
            bytes.AddRange(VehicleRegistrationIdentificationToBytes(record.VehicleRegistrationIdentification));
            
            // w-vehicle characteristic constant (2 bytes)
            bytes.AddRange(UInt16ToBytes(record.WVehicleCharacteristicConstant));
            
            // k-constant of recording equipment (2 bytes)
            bytes.AddRange(UInt16ToBytes(record.KConstantOfRecordingEquipment));
            
            // l-tyre circumference (2 bytes)
            bytes.AddRange(UInt16ToBytes(record.LTyreCircumference));
            
            // Tyre size (15 bytes)
            bytes.AddRange(IA5StringToBytes(record.TyreSize, TYRE_SIZE_SIZE));
            
            // Authorised speed (1 byte)
            bytes.Add(record.AuthorisedSpeed);
            
            // Old odometer value (3 bytes)
            bytes.AddRange(OdometerShortToBytes(record.OldOdometerValue));
            
            // New odometer value (3 bytes)
            bytes.AddRange(OdometerShortToBytes(record.NewOdometerValue));
            
            // Old time value (4 bytes)
            bytes.AddRange(TimeRealToBytes(record.OldTimeValue));
            
            // New time value (4 bytes)
            bytes.AddRange(TimeRealToBytes(record.NewTimeValue));
            
            // Next calibration date (4 bytes)
            bytes.AddRange(TimeRealToBytes(record.NextCalibrationDate));
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Always 15 bytes: the nation byte followed by the 14-byte registration number.
        /// </summary>
        private static byte[] VehicleRegistrationIdentificationToBytes(VehicleRegistrationIdentification vehicleReg)
        {
            var bytes = new List<byte>
            {
                // Vehicle registration nation (1 byte)
                vehicleReg.VehicleRegistrationNation
            };
            
            // Vehicle registration number (14 bytes)
            bytes.AddRange(VehicleRegistrationNumberToBytes(vehicleReg.VehicleRegistrationNumber));
            
            return bytes.ToArray();
        }
        
        private static byte[] VehicleRegistrationNumberToBytes(VehicleRegistrationNumber regNumber)
        {
            var bytes = new List<byte>
            {
                // Code page (1 byte)
                regNumber.CodePage
            };
            
            // Registration number (13 bytes)
            string regNum = regNumber.VehicleRegNumber ?? string.Empty;
            // Non-ASCII characters encode as '?'. A null number is treated as empty and becomes 13
            // spaces.
            byte[] regNumBytes = Encoding.ASCII.GetBytes(regNum);
            
            // Longer values keep their first 13 bytes. Shorter ones are space-padded, so "AB123"
            // gives 5 bytes plus 8 spaces, which ParseVehicleRegistrationNumber trims away again.
            if (regNumBytes.Length >= 13)
            {
                bytes.AddRange(regNumBytes.Take(13));
            }
            else
            {
                bytes.AddRange(regNumBytes);
                bytes.AddRange(Enumerable.Repeat((byte)0x20, 13 - regNumBytes.Length));
            }
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Always 18 bytes: type, member state and the number padded to 16. Unlike the other text
        /// writers, padding here uses zero bytes. The reader trims both NUL and space, so the
        /// string still comes back unchanged.
        /// </summary>
        private static byte[] FullCardNumberToBytes(FullCardNumber cardNumber)
        {
            var bytes = new List<byte>
            {
                // Card type (1 byte)
                cardNumber.CardType,
                
                // Card issuing member state (1 byte)
                cardNumber.CardIssuingMemberState
            };
            
            // Card number (16 bytes)
            string number = cardNumber.CardNumber ?? string.Empty;
            byte[] numberBytes = Encoding.ASCII.GetBytes(number);
            
            if (numberBytes.Length >= VU_PART_NUMBER_SIZE)
            {
                bytes.AddRange(numberBytes.Take(VU_PART_NUMBER_SIZE));
            }
            else
            {
                bytes.AddRange(numberBytes);
                bytes.AddRange(new byte[VU_PART_NUMBER_SIZE - numberBytes.Length]);
            }
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Stores seconds since 1970 as 4 big-endian bytes. DateTime.MinValue and any date before
        /// 1970 write 00 00 00 00, which ParseTimeReal reads back as 1970-01-01 UTC.
        /// </summary>
        private static byte[] TimeRealToBytes(DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue || dateTime.Year < 1970)
            {
                return new byte[] { 0, 0, 0, 0 };
            }
            
            // Conversion to DateTimeOffset uses offset zero for Utc kind, which is what
            // ParseTimeReal returns. Local or Unspecified kind uses the machine's local offset, so
            // the same clock time can yield different seconds. Example: 2020-01-01 00:00:00 UTC
            // gives 1577836800 = 0x5E0BE100, written as 5E 0B E1 00.
            uint unixTime = (uint)((DateTimeOffset)dateTime).ToUnixTimeSeconds();
            return new byte[]
            {
                (byte)((unixTime >> 24) & 0xFF),
                (byte)((unixTime >> 16) & 0xFF),
                (byte)((unixTime >> 8) & 0xFF),
                (byte)(unixTime & 0xFF)
            };
        }
        
        /// <summary>
        /// Writes the code page byte unchanged and always encodes the text as ASCII. "ABC" becomes
        /// the code page byte, 41 42 43 and 32 spaces, 36 bytes in all. ParseName trims the spaces,
        /// so the value round-trips unless it has its own leading or trailing spaces or NULs.
        /// </summary>
        private static byte[] NameToBytes(Name name)
        {
            var bytes = new List<byte>
            {
                // Code page (1 byte)
                name.CodePage
            };
            
            // Name value (35 bytes)
            string value = name.Value ?? string.Empty;
            byte[] valueBytes = Encoding.ASCII.GetBytes(value);
            
            if (valueBytes.Length >= (NAME_SIZE - 1))
            {
                bytes.AddRange(valueBytes.Take(NAME_SIZE - 1));
            }
            else
            {
                bytes.AddRange(valueBytes);
                bytes.AddRange(Enumerable.Repeat((byte)0x20, (NAME_SIZE - 1) - valueBytes.Length));
            }
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Same 36-byte layout and padding rules as NameToBytes, read back by ParseAddress.
        /// </summary>
        private static byte[] AddressToBytes(Address address)
        {
            var bytes = new List<byte>
            {
                // Code page (1 byte)
                address.CodePage
            };
            
            // Address value (35 bytes)
            string value = address.Value ?? string.Empty;
            byte[] valueBytes = Encoding.ASCII.GetBytes(value);
            
            if (valueBytes.Length >= (ADDRESS_SIZE - 1))
            {
                bytes.AddRange(valueBytes.Take(ADDRESS_SIZE - 1));
            }
            else
            {
                bytes.AddRange(valueBytes);
                bytes.AddRange(Enumerable.Repeat((byte)0x20, (ADDRESS_SIZE - 1) - valueBytes.Length));
            }
            
            return bytes.ToArray();
        }
        
        /// <summary>
        /// Truncates to length or pads with spaces. For length 8, "ABC" becomes 41 42 43 20 20 20
        /// 20 20, and a null value becomes eight spaces.
        /// </summary>
        private static byte[] IA5StringToBytes(string value, int length)
        {
            string str = value ?? string.Empty;
            byte[] strBytes = Encoding.ASCII.GetBytes(str);
            
            if (strBytes.Length >= length)
            {
                return strBytes.Take(length).ToArray();
            }
            
            var result = new List<byte>(strBytes);
            result.AddRange(Enumerable.Repeat((byte)0x20, length - strBytes.Length));
            return result.ToArray();
        }
        
        /// <summary>
        /// Packs two decimal digits per byte, high nibble first, and always returns length bytes.
        /// Null becomes "0000". An odd count gets a leading zero, so "324" becomes "0324" and then
        /// 0x03 0x24. Digits beyond 2 × length are dropped, and missing pairs are written as 0x00.
        /// </summary>
        private static byte[] BCDStringToBytes(string bcdString, int length)
        {
            var result = new List<byte>();
            string paddedString = bcdString ?? "0000";
            
            // Make sure we have even number of digits
            if (paddedString.Length % 2 != 0)
            {
                paddedString = "0" + paddedString;
            }
            
            for (int i = 0; i < length; i++)
            {
                if (i * 2 + 1 < paddedString.Length)
                {
                    // int.Parse throws FormatException for a non-digit character. That exception
                    // propagates out of ToBytes after it is logged.
                    int highNibble = int.Parse(paddedString.Substring(i * 2, 1));
                    int lowNibble = int.Parse(paddedString.Substring(i * 2 + 1, 1));
                    result.Add((byte)((highNibble << 4) | lowNibble));
                }
                else
                {
                    result.Add(0);
                }
            }
            
            return result.ToArray();
        }
        
        /// <summary>
        /// Big-endian, high byte first: 25600 (0x6400) becomes 64 00, the inverse of ParseUInt16.
        /// </summary>
        private static byte[] UInt16ToBytes(ushort value)
        {
            return new byte[]
            {
                (byte)((value >> 8) & 0xFF),
                (byte)(value & 0xFF)
            };
        }
        
        /// <summary>
        /// Keeps only the low 24 bits. 123456 (0x01E240) becomes 01 E2 40, while 16777216 wraps to
        /// 00 00 00, since 0xFFFFFF = 16777215 is the largest value that fits.
        /// </summary>
        private static byte[] OdometerShortToBytes(int odometer)
        {
            return new byte[]
            {
                (byte)((odometer >> 16) & 0xFF),
                (byte)((odometer >> 8) & 0xFF),
                (byte)(odometer & 0xFF)
            };
        }
        
        // Parsing methods from binary data to VUTechnicalData
        
        private static VUIdentification ParseVUIdentification(byte[] data, ref int offset)
        {
            // Consumes exactly 116 bytes. Each helper below checks its own bounds and advances
            // offset, so a short buffer throws at the first field that does not fit.
            var vuIdentification = new VUIdentification();
            
            // Parse manufacturer name
            vuIdentification.VUManufacturerName = ParseName(data, ref offset);
            
            // Parse manufacturer address
            vuIdentification.VUManufacturerAddress = ParseAddress(data, ref offset);
            
            // Parse part number
            vuIdentification.VUPartNumber = ParseIA5String(data, ref offset, VU_PART_NUMBER_SIZE);
            
            // Parse serial number
            vuIdentification.VUSerialNumber = ParseExtendedSerialNumber(data, ref offset);
            
            // Parse software identification
            vuIdentification.VUSoftwareIdentification = ParseVUSoftwareIdentification(data, ref offset);
            
            // Parse manufacturing date
            vuIdentification.VUManufacturingDate = ParseTimeReal(data, ref offset);
            
            // Parse approval number
            vuIdentification.VUApprovalNumber = ParseIA5String(data, ref offset, VU_APPROVAL_NUMBER_SIZE);
            
            return vuIdentification;
        }
        
        /// <summary>
        /// Reads 4 bytes of version text and then a 4-byte time, 8 bytes in total.
        /// </summary>
        private static VUSoftwareIdentification ParseVUSoftwareIdentification(byte[] data, ref int offset)
        {
            var softwareId = new VUSoftwareIdentification();
            
            // Parse software version
            softwareId.VUSoftwareVersion = ParseIA5String(data, ref offset, VU_SOFTWARE_VERSION_SIZE);
            
            // Parse software installation date
            softwareId.VUSoftInstallationDate = ParseTimeReal(data, ref offset);
            
            return softwareId;
        }
        
        /// <summary>
        /// Checks that all 8 bytes are present up front, then reads each field at a fixed position
        /// relative to the unmoved offset. It advances only once, at the end.
        /// </summary>
        private static ExtendedSerialNumber ParseExtendedSerialNumber(byte[] data, ref int offset)
        {
            if (offset + EXTENDED_SERIAL_NUMBER_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for ExtendedSerialNumber at offset {offset}");
            }
            
            // Serial bytes 00 01 23 45 give SerialNumber 74565. The month/year digits are at
            // offset + 4, the type at offset + 6 and the manufacturer code at offset + 7.
            var extendedSerial = new ExtendedSerialNumber();
            
            // Parse serial number (4 bytes, big-endian)
            extendedSerial.SerialNumber = (uint)(
                (data[offset] << 24) | 
                (data[offset + 1] << 16) | 
                (data[offset + 2] << 8) | 
                data[offset + 3]);
            
            // Parse month/year (2 bytes, BCD)
            extendedSerial.MonthYear = ParseBCDString(data, ref offset, 4);
            
            // Parse type
            extendedSerial.Type = data[offset + 6];
            
            // Parse manufacturer code
            extendedSerial.ManufacturerCode = data[offset + 7];
            
            // ParseBCDString reads at offset + 4 without moving offset. This single advance of 8
            // therefore covers the serial number, month/year, type and manufacturer code.
            offset += EXTENDED_SERIAL_NUMBER_SIZE;
            
            return extendedSerial;
        }
        
        /// <summary>
        /// Consumes 20 bytes: serial number, approval number, then pairing time.
        /// </summary>
        private static SensorPaired ParseSensorPaired(byte[] data, ref int offset)
        {
            var sensorPaired = new SensorPaired();
            
            // Parse sensor serial number
            sensorPaired.SensorSerialNumber = ParseExtendedSerialNumber(data, ref offset);
            
            // Parse sensor approval number
            sensorPaired.SensorApprovalNumber = ParseIA5String(data, ref offset, SENSOR_APPROVAL_NUMBER_SIZE);
            
            // Parse pairing date
            sensorPaired.SensorPairingDateFirst = ParseTimeReal(data, ref offset);
            
            return sensorPaired;
        }
        
        private static VUCalibrationData ParseVUCalibrationData(byte[] data, ref int offset)
        {
            // The count byte must exist even when there are no records, so an exhausted buffer is
            // an error rather than zero records.
            if (offset >= data.Length)
            {
                throw new ArgumentException($"Not enough bytes for number of calibration records at offset {offset}");
            }
            
            // The count is a single byte, so at most 255 records are expected, each 167 bytes
            // long.
            byte noOfRecords = data[offset++];
            
            var calibrationData = new VUCalibrationData
            {
                NoOfVUCalibrationRecords = noOfRecords,
                VUCalibrationRecords = new List<VUCalibrationRecord>()
            };
            
            Console.WriteLine($"VUTechnicalDataParser: Parsing {noOfRecords} calibration records");
            
            // Parse calibration records
            for (int i = 0; i < noOfRecords; i++)
            {
                // When a record fails, offset is left partway into that record, so the whole parse
                // fails rather than return fewer records than NoOfVUCalibrationRecords and look for
                // the signature from wherever offset stopped.
                var record = ParseVUCalibrationRecord(data, ref offset);
                if (record != null)
                {
                    calibrationData.VUCalibrationRecords.Add(record);
                }
                else
                {
                    throw new ArgumentException($"Failed to parse calibration record {i+1} at offset {offset}");
                }
            }
            
            Console.WriteLine($"VUTechnicalDataParser: Successfully parsed {calibrationData.VUCalibrationRecords.Count}/{noOfRecords} calibration records");
            return calibrationData;
        }
        
        /// <summary>
        /// Reads 167 bytes. Unlike the other readers, it catches every exception and returns null.
        /// The initializer runs top to bottom, so by the time a field fails, offset has already
        /// moved past the fields read before it. The unchecked single-byte reads throw
        /// IndexOutOfRangeException at the buffer end, and that is caught here too.
        /// </summary>
        private static VUCalibrationRecord ParseVUCalibrationRecord(byte[] data, ref int offset)
        {
            try
            {
                return new VUCalibrationRecord
                {
                    // Parse calibration purpose
                    CalibrationPurpose = (CalibrationPurpose)data[offset++],
                    
                    // Parse workshop name
                    WorkshopName = ParseName(data, ref offset),
                    
                    // Parse workshop address
                    WorkshopAddress = ParseAddress(data, ref offset),
                    
                    // Parse workshop card number
                    WorkshopCardNumber = ParseFullCardNumber(data, ref offset),
                    
                    // Parse workshop card expiry date
                    WorkshopCardExpiryDate = ParseTimeReal(data, ref offset),
                    
                    // Parse vehicle identification number
                    VehicleIdentificationNumber = ParseIA5String(data, ref offset, VIN_SIZE),
                    
                    // Parse vehicle registration identification
                    VehicleRegistrationIdentification = ParseVehicleRegistrationIdentification(data, ref offset),
                    
                    // Parse w-vehicle characteristic constant
                    WVehicleCharacteristicConstant = ParseUInt16(data, ref offset),
                    
                    // Parse k-constant of recording equipment
                    KConstantOfRecordingEquipment = ParseUInt16(data, ref offset),
                    
                    // Parse l-tyre circumference
                    LTyreCircumference = ParseUInt16(data, ref offset),
                    
                    // Parse tyre size
                    TyreSize = ParseIA5String(data, ref offset, TYRE_SIZE_SIZE),
                    
                    // Parse authorised speed
                    AuthorisedSpeed = data[offset++],
                    
                    // Parse old odometer value
                    OldOdometerValue = ParseOdometerShort(data, ref offset),
                    
                    // Parse new odometer value
                    NewOdometerValue = ParseOdometerShort(data, ref offset),
                    
                    // Parse old time value
                    OldTimeValue = ParseTimeReal(data, ref offset),
                    
                    // Parse new time value
                    NewTimeValue = ParseTimeReal(data, ref offset),
                    
                    // Parse next calibration date
                    NextCalibrationDate = ParseTimeReal(data, ref offset)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing VUCalibrationRecord at offset {offset}: {ex.Message}");
                return null;
            }
        }
        
        private static VehicleRegistrationIdentification ParseVehicleRegistrationIdentification(byte[] data, ref int offset)
        {
            // The nation byte is read without a bounds check. Running off the end throws, and
            // ParseVUCalibrationRecord catches it.
            return new VehicleRegistrationIdentification
            {
                // Parse vehicle registration nation
                VehicleRegistrationNation = data[offset++],
                
                // Parse vehicle registration number
                VehicleRegistrationNumber = ParseVehicleRegistrationNumber(data, ref offset)
            };
        }
        
        private static VehicleRegistrationNumber ParseVehicleRegistrationNumber(byte[] data, ref int offset)
        {
            // Needs 14 bytes: a code page byte plus 13 bytes of number text.
            if (offset + 14 > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for VehicleRegistrationNumber at offset {offset}");
            }
            
            var regNumber = new VehicleRegistrationNumber
            {
                // Parse code page
                CodePage = data[offset]
            };
            
            // Parse vehicle registration number (13 bytes)
            byte[] numberBytes = new byte[13];
            // A number made only of padding bytes (0xFF, 0x00 or '?') means no value and gives an
            // empty string. Otherwise the trim strips those pad characters from both ends. The
            // ASCII decoder has already turned 0xFF into '?', so that trim character catches it.
            Array.Copy(data, offset + 1, numberBytes, 0, 13);
            
            // Check if all bytes are 0xFF, 0x00 or '?' (undefined value)
            if (numberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
            {
                regNumber.VehicleRegNumber = "";
            }
            else
            {
                regNumber.VehicleRegNumber = Encoding.ASCII.GetString(data, offset + 1, 13)
                                                .Trim('\0', ' ', 'ÿ', '?');
            }
            
            offset += 14;
            
            return regNumber;
        }
        
        private static FullCardNumber ParseFullCardNumber(byte[] data, ref int offset)
        {
            // Needs 18 bytes: type, member state and a 16-byte number. The type and state bytes
            // are kept raw.
            if (offset + FULL_CARD_NUMBER_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for FullCardNumber at offset {offset}");
            }
            
            var cardNumber = new FullCardNumber
            {
                // Parse card type
                CardType = data[offset],
                
                // Parse card issuing member state
                CardIssuingMemberState = data[offset + 1]
            };
            
            offset += 2;
            
            // Parse card number (16 bytes)
            byte[] numberBytes = new byte[VU_PART_NUMBER_SIZE];
            // A number made only of padding bytes gives an empty string, as in ParseIA5String.
            // Otherwise the text is trimmed of the same pad characters.
            Array.Copy(data, offset, numberBytes, 0, VU_PART_NUMBER_SIZE);
            
            // Check if all bytes are 0xFF, 0x00 or '?' (undefined value)
            if (numberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
            {
                cardNumber.CardNumber = "";
            }
            else
            {
                cardNumber.CardNumber = Encoding.ASCII.GetString(data, offset, VU_PART_NUMBER_SIZE)
                                             .Trim('\0', ' ', 'ÿ', '?');
            }
            
            offset += VU_PART_NUMBER_SIZE;
            
            return cardNumber;
        }
        
        /// <summary>
        /// Reads 4 big-endian bytes as unsigned seconds since 1970, always in UTC.
        /// </summary>
        private static DateTime ParseTimeReal(byte[] data, ref int offset)
        {
            if (offset + 4 > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for TimeReal at offset {offset}");
            }
            
            uint unixTime = (uint)(
                (data[offset] << 24) |
                (data[offset + 1] << 16) |
                (data[offset + 2] << 8) |
                data[offset + 3]);
            
            offset += 4;
            
            // 0 and 0xFFFFFFFF both mean unset and map to 1970-01-01 UTC. TimeRealToBytes writes
            // that date back as 0, so an unset 0xFFFFFFFF comes back as 00 00 00 00.
            if (unixTime == 0 || unixTime == 0xFFFFFFFF)
            {
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            
            // Bytes 5E 0B E1 00 give 1577836800, which is 2020-01-01 00:00:00 with Kind Utc.
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;
        }
        
        /// <summary>
        /// Keeps the code page byte raw and always decodes the text as ASCII. Only NULs and spaces
        /// are trimmed here, so 0xFF padding survives as trailing '?' characters, unlike in
        /// ParseIA5String.
        /// </summary>
        private static Name ParseName(byte[] data, ref int offset)
        {
            if (offset + NAME_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for Name at offset {offset}");
            }
            
            var name = new Name
            {
                // Parse code page (first byte)
                CodePage = data[offset],
                
                // Parse value (rest of the bytes)
                Value = Encoding.ASCII.GetString(data, offset + 1, NAME_SIZE - 1)
                              .Trim('\0', ' ')
            };
            
            offset += NAME_SIZE;
            
            return name;
        }
        
        /// <summary>
        /// Same layout and trimming as ParseName, so 0xFF padding also shows up as '?' here.
        /// </summary>
        private static Address ParseAddress(byte[] data, ref int offset)
        {
            if (offset + ADDRESS_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for Address at offset {offset}");
            }
            
            var address = new Address
            {
                // Parse code page (first byte)
                CodePage = data[offset],
                
                // Parse value (rest of the bytes)
                Value = Encoding.ASCII.GetString(data, offset + 1, ADDRESS_SIZE - 1)
                              .Trim('\0', ' ')
            };
            
            offset += ADDRESS_SIZE;
            
            return address;
        }
        
        /// <summary>
        /// Returns an empty string when every byte is 0xFF, 0x00 or '?'. Otherwise it decodes ASCII
        /// and trims those characters plus spaces from both ends, so "AB12    " becomes "AB12".
        /// Offset advances by length either way.
        /// </summary>
        private static string ParseIA5String(byte[] data, ref int offset, int length)
        {
            if (offset + length > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for IA5String at offset {offset}");
            }
            
            // Check if all bytes are 0xFF, 0x00 or '?' (undefined value)
            byte[] bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            
            string result;
            if (bytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))  // 0x3F is '?' in ASCII
            {
                result = "";
            }
            else
            {
                result = Encoding.ASCII.GetString(data, offset, length)
                               .Trim('\0', ' ', 'ÿ', '?');
            }
            
            offset += length;
            
            return result;
        }
        
        /// <summary>
        /// Reads BCD_STRING_SIZE bytes at offset + startPosition and never moves offset, despite
        /// the ref parameter. Each nibble appends its decimal value, so 0x03 0x24 gives "0324". A
        /// nibble above 9 appends two digits, so 0xFF 0xFF gives "15151515".
        /// </summary>
        private static string ParseBCDString(byte[] data, ref int offset, int startPosition)
        {
            if (offset + startPosition + BCD_STRING_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for BCDString at offset {offset + startPosition}");
            }
            
            byte[] bytes = new byte[BCD_STRING_SIZE];
            Array.Copy(data, offset + startPosition, bytes, 0, BCD_STRING_SIZE);
            
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                sb.Append((b >> 4) & 0x0F);
                sb.Append(b & 0x0F);
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Big-endian: bytes 64 00 give 25600.
        /// </summary>
        private static ushort ParseUInt16(byte[] data, ref int offset)
        {
            if (offset + 2 > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for UInt16 at offset {offset}");
            }
            
            ushort result = (ushort)((data[offset] << 8) | data[offset + 1]);
            
            offset += 2;
            
            return result;
        }
        
        /// <summary>
        /// 24-bit big-endian value between 0 and 16777215. Bytes 01 E2 40 give 123456.
        /// </summary>
        private static int ParseOdometerShort(byte[] data, ref int offset)
        {
            if (offset + ODOMETER_SHORT_SIZE > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for OdometerShort at offset {offset}");
            }
            
            int result = (data[offset] << 16) |
                        (data[offset + 1] << 8) |
                        data[offset + 2];
            
            offset += ODOMETER_SHORT_SIZE;
            
            return result;
        }
        
        /// <summary>
        /// Copies the 128 bytes into a new array, so the result does not share storage with the
        /// input buffer.
        /// </summary>
        private static byte[] ParseSignature(byte[] data, ref int offset)
        {
            if (offset + 128 > data.Length)
            {
                throw new ArgumentException($"Not enough bytes for signature at offset {offset}");
            }
            
            byte[] signature = new byte[128];
            Array.Copy(data, offset, signature, 0, 128);
            
            offset += 128;
            
            return signature;
        }
        
        /// <summary>
        /// Removes only spaces and dashes, so "5E-0B E1" is accepted, but other separators such as
        /// newlines make Convert.ToByte throw. An odd length gets a leading zero: "ABC" becomes
        /// "0ABC", giving 0x0A 0xBC. Both upper- and lower-case hex digits parse.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            hex = hex.Replace(" ", "").Replace("-", "");
            
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }
            
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            
            return bytes;
        }
        
        /// <summary>
        /// Sums to 137 bytes: the layout with zero calibration records, without the optional
        /// signature. The software version and installation date are listed separately here but
        /// together form the 8-byte software identification.
        /// </summary>
        private static int GetMinimumSize()
        {
            return NAME_SIZE +                       // Manufacturer name
                   ADDRESS_SIZE +                    // Manufacturer address
                   VU_PART_NUMBER_SIZE +             // Part number
                   EXTENDED_SERIAL_NUMBER_SIZE +     // Serial number
                   VU_SOFTWARE_VERSION_SIZE +        // Software version
                   4 +                               // Software installation date
                   4 +                               // Manufacturing date
                   VU_APPROVAL_NUMBER_SIZE +         // Approval number
                   EXTENDED_SERIAL_NUMBER_SIZE +     // Sensor serial number
                   SENSOR_APPROVAL_NUMBER_SIZE +     // Sensor approval number
                   4 +                               // Sensor pairing date
                   1;                                // Number of calibration records
        }
        
        /// <summary>
        /// Expects the nested objects and the record list to be non-null, as Parse produces them. A
        /// null part throws NullReferenceException. Only a null top-level object is handled.
        /// </summary>
        public static string FormatToString(VUTechnicalData technicalData)
        {
            if (technicalData == null)
            {
                return "No VU technical data found.";
            }
            
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("VU Technical Data (DDP_033):");
            sb.AppendLine("============================");
            
            // VU Identification
            sb.AppendLine("VU Identification:");
            sb.AppendLine($"├─ Manufacturer: {technicalData.VUIdentification.VUManufacturerName.Value}");
            sb.AppendLine($"├─ Address: {technicalData.VUIdentification.VUManufacturerAddress.Value}");
            sb.AppendLine($"├─ Part Number: {technicalData.VUIdentification.VUPartNumber}");
            // Only the numeric part of the serial is shown, in decimal. The BCD month/year, type
            // and manufacturer code are not printed.
            sb.AppendLine($"├─ Serial Number: {technicalData.VUIdentification.VUSerialNumber.SerialNumber}");
            // Unset dates appear as 1970-01-01, because ParseTimeReal maps 0 and 0xFFFFFFFF to
            // that date.
            sb.AppendLine($"├─ Manufacturing Date: {technicalData.VUIdentification.VUManufacturingDate:yyyy-MM-dd}");
            sb.AppendLine($"├─ Software Version: {technicalData.VUIdentification.VUSoftwareIdentification.VUSoftwareVersion}");
            sb.AppendLine($"├─ Software Installation: {technicalData.VUIdentification.VUSoftwareIdentification.VUSoftInstallationDate:yyyy-MM-dd}");
            sb.AppendLine($"└─ Approval Number: {technicalData.VUIdentification.VUApprovalNumber}");
            
            // Sensor Paired
            sb.AppendLine("\nMotion Sensor Paired:");
            sb.AppendLine($"├─ Sensor Serial: {technicalData.SensorPaired.SensorSerialNumber.SerialNumber}");
            sb.AppendLine($"├─ Sensor Approval: {technicalData.SensorPaired.SensorApprovalNumber}");
            sb.AppendLine($"└─ Pairing Date: {technicalData.SensorPaired.SensorPairingDateFirst:yyyy-MM-dd}");
            
            // Calibration Data
            sb.AppendLine($"\nCalibration Records: {technicalData.VUCalibrationData.NoOfVUCalibrationRecords}");
            // Shows 0 when Parse found fewer than 128 bytes after the records and left Signature
            // unset.
            sb.AppendLine($"└─ Signature: {technicalData.Signature?.Length ?? 0} bytes");
            
            // Calibration Records Details
            if (technicalData.VUCalibrationData.VUCalibrationRecords.Count > 0)
            {
                // The history lists the records in the list, which Parse fills to the count
                // printed above.
                sb.AppendLine("\nCalibration History:");
                
                for (int i = 0; i < technicalData.VUCalibrationData.VUCalibrationRecords.Count; i++)
                {
                    var record = technicalData.VUCalibrationData.VUCalibrationRecords[i];
                    
                    sb.AppendLine($"  Calibration {i + 1}:");
                    sb.AppendLine($"  ├─ Purpose: {record.CalibrationPurpose}");
                    sb.AppendLine($"  ├─ Workshop: {record.WorkshopName.Value}");
                    sb.AppendLine($"  ├─ Address: {record.WorkshopAddress.Value}");
                    sb.AppendLine($"  ├─ Vehicle ID: {record.VehicleIdentificationNumber}");
                    sb.AppendLine($"  ├─ Registration: {record.VehicleRegistrationIdentification.VehicleRegistrationNumber.VehicleRegNumber}");
                    sb.AppendLine($"  ├─ Vehicle Constant: {record.WVehicleCharacteristicConstant} pulses/km");
                    sb.AppendLine($"  ├─ Recording Constant: {record.KConstantOfRecordingEquipment} pulses/km");
                    // The stored value is divided by 8 for display: 25600 shows as 3200.0 mm.
                    sb.AppendLine($"  ├─ Tyre Circumference: {record.LTyreCircumference / 8.0:F1} mm");
                    sb.AppendLine($"  ├─ Tyre Size: {record.TyreSize}");
                    sb.AppendLine($"  ├─ Authorized Speed: {record.AuthorisedSpeed} km/h");
                    // Both odometer values are printed as stored, each read from 3 bytes with a
                    // maximum of 16777215.
                    sb.AppendLine($"  ├─ Odometer: {record.OldOdometerValue} → {record.NewOdometerValue} km");
                    sb.AppendLine($"  ├─ Time Adjustment: {record.OldTimeValue:yyyy-MM-dd HH:mm:ss} → {record.NewTimeValue:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"  ├─ Card Expiry: {record.WorkshopCardExpiryDate:yyyy-MM-dd}");
                    sb.AppendLine($"  └─ Next Calibration: {record.NextCalibrationDate:yyyy-MM-dd}");
                    
                    // Adds a blank line between records but not after the last one.
                    if (i < technicalData.VUCalibrationData.VUCalibrationRecords.Count - 1)
                    {
                        sb.AppendLine();
                    }
                }
            }
            
            return sb.ToString();
        }
    }
}
