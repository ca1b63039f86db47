/*
 * Two parsers read the same card identification payload. CardIdentificationParser decodes its
 * first 65 bytes: a one-byte issuing member state and a 16-byte card number, which is split one
 * way for driver cards and another for other cards. These are followed by a 36-byte issuing
 * authority name and three four-byte big-endian times for issue, validity start and expiry.
 * DriverCardHolderIdentificationParser skips those 65 bytes and reads the holder's surname and
 * first names, a BCD birth date and a two-character language code. Both print any exception and
 * return null, and their formatters print a fallback line for null.
 */
namespace CardIdentificationParsingUtilities
{
    public static class CardIdentificationParser
    {
        private const int NATION_SIZE = 1;
        private const int CARD_NUMBER_TOTAL_SIZE = 16;
        private const int CODE_PAGE_SIZE = 1;
        private const int NAME_SIZE = 35;
        private const int TIME_SIZE = 4;

        public static CardIdentification Parse(string hexString, bool isDriverCard)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // The offset stays 0, and each field is found by summing sizes: card number at 1,
                // authority name at 17, issue date at 53, validity start at 57 and expiry at 61,
                // ending at byte 65.
                int offset = 0;

                // Parse Card Issuing Member State
                byte cardIssuingMemberState = bytes[offset];

                // Parse Card Number
                CardNumber cardNumber = ParseCardNumber(bytes, offset + NATION_SIZE, isDriverCard);

                // Parse Issuing Authority Name
                Name cardIssuingAuthorityName = ParseName(bytes, offset + NATION_SIZE + CARD_NUMBER_TOTAL_SIZE);

                // Parse time values
                DateTime cardIssueDate = ParseTimeReal(bytes, offset + NATION_SIZE + CARD_NUMBER_TOTAL_SIZE + GetNameSize());
                DateTime cardValidityBegin = ParseTimeReal(bytes,
                    offset + NATION_SIZE + CARD_NUMBER_TOTAL_SIZE + GetNameSize() + TIME_SIZE);
                DateTime cardExpiryDate = ParseTimeReal(bytes,
                    offset + NATION_SIZE + CARD_NUMBER_TOTAL_SIZE + GetNameSize() + (TIME_SIZE * 2));

