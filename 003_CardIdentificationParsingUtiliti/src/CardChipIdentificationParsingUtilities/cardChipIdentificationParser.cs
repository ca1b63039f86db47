/*
 * Splits a chip identification hex string into two four-byte fields, the IC serial number and the
 * manufacturing references, each kept as uppercase hex text, and formats them as a two-line tree.
 * Any parse failure is logged to the console and gives null.
 */
using System;

namespace CardChipIdentificationParsingUtilities {

    public static class CardChipIdentificationParser
    {
        // Size constants
        private const int IC_SERIAL_NUMBER_SIZE = 4;
        private const int IC_MANUFACTURING_REFERENCES_SIZE = 4;

        public static CardChipIdentification? Parse(string hexString)
        {
            int readPointer = 0;

            try
            {
                // The input must be bare hex of even length, because no spaces or hyphens are
                // stripped and an odd length makes the last Substring run past the end and throw.
                // At least eight bytes are needed. For "0011223344556677" the serial is "00112233"
                // and the references are "44556677"; later bytes are ignored.
                byte[] hexBytes = new byte[hexString.Length / 2];
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    hexBytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }

                // Parse IC Serial Number
                string icSerialNumber = BitConverter.ToString(hexBytes, readPointer, IC_SERIAL_NUMBER_SIZE).Replace("-", "");
                readPointer += IC_SERIAL_NUMBER_SIZE;

                // Parse IC Manufacturing References
                string icManufacturingReferences = BitConverter.ToString(hexBytes, readPointer, IC_MANUFACTURING_REFERENCES_SIZE).Replace("-", "");

                return new CardChipIdentification
                {
                    IcSerialNumber = icSerialNumber,
                    IcManufacturingReferences = icManufacturingReferences
                };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
        }

        public static string FormatToString(CardChipIdentification chip)
        {
            // A null record gives a fixed message instead of throwing.
            if (chip == null) return "Invalid Chip Identification data";

            return "Card Chip Identification:\r\n" +
                   "├─ IC Serial Number: " + chip.IcSerialNumber + "\r\n" +
                   "└─ IC Manufacturing References: " + chip.IcManufacturingReferences;
        }
    }

    public class CardChipIdentification
    {
        public string IcSerialNumber { get; set; } = string.Empty;
        public string IcManufacturingReferences { get; set; } = string.Empty;
    }
}
