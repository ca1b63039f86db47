/*
 * Decodes the card's application-identification block, a fixed 10-byte sequence, into a
 * DriverApplicationIdentification and formats it as text. Parse first cleans and converts the
 * input through StringToByteArray, then reads each field by its byte position. Any error,
 * including empty input, ends as a printed message and a null result. FormatToString prints a
 * fixed message for null and otherwise one line per field.
 */
using System;
using System.Linq;
using System.Text;

namespace ApplicationIdentificationParsingUtilties
{  
/// <summary>
/// Every field stays null until Parse fills it, and an unset value prints as empty text in
/// FormatToString.
/// </summary>
public class DriverApplicationIdentification
    {
        public byte? TypeOfTachographCardId { get; set; }
        public string CardStructureVersion { get; set; }
        public byte? NoOfEventsPerType { get; set; }
        public byte? NoOfFaultsPerType { get; set; }
        public ushort? ActivityStructureLength { get; set; }
        public ushort? NoOfCardVehicleRecords { get; set; }
        public byte? NoOfCardPlaceRecords { get; set; }
    }

    public class DriverApplicationIdentificationParser
    {
        public static DriverApplicationIdentification Parse(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    // Thrown inside the try, so the caller still gets null rather than the
                    // exception.
                    throw new ArgumentNullException(nameof(input));
                }

                // Convert input to byte array
                byte[] bytes = StringToByteArray(input);
                
                // Ten bytes are required; any bytes past the tenth are ignored.
                if (bytes.Length < 10)
                {
                    Console.WriteLine($"ApplicationIdentification.Parse : Input string is too short {input}") ;
                    return null;
                }
                // Bytes 1-2 become upper-case hex text, so 0x01 0x02 gives "0102". The two-byte
                // counts at 5-6 and 7-8 are most significant first and are swapped for
                // BitConverter on a little-endian host, so 0x01 0x00 gives 256.
                return new DriverApplicationIdentification
                {
                    TypeOfTachographCardId = bytes[0],
                    CardStructureVersion = BitConverter.ToString(new byte[] { bytes[1], bytes[2] }).Replace("-", ""),
                    NoOfEventsPerType = bytes[3],
                    NoOfFaultsPerType = bytes[4],
                    ActivityStructureLength = BitConverter.ToUInt16(new byte[] { bytes[6], bytes[5] }, 0),
                    NoOfCardVehicleRecords = BitConverter.ToUInt16(new byte[] { bytes[8], bytes[7] }, 0),
                    NoOfCardPlaceRecords = bytes[9]
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        private static byte[] StringToByteArray(string input)
        {
            try
            {   
                // Remove the section name, spaces and dashes
                string cleanedHex = input.Replace("DriverCardApplicationIdentification", "")
                                        .Replace(" ", "")
                                        .Replace("-", "");
                
                // Input made only of the section name, spaces and dashes ends here, because every
                // occurrence is removed, not just a leading one.
                if (string.IsNullOrEmpty(cleanedHex))
                {
                    throw new ArgumentException("No valid hex data found in input string");
                }

                // Add leading zero if needed for even length
                if (cleanedHex.Length % 2 != 0)
                {
                    // An odd length gains a leading zero, which shifts every digit: "ABC" becomes
                    // 0x0A 0xBC.
                    cleanedHex = "0" + cleanedHex;
                }

                byte[] bytes = new byte[cleanedHex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(cleanedHex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            catch (Exception ex)
            {
                // Wraps any conversion failure, including non-hex characters, as an
                // ArgumentException, which Parse catches before returning null.
                throw new ArgumentException("Invalid hex string", nameof(input), ex);
            }
        }

        public static string FormatToString(DriverApplicationIdentification card)
        {
            if (card == null)
            {
                return "No application identification data found.";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Application Identification:");
            sb.AppendLine("========================");
            sb.AppendLine($"├─ Type Of Tachograph Card: {card.TypeOfTachographCardId}");
            sb.AppendLine($"├─ Card Structure Version: {card.CardStructureVersion}");
            sb.AppendLine($"├─ Events Per Type: {card.NoOfEventsPerType}");
            sb.AppendLine($"├─ Faults Per Type: {card.NoOfFaultsPerType}");
            sb.AppendLine($"├─ Activity Structure Length: {card.ActivityStructureLength}");
            sb.AppendLine($"├─ Vehicle Records: {card.NoOfCardVehicleRecords}");
            // Append rather than AppendLine, so the text has no trailing newline.
            sb.Append($"└─ Place Records: {card.NoOfCardPlaceRecords}");

            return sb.ToString();
        }
    }

/// <summary>
/// Same fields as the driver version, plus a calibration record count.
/// </summary>
public class WorkshopApplicationIdentification
    {
        public byte? TypeOfTachographCardId { get; set; }
        public string CardStructureVersion { get; set; }
        public byte? NoOfEventsPerType { get; set; }
        public byte? NoOfFaultsPerType { get; set; }
        public ushort? ActivityStructureLength { get; set; }
        public ushort? NoOfCardVehicleRecords { get; set; }
        public byte? NoOfCardPlaceRecords { get; set; }
        public byte? NoOfCalibrationRecords { get; set; }
    }
}
