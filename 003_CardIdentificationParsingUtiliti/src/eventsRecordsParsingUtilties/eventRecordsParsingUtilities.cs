/*
 * Reads the card's event area as fixed 24-byte records, using the same layout and blank-record
 * rule as the fault parser, into a list held in a static property. Parse clears that list, refills
 * it and returns the same list object, so the next call empties and refills any list returned
 * earlier. ToString on any parser instance reports whatever the latest Parse stored. EventRecord,
 * VehicleRegistrationIdentification and VehicleRegistrationNumber each render their own part of
 * the nested tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace eventsRecordsParsingUtilties
{
    
        public class EventRecordsParser
        {
            private const int RECORD_SIZE = 24;
            private const int EVENT_TYPE_SIZE = 1;
            private const int TIME_SIZE = 4;
            private const int NATION_SIZE = 1;
            private const int CODE_PAGE_SIZE = 1;
            private const int VEHICLE_REG_SIZE = 13;

            /// <summary>
            /// Shared by all callers and all instances; ToString shows no records until Parse has
            /// run.
            /// </summary>
            public static List<EventRecord> EventRecords { get; set; } = new List<EventRecord>();

            public static List<EventRecord> Parse(string hexString)
            {
                try
                {
                    // Cleared first, so a call that throws during hex conversion leaves the list
                    // empty and returns null.
                    EventRecords.Clear();

                    byte[] bytes = new byte[hexString.Length / 2];

                    // Convert hex string to byte array
                    for (int i = 0; i < hexString.Length; i += 2)
                    {
                        bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                    }

                    // Process in chunks of 24 bytes
                    for (int offset = 0; offset + RECORD_SIZE <= bytes.Length; offset += RECORD_SIZE)
                    {
                        // Only whole slices are read: offset + 24 must fit, so a trailing partial
                        // slice is ignored. Both times are read big-endian.
                        EventRecord record = new EventRecord
                        {
                            EventType = bytes[offset].ToString("X2"),
                            EventBeginTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + EVENT_TYPE_SIZE)),
                            EventEndTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + EVENT_TYPE_SIZE + TIME_SIZE)),
                            VehicleRegistrationIdentification = new VehicleRegistrationIdentification
                            {
                                VehicleRegistrationNation = bytes[offset + EVENT_TYPE_SIZE + TIME_SIZE + TIME_SIZE],
                                VehicleRegistrationNumber = ParseVehicleRegistrationNumber(bytes,
                                    offset + EVENT_TYPE_SIZE + TIME_SIZE + TIME_SIZE + NATION_SIZE)
                            }
                        };
                        
                        // Only add non-empty records
                        if (!IsEmptyRecord(bytes, offset, RECORD_SIZE))
                        {
                            // Blank slices, made only of 0x00 or 0x20 bytes, are never added.
                            EventRecords.Add(record);
                        }
                    }

                    return EventRecords;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return null;
                }
            }

            private static bool IsEmptyRecord(byte[] bytes, int offset, int length)
            {
                for (int i = offset; i < offset + length; i++)
                {
                    // Check for both 0x00 and 0x20 (space) as valid empty record indicators
                    if (bytes[i] != 0x00 && bytes[i] != 0x20)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// The code page sits at record byte 10 and the 13 number bytes at 11-23. An all-filler
            /// number gives an empty string; otherwise the ASCII text is trimmed at both ends.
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
            /// Ignores the instance and reads the static list, so the output depends only on the
            /// most recent Parse call.
            /// </summary>
            public override string ToString()
            {
                if (EventRecords == null || !EventRecords.Any())
                {
                    return "No card event records found.";
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Card Event Data:");
                sb.AppendLine("================");

                for (int i = 0; i < EventRecords.Count; i++)
                {
                    sb.AppendLine($"Record #{i + 1}:");
                    sb.AppendLine(EventRecords[i].ToString());
                }

                return sb.ToString();
            }
        }

        public class EventRecord
        {
            public string EventType { get; set; }
            public uint EventBeginTime { get; set; }
            public uint EventEndTime { get; set; }
            public VehicleRegistrationIdentification VehicleRegistrationIdentification { get; set; }

            /// <summary>
            /// Times print as UTC DateTime values in the current culture's default format; a null
            /// registration prints "N/A".
            /// </summary>
            public override string ToString()
            {
                return $@"├─ Event Type: {EventType}
├─ Begin Time: {ConvertTimeRealToDateTime(EventBeginTime)}
├─ End Time: {ConvertTimeRealToDateTime(EventEndTime)}
└─ Vehicle: {VehicleRegistrationIdentification?.ToString() ?? "N/A"}";
            }

            /// <summary>
            /// Zero seconds gives the epoch itself, 1970-01-01 00:00:00 UTC.
            /// </summary>
            private DateTime ConvertTimeRealToDateTime(uint timeReal)
            {
                // Convert timeReal (seconds since 1970) to DateTime
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return date.AddSeconds(timeReal);
            }
        }

        public class VehicleRegistrationIdentification
        {
            public byte VehicleRegistrationNation { get; set; }
            public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; }

            public override string ToString()
            {
                return $@"├─ Nation: {VehicleRegistrationNation}
└─ Registration: {VehicleRegistrationNumber?.ToString() ?? "N/A"}";
            }
        }

        public class VehicleRegistrationNumber
        {
            public byte CodePage { get; set; }
            public string VehicleRegNumber { get; set; }

            public override string ToString()
            {
                return $@"├─ Code Page: {CodePage}
└─ Number: {VehicleRegNumber ?? "N/A"}";
            }
        }
}
