/*
 * Converts the events-and-faults block between raw bytes and a VUEventsFaultsData object, and
 * renders it as a text summary. Parsing passes one offset by reference through five section
 * readers in a fixed order: faults, events, overspeed control, overspeed events, then time
 * adjustments. Each section is a count byte followed by fixed-size records, built from shared
 * readers for TimeReal, FullCardNumber, Name and Address. A 128-byte signature is read last, but
 * only if enough bytes remain. Writing mirrors the same order with matching byte writers, so a
 * layout change on one side must also be made on the other. Errors are logged to the console;
 * parsing then returns null, while writing rethrows.
 */
using System;
using System.Linq;
using VUOverviewParsingUtilities;

namespace VUEventsFaultsParsingUtilities
{
    /// <summary>
    /// Parser for VU events & faults data (DDP_031)
    /// </summary>
    public static class VUEventsFaultsParser
    {
        // Size constants based on specification
        private const int EVENT_FAULT_TYPE_SIZE = 1;
        private const int EVENT_FAULT_RECORD_PURPOSE_SIZE = 1;
        /// <summary>
        /// ParseFullCardNumber uses this for its bounds check and its advance, but
        /// FullCardNumberToBytes and the 1 + 1 + 16 split are written with literals, so changing
        /// this constant alone does not change the layout.
        /// </summary>
        private const int FULL_CARD_NUMBER_SIZE = 18; // 1 + 1 + 16
        private const int SIMILAR_EVENTS_NUMBER_SIZE = 1;
        private const int SPEED_SIZE = 1;
        private const int OVERSPEED_NUMBER_SIZE = 1;
        /// <summary>
        /// ParseName checks and advances by this size, while NameToBytes builds its 1 + 35 bytes
        /// with literals, so the two must be kept in step by hand.
        /// </summary>
        private const int NAME_SIZE = 36; // Name: codePage(1) + name(35)
        /// <summary>
        /// ParseAddress checks and advances by this size; AddressToBytes writes the same 1 + 35
        /// bytes with literals.
        /// </summary>
        private const int ADDRESS_SIZE = 36; // Address: codePage(1) + address(35)

        /// <summary>
        /// Parses VU events & faults data from a byte array
        /// </summary>
        /// <param name="data">Byte array containing the VUEventsFaults data (after "76 03" header)</param>
        /// <param name="startPosition">Starting offset in the data array</param>
        /// <returns>Tuple containing the parsed VUEventsFaultsData and the new offset after parsing</returns>
        public static (VUEventsFaultsData? eventsFaultsData, int nextPosition) Parse(byte[] data, int startPosition)
        {
            // Any exception from the section readers ends in the catch below and yields (null,
            // startPosition). That includes the ArgumentException thrown when a count byte or a
            // control field runs past the end.
            try
            {
                // The minimum is compared with the bytes left after startPosition.
                if (data == null || data.Length - startPosition < GetMinimumSize())
                {
                    Console.WriteLine($"VUEventsFaultsParser.Parse: Input data is too short. Expected minimum {GetMinimumSize()} bytes, got {data?.Length - startPosition ?? 0}");
                    return (null, startPosition);
                }

                // Every section property is replaced below. Signature keeps its default of 128
                // zero bytes when the signature read is skipped.
                var eventsFaults = new VUEventsFaultsData();
                // offset is shared by reference across the readers, so the calls below must keep
                // this order: each one starts exactly where the previous one stopped.
                int offset = startPosition;

                // Parse VU Faults
                eventsFaults.VUFaultData = ParseVUFaultData(data, ref offset);

                // Parse VU Events
                eventsFaults.VUEventData = ParseVUEventData(data, ref offset);

                // Parse VU Overspeeding Control Data
                eventsFaults.VUOverSpeedingControlData = ParseVUOverSpeedingControlData(data, ref offset);

                // Parse VU Overspeeding Events
                eventsFaults.VUOverSpeedingEventData = ParseVUOverSpeedingEventData(data, ref offset);

                // Parse VU Time Adjustments
                eventsFaults.VUTimeAdjustmentData = ParseVUTimeAdjustmentData(data, ref offset);

                // Parse Signature (DDD version has 128 bytes)
                if (offset + 128 <= data.Length)
                {
                    // The signature is read only when at least 128 bytes remain. A shorter tail is
                    // left unread, and the returned offset does not include it.
                    eventsFaults.Signature = ParseSignature(data, ref offset);
                }

                // The offset is absolute within data, so a caller can continue reading the next
                // block from it.
                return (eventsFaults, offset);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUEventsFaultsParser.Parse: Error parsing VU events & faults data: {ex.Message}");
                // On failure the caller gets back the offset it passed in, so nothing counts as
                // consumed even if some sections were read.
                return (null, startPosition);
            }
        }

