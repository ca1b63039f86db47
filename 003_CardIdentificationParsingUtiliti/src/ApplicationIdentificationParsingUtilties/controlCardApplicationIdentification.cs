/*
 * Turns hex text from a control card's application identification into a record of three fields
 * and prints it as a labelled tree. Parse hands the text to StringToByteArray, which strips the
 * label, spaces and hyphens and turns each character pair into a byte. Parse then needs at least
 * five bytes and reads them at fixed offsets: a card type byte, a two-byte version kept as hex
 * text, and a two-byte big-endian record count. Every failure is written to the console and comes
 * back as null, and FormatToString turns a null record into a fixed message.
 */
using GeneralParsing;
using System;

namespace ApplicationIdentificationParsingUtilties
{
    public class ControlApplicationIdentification
    {
        public byte? TypeOfTachographCardId { get; set; }  // 1 byte  - 047
        public string? CardStructureVersion { get; set; }  // 2 bytes - 048-049
        public ushort? NoOfControlActivityRecords { get; set; }  // 2 bytes - 050-051
    }

    public class ControlApplicationIdentificationParser
    {
        /// <summary>
        /// Bytes past the fifth are ignored. Empty input throws inside the try, so the caller never
        /// sees an exception, only null and a console line.
        /// </summary>
        public static ControlApplicationIdentification? Parse(string input)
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
                    Console.WriteLine("ControlApplicationIdentification.Parse : Input string is too short " + input);
                    return null;
                }

                // The version keeps both bytes as uppercase hex text, so 0x00 0x01 becomes "0001".
                // The count passes bytes[4] first because BitConverter uses host byte order; on a
                // little-endian host bytes[3] becomes the high byte, so 0x01 0x2C reads as 300.
                return new ControlApplicationIdentification
                {
                    TypeOfTachographCardId = bytes[0],
                    CardStructureVersion = BitConverter.ToString(new byte[] { bytes[1], bytes[2] }).Replace("-", ""),
                    NoOfControlActivityRecords = BitConverter.ToUInt16(new byte[] { bytes[4], bytes[3] }, 0)
                 };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Only the exact text ControlCardApplicationIdentification is removed, along with every
        /// space and hyphen. Any other non-hex character makes Convert.ToByte throw, and that error
        /// and the empty check below are both rethrown as an ArgumentException for input, with the
        /// cause kept inside.
        /// </summary>
        private static byte[] StringToByteArray(string input)
        {
            try
            {
                string cleanHex = input.Replace("ControlCardApplicationIdentification", "")
                                     .Replace(" ", "")
                                     .Replace("-", "");    
    
                if (string.IsNullOrEmpty(cleanHex))
                {
                    throw new ArgumentException("No valid hex data found in input string");
                }
                
                // For example, "ABC" becomes "0ABC", which gives the bytes 0x0A and 0xBC, so no
                // half byte is left at the end.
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
        /// A null record gives a fixed message. Otherwise each value prints as read, the card type
        /// in decimal, with CRLF between lines.
        /// </summary>
        public static string FormatToString(ControlApplicationIdentification card)
        {
            if (card == null)
            {
                return "No control application identification data found.";
            }

            return $"Control Application Identification:\r\n" +
                   $"==============================\r\n" +
                   $"├─ Type Of Tachograph Card: {card.TypeOfTachographCardId}\r\n" +
                   $"├─ Card Structure Version: {card.CardStructureVersion}\r\n" +
                   $"└─ Control Activity Records: {card.NoOfControlActivityRecords}";
        }
    }
}
