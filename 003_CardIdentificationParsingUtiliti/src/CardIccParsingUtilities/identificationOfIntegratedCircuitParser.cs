/*
 * Unpacks a card's integrated circuit identification from hex text into a nested record and
 * renders it as an indented tree. Parse walks one read pointer through 25 bytes at fixed offsets,
 * so each field's position depends on every size constant before it, and changing one shifts all
 * later fields. Fields come out as uppercase hex text, raw numbers or ASCII text.
 * ExtendedSerialNumber and EmbedderIcAssemblerId group the sub-fields. Any exception, such as
 * short, odd-length or non-hex input, is logged and returns null.
 */
using System;

namespace CardIccParsingUtilities {

    public static class IdentificationOfIntegratedCircuitParser
    {
        // Size constants
        private const int CLOCK_STOP_SIZE = 1;
        private const int SERIAL_NUMBER_SIZE = 4;
        private const int MONTH_YEAR_SIZE = 2;
        private const int TYPE_SIZE = 1;
        private const int MANUFACTURER_CODE_SIZE = 1;
        private const int CARD_APPROVAL_NUMBER_SIZE = 8;
        private const int COUNTRY_CODE_SIZE = 2;
        private const int MODULE_EMBEDDER_SIZE = 2;
        private const int MANUFACTURER_INFO_SIZE = 1;
        private const int IC_IDENTIFIER_SIZE = 2;

        /// <summary>
        /// The byte offsets are: clock stop 0, serial 1-4, month/year 5-6, type 7, manufacturer
        /// code 8, approval number 9-16, personaliser 17, country code 18-19, module embedder
        /// 20-21, manufacturer information 22, IC identifier 23-24. Nothing is cleaned first, so
        /// the string must be bare hex.
        /// </summary>
        public static CardIccIdentification? Parse(string hexString)
        {
            int readPointer = 0;

            try
            {
                byte[] hexBytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    hexBytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);

                }
    
                // Parse Clock Stop (1 byte)
                string clockStop = BitConverter.ToString(hexBytes, readPointer, CLOCK_STOP_SIZE);
                // The serial number that follows is read big-endian: 00 00 00 01 gives 1.
                readPointer += CLOCK_STOP_SIZE;
                
                // Parse Extended Serial Number
                uint serialNumber = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(hexBytes.AsSpan(readPointer));
                readPointer += SERIAL_NUMBER_SIZE;
                
                // Month/year keeps both bytes as hex text, so 0x03 0x24 becomes "0324". Type is a
                // single byte, so ToString yields two hex digits with no hyphen to strip.
                string monthYear = BitConverter.ToString(hexBytes, readPointer, MONTH_YEAR_SIZE).Replace("-", "");
                readPointer += MONTH_YEAR_SIZE;

                string type = BitConverter.ToString(hexBytes, readPointer, TYPE_SIZE);
                readPointer += TYPE_SIZE;

                
                // The manufacturer code stays a raw byte and prints in decimal, unlike the
                // hex-text fields around it.
                byte manufacturerCode = hexBytes[readPointer];
                readPointer += MANUFACTURER_CODE_SIZE;

                
                // Parse Card Approval Number (Length 8)
                string cardApprovalNumber = System.Text.Encoding.ASCII.GetString(hexBytes, readPointer, CARD_APPROVAL_NUMBER_SIZE);
                // Encoding.ASCII turns the eight approval bytes into text, replacing any byte
                // above 0x7F with '?'. Padding bytes are kept in the string, not trimmed.
                readPointer += CARD_APPROVAL_NUMBER_SIZE;
                
                // Parse Card Personaliser ID (1 byte)
                byte cardPersonaliserID = hexBytes[readPointer];
                readPointer += 1;
                
                // Parse Embedder IC Assembler ID
                string countryCode = System.Text.Encoding.ASCII.GetString(hexBytes, readPointer, COUNTRY_CODE_SIZE);
                // The two country code bytes are decoded as ASCII in the same way as the approval
                // number.
                readPointer += COUNTRY_CODE_SIZE;
                