        /// <summary>
        /// Parses VU events & faults data from a hex string
        /// </summary>
        /// <param name="hexString">Hex string containing the VUEventsFaults data</param>
        /// <returns>Tuple containing the parsed VUEventsFaultsData and the new offset after parsing</returns>
        public static (VUEventsFaultsData? eventsFaultsData, int nextPosition) Parse(string hexString)
        {
            try
            {
                // Null and empty input both return (null, 0) before any conversion is tried.
                if (string.IsNullOrEmpty(hexString))
                {
                    Console.WriteLine("VUEventsFaultsParser.Parse: Input hex string is null or empty");
                    return (null, 0);
                }

                var data = HexStringToByteArray(hexString);
                // Starting at 2 skips the two header bytes that GetBinaryDataInDDD writes (0x76
                // 0x03), so the hex text is expected to include them. The returned offset counts
                // them too.
                return Parse(data, 2);
            }
            catch (Exception ex)
            {
                // Reached when the text holds a non-hex pair, because Convert.ToByte throws
                // FormatException; Parse(byte[]) handles its own errors and does not throw here.
                Console.WriteLine($"VUEventsFaultsParser.Parse: Error converting hex string: {ex.Message}");
                return (null, 0);
            }
        }

        /// <summary>
        /// Converts VU events & faults data to byte format
        /// </summary>
        /// <param name="eventsFaults">The VUEventsFaultsData to convert to bytes</param>
        /// <returns>Byte array representation of the VU events & faults data</returns>
        public static byte[] ToBytes(VUEventsFaultsData eventsFaults)
        {
            // Unlike Parse, a null argument throws instead of returning null, and the catch below
            // rethrows after logging.
            if (eventsFaults == null)
            {
                throw new ArgumentNullException("eventsFaults");
            }

            var result = new System.Collections.Generic.List<byte>();

            // Sections are appended in the order the parser reads them. Each count byte comes from
            // the stored NoOf field, not from the list length, so the two must agree for the
            // output to parse back into the same records.
            try
            {
                // Add VU Faults
                result.AddRange(VUFaultDataToBytes(eventsFaults.VUFaultData));
                
                // Add VU Events
                result.AddRange(VUEventDataToBytes(eventsFaults.VUEventData));
                
                // Add VU Overspeeding Control Data
                result.AddRange(VUOverSpeedingControlDataToBytes(eventsFaults.VUOverSpeedingControlData));
                
                // Add VU Overspeeding Events
                result.AddRange(VUOverSpeedingEventDataToBytes(eventsFaults.VUOverSpeedingEventData));
                
                // Add VU Time Adjustments
                result.AddRange(VUTimeAdjustmentDataToBytes(eventsFaults.VUTimeAdjustmentData));
                
                // Add Signature (DDD version has 128 bytes)
                if (eventsFaults.Signature != null && eventsFaults.Signature.Length == 128)
                {
                    // Only a signature of exactly 128 bytes is copied. Null or any other length is
                    // replaced by 128 zero bytes, so the output always ends with exactly 128
                    // signature bytes.
                    result.AddRange(eventsFaults.Signature);
                }
                else
                {
                    result.AddRange(new byte[128]);
                }

                // With every list empty, the result is 1 + 1 + 9 + 1 + 1 + 128 = 141 bytes.
                return result.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUEventsFaultsParser.ToBytes: Error converting to bytes: {ex.Message}");
                // A bare throw rethrows the original exception with its stack trace after it has
                // been logged.
                throw;
            }
        }

