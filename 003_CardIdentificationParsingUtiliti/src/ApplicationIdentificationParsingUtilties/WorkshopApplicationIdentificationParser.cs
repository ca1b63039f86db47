/*
 * Decodes a workshop card's application identification hex text into a record of card type,
 * structure version and several record counts and lengths, and renders it as a labelled tree.
 * Parse relies on StringToByteArray to strip the label, spaces and hyphens and to turn character
 * pairs into bytes. It then requires eleven bytes and maps them by fixed offsets. Any exception,
 * including bad hex or empty input, is logged to the console and turns into null.
 */
using System;

namespace ApplicationIdentificationParsingUtilties
{
    public class WorkshopApplicationIdentificationParser
    {
        public static WorkshopApplicationIdentification? Parse(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    throw new ArgumentNullException(nameof(input));
                }

                byte[] bytes = StringToByteArray(input);

                // The last offset read is bytes[10], so eleven bytes is the minimum. Anything
                // beyond that is ignored.
                if(bytes.Length < 11)
                {
                    Console.WriteLine("WorkshopApplicationIdentification.Parse : Input string is too short " + input);
                    return null;
                }

                // Bytes 3, 4, 9 and 10 are single-byte counts. Bytes 5-6 and 7-8 are big-endian
                // pairs: handing BitConverter the later byte first makes the earlier byte the high
                // one on a little-endian host, so 0x13 0x88 gives 5000.
                return new WorkshopApplicationIdentification
                {
                    TypeOfTachographCardId = bytes[0],
                    CardStructureVersion = BitConverter.ToString(new byte[] { bytes[1], bytes[2] }).Replace("-", ""),
                    NoOfEventsPerType = bytes[3],
                    NoOfFaultsPerType = bytes[4],
                    ActivityStructureLength = BitConverter.ToUInt16(new byte[] { bytes[6], bytes[5] }, 0),
                    NoOfCardVehicleRecords = BitConverter.ToUInt16(new byte[] { bytes[8], bytes[7] }, 0),
                    NoOfCardPlaceRecords = bytes[9],
                    NoOfCalibrationRecords = bytes[10]
                };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Strips WorkshopCardApplicationIdentification, spaces and hyphens, then reads two hex
        /// characters per byte. Any failure is rethrown as an ArgumentException for input, which
        /// Parse catches.
        /// </summary>
        private static byte[] StringToByteArray(string input)
        {
            try
            {
                string cleanHex = input.Replace("WorkshopCardApplicationIdentification", "")
                                     .Replace(" ", "")
                                     .Replace("-", "");

                if (string.IsNullOrEmpty(cleanHex))
                {
                    throw new ArgumentException("No valid hex data found in input string");
                }

                // "12345" becomes "012345", which gives 0x01 0x23 0x45.
                if (cleanHex.Length % 2 != 0)
                {
                    cleanHex = "0" + cleanHex;  // Pad with leading zero if odd length
                }

                byte[] data = new byte[cleanHex.Length / 2];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Convert.ToByte(cleanHex.Substring(i * 2, 2), 16);
                }
                return data;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid hex string", nameof(input), ex);
            }
        }

        /// <summary>
        /// A null record gives a fixed message. Every numeric field prints in decimal.
        /// </summary>
        public static string FormatToString(WorkshopApplicationIdentification card)
        {
            if (card == null)
            {
                return "No workshop application identification data found.";
            }

            return $"Workshop Application Identification:\r\n" +
                   $"================================\r\n" +
                   $"├─ Type Of Tachograph Card: {card.TypeOfTachographCardId}\r\n" +
                   $"├─ Card Structure Version: {card.CardStructureVersion}\r\n" +
                   $"├─ Events Per Type: {card.NoOfEventsPerType}\r\n" +
                   $"├─ Faults Per Type: {card.NoOfFaultsPerType}\r\n" +
                   $"├─ Activity Structure Length: {card.ActivityStructureLength}\r\n" +
                   $"├─ Vehicle Records: {card.NoOfCardVehicleRecords}\r\n" +
                   $"├─ Place Records: {card.NoOfCardPlaceRecords}\r\n" +
                   $"└─ Calibration Records: {card.NoOfCalibrationRecords}";
        }
    }
}
