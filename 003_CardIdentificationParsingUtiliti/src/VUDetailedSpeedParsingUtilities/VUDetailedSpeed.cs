/*
 * Reads a section made of a two-byte big-endian block count, then that many 64-byte blocks (a
 * four-byte TimeReal start time plus 60 one-byte speeds), then an optional 128-byte signature, and
 * returns the result together with the offset just past the bytes consumed. The hex-string entry
 * point decodes the text and hands the bytes to the byte-array parser starting at offset 2. Errors
 * are written to the console and turned into a null result with the starting offset, so callers
 * must check for null. FormatToString reads the parsed blocks back to build a text summary, and
 * the data classes below hold what the parser fills in.
 */
using System.Text;
using System.Text.Json.Serialization;
using GeneralParsing;

namespace VUDetailedSpeedParsingUtilities
{
    /// <summary>
    /// VU Detailed Speed Parser based on DDP_032 ASN.1 Data Dictionary
    /// </summary>
    public static class VUDetailedSpeedParser
    {
        // Constants from DDP_032 specification
        private const int SPEED_SIZE = 1;               // Speed is indicated by 1 byte per second
        /// <summary>
        /// Each block always carries exactly this many speed bytes; the formatter also multiplies
        /// the parsed block count by it to report total measurements.
        /// </summary>
        private const int SPEEDS_PER_SECOND_COUNT = 60;  // 60 seconds per block
        /// <summary>
        /// Checked against the remaining bytes before each block is read, so a truncated block ends
        /// the loop instead of failing partway; the formatter also uses it to estimate data size.
        /// </summary>
        private const int SPEED_BLOCK_SIZE = 64;         // 4 (TimeReal) + 60 (speeds)
        
        /// <summary>
        /// Parse VU detailed speed data from binary data (byte array)
        /// </summary>
        public static (VUDetailedSpeedData detailedSpeedData, int nextPosition) Parse(byte[] data, int startPosition)
        {
            // Any exception from the section parser, such as fewer than two bytes left for the
            // block count at startPosition, is caught below and reported as a null result.
            try
            {
                // Validate input
                if (data == null || data.Length < GetMinimumSize())
                {
                    // The minimum-size check looks at the whole array length, not the bytes left
                    // after startPosition, so an array of 200 bytes passes it even when startPosition
                    // is 150.
                    Console.WriteLine($"VUDetailedSpeedParser.Parse: Input data is too short. Expected minimum {GetMinimumSize()} bytes, got {data?.Length ?? 0}");
                    // Returning startPosition unchanged tells the caller that nothing was consumed.
                    return (null, startPosition);
                }
                
                var detailedSpeed = new VUDetailedSpeedData();
                var offset = startPosition;
                
                // Parse VU Detailed Speed Data (DDP_032)
                detailedSpeed.vuDetailedSpeedData = ParseVUDetailedSpeedData(data, ref offset);
                
                // Parse Signature (128 bytes) if there's enough data
                if (offset + 128 <= data.Length)
                {
                    // When fewer than 128 bytes remain after the blocks, Signature keeps the
                    // default 128-byte array created by VUDetailedSpeedData.
                    detailedSpeed.Signature = ParseSignature(data, ref offset);
                }
                
                // The offset now points just past the last block or the signature, so the caller
                // can continue with whatever follows.
                return (detailedSpeed, offset);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUDetailedSpeedParser.Parse: Error parsing VU detailed speed data: {ex.Message}");
                return (null, startPosition);
            }
        }
        
        /// <summary>
        /// Parse VU detailed speed data from hex string
        /// </summary>
        public static (VUDetailedSpeedData detailedSpeedData, int nextPosition) Parse(string hexString)
        {
            try
            {
                if (string.IsNullOrEmpty(hexString))
                {
                    Console.WriteLine("VUDetailedSpeedParser.Parse: Input hex string is null or empty");
                    // Failures on this path report offset 0 rather than a position in the data.
                    return (null, 0);
                }
                
                // Non-hex characters make Convert.ToByte throw, which the catch below reports as a
                // conversion error.
                var data = HexStringToByteArray(hexString);
                // Parsing starts at index 2, so the first two decoded bytes are skipped and the
                // block count comes from bytes 2 and 3; the returned offset is relative to the
                // decoded array.
                return Parse(data, 2);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"VUDetailedSpeedParser.Parse: Error converting hex string: {ex.Message}");
                return (null, 0);
            }
        }
        
