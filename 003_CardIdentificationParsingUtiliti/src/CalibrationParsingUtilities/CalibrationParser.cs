/*
 * Decodes a hex dump of workshop card calibration data into a WorkshopCardCalibrationData and
 * renders it as a text tree. Parse turns the hex text into bytes and reads a two-byte big-endian
 * record count and a one-byte newest-record pointer. It then walks fixed 105-byte records from
 * offset 3, passing one shared offset by reference to ParseCalibrationRecord, which advances it
 * past every field it consumes. All-ones or padding values are normalised to zero, empty strings
 * or the Unix epoch. FormatToString then prints the header and each record in stored order.
 */
using GeneralParsing;

namespace CalibrationParsingUtilities
{
    public static class CalibrationParser
    {
        // Define constant sizes
        private const int TOTAL_NUMBER_SIZE = 2;
        private const int POINTER_SIZE = 1;
        private const int CALIBRATION_PURPOSE_SIZE = 1;
        private const int VIN_SIZE = 17;
        private const int NATION_SIZE = 1;
        private const int W_CONSTANT_SIZE = 2;
        private const int K_CONSTANT_SIZE = 2;
        private const int L_TYRE_SIZE = 2;
        private const int TYRE_SIZE_LENGTH = 15;
        private const int SPEED_SIZE = 1;
        private const int ODOMETER_SIZE = 3;
        private const int TIME_SIZE = 4;
        private const int VU_PART_NUMBER_SIZE = 16;
        private const int SERIAL_NUMBER_SIZE = 4;
        private const int MONTH_YEAR_SIZE = 2;
        private const int TYPE_SIZE = 1;
        private const int MANUFACTURER_CODE_SIZE = 1;

        /// <summary>
        /// Returns null when the text is empty, has non-hex characters or is too short for the
        /// three header bytes: any exception is printed to the console and swallowed. An odd-length
        /// string also ends here, because the last Substring asks for two characters where only one
        /// remains.
        /// </summary>
        public static WorkshopCardCalibrationData? Parse(string hexString)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    // Each pair of characters is one byte, most significant digit first; for
                    // example "1A" gives 26, and upper and lower case digits are both accepted.
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // The count is big-endian: the two bytes are swapped before BitConverter reads
                // them, so on a little-endian host 00 03 gives 3 rather than 768.
                var data = new WorkshopCardCalibrationData
                {
                    CalibrationTotalNumber = BitConverter.ToUInt16(new byte[] { bytes[1], bytes[0] }, 0),
                    CalibrationPointerNewestRecord = bytes[2]
                };

