/*
 * Decodes a fixed 53-byte driving licence block: a one-byte code page and a 35-byte issuing
 * authority name, a one-byte issuing nation, and a 16-byte licence number. Parse converts the hex
 * text to bytes, reads each field at its fixed offset and wraps the results in
 * CardDrivingLicenceInformation. Any exception is printed and null is returned, and FormatToString
 * prints a fallback message for null.
 */
namespace CardDrivingLicenceInformationParsingUtilities
{
    public static class CardDrivingLicenceInformationParser
    {
        private const int CODE_PAGE_SIZE = 1;
        private const int NAME_SIZE = 35;
        private const int NATION_SIZE = 1;
        private const int LICENCE_NUMBER_SIZE = 16; // As defined in documentation with 0xFF padding

        public static CardDrivingLicenceInformation Parse(string hexString)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // Fields sit at fixed positions: the name block at 0 to 35, the nation at 36 and
                // the licence number at 37 to 52. A payload shorter than 53 bytes throws and
                // yields null.
                int offset = 0;

                // Parse Issuing authority name (CodePage + Name Value)
                Name name = ParseName(bytes, offset);

                // Move offset past name
                offset = offset + CODE_PAGE_SIZE + NAME_SIZE; // Skip to nation

                // Create card driving licence info object
                return new CardDrivingLicenceInformation
                {
                    DrivingLicenceIssuingAuthority = name,
                    DrivingLicenceIssuingNation = bytes[offset],
                    DrivingLicenceNumber = ParseIA5String(bytes, offset + NATION_SIZE, LICENCE_NUMBER_SIZE)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        private static Name ParseName(byte[] bytes, int offset)
        {
            // The code page byte is stored but not used for decoding. Encoding.ASCII turns bytes
            // above 127 into '?', and only NUL and space are trimmed from the ends.
            return new Name
            {
                CodePage = bytes[offset],
                Value = System.Text.Encoding.ASCII.GetString(bytes, offset + CODE_PAGE_SIZE, NAME_SIZE).Trim('\0', ' ')
            };
        }

        private static string ParseIA5String(byte[] bytes, int offset, int length)
        {
            // Validate IA5String characters
            if (!ValidateIA5String(bytes, offset, length))
            {
                // Thrown for any byte above 127 other than the 0xFF padding; Parse catches it and
                // returns null for the whole record.
                throw new FormatException("Licence number contains invalid IA5String characters");
            }

            // Check for 0xFF padding
            byte[] fieldBytes = new byte[length];
            Array.Copy(bytes, offset, fieldBytes, 0, length);
            // A field made only of 0xFF, NUL or '?' bytes gives an empty string.
            if (fieldBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
                return "";

            // Otherwise the ASCII text is trimmed of NUL, space, 'ÿ' and '?' at both ends, so a
            // '?' inside the number stays.
            return System.Text.Encoding.ASCII.GetString(bytes, offset, length).Trim('\0', ' ', 'ÿ', '?');
        }

        private static bool ValidateIA5String(byte[] data, int start, int length)
        {
            for (int i = 0; i < length; i++)
            {
                // IA5String must only contain ASCII characters (0-127), or the 0xFF padding
                if (data[start + i] > 127 && data[start + i] != 0xFF)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a message instead of throwing for null; otherwise it builds a fixed tree with
        /// CRLF line breaks.
        /// </summary>
        public static string FormatToString(CardDrivingLicenceInformation licenceInfo)
        {
            if (licenceInfo == null)
                return "No driving licence information found.";

            return "Driving Licence Information:\r\n" +
                   "==========================\r\n" +
                   $"├─ Issuing Authority:\r\n" +
                   $"│  ├─ Code Page: {licenceInfo.DrivingLicenceIssuingAuthority.CodePage}\r\n" +
                   $"│  └─ Name: {licenceInfo.DrivingLicenceIssuingAuthority.Value}\r\n" +
                   $"├─ Issuing Nation: {licenceInfo.DrivingLicenceIssuingNation}\r\n" +
                   $"└─ Licence Number: {licenceInfo.DrivingLicenceNumber}";
        }
    }

    /// <summary>
    /// Driving licence information.
    /// </summary>
    public class CardDrivingLicenceInformation
    {
        /// <summary>
        /// Name of the authority that issued the driving licence.
        /// </summary>
        public Name DrivingLicenceIssuingAuthority { get; set; }

        /// <summary>
        /// Numerical identification (see section 4 "Mutual recognition of driving licences within EU in the "Generic
        /// security targets" document) of the Member State or authority which issued the driving licence.
        /// </summary>
        public byte DrivingLicenceIssuingNation { get; set; }

        /// <summary>
        /// Driving licence number.
        /// </summary>
        public string DrivingLicenceNumber { get; set; }
    }

    /// <summary>
    /// The Name type is used for encoding surnames, first names, places and other data where the encoding character
    /// set may need to be identified explicitly.
    /// </summary>
    public class Name
    {
        /// <summary>
        /// Identifies the character code page used for the name text.
        /// </summary>
        public byte CodePage { get; set; }

        /// <summary>
        /// The name text.
        /// </summary>
        public string Value { get; set; }
    }
}