                return new CardIdentification
                {
                    CardIssuingMemberState = cardIssuingMemberState,
                    CardNumber = cardNumber,
                    CardIssuingAuthorityName = cardIssuingAuthorityName,
                    CardIssueDate = cardIssueDate,
                    CardValidityBegin = cardValidityBegin,
                    CardExpiryDate = cardExpiryDate
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The length check covers the whole 16-byte number before it is split, so a short payload
        /// fails here with its own message instead of an index error.
        /// </summary>
        private static CardNumber ParseCardNumber(byte[] bytes, int offset, bool isDriverCard)
        {
            if (offset + CARD_NUMBER_TOTAL_SIZE > bytes.Length)
            {
                throw new ArgumentException(
                    $"Not enough bytes for CardNumber. Need {CARD_NUMBER_TOTAL_SIZE} bytes.");
            }

            // A driver number is 14 identification characters plus replacement and renewal
            // indexes; any other number is 13 owner characters plus consecutive, replacement and
            // renewal indexes. Each part rejects bytes above 127 and is trimmed, so a blank index
            // becomes an empty string.
            if (isDriverCard)
            {
                return new CardNumber
                    {
                        DriverIdentification =
                            GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset, 14),
                        CardReplacementIndex =
                            GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset + 14, 1),
                        CardRenewalIndex = GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes,
                            offset + 14 + 1, 1)
                    }
                    ;
            }
            else
            {
                return new CardNumber
                {
                    OwnerIdentification =
                        GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset, 13),
                    CardConsecutiveIndex =
                        GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset + 13, 1),
                    CardReplacementIndex =
                        GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset + 13 + 1, 1),
                    CardRenewalIndex =
                        GeneralParsing.GeneralParsingUtilities.ValidateAndParseIA5String(bytes, offset + 13 + 2, 1)
                }
                ;
            }
        }

        /// <summary>
        /// The code page is recorded, but the 35 name bytes are always decoded as ASCII, with only
        /// NUL and space trimmed.
        /// </summary>
        private static Name ParseName(byte[] bytes, int offset)
        {
            return new Name
            {
                CodePage = bytes[offset],
                Value = System.Text.Encoding.ASCII.GetString(bytes, offset + CODE_PAGE_SIZE, NAME_SIZE).Trim('\0', ' ')
            };
        }

        /// <summary>
        /// The four bytes are reversed before BitConverter, which on a little-endian host reads
        /// them as a big-endian count of seconds. For example, 00 00 0E 10 becomes 3600, which is
        /// 01:00:00 UTC on the epoch day.
        /// </summary>
        private static DateTime ParseTimeReal(byte[] bytes, int offset)
        {
            // TimeReal is a date encoded as number of seconds 0:00 1st January 1970
            return DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(new[]
            {
                bytes[offset + 3], bytes[offset + 2], bytes[offset + 1], bytes[offset]
            }, 0)).UtcDateTime;
        }

        /// <summary>
        /// 1 + 35 = 36 bytes for one Name block.
        /// </summary>
        private static int GetNameSize()
        {
            return CODE_PAGE_SIZE + NAME_SIZE;
        }

        public static string FormatToString(CardIdentification identification)
        {
            if (identification == null)
                return "No card identification data found.";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Card Identification:");
            sb.AppendLine("===================");
            sb.AppendLine(FormatIdentificationToString(identification));

            return sb.ToString();
        }

        private static string FormatIdentificationToString(CardIdentification identification)
        {
            return $"├─ Issuing Member State: {identification.CardIssuingMemberState}\r\n" +
                   $"├─ Card Number: {FormatCardNumberToString(identification.CardNumber)}\r\n" +
                   $"├─ Issuing Authority: {FormatNameToString(identification.CardIssuingAuthorityName)}\r\n" +
                   $"├─ Issue Date: {identification.CardIssueDate:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"├─ Valid From: {identification.CardValidityBegin:yyyy-MM-dd HH:mm:ss}\r\n" +
                   $"└─ Expires: {identification.CardExpiryDate:yyyy-MM-dd HH:mm:ss}";
        }

        /// <summary>
        /// The layout is picked from whether DriverIdentification is non-empty, not from the flag
        /// given to Parse. A driver card whose identification trims to empty is shown with the
        /// owner labels and blank values.
        /// </summary>
        private static string FormatCardNumberToString(CardNumber number)
        {
            if (!string.IsNullOrEmpty(number.DriverIdentification))
            {
                return $"├─ Driver ID: {number.DriverIdentification}\r\n" +
                       $"├─ Replacement Index: {number.CardReplacementIndex}\r\n" +
                       $"└─ Renewal Index: {number.CardRenewalIndex}";
            }
            else
            {
                return $"├─ Owner ID: {number.OwnerIdentification}\r\n" +
                       $"├─ Consecutive Index: {number.CardConsecutiveIndex}\r\n" +
                       $"├─ Replacement Index: {number.CardReplacementIndex}\r\n" +
                       $"└─ Renewal Index: {number.CardRenewalIndex}";
            }
        }

        /// <summary>
        /// The code page and name lines are appended right after the "Issuing Authority:" label, so
        /// the first sub-line shares that label's line.
        /// </summary>
        private static string FormatNameToString(Name name)
        {
            return $"├─ Code Page: {name.CodePage}\r\n└─ Name: {name.Value}";
        }
    }

    public static class DriverCardHolderIdentificationParser
    {
        /// <summary>
        /// One Name block: a code page byte followed by 35 name bytes.
        /// </summary>
        private const int NAME_SEQUENCE_SIZE = 36; // (CodePage + 35 name)
        private const int HOLDER_NAME_SIZE = NAME_SEQUENCE_SIZE * 2;
        private const int BIRTH_DATE_SIZE = 4; // BCD is 4 bytes: yyyymmdd
        private const int LANGUAGE_SIZE = 2; // IA5 is 2 bytes: language code

        // Nation (1) + card number (16) + issuing authority name (36) + three dates (4 each)
        private const int CARD_IDENTIFICATION_SIZE = 65;

        public static DriverCardHolderIdentification Parse(string hexString)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // The holder fields follow at fixed positions: surname at 65 to 100, first names
                // at 101 to 136, birth date at 137 to 140 and language at 141 to 142. The payload
                // therefore needs at least 143 bytes.
                int offset = CARD_IDENTIFICATION_SIZE; // We know card identification is at fixed offset
                
                return new DriverCardHolderIdentification
                {
                    CardHolderName = ParseHolderName(bytes, offset),
                    CardHolderBirthDate = ParseBirthDate(bytes, offset + HOLDER_NAME_SIZE),
                    CardHolderPreferredLanguage = ParseIA5String(bytes,
                        offset + HOLDER_NAME_SIZE + BIRTH_DATE_SIZE, LANGUAGE_SIZE)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        private static HolderName ParseHolderName(byte[] bytes, int offset)
        {
            return new HolderName
            {
                HolderSurname = ParseName(bytes, offset),
                HolderFirstNames = ParseName(bytes, offset + NAME_SEQUENCE_SIZE)
            };
        }

        /// <summary>
        /// Same decoding as CardIdentificationParser.ParseName, with the sizes written as literals.
        /// </summary>
        private static Name ParseName(byte[] bytes, int offset)
        {
            return new Name
            {
                CodePage = bytes[offset],
                Value = System.Text.Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ')
            };
        }

        /// <summary>
        /// The year comes from the first two bytes, and the month and day from one byte each. A
        /// decoded month or day that DateTime rejects, such as a month of 0 or 13, throws and makes
        /// Parse return null.
        /// </summary>
        private static DateTime ParseBirthDate(byte[] bytes, int offset)
        {
            int year = ParseBCD(bytes, offset, 2); // 2 bytes for year
            int month = ParseBCD(bytes, offset + 2, 1);
            int day = ParseBCD(bytes, offset + 3, 1);

            return new DateTime(year, month, day);
        }

        private static int ParseBCD(byte[] bytes, int offset, int length)
        {
            int result = 0;
            for (int i = 0; i < length; i++)
            {
                byte val = bytes[offset + i];
                // Each byte in BCD contains two digits
                int highDigit = (val >> 4) & 0x0F;
                int lowDigit = val & 0x0F;

                // Each byte adds two decimal digits and shifts the earlier ones up by 100: the
                // bytes 0x12 and 0x34 give 12 and then 1234.
                result = result * 100 + (highDigit * 10 + lowDigit);
            }

            return result;
        }

        /// <summary>
        /// Follows the same rules as the licence number parser. Bytes above 127 other than the 0xFF
        /// padding throw, and a field of only 0xFF, NUL or '?' bytes gives an empty string.
        /// Otherwise NUL, space, 'ÿ' and '?' are trimmed from both ends.
        /// </summary>
        private static string ParseIA5String(byte[] bytes, int offset, int length)
        {
            // Validate IA5String characters
            if (!ValidateIA5String(bytes, offset, length))
            {
                throw new FormatException("Language code contains invalid IA5String characters");
            }

            byte[] data = new byte[length];
            Array.Copy(bytes, offset, data, 0, length);

            // Check for 0xFF padding
            if (data.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
                return "";

            return System.Text.Encoding.ASCII.GetString(bytes, offset, length)
                .Trim('\0', ' ', 'ÿ', '?');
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
        /// Returns a fallback line for null; the birth date is shown without a time of day.
        /// </summary>
        public static string FormatToString(DriverCardHolderIdentification identification)
        {
            if (identification == null)
                return "No driver card holder identification found.";

            return "Driver Card Holder Identification:\r\n" +
                   "===============================\r\n" +
                   $"├─ Card Holder Name:\r\n" +
                   $"│  ├─ Surname:\r\n" +
                   $"│  │  ├─ Code Page: {identification.CardHolderName.HolderSurname.CodePage}\r\n" +
                   $"│  │  └─ Name: {identification.CardHolderName.HolderSurname.Value}\r\n" +
                   $"│  └─ First Names:\r\n" +
                   $"│     ├─ Code Page: {identification.CardHolderName.HolderFirstNames.CodePage}\r\n" +
                   $"│     └─ Name: {identification.CardHolderName.HolderFirstNames.Value}\r\n" +
                   $"├─ Birth Date: {identification.CardHolderBirthDate:yyyy-MM-dd}\r\n" +
                   $"└─ Preferred Language: {identification.CardHolderPreferredLanguage}";
        }
    }
}