                // Records start right after the two count bytes and the pointer byte.
                int offset = 3;
                // The stored count is followed only as far as the data reaches: with a count of 4
                // but only 3 + 2 × 105 = 213 bytes, two records are read, a warning is printed and
                // the partial result is still returned.
                for (int i = 0; i < data.CalibrationTotalNumber; i++)
                {
                    if (offset + GetRecordSize() > bytes.Length)
                    {
                        Console.WriteLine($"Warning: Data truncated. Expected {data.CalibrationTotalNumber} records but found only {i}");
                        break;
                    }

                    // offset is passed by reference, so each call leaves it at the start of the
                    // next record, exactly 105 bytes further on.
                    var record = ParseCalibrationRecord(bytes, ref offset);
                    if (record != null)
                    {
                        data.CalibrationRecords.Add(record);
                    }
                    else
                    {
                        Console.WriteLine($"Warning: Failed to parse record {i}");
                        break;
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads one record in fixed field order starting at offset; every multi-byte number is
        /// big-endian and assembled by shifting or byte swapping. The caller depends on offset
        /// advancing by exactly GetRecordSize() here, so a field added or resized must change both
        /// methods together.
        /// </summary>
        private static WorkshopCardCalibrationRecord? ParseCalibrationRecord(byte[] bytes, ref int offset)
        {
            // Returns null rather than reading past the end when fewer than 105 bytes remain.
            if (offset + GetRecordSize() > bytes.Length)
                return null;

            var record = new WorkshopCardCalibrationRecord();

            record.CalibrationPurpose = bytes[offset];
            offset += CALIBRATION_PURPOSE_SIZE;

            record.VehicleIdentificationNumber = GeneralParsingUtilities.ParseIA5String(bytes, offset, VIN_SIZE);
            offset += VIN_SIZE;

            record.VehicleRegistration = new VehicleRegistrationIdentification();
            record.VehicleRegistration.VehicleRegistrationNation = bytes[offset];
            offset += NATION_SIZE;

            byte codePage = bytes[offset];

            // The 13 registration characters follow the code page byte, so they start at offset +
            // 1 while offset still points at the code page.
            byte[] regBytes = new byte[13];
            Array.Copy(bytes, offset + 1, regBytes, 0, 13);

            // Registration bytes that are all 0x00, 0xFF or '?' (0x3F) are stored as an empty
            // string instead of padding characters.
            bool isAllSpecial = regBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F);

            if (isAllSpecial)
            {
                record.VehicleRegistration.VehicleRegistrationNumber = "";
            }
            else
            {
                // Encoding.ASCII decodes bytes above 0x7F as '?', so 0xFF padding comes out as '?'
                // and the trim removes it along with NULs and spaces; trimming acts only on the
                // ends, so padding inside the text stays.
                string regString = System.Text.Encoding.ASCII.GetString(bytes, offset + 1, 13);
                regString = regString.Trim('\0', ' ', 'ÿ', '?');

                record.VehicleRegistration.VehicleRegistrationNumber = regString;
            }
            // Skips the code page byte plus the 13 registration characters.
            offset += 14;

            // The bytes are passed high byte second so BitConverter on a little-endian host yields
            // the big-endian value: 1F 40 gives 8000. The all-ones value 0xFFFF is stored as 0,
            // and the same rule applies to K and L below.
            ushort rawWvalue = BitConverter.ToUInt16(new byte[] { bytes[offset + 1], bytes[offset] }, 0);
            record.WVehicleCharacteristicConstant = rawWvalue == 0xFFFF ? (ushort)0 : rawWvalue;
            offset += W_CONSTANT_SIZE;

            ushort rawKvalue = BitConverter.ToUInt16(new byte[] { bytes[offset + 1], bytes[offset] }, 0);
            record.KConstantOfRecordingEquipment = rawKvalue == 0xFFFF ? (ushort)0 : rawKvalue;
            offset += K_CONSTANT_SIZE;

            ushort rawLvalue = BitConverter.ToUInt16(new byte[] { bytes[offset + 1], bytes[offset] }, 0);
            record.LTyreCircumference = rawLvalue == 0xFFFF ? (ushort)0 : rawLvalue;
            offset += L_TYRE_SIZE;

            // Fifteen ASCII characters with NUL, space and '?' padding trimmed from both ends.
            record.TyreSize = System.Text.Encoding.ASCII.GetString(bytes, offset, TYRE_SIZE_LENGTH).Trim('\0', ' ', 'ÿ', '?');
            offset += TYRE_SIZE_LENGTH;

            byte rawSpeedvalue = bytes[offset];
            // A speed byte of 0xFF is stored as 0.
            record.AuthorisedSpeed = rawSpeedvalue == 0xFF ? (byte)0 : rawSpeedvalue;
            offset += SPEED_SIZE;

            // Three big-endian bytes: 01 86 A0 gives 0x0186A0 = 100000; the all-ones value
            // 0xFFFFFF is stored as 0.
            int rawOldOdometer = (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
            record.OldOdometerValue = rawOldOdometer == 0xFFFFFF ? 0 : rawOldOdometer;
            offset += ODOMETER_SIZE;

            int rawNewOdometer = (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
            record.NewOdometerValue = rawNewOdometer == 0xFFFFFF ? 0 : rawNewOdometer;
            offset += ODOMETER_SIZE;

            // Four big-endian bytes of seconds since 1970-01-01 UTC. The shifts happen in int, so
            // a top byte of 0x80 or more gives a negative int that the uint cast turns back into
            // the intended value; 00 01 51 80 is 86400, which becomes 1970-01-02 00:00:00 UTC.
            uint rawOldTime = (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) |
                                (bytes[offset + 2] << 8) | bytes[offset + 3]);
            // Both 0 and 0xFFFFFFFF map to the epoch, so a printed 1970-01-01 00:00:00 stands for
            // either marker.
            record.OldTimeValue = (rawOldTime == 0 || rawOldTime == 0xFFFFFFFF) ?
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) :
                DateTimeOffset.FromUnixTimeSeconds(rawOldTime).UtcDateTime;
            offset += TIME_SIZE;

            uint rawNewTime = (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) |
                                (bytes[offset + 2] << 8) | bytes[offset + 3]);
            record.NewTimeValue = (rawNewTime == 0 || rawNewTime == 0xFFFFFFFF) ?
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) :
                DateTimeOffset.FromUnixTimeSeconds(rawNewTime).UtcDateTime;
            offset += TIME_SIZE;

