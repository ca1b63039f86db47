/*
 * Decodes one fixed-layout control activity record from hex text and formats it as a text tree.
 * Parse reads each field at an absolute offset built from the field sizes: control type at 0,
 * control time at 1, card type at 5, issuing state at 6, a 16-byte card number at 7, a 15-byte
 * registration at 23 and the download bounds at 38 and 42, so at least 46 bytes are needed.
 * ParseCardNumber picks a driver or owner layout, and the formatting helpers mirror that choice.
 */
namespace ControlActivityParsingUtilities
{
    public static class ControlActivityDataParser
    {
        // Define constant sizes
        private const int CONTROL_TYPE_SIZE = 1;
        private const int TIME_SIZE = 4;
        private const int CARD_TYPE_SIZE = 1;
        private const int NATION_SIZE = 1;
        private const int DRIVER_ID_SIZE = 14;
        private const int CARD_REPLACEMENT_SIZE = 1;
        private const int CARD_RENEWAL_SIZE = 1;
        private const int OWNER_ID_SIZE = 13;
        private const int CARD_CONSECUTIVE_SIZE = 1;
        private const int CODE_PAGE_SIZE = 1;
        private const int VEHICLE_REG_SIZE = 13;

        /// <summary>
        /// Odd-length or non-hex text, or input shorter than 46 bytes, raises an exception that is
        /// printed to the console and turned into a null result; no partial record is returned.
        /// </summary>
        public static CardControlActivityDataRecord? Parse(string hexString)
        {
            try
            {
                // Convert hex string to bytes
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                int offset = 0;
                // The three time values are read big-endian straight from the array and stay as
                // raw seconds in the record. The control type byte is kept as two uppercase hex
                // digits, so 0x10 becomes "10".
                return new CardControlActivityDataRecord
                {
                    ControlType = bytes[offset].ToString("X2"),
                    ControlTime = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + CONTROL_TYPE_SIZE)),
                    ControlCardNumber = new FullCardNumber
                    {
                        CardType = bytes[offset + CONTROL_TYPE_SIZE + TIME_SIZE],
                        CardIssuingMemberState = bytes[offset + CONTROL_TYPE_SIZE + TIME_SIZE + CARD_TYPE_SIZE],
                        CardNumber = ParseCardNumber(bytes, offset + CONTROL_TYPE_SIZE + TIME_SIZE + CARD_TYPE_SIZE + NATION_SIZE)
                    },
                    ControlVehicleRegistration = ParseVehicleRegistration(bytes,
                        offset + CONTROL_TYPE_SIZE + TIME_SIZE + CARD_TYPE_SIZE + NATION_SIZE + GetCardNumberSize()),
                    ControlDownloadPeriodBegin = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(
                        offset + CONTROL_TYPE_SIZE + TIME_SIZE + CARD_TYPE_SIZE + NATION_SIZE + GetCardNumberSize() + GetVehicleRegistrationSize())),
                    ControlDownloadPeriodEnd = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(
                        offset + CONTROL_TYPE_SIZE + TIME_SIZE + CARD_TYPE_SIZE + NATION_SIZE + GetCardNumberSize() + GetVehicleRegistrationSize() + TIME_SIZE))
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// A nonzero first byte selects the driver layout: 14 identification characters, then
        /// replacement and renewal characters at +14 and +15. A zero first byte selects the owner
        /// layout: 13 characters including that zero, then consecutive, replacement and renewal
        /// characters at +13, +14 and +15. Both layouts span 16 bytes, and strings are not trimmed,
        /// so a zero byte stays as a NUL character.
        /// </summary>
        private static CardNumber ParseCardNumber(byte[] bytes, int offset)
        {
            if (bytes[offset] != 0)
            {
                return new CardNumber
                {
                    DriverIdentification = System.Text.Encoding.ASCII.GetString(bytes, offset, DRIVER_ID_SIZE),
                    CardReplacementIndex = System.Text.Encoding.ASCII.GetString(bytes, offset + DRIVER_ID_SIZE, CARD_REPLACEMENT_SIZE),
                    CardRenewalIndex = System.Text.Encoding.ASCII.GetString(bytes, offset + DRIVER_ID_SIZE + CARD_RENEWAL_SIZE, CARD_RENEWAL_SIZE)
                };
            }
            else
            {
                return new CardNumber
                {
                    OwnerIdentification = System.Text.Encoding.ASCII.GetString(bytes, offset, OWNER_ID_SIZE),
                    CardConsecutiveIndex = System.Text.Encoding.ASCII.GetString(bytes, offset + OWNER_ID_SIZE, CARD_CONSECUTIVE_SIZE),
                    CardReplacementIndex = System.Text.Encoding.ASCII.GetString(bytes, offset + OWNER_ID_SIZE + CARD_CONSECUTIVE_SIZE, CARD_REPLACEMENT_SIZE),
                    CardRenewalIndex = System.Text.Encoding.ASCII.GetString(bytes, offset + OWNER_ID_SIZE + CARD_CONSECUTIVE_SIZE + CARD_REPLACEMENT_SIZE, CARD_RENEWAL_SIZE)
                };
            }
        }

