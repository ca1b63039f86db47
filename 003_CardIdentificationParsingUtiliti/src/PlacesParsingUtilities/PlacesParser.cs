/*
 * Decodes a hex dump of card daily work period places: one pointer byte followed by 10-byte place
 * records of time, entry type, country, region and odometer. Parse reads records in order until
 * the data runs out or an all-zero entry time appears. It uses ParsePlaceRecord and big-endian
 * helpers for the time and odometer fields. FormatToString then prints the pointer, the record
 * count and each record as a tree.
 */
using GeneralParsing;

namespace PlacesParsingUtilities
{
    public static class PlacesParser
    {
        // Define constant sizes
        private const int POINTER_SIZE = 1;
        private const int TIME_SIZE = 4;
        private const int ENTRY_TYPE_SIZE = 1;
        private const int COUNTRY_SIZE = 1;
        private const int REGION_SIZE = 1;
        private const int ODOMETER_SIZE = 3;
        private const int RECORD_SIZE = TIME_SIZE + ENTRY_TYPE_SIZE + COUNTRY_SIZE + REGION_SIZE + ODOMETER_SIZE;

        public static CardPlaceDailyWorkPeriod? Parse(string hexString)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // The single pointer byte is zero-extended: paired with 0x00 and read by
                // BitConverter on a little-endian host, 0x05 gives 5.
                var data = new CardPlaceDailyWorkPeriod
                {
                    PlacePointerNewestRecord = BitConverter.ToUInt16(new byte[] { bytes[0], 0x00 }, 0),
                    PlaceRecords = new List<PlaceRecord>()
                };

                int offset = POINTER_SIZE;
                // Keep reading records until we reach the end of data or find an "empty" record
                // Array size is 'n' (RECORD_SIZE * n + POINTER_SIZE)
                var numRecords = (bytes.Length - POINTER_SIZE) / RECORD_SIZE;
                // Only whole records are read: 26 bytes give (26 − 1) / 10 = 2 records, and the
                // last 5 bytes are ignored. A lone pointer byte gives an empty list, and empty
                // text fails at bytes[0] and returns null.
                for (int i = 0; i < numRecords; i++)
                {
                    if (offset + RECORD_SIZE > bytes.Length)
                        break;

                    // An entry time equal to the epoch, meaning four zero bytes, ends the list,
                    // and later records are never read. DateTime equality compares ticks only, so
                    // the UTC result matches the unspecified-kind epoch.
                    var record = ParsePlaceRecord(bytes, offset);

                    // Check if we've hit an empty record (EntryTime all zeros)
                    if (record.EntryTime == new DateTime(1970, 1, 1, 0, 0, 0))
                        break;

                    data.PlaceRecords.Add(record);
                    offset += RECORD_SIZE;
                }

                return data;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        private static PlaceRecord ParsePlaceRecord(byte[] bytes, int offset)
        {
            var record = new PlaceRecord();

            record.EntryTime = ParseTimeReal(bytes, offset);
            // The entry type byte is cast without a range check, so an undefined value is kept and
            // later printed as its number.
            record.EntryTypeDailyWorkPeriod = (EntryTypeDailyWorkPeriod)bytes[offset + TIME_SIZE];
            record.DailyWorkPeriodCountry = bytes[offset + TIME_SIZE + ENTRY_TYPE_SIZE];
            // The region is kept as a one-element array so formatting can print it as hex, for
            // example "0x0A".
            record.RegionNumeric = new byte[] { bytes[offset + TIME_SIZE + ENTRY_TYPE_SIZE + COUNTRY_SIZE] };
            record.VehicleOdometerValue = ParseOdometer(bytes, offset + TIME_SIZE + ENTRY_TYPE_SIZE + COUNTRY_SIZE + REGION_SIZE);

            return record;
        }

        /// <summary>
        /// Reverses the four bytes before BitConverter so the value reads big-endian on a
        /// little-endian host: 00 00 00 3C is 60 seconds, which is 1970-01-01 00:01:00 UTC.
        /// </summary>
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
            // Three big-endian bytes: 00 27 10 gives 10000.
            return (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2];
        }

        /// <summary>
        /// Returns a fixed message for null; otherwise it lists records numbered from 1 in stored
        /// order, printing the pointer without using it to reorder them.
        /// </summary>
        public static string FormatToString(CardPlaceDailyWorkPeriod? places)
        {
            if (places == null) return "No places data found.";

            var output = new System.Text.StringBuilder();
            output.AppendLine("Places Data:");
            output.AppendLine("============");
            output.AppendLine($"Newest Record Pointer: {places.PlacePointerNewestRecord}");
            output.AppendLine($"Total Records: {places.PlaceRecords.Count}");

            for (int i = 0; i < places.PlaceRecords.Count; i++)
            {
                output.AppendLine(FormatPlaceRecordToString(places.PlaceRecords[i], i + 1));
            }

            return output.ToString();
        }

        private static string FormatPlaceRecordToString(PlaceRecord record, int index)
        {
            return $"Record #{index}:\r\n" +
                   $"├─ Entry Time: {record.EntryTime:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"├─ Entry Type: {record.EntryTypeDailyWorkPeriod}\r\n" +
                   $"├─ Country: {record.DailyWorkPeriodCountry}\r\n" +
                   $"├─ Region: 0x{BitConverter.ToString(record.RegionNumeric)}\r\n" +
                   $"└─ Odometer Value: {record.VehicleOdometerValue} km";
        }
    }
}
