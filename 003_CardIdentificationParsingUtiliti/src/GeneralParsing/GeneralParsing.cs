/*
 * Gathers stateless helpers used by the card parsers and the tools around them. They cover a JSON
 * converter for byte arrays, conversion of hex text to bytes, characters and UTC times, and
 * decoding of fixed-width IA5 text fields. There are also writers that dump any object as indented
 * JSON, and a function that extracts the last status-word character from a response text. Hex
 * inputs are expected to have an even number of digits. The helpers throw on malformed input
 * rather than returning a fallback.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GeneralParsing
{
    /// <summary>
    /// Reads a byte array from JSON null (giving an empty array), from a base64 string, or from an
    /// array of numbers. It always writes the numeric-array form, so base64 input comes back out as
    /// an array.
    /// </summary>
    public class ByteArrayAsIntArrayConverter : JsonConverter<byte[]>
    {
        public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return Array.Empty<byte>();
            }
            
            if (reader.TokenType == JsonTokenType.String)
            {
                string? base64String = reader.GetString();
                if (string.IsNullOrEmpty(base64String))
                {
                    return Array.Empty<byte>();
                }
                
                return Convert.FromBase64String(base64String);
            }

            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray or String token, got {reader.TokenType}");
            }

            // Tokens other than numbers inside the array are skipped; GetByte throws for numbers
            // outside 0 to 255 or with a fraction.
            var bytes = new List<byte>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }

                if (reader.TokenType == JsonTokenType.Number)
                {
                    bytes.Add(reader.GetByte());
                }
            }

            return bytes.ToArray();
        }

        public override void Write(Utf8JsonWriter writer, byte[]? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (byte b in value)
            {
                writer.WriteNumberValue(b);
            }
            writer.WriteEndArray();
        }
    }

    public class SmartCardFileMetadata
    {
        public ushort FileId { get; set; }
        public uint MaxLength { get; set; }
    }

    public static class GeneralParsingUtilities
    {
        /// <summary>
        /// Rejects any byte above 127 with FormatException before decoding, then trims NUL and
        /// space from both ends only, so padding between words is kept.
        /// </summary>
        public static string ValidateAndParseIA5String(byte[] bytes, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (bytes[offset + i] > 127)
                {
                    throw new FormatException($"Invalid IA5String character at position {offset + i}");
                }
            }

            return System.Text.Encoding.ASCII.GetString(bytes, offset, length).Trim('\0', ' ');
        }

        /// <summary>
        /// Reads the hex text as one big-endian count of seconds since the Unix epoch; for example,
        /// "0000003C" is 60 and gives 00:01:00 UTC on the epoch day. The result is never null
        /// despite the nullable return type; invalid hex or an out-of-range count throws.
        /// </summary>
        public static DateTime? parseUnixTimestamp(string hexTimestamp)
        {
            // Step 1: Convert hex to decimal (Unix epoch time in seconds)
            long unixTimestamp = Convert.ToInt64(hexTimestamp, 16);

            // Step 2: Convert to date
            DateTime date = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;

            // Step 3: Return date
            return date;
        }

        /// <summary>
        /// Each pair of hex digits becomes one char with that code value, so "4142" gives "AB"; an
        /// odd length makes the final Substring throw.
        /// </summary>
        public static string convertHexToAscii(string hex)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < hex.Length; i += 2)
            {
                int hexVal = Convert.ToInt32(hex.Substring(i, 2), 16);
                result.Append((char)hexVal);
            }

            return result.ToString();
        }

        /// <summary>
        /// Same conversion as parseUnixTimestamp, but formatted without the time of day: "00015180"
        /// is 86400 seconds and gives "02.01.1970".
        /// </summary>
        public static string convertHexToDate(string hex)
        {
            // Step 1: Convert hex to decimal (Unix epoch time in seconds)
            long unixTimestamp = Convert.ToInt64(hex, 16);

            // Step 2: Convert to date
            DateTime date = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;

            // Step 3: Return formatted date
            return date.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// Serializes with indentation, echoes the JSON to the console, creates the parent
        /// directory when the path has one, and overwrites any existing file.
        /// </summary>
        public static void writeClassAsJSONToFile<T>(T obj, string filePath)
        {
            string jsonString = string.Empty;
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
            };

            jsonString = JsonSerializer.Serialize(obj, options);
            Console.WriteLine(jsonString);


            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(filePath, jsonString);
        }

        public static void writeClassAsJSONToConsole<T>(T obj)
        {
            string jsonString = string.Empty;
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
            };

            jsonString = JsonSerializer.Serialize(obj, options);
            Console.WriteLine(jsonString);
        }

        /// <summary>
        /// Removes every control character anywhere in the string, not only at the ends, then trims
        /// surrounding whitespace. Null and empty input are returned unchanged.
        /// </summary>
        public static string cleanString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Remove all control characters (ASCII 0-31 and 127)
            var cleaned = new string(input.Where(c => !char.IsControl(c)).ToArray());

            // Trim any trailing whitespace
            return cleaned.Trim();
        }

        /// <summary>
        /// Builds dumps\ plus a folder named from the local time to the second, so two calls within
        /// the same second share one folder.
        /// </summary>
        public static string generateJsonFilePath(string p_fileName)
        {
            return Path.Combine("dumps\\" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), p_fileName);
        }

        /// <summary>
        /// Hyphens and spaces are stripped first, so "0A-1B 2C" gives 0x0A, 0x1B, 0x2C. The length
        /// is halved with integer division, so a trailing odd digit is ignored.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Remove any spaces or hyphens from the hex string
            hex = hex.Replace("-", "").Replace(" ", "");

            // Create a byte array with half the length of the hex string
            byte[] bytes = new byte[hex.Length / 2];

            // Convert each pair of hex characters to a byte
            for (int i = 0; i < bytes.Length; i++)
            {
                // Convert two hex characters to one byte
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// The argument checks throw before any decoding, including for a zero length.
        /// </summary>
        public static string ParseIA5String(byte[] bytes, int offset, int length)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (offset + length > bytes.Length)
                throw new ArgumentException("Invalid offset or length");

            // Handle common empty value indicators first
            byte[] fieldBytes = new byte[length];
            // The field is copied only to test it as a whole: when every byte is 0xFF, 0x00 or
            // '?', the result is empty. This test runs before the ASCII check below, which lets
            // the 0xFF padding through, so trailing 0xFF after text is skipped by the loop below.
            Array.Copy(bytes, offset, fieldBytes, 0, length);

            // Check for empty field indicators
            if (fieldBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
                return "";

            var result = new StringBuilder(length);
            bool foundNonSpace = false;

            // First validate all bytes are valid ASCII (0-127) or the 0xFF padding
            for (int i = 0; i < length; i++)
            {
                if (bytes[offset + i] > 127 && bytes[offset + i] != 0xFF) // MAX_ASCII_VALUE
                {
                    throw new FormatException($"Invalid IA5String byte at position {i}: 0x{bytes[offset + i]:X2}");
                }
            }

            // Parse from right to left
            for (int i = length - 1; i >= 0; i--)
            {
                // Walking from the end lets trailing NUL, space and '?' bytes be skipped until the
                // first content byte. After that every byte is kept, so padding at the start or
                // inside the text survives. For example, the bytes "AB ?" followed by NUL give
                // "AB".
                byte currentByte = bytes[offset + i];

                // Skip trailing empty characters while we haven't found any content yet
                if (!foundNonSpace)
                {
                    // Check for various possible empty character encodings
                    if (currentByte == 0x00 || // NULL
                        currentByte == 0x20 || // SPACE
                        currentByte == 0xFF || // All bits set (common in smart cards)
                        currentByte == 0x3F) // '?' character (instead of 0xFF in IA5 encoding)
                        continue;
                }

                foundNonSpace = true;

                // Handle any control characters or invalid characters
                if (currentByte < 0x20 && currentByte != 0x00)
                {
                    // Replace control characters with '?'
                    currentByte = 0x3F;
                }

                // Control bytes 0x01 to 0x1F that appear after the content starts have already
                // been turned into '?', while NUL is kept. Inserting at position 0 restores the
                // original left-to-right order.
                result.Insert(0, (char)currentByte);
            }

            return result.ToString();
        }

        /// <summary>
        /// Finds the first "SW: ", trims whitespace and then trailing spaces and closing braces,
        /// and returns the last remaining character; "... SW: 9000}" gives '0'. Returns null for
        /// blank input, a missing marker, or nothing after the marker.
        /// </summary>
        public static char? GetLastCharOfSW(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // Find the index of "SW: "
            int swIndex = input.IndexOf("SW: ");
            if (swIndex == -1)
                return null;

            // Get everything after "SW: "
            string afterSW = input.Substring(swIndex + 4).Trim();

            // Remove any trailing '}' characters
            afterSW = afterSW.TrimEnd(' ', '}');

            return afterSW.Length > 0 ? (char?)afterSW[^1] : null;
        }
    }
}
