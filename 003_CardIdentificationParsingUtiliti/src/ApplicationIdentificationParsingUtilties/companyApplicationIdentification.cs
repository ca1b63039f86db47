/*
 * Reads a company card's application identification from hex text into three fields and renders
 * them as a labelled tree. StringToByteArray cleans the text and converts it pair by pair. Parse
 * then checks that at least five bytes exist and takes the card type from byte 0, the structure
 * version from bytes 1-2 as hex text, and the activity record count from bytes 3-4 with byte 3 as
 * the high byte. Parse catches every exception, logs it to the console and returns null.
 * FormatToString accepts that null and prints a fixed message instead.
 */
using GeneralParsing;
using System;

namespace ApplicationIdentificationParsingUtilties
{
    public class CompanyApplicationIdentification
    {
        public byte? TypeOfTachographCardId { get; set; }  // 1 byte  - 047
        public string? CardStructureVersion { get; set; }  // 2 bytes - 048-049
        public ushort? NoOfCompanyActivityRecords { get; set; }  // 2 bytes - 050-051
    }

    public class CompanyApplicationIdentificationParser
    {
        /// <summary>
        /// Null or empty input, bad hex and fewer than five bytes all end in null rather than an
        /// exception. Extra trailing bytes are ignored.
        /// </summary>
        public static CompanyApplicationIdentification? Parse(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    throw new ArgumentNullException(nameof(input));
                }

                byte[] bytes = StringToByteArray(input);

                if(bytes.Length < 5)
                {
                    Console.WriteLine("CompanyApplicationIdentification.Parse : Input string is too short " + input);
                    return null;
                }

                // Swapping bytes[3] and bytes[4] before BitConverter.ToUInt16 reads the count
                // big-endian on a little-endian host: 0x00 0x0A gives 10, and 0x01 0x00 gives 256.
                return new CompanyApplicationIdentification
                {
                    TypeOfTachographCardId = bytes[0],
                    CardStructureVersion = BitConverter.ToString(new byte[] { bytes[1], bytes[2] }).Replace("-", ""),
                    NoOfCompanyActivityRecords = BitConverter.ToUInt16(new byte[] { bytes[4], bytes[3] }, 0)
                 };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Removes the label CompanyCardApplicationIdentification, spaces and hyphens, then decodes
        /// two characters per byte. Every failure, including text that is empty once cleaned, is
        /// rethrown as an ArgumentException naming input.
        /// </summary>
        private static byte[] StringToByteArray(string input)
        {
            try
            {
                string cleanHex = input.Replace("CompanyCardApplicationIdentification", "")
                                     .Replace(" ", "")
                                     .Replace("-", "");    
    
                if (string.IsNullOrEmpty(cleanHex))
                {
                    throw new ArgumentException("No valid hex data found in input string");
                }
                
                // Padding at the front keeps all pairs whole: "F" becomes "0F", which is one byte
                // 0x0F.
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
        /// The count prints in decimal, and the version prints as the hex text stored by Parse.
        /// </summary>
        public static string FormatToString(CompanyApplicationIdentification card)
        {
            if (card == null)
            {
                return "No company application identification data found.";
            }

            return $"Company Application Identification:\r\n" +
                   $"===============================\r\n" +
                   $"├─ Type Of Tachograph Card: {card.TypeOfTachographCardId}\r\n" +
                   $"├─ Card Structure Version: {card.CardStructureVersion}\r\n" +
                   $"└─ Company Activity Records: {card.NoOfCompanyActivityRecords}";
        }
    }
}
