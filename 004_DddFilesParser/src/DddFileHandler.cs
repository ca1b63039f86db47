/*
 * Converts between tachograph download files and a dictionary of hex strings, and turns card
 * blocks into a JSON-ready object. Input bytes, from a .ddd path or a base64 string, are read as a
 * chain of five-byte headers, each followed by a payload. Every payload becomes an uppercase hex
 * string keyed by its file ID, with a _DS suffix for signature blocks. ReadFile then hands each
 * data block to a parser chosen by file ID, fills a DddOutput and writes it beside the input as
 * JSON. The two writer methods do the reverse, writing blocks in key order with the same
 * big-endian headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

using ApplicationIdentificationParsingUtilties;
using CardDrivingLicenceInformationParsingUtilities;
using CardIdentificationParsingUtilities;
using ControlActivityParsingUtilities;
using DriverActivityUtilities;
using eventsRecordsParsingUtilties;
using FaultRecordsParsingUtilities;
using PlacesParsingUtilities;
using SpecificConditionsParsingUtilities;
using VehiclesUsedParsingUtilities;


public class DddFileHandler
{
    /// <summary>
    /// Bytes before each payload: a two-byte file ID, a one-byte block type and a two-byte payload
    /// length.
    /// </summary>
    private const int HEADER_SIZE = 5;
    private const string ESM_DDD_FOLDER = "card";

    /// <summary>
    /// Base64 content takes priority, so when both arguments are given the path is ignored. Every
    /// failure is rethrown wrapped in one exception with the same message prefix, so callers catch
    /// a single type; this includes the argument check and a missing file. The dictionary maps keys
    /// like 0x0501 to payload hex and 0x0501_DS to the matching signature hex.
    /// </summary>
    public Dictionary<string, string> ReadRawData(string filePathWithName, string base64EncodedFileContent = null)
    {
        var rawData = new Dictionary<string, string>();

        try
        {
            // Validate input parameters
            if (string.IsNullOrEmpty(filePathWithName) && string.IsNullOrEmpty(base64EncodedFileContent))
            {
                throw new ArgumentException("Either file path or base64 encoded content must be provided");
            }

            // If base64 content is provided, decode and read from it
            if (!string.IsNullOrEmpty(base64EncodedFileContent))
            {
                byte[] decodedBytes;

                try
                {
                    decodedBytes = System.Convert.FromBase64String(base64EncodedFileContent);
                }
                catch (FormatException ex)
                {
                    throw new Exception($"Invalid base64 format: {ex.Message}", ex);
                }

                using (MemoryStream ms = new MemoryStream(decodedBytes))
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    ProcessDddData(reader, ms, rawData);
                }
            }
            // If file path is provided, read from file
            else if (!string.IsNullOrEmpty(filePathWithName))
            {
                // Validate file exists and has correct extension
                filePathWithName = FindDDDFile(filePathWithName);
                // The path becomes absolute only after the existence check. The extension test
                // ignores case, so .DDD passes.
                string fullPath = Path.GetFullPath(filePathWithName);

                if (!fullPath.EndsWith(".ddd", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Only .ddd files can be read");
                }

                filePathWithName = fullPath;

                using FileStream stream = new FileStream(filePathWithName, FileMode.Open, FileAccess.Read);
                using BinaryReader reader = new BinaryReader(stream);
                ProcessDddData(reader, stream, rawData);
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Error reading DDD data: {ex.Message}", ex);
        }

        return rawData;
    }

    // Extract the common processing logic to avoid duplication
    private void ProcessDddData(BinaryReader reader, System.IO.Stream stream, Dictionary<string, string> rawData)
    {
        // Parses blocks back to back until the stream ends. Trailing bytes shorter than a header
        // are ignored without error, and any nonzero block type is stored as a signature. A file
        // ID seen twice keeps only its last payload. Example: header bytes 05 01 00 00 11 give
        // file ID 0x0501, type 0 and length 17, so the next 17 bytes are stored as 34 hex
        // characters under 0x0501.
        while (stream.Position < stream.Length)
        {
            long blockStartPosition = stream.Position;

            if (stream.Length - stream.Position < HEADER_SIZE)
            {
                break;
            }

            ushort fileId = ReadBigEndianUInt16(reader);
            byte blockType = reader.ReadByte();
            ushort length = ReadBigEndianUInt16(reader);

            // Bound-check the declared payload length against remaining bytes
            // so a corrupted DDD file can't trigger a runaway allocation.
            if (length > stream.Length - stream.Position)
            {
                throw new System.IO.InvalidDataException(
                    $"DDD block at position {blockStartPosition} declares length {length} but only {stream.Length - stream.Position} bytes remain");
            }

            byte[] data = reader.ReadBytes(length);
            // BitConverter.ToString yields uppercase pairs joined by dashes. Removing the dashes
            // gives the compact form that StringToByteArray reads back. A zero-length payload
            // becomes an empty string.
            string dataHexString = BitConverter.ToString(data).Replace("-", "");

            // X4 pads to four uppercase digits, giving 0x050C rather than 0x50c. ReadFile strips
            // the 0x to match its switch cases.
            string fileIdKey = $"0x{fileId:X4}";

            if (blockType == 0)
            {
                rawData[fileIdKey] = dataHexString;
            }
            else
            {
                rawData[$"{fileIdKey}_DS"] = dataHexString;
            }
        }
    }

    /// <summary>
    /// Never throws: errors go to the console and whatever was filled so far is returned. If
    /// reading fails, Raw_Data stays empty and no JSON is written. If a parser throws, the
    /// remaining blocks are skipped and no JSON is written either.
    /// </summary>
    public DddOutput ReadFile(string filePath)
    {
        DddOutput result = new DddOutput();

        try
        {
            var rawData = ReadRawData(filePath);
            result.Raw_Data = rawData;

            // Only data blocks are parsed, and signatures stay in Raw_Data alone. IDs with no case
            // in the switch are kept raw and otherwise ignored.
            foreach (var kvp in rawData.Where(x => !x.Key.EndsWith("_DS")))
            {
                ParseAndAddToOutput(kvp.Key.Replace("0x", ""), kvp.Value, result);
            }
            
            // Create JSON file with same name but .json extension
            string jsonPath = Path.ChangeExtension(filePath, ".json");
            // Overwrites any existing file of the same base name; for example, card.ddd gives
            // card.json in the same folder.
            SaveToJsonFile(result, jsonPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading file: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Routes one block to its parser by the four-digit ID. List results are cast to object. A null
    /// list result becomes an empty list, so the JSON shows [] instead of dropping the field.
    /// </summary>
    private void ParseAndAddToOutput(string efId, string hexString, DddOutput output)
    {
        switch (efId)
        {
            case "0501":
                // Driver application identification parsing
                output.EF_Application_Identification = ApplicationIdentificationParsingUtilties.DriverApplicationIdentificationParser.Parse(hexString);
                break;
            // Block 0520 is parsed twice from the same hex, once as card identification and once
            // as holder identification, and both results are stored together.
            case "0520":
                // Driver card identification parsing
                var cardIdentification = CardIdentificationParsingUtilities.CardIdentificationParser.Parse(hexString, true);
                var driverIdentification = CardIdentificationParsingUtilities.DriverCardHolderIdentificationParser.Parse(hexString);
                output.EF_Identification = new EF_Identification
                {
                    CardIdentification = cardIdentification,
                    DriverCardHolderIdentification = driverIdentification
                };
                break;
            case "0521":
                // Driving license parsing
                output.EF_Driving_Licence_Info = CardDrivingLicenceInformationParsingUtilities.CardDrivingLicenceInformationParser.Parse(hexString);
                break;
            case "0502":
                // Events data parsing
                output.EF_Events_Data = eventsRecordsParsingUtilties.EventRecordsParser.Parse(hexString)?.Select(x => (object)x).ToList() ?? (new List<object> { });
                break;
            case "0503":
                // Faults data parsing
                output.EF_Faults_Data = FaultRecordsParsingUtilities.FaultRecordsParser.Parse(hexString)?.Select(x => (object)x).ToList() ?? (new List<object> { });
                break;
            case "0504":
                // Driver Activity Data
                output.EF_Driver_Activity_Data = DriverActivityUtilities.DriverActivityParser.Parse(hexString);
                break;
            case "0505":
                // Vehicles Used parsing
                output.EF_Vehicles_Used = VehiclesUsedParsingUtilities.VehiclesUsedParser.Parse(hexString);
                break;
            case "0506":
                // Places data
                output.EF_Places = PlacesParsingUtilities.PlacesParser.Parse(hexString);
                break;
            case "0508":
                // Control Activity Data
                output.EF_Control_Activity_Data = ControlActivityParsingUtilities.ControlActivityDataParser.Parse(hexString);
                break;
            case "0522":
                // Specific Conditions
                output.EF_Specific_Conditions = SpecificConditionsParsingUtilities.SpecificConditionsParser.Parse(hexString)?.Select(x => (object)x).ToList() ?? (new List<object> { });
                break;
        }
    }

    /// <summary>
    /// Only checks that the file exists; the path is returned unchanged.
    /// </summary>
    private string FindDDDFile(string filePathWithName)
    {
        if (!System.IO.File.Exists(filePathWithName))
        {
            throw new FileNotFoundException("File not found");
        }

        return filePathWithName;
    }



    /// <summary>
    /// CreateNew throws if outputPath already exists, so an existing file is never overwritten.
    /// Entries with empty values are skipped, so zero-length blocks read earlier are not written
    /// back.
    /// </summary>
    public void CreateDddFileFromCardData(string outputPath, Dictionary<string, string> rawData)
    {
        using (FileStream fs = new FileStream(outputPath, FileMode.CreateNew))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
            // Each file ID's data block is written before its signature, because 0x0501 sorts
            // ahead of 0x0501_DS, and groups follow key order. For example, keys 0x0502_DS, 0x0501
            // and 0x0502 are written as 0x0501, 0x0502, 0x0502_DS.
            foreach (var kvp in rawData.Where(x => !string.IsNullOrEmpty(x.Value))
                    .OrderBy(x => x.Key)
                    .GroupBy(x => x.Key.Split('_')[0])
                    .OrderBy(x => x.Key)
                    .SelectMany(x => x.OrderBy(y => y.Key)))
            {
                bool isSignature = kvp.Key.EndsWith("_DS");
                // Keys must look like 0xHHHH with an optional suffix after an underscore; a key
                // without valid hex throws FormatException.
                ushort fileId = Convert.ToUInt16(kvp.Key.Split('_')[0].Replace("0x", ""), 16);

                byte[] bytes = StringToByteArray(kvp.Value);

                Console.WriteLine($"Writing to DDD: FileID=0x{fileId:X4}, Type={(isSignature ? "Signature" : "Data")}, Length={bytes.Length}");

                // The length field is the decoded byte count, half the hex string's length.
                WriteHeader(writer, fileId, isSignature ? (byte)1 : (byte)0, (ushort)bytes.Length);

                writer.Write(bytes);
            }
        }
    }

    /// <summary>
    /// Writes the five-byte header big-endian whatever the machine's byte order, mirroring
    /// ReadBigEndianUInt16. Example: file ID 0x0501 with length 300 (0x012C) produces 05 01, then
    /// the type byte, then 01 2C.
    /// </summary>
    private void WriteHeader(BinaryWriter writer, ushort fileId, byte blockType, ushort length)
    {
        byte[] fileIdBytes = BitConverter.GetBytes(fileId);
        byte[] lengthBytes = BitConverter.GetBytes(length);

        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(fileIdBytes);
            Array.Reverse(lengthBytes);
        }

        writer.Write(fileIdBytes);
        writer.Write(blockType);
        writer.Write(lengthBytes);
    }

    /// <summary>
    /// Uses the same block order and header format as CreateDddFileFromCardData, but returns the
    /// bytes instead of writing a file.
    /// </summary>
    public byte[] GenerateDddContentInMemory(Dictionary<string, string> rawData)
    {
        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(ms))
        {
            foreach (var kvp in rawData.Where(x => !string.IsNullOrEmpty(x.Value))
                        .OrderBy(x => x.Key)
                        .GroupBy(x => x.Key.Split('_')[0])
                        .OrderBy(x => x.Key)
                        .SelectMany(x => x.OrderBy(y => y.Key)))
            {
                bool isSignature = kvp.Key.EndsWith("_DS");
                ushort fileId = Convert.ToUInt16(kvp.Key.Split('_')[0].Replace("0x", ""), 16);

                byte[] bytes = StringToByteArray(kvp.Value);

                // Logs each block's full hex content to the console.
                Console.WriteLine($"Writing to DDD (Memory): FileID=0x{fileId:X4}, Type={(isSignature ? "Signature" : "Data")}, Length={bytes.Length}, Content={kvp.Value}");

                WriteHeader(writer, fileId, isSignature ? (byte)1 : (byte)0, (ushort)bytes.Length);
                writer.Write(bytes);
            }

            return ms.ToArray();
        }
    }

    /// <summary>
    /// Null properties are left out. The list properties start as empty lists, so they always
    /// appear.
    /// </summary>
    private void SaveToJsonFile(DddOutput output, string filePath)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        string json = JsonSerializer.Serialize(output, options);
        System.IO.File.WriteAllText(filePath, json);

        Console.WriteLine($"JSON file created: {filePath}");
    }

    /// <summary>
    /// Reads two bytes as a big-endian value; for example, bytes 01 2C give 0x012C = 300.
    /// ProcessDddData checks that five bytes remain before calling this, so every read gets two
    /// bytes.
    /// </summary>
    private ushort ReadBigEndianUInt16(BinaryReader reader)
    {
        byte[] bytes = reader.ReadBytes(2);

        // Convert from big endian
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt16(bytes, 0);
    }
    /// <summary>
    /// Accepts compact hex or hex separated by dashes or spaces, such as ProcessDddData's output.
    /// Example: 0A1B gives bytes 0x0A and 0x1B. An odd-length string loses its last character, and
    /// a non-hex pair throws FormatException.
    /// </summary>
    static byte[] StringToByteArray(string hex)
    {
        hex = hex.Replace("-", "").Replace(" ", "");
        byte[] bytes = new byte[hex.Length / 2];

        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }

        return bytes;
    }


    /// <summary>
    /// JSON-ready result for one card file. JSON names come from the attributes, except Source,
    /// which is written under its own name.
    /// </summary>
    public class DddOutput
    {
        [JsonPropertyName("eF_Application_Identification")]
        public object EF_Application_Identification { get; set; }

        [JsonPropertyName("eF_Identification")]
        public EF_Identification EF_Identification { get; set; }

        [JsonPropertyName("eF_Driving_Licence_Info")]
        public object EF_Driving_Licence_Info { get; set; }

        [JsonPropertyName("eF_Driver_Activity_Data")]
        public object EF_Driver_Activity_Data { get; set; }

        [JsonPropertyName("eF_Vehicles_Used")]
        public object EF_Vehicles_Used { get; set; }

        [JsonPropertyName("eF_Places")]
        public object EF_Places { get; set; }

        [JsonPropertyName("eF_Control_Activity_Data")]
        public object EF_Control_Activity_Data { get; set; }

        /// <summary>
        /// Fixed default; ReadFile never changes it.
        /// </summary>
        public string Source { get; set; } = "DriverCard";

        [JsonPropertyName("eF_Events_Data")]
        public List<object> EF_Events_Data { get; set; } = new List<object>();

        [JsonPropertyName("eF_Faults_Data")]
        public List<object> EF_Faults_Data { get; set; } = new List<object>();

        [JsonPropertyName("eF_Specific_Conditions")]
        public List<object> EF_Specific_Conditions { get; set; } = new List<object>();

        /// <summary>
        /// Every block from the file, signatures included, as returned by ReadRawData.
        /// </summary>
        [JsonPropertyName("raw_Data")]
        public Dictionary<string, string> Raw_Data { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Holds the two parses of block 0520.
    /// </summary>
    public class EF_Identification
    {
        public object CardIdentification { get; set; }

        public object DriverCardHolderIdentification { get; set; }
    }
}