                string moduleEmbedder = BitConverter.ToString(hexBytes, readPointer, MODULE_EMBEDDER_SIZE).Replace("-", "");
                readPointer += MODULE_EMBEDDER_SIZE;

                string manufacturerInformation = BitConverter.ToString(hexBytes, readPointer, MANUFACTURER_INFO_SIZE);
                readPointer += MANUFACTURER_INFO_SIZE;
                
                // Parse IC Identifier
                string icIdentifier = BitConverter.ToString(hexBytes, readPointer, IC_IDENTIFIER_SIZE).Replace("-", "");

                

                // Both nested objects are built here, so a successful parse never leaves
                // CardExtendedSerialNumber or EmbedderIcAssemblerId null.
                return new CardIccIdentification
                {
                    ClockStop = clockStop,
                    CardExtendedSerialNumber = new ExtendedSerialNumber
                    {
                        SerialNumber = serialNumber,
                        MonthYear = monthYear,
                        Type = type,
                        ManufacturerCode = manufacturerCode
                    },
                    CardApprovalNumber = cardApprovalNumber,
                    CardPersonaliserID = cardPersonaliserID,
                    EmbedderIcAssemblerId = new EmbedderIcAssemblerId
                    {
                        CountryCode = countryCode,
                        ModuleEmbedder = moduleEmbedder,
                        ManufacturerInformation = manufacturerInformation
                    },
                    IcIdentifier = icIdentifier
                };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

 

        /// <summary>
        /// Only the top-level null is checked; the nested objects are dereferenced directly, which
        /// holds for Parse output. The serial number, manufacturer code and personaliser ID print
        /// in decimal.
        /// </summary>
        public static string FormatToString(CardIccIdentification icc)
        {
            if (icc == null) return "Invalid ICC data";

            return $"ICC Card Identification:\r\n" +
                   $"├─ Clock Stop: {icc.ClockStop}\r\n" +
                   $"├─ Extended Serial Number:\r\n" +
                   $"│  ├─ Serial Number: {icc.CardExtendedSerialNumber.SerialNumber}\r\n" +
                   $"│  ├─ Month/Year: {icc.CardExtendedSerialNumber.MonthYear}\r\n" +
                   $"│  ├─ Type: {icc.CardExtendedSerialNumber.Type}\r\n" +
                   $"│  └─ Manufacturer Code: {icc.CardExtendedSerialNumber.ManufacturerCode}\r\n" +
                   $"├─ Card Approval Number: {icc.CardApprovalNumber}\r\n" +
                   $"├─ Card Personaliser ID: {icc.CardPersonaliserID}\r\n" +
                   $"├─ Embedder IC Assembler:\r\n" +
                   $"│  ├─ Country Code: {icc.EmbedderIcAssemblerId.CountryCode}\r\n" +
                   $"│  ├─ Module Embedder: {icc.EmbedderIcAssemblerId.ModuleEmbedder}\r\n" +
                   $"│  └─ Manufacturer Information: {icc.EmbedderIcAssemblerId.ManufacturerInformation}\r\n" +
                   $"└─ IC Identifier: {icc.IcIdentifier}";
        }
    }

    /// <summary>
    /// Nested parts start as new instances and strings start empty, so a default-constructed record
    /// formats without null errors.
    /// </summary>
    public class CardIccIdentification
    {
        public string ClockStop { get; set; } = string.Empty;
        public ExtendedSerialNumber CardExtendedSerialNumber { get; set; } = new();
        public string CardApprovalNumber { get; set; } = string.Empty;
        public byte CardPersonaliserID { get; set; }
        public EmbedderIcAssemblerId EmbedderIcAssemblerId { get; set; } = new();
        public string IcIdentifier { get; set; } = string.Empty;
    }

    public class ExtendedSerialNumber
    {
        public uint SerialNumber { get; set; }
        public string MonthYear { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public byte ManufacturerCode { get; set; }
    }

    public class EmbedderIcAssemblerId
    {
        public string CountryCode { get; set; } = string.Empty;
        public string ModuleEmbedder { get; set; } = string.Empty;
        public string ManufacturerInformation { get; set; } = string.Empty;
    }
}