        /// <summary>
        /// Gets the binary data in DDD format for export to DDD files
        /// </summary>
        /// <param name="eventsFaults">The VUEventsFaultsData to convert to DDD binary format</param>
        /// <returns>Byte array in DDD format</returns>
        public static byte[] GetBinaryDataInDDD(VUEventsFaultsData eventsFaults)
        {
            // Prepends the two header bytes that Parse(string) skips, so converting this output to
            // hex and parsing it starts at the first count byte. A null argument throws from
            // ToBytes.
            var result = new System.Collections.Generic.List<byte>();
            
            // Add DDP file header: 0x76, 0x03 (VUEventsFaults type)
            result.AddRange(new byte[] { 0x76, 0x03 });
            
            // Add VU events & faults data
            result.AddRange(ToBytes(eventsFaults));
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU fault data to byte format
        /// </summary>
        private static byte[] VUFaultDataToBytes(VUFaultData faultData)
        {
            var result = new System.Collections.Generic.List<byte>();
            // The count byte is written as stored; the records that follow are written whatever
            // their number.
            result.Add(faultData.NoOfVUFaults);
            
            // Each fault record is a fixed 82 bytes, so this section is 1 + 82 × record count
            // bytes long; for 3 records, that is 247.
            foreach (var faultRecord in faultData.VUFaultRecords)
            {
                result.AddRange(VUFaultRecordToBytes(faultRecord));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU fault record to byte format
        /// </summary>
        private static byte[] VUFaultRecordToBytes(VUFaultRecord record)
        {
            var result = new System.Collections.Generic.List<byte>();
            // Enum values are narrowed to one byte each, matching the single-byte casts in
            // ParseVUFaultRecord.
            result.Add((byte)record.FaultType);
            result.Add((byte)record.FaultRecordPurpose);
            // Record layout is 1 + 1 + 4 + 4 + 4 × 18 = 82 bytes, with the four card numbers in
            // the same slot order the parser reads.
            result.AddRange(TimeRealToBytes(record.FaultBeginTime));
            result.AddRange(TimeRealToBytes(record.FaultEndTime));
            result.AddRange(FullCardNumberToBytes(record.CardNumberDriverSlotBegin));
            result.AddRange(FullCardNumberToBytes(record.CardNumberCodriverSlotBegin));
            result.AddRange(FullCardNumberToBytes(record.CardNumberDriverSlotEnd));
            result.AddRange(FullCardNumberToBytes(record.CardNumberCodriverSlotEnd));
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU event data to byte format
        /// </summary>
        private static byte[] VUEventDataToBytes(VUEventData eventData)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add(eventData.NoOfVUEvents);
            
            // Event records are 83 bytes each, so this section is 1 + 83 × record count bytes
            // long.
            foreach (var eventRecord in eventData.VUEventRecords)
            {
                result.AddRange(VUEventRecordToBytes(eventRecord));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU event record to byte format
        /// </summary>
        private static byte[] VUEventRecordToBytes(VUEventRecord record)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add((byte)record.EventType);
            result.Add((byte)record.EventRecordPurpose);
            // Same layout as a fault record, plus a trailing SimilarEventsNumber byte: 1 + 1 + 4 +
            // 4 + 4 × 18 + 1 = 83 bytes.
            result.AddRange(TimeRealToBytes(record.EventBeginTime));
            result.AddRange(TimeRealToBytes(record.EventEndTime));
            result.AddRange(FullCardNumberToBytes(record.CardNumberDriverSlotBegin));
            result.AddRange(FullCardNumberToBytes(record.CardNumberCodriverSlotBegin));
            result.AddRange(FullCardNumberToBytes(record.CardNumberDriverSlotEnd));
            result.AddRange(FullCardNumberToBytes(record.CardNumberCodriverSlotEnd));
            result.Add(record.SimilarEventsNumber);
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU overspeeding control data to byte format
        /// </summary>
        private static byte[] VUOverSpeedingControlDataToBytes(VUOverSpeedingControlData controlData)
        {
            var result = new System.Collections.Generic.List<byte>();
            // This section has no count byte and is always 4 + 4 + 1 = 9 bytes.
            result.AddRange(TimeRealToBytes(controlData.LastOverspeedControlTime));
            result.AddRange(TimeRealToBytes(controlData.FirstOverspeedSince));
            result.Add(controlData.NumberOfOverspeedSince);
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU overspeeding event data to byte format
        /// </summary>
        private static byte[] VUOverSpeedingEventDataToBytes(VUOverSpeedingEventData overspeedData)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add(overspeedData.NoOfVUOverSpeedingEvents);
            
            // Overspeed records are 31 bytes each, so this section is 1 + 31 × record count bytes
            // long.
            foreach (var overspeedRecord in overspeedData.VUOverSpeedingEventRecords)
            {
                result.AddRange(VUOverSpeedingEventRecordToBytes(overspeedRecord));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU overspeeding event record to byte format
        /// </summary>
        private static byte[] VUOverSpeedingEventRecordToBytes(VUOverSpeedingEventRecord record)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add((byte)record.EventType);
            result.Add((byte)record.EventRecordPurpose);
            // Layout is 1 + 1 + 4 + 4 + 1 + 1 + 18 + 1 = 31 bytes, with only one card number,
            // unlike fault and event records.
            result.AddRange(TimeRealToBytes(record.EventBeginTime));
            result.AddRange(TimeRealToBytes(record.EventEndTime));
            result.Add(record.MaxSpeedValue);
            result.Add(record.AverageSpeedValue);
            result.AddRange(FullCardNumberToBytes(record.CardNumberDriverSlotBegin));
            result.Add(record.SimilarEventsNumber);
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU time adjustment data to byte format
        /// </summary>
        private static byte[] VUTimeAdjustmentDataToBytes(VUTimeAdjustmentData timeAdjustmentData)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add(timeAdjustmentData.NoOfVUTimeAdjRecords);
            
            // Time adjustment records are 98 bytes each, so this section is 1 + 98 × record count
            // bytes long.
            foreach (var timeAdjustment in timeAdjustmentData.VUTimeAdjustmentRecords)
            {
                result.AddRange(VUTimeAdjustmentRecordToBytes(timeAdjustment));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts VU time adjustment record to byte format
        /// </summary>
        private static byte[] VUTimeAdjustmentRecordToBytes(VUTimeAdjustmentRecord record)
        {
            var result = new System.Collections.Generic.List<byte>();
            // Layout is 4 + 4 + 36 + 36 + 18 = 98 bytes: two times, workshop name, address and
            // card.
            result.AddRange(TimeRealToBytes(record.OldTimeValue));
            result.AddRange(TimeRealToBytes(record.NewTimeValue));
            result.AddRange(NameToBytes(record.WorkshopName));
            result.AddRange(AddressToBytes(record.WorkshopAddress));
            result.AddRange(FullCardNumberToBytes(record.WorkshopCardNumber));
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts DateTime to TimeReal format (4 bytes)
        /// </summary>
        private static byte[] TimeRealToBytes(DateTime dateTime)
        {
            // Values produced by the parser are UTC; for a Local or Unspecified DateTime,
            // DateTimeOffset applies the machine's local offset before conversion. Example:
            // 1970-01-02 00:00:00 UTC is 86400 = 0x00015180, written big-endian as 00 01 51 80.
            if (dateTime == DateTime.MinValue || dateTime.Year < 1970)
            {
                // The parser turns both 00 00 00 00 and FF FF FF FF into 1970-01-01 UTC, which
                // then converts to 0 here, so either stored form is written back as four zero
                // bytes.
                return new byte[4]; // Return zeros for invalid/empty dates
            }
            
            // Convert to Unix timestamp (seconds since 1970-01-01)
            uint unixTimestamp = (uint)new DateTimeOffset(dateTime).ToUnixTimeSeconds();
            
            // Convert to big-endian byte array
            return new byte[]
            {
                (byte)((unixTimestamp >> 24) & 0xFF),
                (byte)((unixTimestamp >> 16) & 0xFF),
                (byte)((unixTimestamp >> 8) & 0xFF),
                (byte)(unixTimestamp & 0xFF)
            };
        }

        /// <summary>
        /// Converts FullCardNumber to 18-byte format
        /// </summary>
        private static byte[] FullCardNumberToBytes(FullCardNumber cardNumber)
        {
            var result = new System.Collections.Generic.List<byte>();
            // The two header bytes are copied as stored; only the number text is converted and
            // sized.
            result.Add(cardNumber.CardType);
            result.Add(cardNumber.CardIssuingMemberState);
            
            // Pad card number to 16 characters
            var cardNumberString = cardNumber.CardNumber ?? string.Empty;
            // Encoding.ASCII turns each non-ASCII character into '?', so the byte count equals the
            // character count. A 20-character number keeps its first 16 bytes; a 14-character one
            // gets two 0x00 bytes appended.
            var cardNumberBytes = System.Text.Encoding.ASCII.GetBytes(cardNumberString);
            
            if (cardNumberBytes.Length >= 16)
            {
                result.AddRange(cardNumberBytes.Take(16));
            }
            else
            {
                result.AddRange(cardNumberBytes);
                // Pad with zeros
                result.AddRange(new byte[16 - cardNumberBytes.Length]);
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts Name to 36-byte format
        /// </summary>
        private static byte[] NameToBytes(Name name)
        {
            var result = new System.Collections.Generic.List<byte>();
            // CodePage is written back unchanged, but the text is always encoded as ASCII whatever
            // its value.
            result.Add(name.CodePage);
            
            // Pad name to 35 characters
            var nameString = name.Value ?? string.Empty;
            // Text is cut to 35 bytes or padded with spaces (0x20), not zeros as for card numbers.
            // ParseName trims spaces and zeros, so the padding disappears on read.
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(nameString);
            
            if (nameBytes.Length >= 35)
            {
                result.AddRange(nameBytes.Take(35));
            }
            else
            {
                result.AddRange(nameBytes);
                // Pad with spaces
                result.AddRange(Enumerable.Repeat((byte)0x20, 35 - nameBytes.Length));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Converts Address to 36-byte format
        /// </summary>
        private static byte[] AddressToBytes(Address address)
        {
            var result = new System.Collections.Generic.List<byte>();
            result.Add(address.CodePage);
            
            // Pad address to 35 characters
            var addressString = address.Value ?? string.Empty;
            // Same 1 + 35 layout, ASCII encoding and space padding as NameToBytes; ParseAddress
            // reads it back with the same trimming.
            var addressBytes = System.Text.Encoding.ASCII.GetBytes(addressString);
            
            if (addressBytes.Length >= 35)
            {
                result.AddRange(addressBytes.Take(35));
            }
            else
            {
                result.AddRange(addressBytes);
                // Pad with spaces
                result.AddRange(Enumerable.Repeat((byte)0x20, 35 - addressBytes.Length));
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Reads the count byte, then that many 82-byte fault records. A failed record fails the
        /// whole parse, so the following sections are never read from inside it.
        /// </summary>
        private static VUFaultData ParseVUFaultData(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
                throw new ArgumentException($"Not enough bytes for number of VU faults at offset {offset}");

            var noOfVUFaults = data[offset];
            offset += 1;

            var vuFaultData = new VUFaultData
            {
                NoOfVUFaults = noOfVUFaults,
                VUFaultRecords = new System.Collections.Generic.List<VUFaultRecord>()
            };

            for (int i = 0; i < noOfVUFaults; i++)
            {
                var record = ParseVUFaultRecord(data, ref offset);
                if (record != null)
                {
                    vuFaultData.VUFaultRecords.Add(record);
                }
                else
                {
                    // The offset stays wherever the failed record stopped, possibly partway
                    // through it, so the following sections cannot be read from there.
                    throw new ArgumentException($"Failed to parse fault record {i + 1} at offset {offset}");
                }

                if (data[offset] == 0x76 && data[offset] == 0x73)
                {
                    Console.WriteLine($"Warning: Failed to parse fault record {i + 1} at offset {offset}");
                    break;
                }
            }

            return vuFaultData;
        }

        /// <summary>
        /// Object initializer members are evaluated in the order written, so the offset advances
        /// field by field. Reading past the end throws IndexOutOfRangeException or
        /// ArgumentException; both are caught below.
        /// </summary>
        private static VUFaultRecord? ParseVUFaultRecord(byte[] data, ref int offset)
        {
            try
            {
                return new VUFaultRecord
                {
                    FaultType = (EventFaultType)data[offset++],
                    FaultRecordPurpose = (EventFaultRecordPurpose)data[offset++],
                    FaultBeginTime = ParseTimeReal(data, ref offset),
                    FaultEndTime = ParseTimeReal(data, ref offset),
                    CardNumberDriverSlotBegin = ParseFullCardNumber(data, ref offset),
                    CardNumberCodriverSlotBegin = ParseFullCardNumber(data, ref offset),
                    CardNumberDriverSlotEnd = ParseFullCardNumber(data, ref offset),
                    CardNumberCodriverSlotEnd = ParseFullCardNumber(data, ref offset)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing VUFaultRecord at offset {offset}: {ex.Message}");
                // Returning null tells the section loop to fail the parse; the exception itself
                // does not propagate.
                return null;
            }
        }

        /// <summary>
        /// Same count-then-records pattern as the fault section, using 83-byte event records and
        /// failing the parse at the first record that cannot be read.
        /// </summary>
        private static VUEventData ParseVUEventData(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
                throw new ArgumentException($"Not enough bytes for number of VU events at offset {offset}");

            var noOfVUEvents = data[offset];
            offset += 1;

            var vuEventData = new VUEventData
            {
                NoOfVUEvents = noOfVUEvents,
                VUEventRecords = new System.Collections.Generic.List<VUEventRecord>()
            };

            for (int i = 0; i < noOfVUEvents; i++)
            {
                var record = ParseVUEventRecord(data, ref offset);
                if (record != null)
                {
                    vuEventData.VUEventRecords.Add(record);
                }
                else
                {
                    throw new ArgumentException($"Failed to parse event record {i + 1} at offset {offset}");
                }
            }

            return vuEventData;
        }

        /// <summary>
        /// Reads the fault-record layout, then one more byte for SimilarEventsNumber.
        /// </summary>
        private static VUEventRecord? ParseVUEventRecord(byte[] data, ref int offset)
        {
            try
            {
                return new VUEventRecord
                {
                    EventType = (EventFaultType)data[offset++],
                    EventRecordPurpose = (EventFaultRecordPurpose)data[offset++],
                    EventBeginTime = ParseTimeReal(data, ref offset),
                    EventEndTime = ParseTimeReal(data, ref offset),
                    CardNumberDriverSlotBegin = ParseFullCardNumber(data, ref offset),
                    CardNumberCodriverSlotBegin = ParseFullCardNumber(data, ref offset),
                    CardNumberDriverSlotEnd = ParseFullCardNumber(data, ref offset),
                    CardNumberCodriverSlotEnd = ParseFullCardNumber(data, ref offset),
                    SimilarEventsNumber = data[offset++]
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing VUEventRecord at offset {offset}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Always consumes exactly 9 bytes and has no count byte. Each field is bounds-checked
        /// before it is read, so a short buffer throws ArgumentException, which reaches the catch
        /// in Parse.
        /// </summary>
        private static VUOverSpeedingControlData ParseVUOverSpeedingControlData(byte[] data, ref int offset)
        {
            var controlData = new VUOverSpeedingControlData();

            // Ensure we have enough bytes for each field of the control data (4 + 4 + 1)
            if (offset + 4 > data.Length)
                throw new ArgumentException($"Not enough bytes for LastOverspeedControlTime at offset {offset}");

            controlData.LastOverspeedControlTime = ParseTimeReal(data, ref offset);

            if (offset + 4 > data.Length)
                throw new ArgumentException($"Not enough bytes for FirstOverspeedSince at offset {offset}");

            controlData.FirstOverspeedSince = ParseTimeReal(data, ref offset);

            if (offset >= data.Length)
                throw new ArgumentException($"Not enough bytes for NumberOfOverspeedSince at offset {offset}");

            controlData.NumberOfOverspeedSince = data[offset++];
            
            return controlData;
        }

        /// <summary>
        /// A count byte, then 31-byte records; a failing record fails the parse as in the other
        /// sections.
        /// </summary>
        private static VUOverSpeedingEventData ParseVUOverSpeedingEventData(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
                throw new ArgumentException($"Not enough bytes for number of overspeed events at offset {offset}");

            var noOfVUOverSpeedingEvents = data[offset];
            offset += 1;

            var vuOverSpeedingEventData = new VUOverSpeedingEventData
            {
                NoOfVUOverSpeedingEvents = noOfVUOverSpeedingEvents,
                VUOverSpeedingEventRecords = new System.Collections.Generic.List<VUOverSpeedingEventRecord>()
            };

            for (int i = 0; i < noOfVUOverSpeedingEvents; i++)
            {
                var record = ParseVUOverSpeedingEventRecord(data, ref offset);
                if (record != null)
                {
                    vuOverSpeedingEventData.VUOverSpeedingEventRecords.Add(record);
                }
                else
                {
                    throw new ArgumentException($"Failed to parse overspeed event record {i + 1} at offset {offset}");
                }
            }

            return vuOverSpeedingEventData;
        }

        /// <summary>
        /// Only the driver-slot begin card is stored, and both speed values are single raw bytes.
        /// </summary>
        private static VUOverSpeedingEventRecord? ParseVUOverSpeedingEventRecord(byte[] data, ref int offset)
        {
            try
            {
                return new VUOverSpeedingEventRecord
                {
                    EventType = (EventFaultType)data[offset++],
                    EventRecordPurpose = (EventFaultRecordPurpose)data[offset++],
                    EventBeginTime = ParseTimeReal(data, ref offset),
                    EventEndTime = ParseTimeReal(data, ref offset),
                    MaxSpeedValue = data[offset++],
                    AverageSpeedValue = data[offset++],
                    CardNumberDriverSlotBegin = ParseFullCardNumber(data, ref offset),
                    SimilarEventsNumber = data[offset++]
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing VUOverSpeedingEventRecord at offset {offset}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A count byte, then 98-byte records, each made of two TimeReal values, a Name, an Address
        /// and a card number.
        /// </summary>
        private static VUTimeAdjustmentData ParseVUTimeAdjustmentData(byte[] data, ref int offset)
        {
            if (offset >= data.Length)
                throw new ArgumentException($"Not enough bytes for number of time adjustment records at offset {offset}");

            var noOfVUTimeAdjRecords = data[offset];
            offset += 1;

            var vuTimeAdjustmentData = new VUTimeAdjustmentData
            {
                NoOfVUTimeAdjRecords = noOfVUTimeAdjRecords,
                VUTimeAdjustmentRecords = new System.Collections.Generic.List<VUTimeAdjustmentRecord>()
            };

            for (int i = 0; i < noOfVUTimeAdjRecords; i++)
            {
                var record = ParseVUTimeAdjustmentRecord(data, ref offset);
                if (record != null)
                {
                    vuTimeAdjustmentData.VUTimeAdjustmentRecords.Add(record);
                }
                else
                {
                    throw new ArgumentException($"Failed to parse time adjustment record {i + 1} at offset {offset}");
                }
            }

            return vuTimeAdjustmentData;
        }

        /// <summary>
        /// Any short read inside the Name, Address or card readers throws ArgumentException, which
        /// the catch below turns into null.
        /// </summary>
        private static VUTimeAdjustmentRecord? ParseVUTimeAdjustmentRecord(byte[] data, ref int offset)
        {
            try
            {
                return new VUTimeAdjustmentRecord
                {
                    OldTimeValue = ParseTimeReal(data, ref offset),
                    NewTimeValue = ParseTimeReal(data, ref offset),
                    WorkshopName = ParseName(data, ref offset),
                    WorkshopAddress = ParseAddress(data, ref offset),
                    WorkshopCardNumber = ParseFullCardNumber(data, ref offset)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error parsing VUTimeAdjustmentRecord at offset {offset}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads a big-endian unsigned 32-bit count of seconds since 1970-01-01 UTC. Example: bytes
        /// 00 01 51 80 give 86400, that is 1970-01-02 00:00:00 UTC.
        /// </summary>
        private static DateTime ParseTimeReal(byte[] data, ref int offset)
        {
            // TimeReal is 4 bytes representing seconds since 1970-01-01 00:00:00 UTC
            if (offset + 4 > data.Length)
                throw new ArgumentException($"Not enough bytes for TimeReal at offset {offset}");

            // The shifts are done in int, so a top byte of 0x80 or more gives a negative int. The
            // cast to uint reinterprets it as the intended value in the default unchecked context.
            uint timeValue = (uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
            // The offset moves past the field before the special-value check, so placeholder
            // values still consume their four bytes.
            offset += 4;

            // Handle edge cases where timestamp might be 0 or invalid
            if (timeValue == 0 || timeValue == 0xFFFFFFFF)
            {
                // Return a default date (1970-01-01) instead of throwing exception
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }

            // Convert the Unix timestamp to a UTC DateTime
            return DateTimeOffset.FromUnixTimeSeconds(timeValue).UtcDateTime;
        }

        /// <summary>
        /// The whole 18 bytes are bounds-checked once at the start, so none of the reads below can
        /// run past the end.
        /// </summary>
        private static FullCardNumber ParseFullCardNumber(byte[] data, ref int offset)
        {
            // FullCardNumber is 18 bytes: 1 byte CardType + 1 byte CardIssuingMemberState + 16 bytes CardNumber
            if (offset + FULL_CARD_NUMBER_SIZE > data.Length)
                throw new ArgumentException($"Not enough bytes for FullCardNumber at offset {offset}");

            var cardNumber = new FullCardNumber();

            // Byte 1: CardType
            cardNumber.CardType = data[offset];
            offset += 1;

            // Byte 2: CardIssuingMemberState
            cardNumber.CardIssuingMemberState = data[offset];
            offset += 1;

            // Bytes 3-18: CardNumber (16 bytes)
            var cardNumberBytes = new byte[16];
            // This copy is used only for the padding test; the text is decoded straight from data.
            // ASCII decoding turns bytes above 0x7F, including 0xFF, into '?', which is why '?' is
            // in the trim set. A '?' inside the number is kept; only leading and trailing ones are
            // removed.
            Array.Copy(data, offset, cardNumberBytes, 0, 16);

            // Check if the CardNumber bytes are all padding characters (0xFF, 0x00, or 0x3F)
            if (cardNumberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
            {
                cardNumber.CardNumber = ""; // Empty CardNumber when padding
            }
            else
            {
                // Extract the card number from the fixed-size field (trim padding characters at both ends)
                cardNumber.CardNumber = System.Text.Encoding.ASCII.GetString(data, offset, 16).Trim('\0', ' ', 'ÿ', '?');
            }
            // Both branches advance by 16, so the full 18 bytes are always consumed.
            offset += 16;

            return cardNumber;
        }

        /// <summary>
        /// CodePage is stored but not used for decoding. The 35 text bytes are decoded as ASCII, so
        /// bytes above 0x7F become '?', and zeros and spaces are trimmed from both ends.
        /// </summary>
        private static Name ParseName(byte[] data, ref int offset)
        {
            // Name is 36 bytes: 1 byte codepage + 35 bytes name
            if (offset + NAME_SIZE > data.Length)
                throw new ArgumentException($"Not enough bytes for Name at offset {offset}");

            var name = new Name
            {
                CodePage = data[offset],
                Value = System.Text.Encoding.ASCII.GetString(data, offset + 1, 35).Trim('\0', ' ')
            };
            
            offset += NAME_SIZE;
            return name;
        }

        /// <summary>
        /// Same 1 + 35 layout, ASCII decoding and trimming as ParseName.
        /// </summary>
        private static Address ParseAddress(byte[] data, ref int offset)
        {
            // Address is 36 bytes: 1 byte codepage + 35 bytes address
            if (offset + ADDRESS_SIZE > data.Length)
                throw new ArgumentException($"Not enough bytes for Address at offset {offset}");

            var address = new Address
            {
                CodePage = data[offset],
                Value = System.Text.Encoding.ASCII.GetString(data, offset + 1, 35).Trim('\0', ' ')
            };
            
            offset += ADDRESS_SIZE;
            return address;
        }

        /// <summary>
        /// Copies the signature into a new array, so later changes to data do not affect the stored
        /// signature.
        /// </summary>
        private static byte[] ParseSignature(byte[] data, ref int offset)
        {
            // Signature is 128 bytes for DDD version
            if (offset + 128 > data.Length)
                throw new ArgumentException($"Not enough bytes for signature at offset {offset}");

            var signature = new byte[128];
            Array.Copy(data, offset, signature, 0, 128);
            offset += 128;

            return signature;
        }

        /// <summary>
        /// Spaces and dashes are removed, so both "76 03" and "76-03" forms are accepted. An odd
        /// length gets a leading zero, so "ABC" becomes "0ABC" and yields 0x0A 0xBC. A non-hex pair
        /// makes Convert.ToByte throw FormatException.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            hex = hex.Replace(" ", "").Replace("-", "");
            
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }

            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Only Parse(byte[]) uses this value, comparing it with the bytes left after startPosition.
        /// </summary>
        private static int GetMinimumSize()
        {
            // Minimum size for a meaningful VUEventsFaults block: 1 + 1 + 9 + 1 + 1 with every list
            // empty, without the optional signature
            return 13;
        }

        /// <summary>
        /// Formats VU events & faults data for display
        /// </summary>
        /// <param name="eventsFaults">The VUEventsFaults data to format</param>
        /// <returns>Formatted string representation</returns>
        public static string FormatToString(VUEventsFaultsData eventsFaults)
        {
            // A null argument returns this fixed message instead of throwing.
            if (eventsFaults == null)
                return "No VU events & faults data found.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("VU Events & Faults Data (DDP_031):");
            sb.AppendLine("===================================");
            
            // The header counts come from the NoOf fields, while the detail sections below loop
            // over the parsed lists, which Parse fills to those counts.
            sb.AppendLine($"├─ VU Faults: {eventsFaults.VUFaultData.NoOfVUFaults}");
            sb.AppendLine($"├─ VU Events: {eventsFaults.VUEventData.NoOfVUEvents}");
            sb.AppendLine($"├─ Overspeed Events: {eventsFaults.VUOverSpeedingEventData.NoOfVUOverSpeedingEvents}");
            sb.AppendLine($"├─ Time Adjustments: {eventsFaults.VUTimeAdjustmentData.NoOfVUTimeAdjRecords}");
            // Dates use a fixed 24-hour pattern with no zone marker. Parsed values are UTC, and a
            // zero or FF FF FF FF TimeReal shows as 1970-01-01 00:00:00.
            sb.AppendLine($"├─ Last Overspeed Control: {eventsFaults.VUOverSpeedingControlData.LastOverspeedControlTime:yyyy-MM-dd HH:mm:ss}");
            // This prints the array length, which is 128 both for a parsed signature and for the
            // default zero-filled one.
            sb.AppendLine($"└─ Signature: {eventsFaults.Signature.Length} bytes");

            if (eventsFaults.VUFaultData.VUFaultRecords.Count > 0)
            {
                sb.AppendLine("\nVU Fault Records:");
                for (int i = 0; i < eventsFaults.VUFaultData.VUFaultRecords.Count; i++)
                {
                    var record = eventsFaults.VUFaultData.VUFaultRecords[i];
                    // Fault entries show type, purpose and times only; the four card numbers are
                    // not printed.
                    sb.AppendLine($"  {i + 1}. Type: {record.FaultType}, Purpose: {record.FaultRecordPurpose}");
                    sb.AppendLine($"     Begin: {record.FaultBeginTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     End: {record.FaultEndTime:yyyy-MM-dd HH:mm:ss}");
                }
            }

            if (eventsFaults.VUEventData.VUEventRecords.Count > 0)
            {
                sb.AppendLine("\nVU Event Records:");
                for (int i = 0; i < eventsFaults.VUEventData.VUEventRecords.Count; i++)
                {
                    var record = eventsFaults.VUEventData.VUEventRecords[i];
                    sb.AppendLine($"  {i + 1}. Type: {record.EventType}, Purpose: {record.EventRecordPurpose}");
                    sb.AppendLine($"     Begin: {record.EventBeginTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     End: {record.EventEndTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     Similar Events: {record.SimilarEventsNumber}");
                }
            }

            if (eventsFaults.VUOverSpeedingEventData.VUOverSpeedingEventRecords.Count > 0)
            {
                sb.AppendLine("\nOverspeed Event Records:");
                for (int i = 0; i < eventsFaults.VUOverSpeedingEventData.VUOverSpeedingEventRecords.Count; i++)
                {
                    var record = eventsFaults.VUOverSpeedingEventData.VUOverSpeedingEventRecords[i];
                    // Shows each raw speed byte labelled as km/h. Purpose, card number and
                    // SimilarEventsNumber are not printed for overspeed records.
                    sb.AppendLine($"  {i + 1}. Type: {record.EventType}");
                    sb.AppendLine($"     Begin: {record.EventBeginTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     End: {record.EventEndTime:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     Max Speed: {record.MaxSpeedValue} km/h");
                    sb.AppendLine($"     Average Speed: {record.AverageSpeedValue} km/h");
                }
            }

            if (eventsFaults.VUTimeAdjustmentData.VUTimeAdjustmentRecords.Count > 0)
            {
                sb.AppendLine("\nTime Adjustment Records:");
                for (int i = 0; i < eventsFaults.VUTimeAdjustmentData.VUTimeAdjustmentRecords.Count; i++)
                {
                    var record = eventsFaults.VUTimeAdjustmentData.VUTimeAdjustmentRecords[i];
                    // The workshop card number is not printed; name and address show their trimmed
                    // text.
                    sb.AppendLine($"  {i + 1}. Workshop: {record.WorkshopName.Value}");
                    sb.AppendLine($"     Old Time: {record.OldTimeValue:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     New Time: {record.NewTimeValue:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"     Address: {record.WorkshopAddress.Value}");
                }
            }

            return sb.ToString();
        }
    }
}