        /// <summary>
        /// NoOfSpeedBlocks keeps the declared count even when the loop stops early, so it can be
        /// larger than the number of blocks actually added to the list.
        /// </summary>
        private static VUDetailedSpeedDataSection ParseVUDetailedSpeedData(byte[] data, ref int offset)
        {
            // Number of Speed Blocks (2 bytes)
            if (offset + 2 > data.Length) 
                throw new ArgumentException($"Not enough bytes for number of speed blocks at offset {offset}");
                
            // Big-endian: bytes 0x01 0x2C give 256 + 44 = 300 blocks.
            ushort numSpeedBlocks = (ushort)((data[offset] << 8) | data[offset + 1]);
            offset += 2;
            
            var section = new VUDetailedSpeedDataSection
            {
                NoOfSpeedBlocks = numSpeedBlocks,
                VUDetailedSpeedBlocks = new List<VUDetailedSpeedBlock>()
            };
            
            Console.WriteLine($"VUDetailedSpeedParser: Parsing {numSpeedBlocks} speed blocks");
            
            // Parse speed blocks
            for (int i = 0; i < numSpeedBlocks; i++)
            {
                // Breaking here keeps the blocks already parsed and leaves offset at the start of
                // the incomplete block, so the signature check in Parse then begins from that
                // position.
                if (offset + SPEED_BLOCK_SIZE > data.Length)
                {
                    Console.WriteLine($"Warning: Not enough bytes for speed block {i + 1} at offset {offset}. Expected {SPEED_BLOCK_SIZE} bytes, have {data.Length - offset}");
                    break;
                }
                
                var block = ParseVUDetailedSpeedBlock(data, ref offset);
                if (block != null)
                {
                    section.VUDetailedSpeedBlocks.Add(block);
                }
                else
                {
                    // A null block only comes from the block parser's catch, and by then offset
                    // may already have moved past part of the block.
                    Console.WriteLine($"Warning: Failed to parse speed block {i + 1} at offset {offset}");
                    break;
                }
                
                // Progress indicator for large files
                if (i > 0 && i % 1000 == 0)
                {
                    // The i > 0 test skips the first block, so the message appears at blocks 1000,
                    // 2000 and so on.
                    Console.WriteLine($"VUDetailedSpeedParser: Processed {i}/{numSpeedBlocks} speed blocks...");
                }
            }
            
            Console.WriteLine($"VUDetailedSpeedParser: Successfully parsed {section.VUDetailedSpeedBlocks.Count}/{numSpeedBlocks} speed blocks");
            return section;
        }
        
        /// <summary>
        /// Reads 4 + 60 bytes in order and advances the shared offset as it goes; on failure it
        /// returns null without rewinding the offset.
        /// </summary>
        private static VUDetailedSpeedBlock ParseVUDetailedSpeedBlock(byte[] data, ref int offset)
        {
            try
            {
                var block = new VUDetailedSpeedBlock();
                
                // Speed Block Begin Date (TimeReal, 4 bytes)
                block.SpeedBlockBeginDate = ParseTimeReal(data, ref offset);
                
                // Speeds (SpeedPerSecond, 60 bytes - one per second)
                block.SpeedsPerSecond = new byte[SPEEDS_PER_SECOND_COUNT];
                for (int i = 0; i < SPEEDS_PER_SECOND_COUNT; i++)
                {
                    if (offset >= data.Length)
                        throw new ArgumentException($"Not enough bytes for speed value {i} at offset {offset}");
                        
                    // The post-increment stores the byte and moves the offset in one step, so
                    // after the loop the offset sits exactly 60 bytes past the timestamp.
                    block.SpeedsPerSecond[i] = data[offset++];
                }
                
                return block;
            }
            catch (Exception ex)
            {
                // Logging here and returning null lets the caller decide to stop the loop instead
                // of aborting the whole parse.
                Console.WriteLine($"Error parsing VUDetailedSpeedBlock at offset {offset}: {ex.Message}");
                return null;
            }
        }
        
