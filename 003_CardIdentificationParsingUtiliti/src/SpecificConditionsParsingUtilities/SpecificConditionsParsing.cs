/*
 * Splits a hex payload into five-byte records, each a four-byte entry time followed by a one-byte
 * condition type. It keeps only records that are not blank and renders the list as an indented
 * text tree. Any exception during Parse is printed to the console and becomes a null result, which
 * FormatRecordsToString reports the same way as an empty list.
 */
namespace SpecificConditionsParsingUtilities
{
    public static class SpecificConditionsParser
    {
        private const int RECORD_SIZE = 5;
        private const int ENTRY_TIME_SIZE = 4;
        private const int CONDITION_TYPE_SIZE = 1;
        /// <summary>
        /// At most 56 records, so only the first 280 bytes are read; a final partial record is also
        /// dropped.
        /// </summary>
        private const int MAX_RECORDS = 56; // As defined in documentation

        public static List<SpecificConditionRecord> Parse(string hexString)
        {
            int offset = 0;
            try
            {
                List<SpecificConditionRecord> records = new List<SpecificConditionRecord>();

                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                // An odd number of hex digits makes the last Substring throw, which lands in the
                // catch and gives a null result.
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // Parse records until we reach MAX_RECORDS
                for (int i = 0; i < MAX_RECORDS; i++)
                {
                    // Check if we have enough bytes left
                    if (offset + RECORD_SIZE > hexString.Length / 2)
                        break;

                    // The time is read big-endian, like ParseTimeReal in CardIdentificationParser.
                    SpecificConditionRecord record = new SpecificConditionRecord
                    {
                        EntryTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset)),
                        SpecificConditionType = bytes[offset + ENTRY_TIME_SIZE]
                    };

                    // Only add non-empty records
                    if (!IsEmptyRecord(bytes, offset, RECORD_SIZE))
                    {
                        // A record is dropped only when all five of its bytes are 0x00 or 0x20. It
                        // is built first either way, and a skipped record still advances the
                        // offset.
                        records.Add(record);
                    }

                    offset += RECORD_SIZE;
                }

                return records;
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
                if (bytes[i] != 0x00 && bytes[i] != 0x20)
                    return false;
            }

            return true;
        }

        // Helper method to convert records to a formatted string for display
        public static string FormatRecordsToString(List<SpecificConditionRecord> records)
        {
            if (records == null || !records.Any())
                return "No specific condition records found.";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Specific Condition Records:");
            sb.AppendLine("==========================");

            for (int i = 0; i < records.Count; i++)
            {
                sb.AppendLine($"Record #{i + 1}:");
                sb.AppendLine(FormatRecordToString(records[i]));
            }

            return sb.ToString();
        }

        // Formats a single record for display
        public static string FormatRecordToString(SpecificConditionRecord record)
        {
            if (record == null)
                return "Invalid record";

            return $"├─ Entry Time: {ConvertTimeRealToDateTime(record.EntryTime)}\r\n" +
                   $"└─ Condition Type: {record.SpecificConditionType}";
        }

        // Helper method to convert time_real to DateTime
        private static DateTime ConvertTimeRealToDateTime(uint timeReal)
        {
            // TimeReal is a date encoded as number of seconds 0:00 1st January 1970
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The time is a uint, so adding it to the epoch stays within about 136 years and
            // cannot overflow DateTime.
            return epoch.AddSeconds(timeReal);
        }
    }

    /// <summary>
    /// The SpecificConditionRecord type is a record of a Specific Condition encountered by the co-drivers during the
    /// period since the data was last downloaded.
    /// </summary>
    public class SpecificConditionRecord
    {
        // Date (and time) of the Specific Condition entry
        public uint EntryTime { get; set; }

        // Type of Specific Condition
        public byte SpecificConditionType { get; set; }
    }
}
