/*
 * Turns a hex dump of the card's vehicles-used area into a CardVehiclesUsed object and renders it
 * as a text report. Parse converts the hex string to bytes and reads a two-byte big-endian
 * pointer. It then walks fixed 31-byte records from byte 2, handing each slice to
 * ParseVehicleRecord, which reads odometers, times and registration at fixed offsets through the
 * small helpers. Reading stops at the first record whose first-use time decodes to the Unix epoch.
 * Any exception is printed and gives a null result, which FormatToString turns into a fixed
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VehiclesUsedParsingUtilities
{
    
    public static class VehiclesUsedParser
        {
            private const int POINTER_SIZE = 2;
            private const int ODOMETER_SIZE = 3;
            private const int TIME_SIZE = 4;
            private const int NATION_SIZE = 1;
            private const int CODE_PAGE_SIZE = 1;
            private const int VEHICLE_REG_NUMBER_SIZE = 13;
            private const int REGISTRATION_NUMBER_SIZE = 14;
            private const int VU_BLOCK_COUNTER_SIZE = 2;
            /// <summary>
            /// Record layout: 3 + 3 odometer bytes, 4 + 4 time bytes, 1 nation byte, 1 code page
            /// byte, 13 registration bytes and a 2-byte counter, 31 bytes in total.
            /// </summary>
            private const int RECORD_SIZE = 31;

            public static CardVehiclesUsed Parse(string hexString)
            {
                try
                {
                    // Two hex characters make one byte. Odd-length or non-hex text throws inside
                    // this loop, and the catch below turns that into a null result.
                    byte[] bytes = new byte[hexString.Length / 2];
                    for (int i = 0; i < hexString.Length; i += 2)
                    {
                        bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                    }

                    // The two pointer bytes are swapped before BitConverter, so on a little-endian
                    // host 0x00 0x05 reads as 5.
                    CardVehiclesUsed vehiclesUsed = new CardVehiclesUsed();
                    
                    // Parse pointer to newest record
                    vehiclesUsed.VehiclePointerNewestRecord = BitConverter.ToUInt16(new byte[] { bytes[1], bytes[0] }, 0);
                    vehiclesUsed.CardVehicleRecords = new List<VehicleRecord>();

                    // Parse records
                    int offset = POINTER_SIZE;
                    // Only whole records count: for 100 bytes, (100 - 2) / 31 = 3 records, and the
                    // last 5 bytes are ignored.
                    int recordCount = (bytes.Length - offset) / RECORD_SIZE;

                    for (int i = 0; i < recordCount; i++)
                    {
                        if (offset + RECORD_SIZE > bytes.Length)
                        {
                            break;
                        }

                        VehicleRecord record = ParseVehicleRecord(bytes, offset);
                        // Four zero time bytes decode to the epoch. DateTime equality compares
                        // ticks only, so the UTC result matches this Unspecified-kind value. The
                        // loop stops here, so no record after the first empty one is read.
                        if (record.VehicleFirstUse == new DateTime(1970, 1, 1, 0, 0, 0)) // Invalid/empty record
                        {
                            break;
                        }

                        vehiclesUsed.CardVehicleRecords.Add(record);
                        offset += RECORD_SIZE;
                    }

                    return vehiclesUsed;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return null;
                }
            }

            private static VehicleRecord ParseVehicleRecord(byte[] bytes, int offset)
            {
                VehicleRecord record = new VehicleRecord();

                // Parse odometer values
                record.VehicleOdometerBegin = ParseOdometer(bytes, offset);
                // The begin odometer occupies record bytes 0-2 and the end odometer bytes 3-5.
                // First use starts at 6, last use at 10 and the registration at 14.
                record.VehicleOdometerEnd = ParseOdometer(bytes, offset + ODOMETER_SIZE);

                // Parse timestamps
                record.VehicleFirstUse = ParseTimeReal(bytes, offset + (ODOMETER_SIZE * 2));
                record.VehicleLastUse = ParseTimeReal(bytes, offset + (ODOMETER_SIZE * 2) + TIME_SIZE);

                // Parse vehicle registration
                record.VehicleRegistration = ParseVehicleRegistration(bytes, offset + (ODOMETER_SIZE * 2) + TIME_SIZE + TIME_SIZE);

                // Parse VU block counter
                record.VuDataBlockCounter = BitConverter.ToUInt16(new byte[] { bytes[offset + RECORD_SIZE - 1], bytes[offset + RECORD_SIZE - 2] }, 0);

                // The counter read above takes the record's last two bytes, at offsets 29 and 30,
                // most significant first.
                return record;
            }

            /// <summary>
            /// Combines three bytes, most significant first: 0x01 0x86 0xA0 gives 0x0186A0 =
            /// 100000.
            /// </summary>
            private static int ParseOdometer(byte[] bytes, int offset)
            {
                // Convert 3-byte odometer value to int
                return (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
            }

            private static DateTime ParseTimeReal(byte[] bytes, int offset)
            {
                // The four bytes are reversed so that BitConverter on a little-endian host reads
                // them as a big-endian count of seconds since 1970, returned as a UTC DateTime.
                uint timeReal = BitConverter.ToUInt32(new byte[] {
                    bytes[offset + 3], bytes[offset + 2], bytes[offset + 1], bytes[offset]
                }, 0);

                return DateTimeOffset.FromUnixTimeSeconds(timeReal).UtcDateTime;
            }

            private static VehicleRegistrationIdentification ParseVehicleRegistration(byte[] bytes, int offset)
            {
                VehicleRegistrationIdentification registration = new VehicleRegistrationIdentification();
                
                // Parse nation number
                registration.NationNumeric = bytes[offset];
                
                // Parse registration number
                registration.VehicleRegistrationNumber = new VehicleRegistrationNumber();
                registration.VehicleRegistrationNumber.CodePage = bytes[offset + 1];
                
                // The nation byte sits at the registration offset, the code page at +1 and the 13
                // number bytes at +2.
                byte[] regNumBytes = new byte[VEHICLE_REG_NUMBER_SIZE];
                Array.Copy(bytes, offset + 2, regNumBytes, 0, VEHICLE_REG_NUMBER_SIZE);

                // Check if all bytes are 0xFF, 0x00, or '?', which means unregistered vehicle
                if (regNumBytes.All(b => b == 0xFF || b == 0x00 || b == '?'))
                {
                    // A number field made only of filler bytes becomes an empty string rather than
                    // text.
                    registration.VehicleRegistrationNumber.VehicleRegNumber = "";
                }
                else
                {
                    // Encoding.ASCII turns every byte above 0x7F into '?', so such bytes at either
                    // end are removed by the Trim below. Trim only touches the ends, so padding
                    // inside the number stays.
                    string regNumber = Encoding.ASCII.GetString(bytes, offset + 2, VEHICLE_REG_NUMBER_SIZE);
                    registration.VehicleRegistrationNumber.VehicleRegNumber = regNumber.Trim('\0', ' ', 'ÿ', '?');
                }

                return registration;
            }

            /// <summary>
            /// Returns a fixed message for null input. Otherwise it writes a header with the
            /// pointer and the record count, then one block per record numbered from 1.
            /// </summary>
            public static string FormatToString(CardVehiclesUsed vehiclesUsed)
            {
                if (vehiclesUsed == null)
                {
                    return "No vehicles used data found.";
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Vehicles Used Data:");
                sb.AppendLine("==================");
                sb.AppendLine($"Newest Record Pointer: {vehiclesUsed.VehiclePointerNewestRecord}");
                sb.AppendLine($"Total Records: {vehiclesUsed.CardVehicleRecords.Count}");

                for (int i = 0; i < vehiclesUsed.CardVehicleRecords.Count; i++)
                {
                    sb.AppendLine(FormatVehicleRecordToString(vehiclesUsed.CardVehicleRecords[i], i + 1));
                }

                return sb.ToString();
            }

            private static string FormatVehicleRecordToString(VehicleRecord record, int index)
            {
                // Times print as the stored UTC value, with no time zone conversion.
                return $@"Record #{index}:
├─ Odometer Begin: {record.VehicleOdometerBegin} km
├─ Odometer End: {record.VehicleOdometerEnd} km
├─ First Use: {record.VehicleFirstUse:yyyy-MM-dd HH:mm:ss}
├─ Last Use: {record.VehicleLastUse:yyyy-MM-dd HH:mm:ss}
├─ Registration:
│  ├─ Nation: {record.VehicleRegistration.NationNumeric}
│  ├─ Code Page: {record.VehicleRegistration.VehicleRegistrationNumber.CodePage}
│  └─ Number: {record.VehicleRegistration.VehicleRegistrationNumber.VehicleRegNumber}
└─ VU Block Counter: {record.VuDataBlockCounter}";
            }
        }

        /// <summary>
        /// Holds the newest-record pointer exactly as read, plus only the records before the first
        /// empty one, in card order.
        /// </summary>
        public class CardVehiclesUsed
        {
            public ushort VehiclePointerNewestRecord { get; set; }
            public List<VehicleRecord> CardVehicleRecords { get; set; } = new List<VehicleRecord>();
        }

        public class VehicleRecord
        {
            public int VehicleOdometerBegin { get; set; }
            public int VehicleOdometerEnd { get; set; }
            public DateTime VehicleFirstUse { get; set; }
            public DateTime VehicleLastUse { get; set; }
            public VehicleRegistrationIdentification VehicleRegistration { get; set; }
            public UInt16 VuDataBlockCounter { get; set; }
        }

        public class VehicleRegistrationIdentification
        {
            public byte NationNumeric { get; set; }
            public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; }
        }

        public class VehicleRegistrationNumber
        {
            public byte CodePage { get; set; }
            public string VehicleRegNumber { get; set; }
        }
}