        // Helper methods for parsing specific types according to DDP_032
        
        private static DateTime ParseTimeReal(byte[] data, ref int offset)
        {
            if (offset + 4 > data.Length)
                throw new ArgumentException($"Not enough bytes for TimeReal at offset {offset}");
                
            // Big-endian 32-bit unsigned value: bytes 00 00 0E 10 give 3600, which becomes
            // 1970-01-01 01:00:00 UTC.
            uint timeValue = ((uint)data[offset] << 24) | 
                            ((uint)data[offset + 1] << 16) | 
                            ((uint)data[offset + 2] << 8) | 
                            data[offset + 3];
            // The offset moves before the sentinel check, so even an unavailable time consumes its
            // four bytes.
            offset += 4;
            
            // TimeReal is seconds since January 1, 1970 (Unix timestamp)
            if (timeValue == 0 || timeValue == uint.MaxValue)
            {
                // 0 or MaxValue indicates "not available" per specification
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            
            // The value is unsigned and widens to a long, so FromUnixTimeSeconds accepts every
            // non-sentinel value, up to early 2106.
            return DateTimeOffset.FromUnixTimeSeconds(timeValue).UtcDateTime;
        }
        
        private static byte[] ParseSignature(byte[] data, ref int offset)
        {
            if (offset + 128 > data.Length)
                throw new ArgumentException($"Not enough bytes for signature at offset {offset}");
                
            byte[] signature = new byte[128];
            // The signature is copied into its own array, so later changes to the input buffer do
            // not affect it.
            Array.Copy(data, offset, signature, 0, 128);
            offset += 128;
            
            return signature;
        }
        
        private static byte[] HexStringToByteArray(string hex)
        {
            // Only spaces and dashes are stripped, so "0A-1B 2C" becomes "0A1B2C" and three bytes;
            // other separators such as colons reach Convert.ToByte and throw.
            hex = hex.Replace(" ", "").Replace("-", "");
            if (hex.Length % 2 != 0)
            {
                // Padding at the front shifts every pair: "ABC" becomes "0ABC" and decodes to
                // 0x0A, 0xBC.
                hex = "0" + hex; // Pad with leading zero if odd length
            }
            
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                // Convert.ToByte with base 16 accepts both upper- and lowercase digits.
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            
            return data;
        }
        
        private static int GetMinimumSize()
        {
            // Minimum size: 2 (header) + 128 (signature) = 130 bytes
            return 2 + 128;
        }
        
        /// <summary>
        /// Format detailed speed data into a readable string
        /// </summary>
        public static string FormatToString(VUDetailedSpeedData detailedSpeed)
        {
            if (detailedSpeed == null)
                return "No VU detailed speed data found.";
                
            var sb = new StringBuilder();
            
            sb.AppendLine("VU Detailed Speed Data (DDP_032):");
            sb.AppendLine("=================================");
            
            // This line shows the declared count, while the next two lines use the number of
            // blocks actually parsed, so the figures can disagree after a truncated read.
            sb.AppendLine($"├─ Speed Blocks: {detailedSpeed.vuDetailedSpeedData.NoOfSpeedBlocks}");
            // With three parsed blocks this reports 3 × 60 = 180 measurements.
            sb.AppendLine($"├─ Total Speed Measurements: {detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count * SPEEDS_PER_SECOND_COUNT:N0}");
            sb.AppendLine($"├─ Data Size: ~{detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count * SPEED_BLOCK_SIZE:N0} bytes");
            // This reports the array length, which is 128 whether or not a signature was read,
            // because the default array has that size.
            sb.AppendLine($"└─ Signature: {detailedSpeed.Signature.Length} bytes");
            
            // Show speed block summary
            if (detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count > 0)
            {
                sb.AppendLine("\nSample Speed Blocks:");
                // Only the first three blocks are detailed; the rest are summarized by count
                // below.
                var sampleCount = Math.Min(3, detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count);
                
                for (int i = 0; i < sampleCount; i++)
                {
                    var block = detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks[i];
                    sb.AppendLine($"  Block {i + 1}: {block.SpeedBlockBeginDate:yyyy-MM-dd HH:mm:ss}");
                    
                    var speeds = block.SpeedsPerSecond;
                    var maxSpeed = speeds.Max();
                    // The average ignores stationary seconds: a block with speeds 50 and 70 and 58
                    // zeros reports 60.0, and an all-zero block reports 0.
                    var avgSpeed = speeds.Where(s => s > 0).Any() ? speeds.Where(s => s > 0).Select(s => (double)s).Average() : 0;
                    var movingSeconds = speeds.Count(s => s > 0);
                    
                    sb.AppendLine($"    ├─ Max Speed: {maxSpeed} km/h");
                    sb.AppendLine($"    ├─ Avg Speed: {avgSpeed:F1} km/h (non-zero values)");
                    sb.AppendLine($"    ├─ Moving Seconds: {movingSeconds}/60");
                    sb.AppendLine($"    └─ First 10 speeds: {string.Join(", ", speeds.Take(10).Select(s => $"{s}"))}");
                }
                
                if (detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count > sampleCount)
                {
                    sb.AppendLine($"  ... and {detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count - sampleCount} more blocks");
                }
                
                // Overall statistics
                sb.AppendLine("\nOverall Statistics:");
                // Flattens every block's speeds and keeps only non-zero seconds, so all statistics
                // below describe moving time only.
                var allSpeeds = detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks
                    .SelectMany(b => b.SpeedsPerSecond)
                    .Where(s => s > 0)
                    .ToList();
                
                if (allSpeeds.Count > 0)
                {
                    sb.AppendLine($"  ├─ Total Moving Seconds: {allSpeeds.Count:N0}");
                    sb.AppendLine($"  ├─ Overall Max Speed: {allSpeeds.Max()} km/h");
                    sb.AppendLine($"  ├─ Overall Average Speed: {allSpeeds.Select(s => (double)s).Average():F1} km/h");
                    
                    // Speed distribution
                    sb.AppendLine("  └─ Speed Distribution:");
                    
                    // Because zeros were filtered out above, the "0-30 km/h" bucket counts only
                    // speeds from 1 to 30.
                    var speedRanges = new[]
                    {
                        ("0-30 km/h", allSpeeds.Count(s => s <= 30)),
                        ("31-60 km/h", allSpeeds.Count(s => s > 30 && s <= 60)),
                        ("61-90 km/h", allSpeeds.Count(s => s > 60 && s <= 90)),
                        ("91-120 km/h", allSpeeds.Count(s => s > 90 && s <= 120)),
                        (">120 km/h", allSpeeds.Count(s => s > 120))
                    };
                    
                    foreach (var (range, count) in speedRanges)
                    {
                        // Empty ranges are omitted from the distribution.
                        if (count > 0)
                        {
                            // Percentages are shares of moving seconds: 150 of 600 gives 25.0%.
                            var percentage = (double)count * 100 / allSpeeds.Count;
                            sb.AppendLine($"      {range}: {count:N0} ({percentage:F1}%)");
                        }
                    }
                }
                else
                {
                    sb.AppendLine("  └─ No movement detected (all speeds are 0)");
                }
                
                // Show time range
                if (detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Count > 1)
                {
                    var firstBlock = detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.First();
                    var lastBlock = detailedSpeed.vuDetailedSpeedData.VUDetailedSpeedBlocks.Last();
                    // Measured from the first block's start to the last block's start, so the
                    // final minute is not included: 08:00 to 10:30 reports 2.5 hours.
                    var duration = lastBlock.SpeedBlockBeginDate - firstBlock.SpeedBlockBeginDate;
                    
                    sb.AppendLine($"\nTime Coverage:");
                    sb.AppendLine($"  ├─ First Block: {firstBlock.SpeedBlockBeginDate:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"  ├─ Last Block: {lastBlock.SpeedBlockBeginDate:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine($"  └─ Total Duration: {duration.TotalHours:F1} hours");
                }
            }
            
            return sb.ToString();
        }
    }
    
    /// <summary>
    /// Container for VU Detailed Speed data based on DDP_032
    /// </summary>
    public class VUDetailedSpeedData
    {
        /// <summary>
        /// VU Detailed Speed Data section (VuDetailedSpeedData)
        /// </summary>
        public VUDetailedSpeedDataSection vuDetailedSpeedData { get; set; } = new VUDetailedSpeedDataSection();
        
        /// <summary>
        /// Signature of the above data (128 bytes)
        /// </summary>
        public byte[] Signature { get; set; } = new byte[128]; // 128 bytes signature
    }
    
    /// <summary>
    /// VU Detailed Speed Data section (VuDetailedSpeedData type)
    /// </summary>
    public class VUDetailedSpeedDataSection
    {
        /// <summary>
        /// Number of Speed Blocks (2 bytes)
        /// </summary>
        public ushort NoOfSpeedBlocks { get; set; }
        
        /// <summary>
        /// Speed blocks containing speed data
        /// </summary>
        public List<VUDetailedSpeedBlock> VUDetailedSpeedBlocks { get; set; } = new List<VUDetailedSpeedBlock>();
    }
    
    /// <summary>
    /// Detailed speed for one minute (maximum 60 values - one per second) - VuDetailedSpeedBlock type
    /// </summary>
    public class VUDetailedSpeedBlock
    {
        /// <summary>
        /// Date and time of speed block begin (TimeReal, 4 bytes)
        /// </summary>
        public DateTime SpeedBlockBeginDate { get; set; }

        /// <summary>
        /// Average speeds for each second (60 bytes, one per second)
        /// [JsonConverter(typeof(ByteArrayAsIntArrayConverter))] makes the json output easier for those who will need to edit it.
        /// Each byte represents speed in km/h for that second (0-255 km/h)
        /// </summary>
        [JsonConverter(typeof(ByteArrayAsIntArrayConverter))]
        public byte[] SpeedsPerSecond { get; set; } = new byte[60]; // 60 speed values (one per second)
        
        /// <summary>
        /// Helper method to get speed at specific second (0-59)
        /// </summary>
        public byte GetSpeedAtSecond(int second)
        {
            // Rejects indexes outside 0 to 59, even if SpeedsPerSecond has been replaced with an
            // array of another length.
            if (second < 0 || second >= 60)
                throw new ArgumentOutOfRangeException(nameof(second), "Second must be between 0 and 59");
            return SpeedsPerSecond[second];
        }
        
        /// <summary>
        /// Get maximum speed in this block
        /// </summary>
        public byte MaxSpeedInBlock => SpeedsPerSecond.Max();
        
        /// <summary>
        /// Get average speed in this block (excluding zeros)
        /// </summary>
        public double AverageSpeedInBlock
        {
            get
            {
                // Zero speeds are excluded, matching the per-block average shown by
                // FormatToString.
                var nonZeroSpeeds = SpeedsPerSecond.Where(s => s > 0);
                // Returns 0 instead of letting Average throw on an empty sequence when the vehicle
                // never moved in this block.
                return nonZeroSpeeds.Any() ? nonZeroSpeeds.Select(s => (double)s).Average() : 0;
            }
        }
        
        /// <summary>
        /// Get number of seconds with movement in this block
        /// </summary>
        public int MovingSecondsInBlock => SpeedsPerSecond.Count(s => s > 0);
        
        /// <summary>
        /// Check if vehicle was moving during this block
        /// </summary>
        public bool VehicleWasMoving => SpeedsPerSecond.Any(s => s > 0);
    }
}
