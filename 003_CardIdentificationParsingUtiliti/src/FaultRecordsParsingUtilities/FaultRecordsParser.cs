/*
 * Splits a hex dump of the card's fault area into fixed 24-byte records and keeps those that are
 * not blank. Parse converts the text to bytes and builds a FaultRecord for every whole slice,
 * reading the registration through ParseVehicleRegistrationNumber. It then drops slices that
 * IsEmptyRecord treats as blank. Times stay as raw seconds inside the records and are converted
 * only when FormatRecordsToString builds the nested text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace FaultRecordsParsingUtilities
{
    public static class FaultRecordsParser
        {
            /// <summary>
            /// Layout: 1 type byte, two 4-byte times, 1 nation byte, 1 code page byte and 13
            /// registration bytes, 24 in total.
            /// </summary>
            private const int RECORD_SIZE = 24;
            private const int FAULT_TYPE_SIZE = 1;
            private const int TIME_SIZE = 4;
            private const int NATION_SIZE = 1;
            private const int CODE_PAGE_SIZE = 1;
            private const int VEHICLE_REG_SIZE = 13;

            public static List<FaultRecord> Parse(string hexString)
            {
                try
                {
                    List<FaultRecord> faultRecords = new List<FaultRecord>();
                    // Odd-length or non-hex text throws during conversion; the catch prints only
                    // the message and returns null.
                    byte[] bytes = new byte[hexString.Length / 2];
                    
                    // Convert hex string to byte array
                    for (int i = 0; i < hexString.Length; i += 2)
                    {
                        bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                    }

                    // Process in chunks of 24 bytes
                    for (int offset = 0; offset + RECORD_SIZE <= bytes.Length; offset += RECORD_SIZE)
                    {
                        // Only whole 24-byte slices are read, so for 50 bytes two records are
                        // built and the last 2 bytes are ignored. Each time is read big-endian.
                        FaultRecord record = new FaultRecord
                        {
                            FaultType = bytes[offset].ToString("X2"),
                            FaultBeginTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + FAULT_TYPE_SIZE)),
                            FaultEndTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + FAULT_TYPE_SIZE + TIME_SIZE)),
                            FaultVehicleRegistration = new VehicleRegistrationIdentification
                            {
                                VehicleRegistrationNation = bytes[offset + FAULT_TYPE_SIZE + TIME_SIZE + TIME_SIZE],
                                VehicleRegistrationNumber = ParseVehicleRegistrationNumber(bytes, 
                                    offset + FAULT_TYPE_SIZE + TIME_SIZE + TIME_SIZE + NATION_SIZE)
                            }
                        };
                        
                        // Only add non-empty records
                        if (!IsEmptyRecord(bytes, offset, RECORD_SIZE))
                        {
                            // The record is built before the blank test and is simply discarded
                            // when the slice is blank.
                            faultRecords.Add(record);
                        }
                    }

                    return faultRecords;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// A slice counts as blank only when every byte is 0x00 or 0x20. A single other byte,
            /// such as an 0xFF filler, keeps it.
            /// </summary>
            private static bool IsEmptyRecord(byte[] bytes, int offset, int length)
            {
                for (int i = offset; i < offset + length; i++)
                {
                    if (bytes[i] != 0x00 && bytes[i] != 0x20)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// The code page sits at record byte 10 and the number at bytes 11-23. A number made
            /// only of filler becomes an empty string. Otherwise ASCII decoding maps bytes above
            /// 0x7F to '?', and the Trim strips filler from both ends only.
            /// </summary>
            private static VehicleRegistrationNumber ParseVehicleRegistrationNumber(byte[] bytes, int offset)
            {
                VehicleRegistrationNumber number = new VehicleRegistrationNumber
                {
                    CodePage = bytes[offset]
                };
                
                byte[] regNumBytes = new byte[VEHICLE_REG_SIZE];
                Array.Copy(bytes, offset + CODE_PAGE_SIZE, regNumBytes, 0, VEHICLE_REG_SIZE);
                
                // Check if all bytes are 0xFF, 0x00, or 0x3F (?) which means unregistered vehicle
                if (regNumBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
                {
                    number.VehicleRegNumber = "";
                }
                else
                {
                    // Convert to string and clean up using ASCII encoding
                    string regNumber = Encoding.ASCII.GetString(bytes, offset + CODE_PAGE_SIZE, VEHICLE_REG_SIZE);
                    number.VehicleRegNumber = regNumber.Trim('\0', ' ', 'ÿ', '?');
                }

                return number;
            }

            /// <summary>
            /// A null or empty list gives a fixed message. Otherwise records are numbered from 1 in
            /// list order.
            /// </summary>
            public static string FormatRecordsToString(List<FaultRecord> records)
            {
                if (records == null || !records.Any())
                {
                    return "No card fault records found.";
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Card Fault Data:");
                sb.AppendLine("================");

                for (int i = 0; i < records.Count; i++)
                {
                    sb.AppendLine($"Record #{i + 1}:");
                    sb.AppendLine(FormatRecordToString(records[i]));
                }

                return sb.ToString();
            }

            /// <summary>
            /// The nested registration text carries its own tree markers, so the vehicle part spans
            /// several lines.
            /// </summary>
            public static string FormatRecordToString(FaultRecord record)
            {
                if (record == null)
                    return "Invalid record";

                return $@"├─ Fault Type: {record.FaultType}
├─ Begin Time: {ConvertTimeRealToDateTime(record.FaultBeginTime)}
├─ End Time: {ConvertTimeRealToDateTime(record.FaultEndTime)}
└─ Vehicle: {FormatVehicleRegistrationToString(record.FaultVehicleRegistration)}";
            }

            private static string FormatVehicleRegistrationToString(VehicleRegistrationIdentification registration)
            {
                if (registration == null)
                    return "N/A";

                return $@"├─ Nation: {registration.VehicleRegistrationNation}
└─ Registration: {FormatVehicleNumberToString(registration.VehicleRegistrationNumber)}";
            }

            private static string FormatVehicleNumberToString(VehicleRegistrationNumber number)
            {
                if (number == null)
                    return "N/A";

                return $@"├─ Code Page: {number.CodePage}
└─ Number: {number.VehicleRegNumber ?? "N/A"}";
            }

            /// <summary>
            /// Zero gives 1970-01-01 00:00:00 UTC, and the largest uint value lands in the year
            /// 2106.
            /// </summary>
            private static DateTime ConvertTimeRealToDateTime(uint timeReal)
            {
                // Convert timeReal (seconds since 1970) to DateTime
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return date.AddSeconds(timeReal);
            }
        }

        /// <summary>
        /// Begin and end times hold raw seconds since 1970. FaultType holds the type byte as two
        /// upper-case hex digits.
        /// </summary>
        public class FaultRecord
        {
            public string FaultType { get; set; }
            public uint FaultBeginTime { get; set; }
            public uint FaultEndTime { get; set; }
            public VehicleRegistrationIdentification FaultVehicleRegistration { get; set; }
        }

        public class VehicleRegistrationIdentification
        {
            public byte VehicleRegistrationNation { get; set; }
            public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; }
        }

        public class VehicleRegistrationNumber
        {
            public byte CodePage { get; set; }
            public string VehicleRegNumber { get; set; }
        }
}