        /// <summary>
        /// Reads the nation byte at offset, the code page at offset + 1 and 13 registration
        /// characters from offset + 2, 15 bytes in all.
        /// </summary>
        private static VehicleRegistrationIdentification ParseVehicleRegistration(byte[] bytes, int offset)
        {
            var vehicleReg = new VehicleRegistrationIdentification
            {
                VehicleRegistrationNation = bytes[offset],
                VehicleRegistrationNumber = new VehicleRegistrationNumber
                {
                    CodePage = bytes[offset + NATION_SIZE]
                }
            };

            byte[] regBytes = new byte[VEHICLE_REG_SIZE];
            Array.Copy(bytes, offset + NATION_SIZE + CODE_PAGE_SIZE, regBytes, 0, VEHICLE_REG_SIZE);

            // All 13 bytes being 0x00, 0xFF or '?' gives an empty string. Otherwise ASCII decoding
            // turns bytes above 0x7F into '?', and the trim removes that along with NULs and
            // spaces from both ends.
            bool isAllSpecial = regBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F);

            if (isAllSpecial)
            {
                vehicleReg.VehicleRegistrationNumber.VehicleRegNumber = "";
            }
            else
            {
                string regString = System.Text.Encoding.ASCII.GetString(bytes, offset + NATION_SIZE + CODE_PAGE_SIZE, VEHICLE_REG_SIZE);
                regString = regString.Trim('\0', ' ', 'ÿ', '?');
                vehicleReg.VehicleRegistrationNumber.VehicleRegNumber = regString;
            }

            return vehicleReg;
        }
        // Helper method to calculate card number size based on format (driver or owner)
        private static int GetCardNumberSize()
        {
            // Either driver identification (16) or owner identification (16)
            return Math.Max(
                DRIVER_ID_SIZE + CARD_REPLACEMENT_SIZE + CARD_RENEWAL_SIZE,
                OWNER_ID_SIZE + CARD_CONSECUTIVE_SIZE + CARD_REPLACEMENT_SIZE + CARD_RENEWAL_SIZE
            );
        }

        private static int GetVehicleRegistrationSize()
        {
            return NATION_SIZE + CODE_PAGE_SIZE + VEHICLE_REG_SIZE;
        }

        /// <summary>
        /// Converts the three raw times to UTC dates written in the current culture's default
        /// DateTime format. The card and vehicle helpers return their own multi-line branches,
        /// which are placed straight after their labels.
        /// </summary>
        public static string FormatRecordToString(CardControlActivityDataRecord record)
        {
            if (record == null)
                return "Invalid record";

            return $"Control Activity Record:\r\n" +
                   $"├─ Control Type: {record.ControlType}\r\n" +
                   $"├─ Control Time: {ConvertTimeRealToDateTime(record.ControlTime)}\r\n" +
                   $"├─ Card Number: {FormatFullCardNumberToString(record.ControlCardNumber)}\r\n" +
                   $"├─ Vehicle: {FormatVehicleRegistrationToString(record.ControlVehicleRegistration)}\r\n" +
                   $"├─ Download Period Begin: {ConvertTimeRealToDateTime(record.ControlDownloadPeriodBegin)}\r\n" +
                   $"└─ Download Period End: {ConvertTimeRealToDateTime(record.ControlDownloadPeriodEnd)}";
        }

        private static string FormatFullCardNumberToString(FullCardNumber cardNumber)
        {
            if (cardNumber == null) return "N/A";
            return $"├─ Card Type: {cardNumber.CardType}\r\n" +
                   $"├─ Issuing State: {cardNumber.CardIssuingMemberState}\r\n" +
                   $"└─ Number: {FormatCardNumberToString(cardNumber.CardNumber)}";
        }

        private static string FormatCardNumberToString(CardNumber number)
        {
            if (number == null) return "N/A";
            // A null or empty driver identification selects the owner lines, which matches
            // ParseCardNumber leaving DriverIdentification unset in the owner layout.
            return string.IsNullOrEmpty(number.DriverIdentification)
                ? $"├─ Owner ID: {number.OwnerIdentification}\r\n" +
                  $"├─ Consecutive Index: {number.CardConsecutiveIndex}\r\n" +
                  $"├─ Replacement Index: {number.CardReplacementIndex}\r\n" +
                  $"└─ Renewal Index: {number.CardRenewalIndex}"
                : $"├─ Driver ID: {number.DriverIdentification}\r\n" +
                  $"├─ Replacement Index: {number.CardReplacementIndex}\r\n" +
                  $"└─ Renewal Index: {number.CardRenewalIndex}";
        }

        private static string FormatVehicleRegistrationToString(VehicleRegistrationIdentification registration)
        {
            if (registration == null) return "N/A";
            return $"├─ Nation: {registration.VehicleRegistrationNation}\r\n" +
                   $"└─ Registration: {FormatVehicleNumberToString(registration.VehicleRegistrationNumber)}";
        }

        private static string FormatVehicleNumberToString(VehicleRegistrationNumber number)
        {
            if (number == null) return "N/A";
            return $"├─ Code Page: {number.CodePage}\r\n" +
                   $"└─ Number: {number.VehicleRegNumber ?? "N/A"}";
        }

        /// <summary>
        /// Adds the raw value as seconds to 1970-01-01 UTC: 0 gives the epoch and 86400 gives
        /// 1970-01-02 00:00:00. Even the largest uint only reaches the year 2106, so this stays
        /// within DateTime's range.
        /// </summary>
        private static DateTime ConvertTimeRealToDateTime(uint timeReal)
        {
            var baseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return baseDate.AddSeconds(timeReal);
        }
    }
}
