/*
 * Decodes the card's driver-activity area straight from the hex text, so every size constant
 * counts hex characters: 4 characters make one two-byte field. Parse reads two pointers, then
 * ParseDailyRecords calls ParseSingleDailyRecord again and again with a shared ref offset. Each
 * record reads a 12-byte header and passes the rest to ParseActivityChangeInfos, which decodes
 * two-byte change words through ParseActivityChangeInfo. All readers advance the same offset, so
 * they must run in exactly this order. FormatToString turns the result into an indented text
 * report.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DriverActivityUtilities
{    
        public static class DriverActivityParser
        {
            /// <summary>
            /// Sizes are in hex characters: 4 means 2 bytes and 8 means 4 bytes.
            /// </summary>
            private const int POINTER_SIZE = 4;
            private const int PREVIOUS_RECORD_LENGTH_SIZE = 4;
            private const int RECORD_LENGTH_SIZE = 4;
            private const int RECORD_DATE_SIZE = 8;
            private const int PRESENCE_COUNTER_SIZE = 4;
            private const int DAY_DISTANCE_SIZE = 4;
            private const int ACTIVITY_CHANGE_SIZE = 4;

            public static CardDriverActivity Parse(string hexString)
            {
                // Any failure, such as text shorter than eight characters or non-hex digits, is
                // printed and yields null.
                try
                {
                    CardDriverActivity activity = new CardDriverActivity();

                    int offset = 0;

                    // Parse pointers
                    activity.ActivityPointerOldestDayRecord = Convert.ToInt32(hexString.Substring(offset, POINTER_SIZE), 16);
                    offset += POINTER_SIZE;
                    
                    activity.ActivityPointerNewestRecord = Convert.ToInt32(hexString.Substring(offset, POINTER_SIZE), 16);
                    offset += POINTER_SIZE;

                    // Parse daily records
                    activity.DailyRecords = ParseDailyRecords(hexString, offset);

                    return activity;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    return null;
                }
            }

            private static List<ActivityDailyRecord> ParseDailyRecords(string hexString, int startOffset)
            {
                List<ActivityDailyRecord> records = new List<ActivityDailyRecord>();
                int offset = startOffset;

                // Once the length check below passes, each call to ParseSingleDailyRecord moves
                // offset forward by at least four characters, so the loop always ends. A record
                // that returns null is skipped, and parsing continues from wherever that call
                // stopped.
                while (offset < hexString.Length)
                {
                    // Check if we have enough data left for a minimal record
                    if (offset + PREVIOUS_RECORD_LENGTH_SIZE + RECORD_LENGTH_SIZE > hexString.Length)
                    {
                        break;
                    }

                    ActivityDailyRecord record = ParseSingleDailyRecord(hexString, ref offset);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }

                return records;
            }

            private static ActivityDailyRecord ParseSingleDailyRecord(string hexString, ref int offset)
            {
                // Ensure we have enough data for the record header
                if (offset + PREVIOUS_RECORD_LENGTH_SIZE > hexString.Length)
                {
                    return null;
                }

                // Each early null return leaves offset at the point already reached, and
                // ParseDailyRecords carries on from there.
                ActivityDailyRecord record = new ActivityDailyRecord();

                // Parse previous record length
                record.ActivityPreviousRecordLength = Convert.ToInt32(hexString.Substring(offset, PREVIOUS_RECORD_LENGTH_SIZE), 16);
                offset += PREVIOUS_RECORD_LENGTH_SIZE;

                if (offset + RECORD_LENGTH_SIZE > hexString.Length)
                {
                    return null;
                }

                // Parse record length
                record.ActivityRecordLength = Convert.ToInt32(hexString.Substring(offset, RECORD_LENGTH_SIZE), 16);
                offset += RECORD_LENGTH_SIZE;

                if (offset + RECORD_DATE_SIZE > hexString.Length)
                {
                    return null;
                }

                // Parse record date
                record.ActivityRecordDate = ParseTimeReal(hexString.Substring(offset, RECORD_DATE_SIZE));
                offset += RECORD_DATE_SIZE;

                if (offset + PRESENCE_COUNTER_SIZE > hexString.Length)
                {
                    return null;
                }

                // Parse daily presence counter
                record.ActivityDailyPresenceCounter = ParseBCD(hexString.Substring(offset, PRESENCE_COUNTER_SIZE));
                offset += PRESENCE_COUNTER_SIZE;

                if (offset + DAY_DISTANCE_SIZE > hexString.Length)
                {
                    return null;
                }

                // Parse day distance
                record.ActivityDayDistance = Convert.ToInt32(hexString.Substring(offset, DAY_DISTANCE_SIZE), 16);
                offset += DAY_DISTANCE_SIZE;

                // Calculate number of changes (12-byte header, 2 bytes per change)
                int headerByteCount = 12;
                // The record length counts bytes and includes the 12 header bytes (2+2+4+2+2). For
                // example, a length of 20 gives (20 - 12) / 2 = 4 change words of 4 hex characters
                // each.
                int changeByteCount = 2;
                int numberOfChanges = (record.ActivityRecordLength - headerByteCount) / changeByteCount;
                
                // Integer division truncates toward zero. A length of 11 gives 0 changes, so the
                // record is kept with an empty list. A length of 10 gives -1, so the record is
                // dropped, with offset already past its header.
                if (numberOfChanges < 0)
                {
                    return null;
                }

                // Parse activity changes
                record.ChangeInfo = ParseActivityChangeInfos(hexString, ref offset, numberOfChanges);

                return record;
            }

            private static List<ActivityChangeInfo> ParseActivityChangeInfos(string hexString, ref int offset, int numberOfChanges)
            {
                List<ActivityChangeInfo> changes = new List<ActivityChangeInfo>();

                for (int i = 0; i < numberOfChanges; i++)
                {
                    // Stops early with a warning when the text ends before the expected count; the
                    // partial list is still returned.
                    if (offset + ACTIVITY_CHANGE_SIZE > hexString.Length)
                    {
                        Console.WriteLine($"Warning: Expected {numberOfChanges} activity changes but data ended at change {i}");
                        break;
                    }

                    ActivityChangeInfo change = ParseActivityChangeInfo(hexString.Substring(offset, ACTIVITY_CHANGE_SIZE));
                    changes.Add(change);
                    offset += ACTIVITY_CHANGE_SIZE;
                }

                // Validate that first change is at 00:00
                if (changes.Count > 0 && changes[0].TimeOfChangeMinutes != 0)
                {
                    // Only warns; the list is returned unchanged.
                    Console.WriteLine($"Warning: First activity change should be at 00:00 but is at {changes[0].TimeOfChangeMinutes} minutes");
                }

                return changes;
            }

            /// <summary>
            /// Splits the 16-bit word into a bit string, most significant bit first: bit 0 is the
            /// slot, 1 the driving status, 2 the card status, 3-4 the activity and 5-15 the minutes
            /// since midnight. For "1A58", the bits 0001101001011000 give Driver, Single, Inserted,
            /// "11" Driving and 01001011000 = 600 minutes, that is 10:00.
            /// </summary>
            private static ActivityChangeInfo ParseActivityChangeInfo(string data)
            {
                // Convert hex to binary representation
                string binaryData = Convert.ToString(Convert.ToInt32(data, 16), 2).PadLeft(16, '0');

                return new ActivityChangeInfo
                {
                    Slot = binaryData[0] == '0' ? "Driver" : "Co-Driver",
                    DrivingStatus = binaryData[1] == '0' ? "Single" : "Crew",
                    CardStatus = binaryData[2] == '0' ? "Inserted" : "Not Inserted",
                    Activity = ParseActivity(binaryData.Substring(3, 2)),
                    TimeOfChangeMinutes = Convert.ToInt32(binaryData.Substring(5), 2),
                    TimeOfChangeMinutesFormatted = FormatTimeOfChange(Convert.ToInt32(binaryData.Substring(5), 2))
                };
            }

            /// <summary>
            /// Maps two activity bits to a label. Input from ParseActivityChangeInfo is always two
            /// characters of 0 or 1, so the default branch is never reached from there.
            /// </summary>
            private static string ParseActivity(string bits)
            {
                switch (bits)
                {
                    case "00": return "Break/Rest";
                    case "01": return "Availability";
                    case "10": return "Work";
                    case "11": return "Driving";
                    default: return "Unknown";
                }
            }

            /// <summary>
            /// Treats each hex character as one decimal digit, most significant first, so "0123"
            /// gives 123. A character A-F adds 10-15 in its position, so "001A" gives 20.
            /// </summary>
            private static int ParseBCD(string bcdHex)
            {
                if (bcdHex.Length != 4)
                {
                    throw new ArgumentException("BCD input must be exactly 4 hex characters.");
                }

                int result = 0;
                for (int i = 0; i < bcdHex.Length; i++)
                {
                    result = result * 10 + Convert.ToInt32(bcdHex[i].ToString(), 16);
                }
                return result;
            }

            /// <summary>
            /// Reads eight hex characters as a big-endian count of seconds since 1970 and returns
            /// it as UTC. The result is never null despite the nullable type.
            /// </summary>
            private static DateTime? ParseTimeReal(string hexValue)
            {
                uint value = Convert.ToUInt32(hexValue, 16);
                return DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
            }

            /// <summary>
            /// Adds the minutes to today's local midnight and keeps only the clock time. So 600
            /// prints "10:00", and 1440 or more wraps past midnight: 1500 prints "01:00".
            /// </summary>
            private static string FormatTimeOfChange(int minutes)
            {
                DateTime baseTime = DateTime.Today;
                baseTime = baseTime.AddMinutes(minutes);
                return baseTime.ToString("HH:mm");
            }

            /// <summary>
            /// Returns a fixed message for null. Otherwise it prints both pointers, then each daily
            /// record in parse order, without numbering.
            /// </summary>
            public static string FormatToString(CardDriverActivity activity)
            {
                if (activity == null)
                {
                    return "No driver activity data found.";
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Driver Activity Data:");
                sb.AppendLine("===================");
                sb.AppendLine($"Oldest Day Record Pointer: {activity.ActivityPointerOldestDayRecord}");
                sb.AppendLine($"Newest Record Pointer: {activity.ActivityPointerNewestRecord}");

                foreach (var record in activity.DailyRecords)
                {
                    sb.AppendLine(FormatDailyRecordToString(record));
                }

                return sb.ToString();
            }

            private static string FormatDailyRecordToString(ActivityDailyRecord record)
            {
                StringBuilder sb = new StringBuilder();
                // The date prints in DateTime's default current-culture format.
                sb.AppendLine($@"Daily Record:
├─ Date: {record.ActivityRecordDate}
├─ Distance: {record.ActivityDayDistance} km
├─ Presence Counter: {record.ActivityDailyPresenceCounter}
└─ Activities:");

                // One five-line block per change, in the order the changes appear in the data.
                foreach (var activity in record.ChangeInfo)
                {
                    sb.AppendLine($@"├─ Time: {activity.TimeOfChangeMinutesFormatted}
├─ Type: {activity.Activity}
├─ Slot: {activity.Slot}
├─ Status: {activity.DrivingStatus}
└─ Card: {activity.CardStatus}");
                }

                return sb.ToString();
            }
        }

        public class CardDriverActivity
        {
            public int ActivityPointerOldestDayRecord { get; set; }
            public int ActivityPointerNewestRecord { get; set; }
            public List<ActivityDailyRecord> DailyRecords { get; set; } = new List<ActivityDailyRecord>();
        }

        public class ActivityDailyRecord
        {
            public int ActivityPreviousRecordLength { get; set; }
            public int ActivityRecordLength { get; set; }
            public DateTime? ActivityRecordDate { get; set; }
            public int ActivityDailyPresenceCounter { get; set; }
            public int ActivityDayDistance { get; set; }
            public List<ActivityChangeInfo> ChangeInfo { get; set; } = new List<ActivityChangeInfo>();
        }

        public class ActivityChangeInfo
        {
            public string Slot { get; set; }
            public string DrivingStatus { get; set; }
            public string CardStatus { get; set; }
            public string Activity { get; set; }
            public int TimeOfChangeMinutes { get; set; }
            public string TimeOfChangeMinutesFormatted { get; set; }
        }
}