            uint rawNextCalibration = (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) |
                                        (bytes[offset + 2] << 8) | bytes[offset + 3]);
            record.NextCalibrationDate = (rawNextCalibration == 0 || rawNextCalibration == 0xFFFFFFFF) ?
                new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) :
                DateTimeOffset.FromUnixTimeSeconds(rawNextCalibration).UtcDateTime;
            offset += TIME_SIZE;

            // Sixteen ASCII characters with NUL, space and '?' padding trimmed from both ends.
            record.VuPartNumber = System.Text.Encoding.ASCII.GetString(bytes, offset, VU_PART_NUMBER_SIZE)
                                                           .Trim('\0', ' ', 'ÿ', '?');
            offset += VU_PART_NUMBER_SIZE;

            uint rawVuSerial = (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) |
                                (bytes[offset + 2] << 8) | bytes[offset + 3]);
            // The two month-year bytes become four characters; FF FF decodes to "????", which the
            // check below stores as an empty string.
            string vuMonthYear = ConvertBcdToString(bytes[offset + 4], bytes[offset + 5]);
            byte vuType = bytes[offset + 6];
            byte vuManufacturer = bytes[offset + 7];
            // Each part treats its own all-ones value as empty: a 0xFFFFFFFF serial gives 0, a
            // 0xFF type gives 0 and a 0xFF manufacturer gives an empty code. Any other
            // manufacturer byte is kept as two uppercase hex digits, so 0x1A becomes "1A".
            record.VuSerialNumber = new ExtendedSerialNumber
            {
                SerialNumber = rawVuSerial == 0xFFFFFFFF ? 0 : rawVuSerial,
                MonthYear = (vuMonthYear == "????" || vuMonthYear.All(c => c == '?' || c == 0xFF)) ? "" : vuMonthYear,
                Type = vuType == 0xFF ? (byte)0 : vuType,
                ManufacturerCode = vuManufacturer == 0xFF ? "" : vuManufacturer.ToString("X2")
            };

            // Consumes the eight-byte extended serial number: four serial bytes, two month-year
            // bytes, type and manufacturer.
            offset += SERIAL_NUMBER_SIZE + MONTH_YEAR_SIZE + TYPE_SIZE + MANUFACTURER_CODE_SIZE;

            uint rawSensorSerial = (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) |
                                (bytes[offset + 2] << 8) | bytes[offset + 3]);
            string sensorMonthYear = ConvertBcdToString(bytes[offset + 4], bytes[offset + 5]);
            byte sensorType = bytes[offset + 6];
            byte sensorManufacturer = bytes[offset + 7];
            // The sensor serial uses the same eight-byte layout and the same all-ones rules as the
            // vehicle unit serial above.
            record.SensorSerialNumber = new ExtendedSerialNumber
            {
                SerialNumber = rawSensorSerial == 0xFFFFFFFF ? 0 : rawSensorSerial,
                MonthYear = (sensorMonthYear == "????" || sensorMonthYear.All(c => c == '?' || c == 0xFF)) ? "" : sensorMonthYear,
                Type = sensorType == 0xFF ? (byte)0 : sensorType,
                ManufacturerCode = sensorManufacturer == 0xFF ? "" : sensorManufacturer.ToString("X2")
            };
            offset += SERIAL_NUMBER_SIZE + MONTH_YEAR_SIZE + TYPE_SIZE + MANUFACTURER_CODE_SIZE;

            // On return offset points one byte past the sensor serial, 105 bytes after where this
            // record began.
            return record;
        }

        private static DateTime ParseTimeReal(byte[] bytes, int offset)
        {
            return DateTimeOffset.FromUnixTimeSeconds(
                BitConverter.ToUInt32(new byte[] {
                    bytes[offset + 3],
                    bytes[offset + 2],
                    bytes[offset + 1],
                    bytes[offset]
                }, 0)
            ).UtcDateTime;
        }

        private static int ParseOdometer(byte[] bytes, int offset)
        {
            return (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
        }

        private static string ParseVehicleRegistrationNumber(byte[] bytes, int offset)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, offset, 13).Trim('\0');
        }

        private static ExtendedSerialNumber ParseExtendedSerialNumber(byte[] bytes, int offset)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (bytes.Length - offset < 9) // Minimum bytes needed for ExtendedSerialNumber
                throw new ArgumentException("Insufficient bytes for parsing ExtendedSerialNumber");

            return new ExtendedSerialNumber
            {
                SerialNumber = (uint)((bytes[offset] << 24) |
                            (bytes[offset + 1] << 16) |
                            (bytes[offset + 2] << 8) |
                            bytes[offset + 3]),
                MonthYear = ConvertBcdToString(bytes[offset + 4], bytes[offset + 5]),
                Type = bytes[offset + 6],
                ManufacturerCode = ConvertToOctetString(bytes[offset + 7], bytes[offset + 8])
            };
        }

        /// <summary>
        /// Adds each of the four nibbles to '0', high nibble first: 03 24 gives "0324". Nibbles
        /// above 9 produce non-digit characters, and 0xF maps to '?', which is why an all-0xFF pair
        /// yields "????".
        /// </summary>
        private static string ConvertBcdToString(byte firstByte, byte secondByte)
        {
            return $"{(char)('0' + ((firstByte >> 4) & 0x0F))}" +
                       $"{(char)('0' + (firstByte & 0x0F))}" +
                       $"{(char)('0' + ((secondByte >> 4) & 0x0F))}" +
                       $"{(char)('0' + (secondByte & 0x0F))}";
        }

        private static string ConvertToOctetString(byte firstByte, byte secondByte)
        {
            return $"{firstByte:X2}{secondByte:X2}";
        }

        // Helper method to get record size
        private static int GetRecordSize()
        {
            // The field sizes total 105 bytes: 1 purpose, 17 VIN, 1 nation, 14 for code page plus
            // registration, 6 for W, K and L, 15 tyre size, 1 speed, 6 for two odometers, 12 for
            // three times, 16 part number and 16 for two extended serial numbers.
            return CALIBRATION_PURPOSE_SIZE +
                   VIN_SIZE +
                   NATION_SIZE + 14 + // VRN (nation + code page + 13 chars)
                   W_CONSTANT_SIZE +
                   K_CONSTANT_SIZE +
                   L_TYRE_SIZE +
                   TYRE_SIZE_LENGTH +
                   SPEED_SIZE +
                   ODOMETER_SIZE +
                   ODOMETER_SIZE +
                   TIME_SIZE +
                   TIME_SIZE +
                   TIME_SIZE +
                   VU_PART_NUMBER_SIZE +
                   (SERIAL_NUMBER_SIZE + MONTH_YEAR_SIZE + TYPE_SIZE + MANUFACTURER_CODE_SIZE) * 2;
        }

        // Helper methods to get offsets
        private static int GetWConstantOffset() => CALIBRATION_PURPOSE_SIZE + VIN_SIZE + NATION_SIZE + 14;
        private static int GetKConstantOffset() => GetWConstantOffset() + W_CONSTANT_SIZE;
        private static int GetLTyreOffset() => GetKConstantOffset() + K_CONSTANT_SIZE;
        private static int GetTyreSizeOffset() => GetLTyreOffset() + L_TYRE_SIZE;
        private static int GetSpeedOffset() => GetTyreSizeOffset() + TYRE_SIZE_LENGTH;
        private static int GetOldOdometerOffset() => GetSpeedOffset() + SPEED_SIZE;
        private static int GetNewOdometerOffset() => GetOldOdometerOffset() + ODOMETER_SIZE;
        private static int GetOldTimeOffset() => GetNewOdometerOffset() + ODOMETER_SIZE;
        private static int GetNewTimeOffset() => GetOldTimeOffset() + TIME_SIZE;
        private static int GetNextCalibrationOffset() => GetNewTimeOffset() + TIME_SIZE;
        private static int GetVuPartNumberOffset() => GetNextCalibrationOffset() + TIME_SIZE;
        private static int GetVuSerialNumberOffset() => GetVuPartNumberOffset() + VU_PART_NUMBER_SIZE;
        private static int GetSensorSerialNumberOffset() => GetVuSerialNumberOffset() + SERIAL_NUMBER_SIZE + MONTH_YEAR_SIZE + TYPE_SIZE + MANUFACTURER_CODE_SIZE;
        /// <summary>
        /// Prints the stored count, the pointer and the number of records actually decoded, then
        /// one tree block per record numbered from 1. The stored and decoded counts differ when the
        /// data was truncated. Records appear in storage order, because the pointer is printed but
        /// not used to reorder them.
        /// </summary>
        public static string FormatToString(WorkshopCardCalibrationData calibration)
        {
            if (calibration == null) return "No calibration data found.";

            var output = new System.Text.StringBuilder();
            output.AppendLine("Calibration Data:");
            output.AppendLine("=================");
            output.AppendLine($"Total Number: {calibration.CalibrationTotalNumber}");
            output.AppendLine($"Newest Record Pointer: {calibration.CalibrationPointerNewestRecord}");
            output.AppendLine($"Total Records: {calibration.CalibrationRecords.Count}");

            for (int i = 0; i < calibration.CalibrationRecords.Count; i++)
            {
                output.AppendLine(FormatCalibrationRecordToString(calibration.CalibrationRecords[i], i + 1));
            }

            return output.ToString();
        }

        /// <summary>
        /// Times use a fixed yyyy-MM-dd HH:mm:ss pattern, so epoch markers appear as 1970-01-01
        /// 00:00:00. The purpose byte is shown as two hex digits and the nation byte in decimal,
        /// with CRLF between lines.
        /// </summary>
        private static string FormatCalibrationRecordToString(WorkshopCardCalibrationRecord record, int index)
        {
            return $"Record #{index}:\r\n" +
                   $"├─ Calibration Purpose: 0x{record.CalibrationPurpose:X2}\r\n" +
                   $"├─ VIN: {record.VehicleIdentificationNumber}\r\n" +
                   $"├─ Registration Nation: {record.VehicleRegistration.VehicleRegistrationNation}\r\n" +
                   $"├─ Registration Number: {record.VehicleRegistration.VehicleRegistrationNumber}\r\n" +
                   $"├─ W-Constant: {record.WVehicleCharacteristicConstant}\r\n" +
                   $"├─ K-Constant: {record.KConstantOfRecordingEquipment}\r\n" +
                   $"├─ L-Tyre: {record.LTyreCircumference}\r\n" +
                   $"├─ Tyre Size: {record.TyreSize}\r\n" +
                   $"├─ Authorised Speed: {record.AuthorisedSpeed} km/h\r\n" +
                   $"├─ Old Odometer: {record.OldOdometerValue} km\r\n" +
                   $"├─ New Odometer: {record.NewOdometerValue} km\r\n" +
                   $"├─ Old Time: {record.OldTimeValue:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"├─ New Time: {record.NewTimeValue:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"├─ Next Calibration: {record.NextCalibrationDate:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"├─ VU Part Number: {record.VuPartNumber}\r\n" +
                   $"├─ VU Serial Number: {FormatExtendedSerialNumber(record.VuSerialNumber)}\r\n" +
                   $"└─ Sensor Serial Number: {FormatExtendedSerialNumber(record.SensorSerialNumber)}";
        }

        /// <summary>
        /// Prints the serial in decimal, the type as hex and the two strings as stored, so empty
        /// parts show as 0, 0x00 or nothing.
        /// </summary>
        private static string FormatExtendedSerialNumber(ExtendedSerialNumber sn)
        {
            return $"SN:{sn.SerialNumber}, MY:{sn.MonthYear}, " +
                   $"Type:0x{sn.Type:X2}, Mfr:{sn.ManufacturerCode}";
        }
    }
}
