/*
 * Reads a workshop card holder identification from a hex string. Parse turns each pair of hex
 * characters into one byte and skips the first 65 bytes. It then reads fixed-size fields in order
 * from one running offset, so each helper starts where the previous field ended. Names and the
 * address are a code page byte followed by 35 ASCII bytes, and the two-byte language is checked
 * for 7-bit characters. Any exception, from bad hex to input that is too short, is printed and
 * turns the whole result into null, which FormatToString reports as a not-found message.
 */
using System;
using System.Text;

namespace CardIdentificationParsingUtilities
{
	public static class WorkshopCardHolderIdentificationParser
	{
		/// <summary>
		/// These widths count bytes, not hex characters; a full read needs 65 + 36 + 36 + 72 + 2 =
		/// 211 bytes, so at least 422 hex characters.
		/// </summary>
		private const int NAME_SEQUENCE_SIZE = 36;
		private const int ADDRESS_SIZE = 36;
		private const int HOLDER_NAME_SIZE = 72;
		private const int LANGUAGE_SIZE = 2;
		private const int CARD_IDENTIFICATION_SIZE = 65;

		public static WorkshopCardHolderIdentification Parse(string hexString)
		{
			try
			{
				// Convert hex string to bytes
				var bytes = new byte[hexString.Length / 2];
				// With an odd length the last Substring runs past the end and throws, and a
				// character outside 0-9/A-F throws a FormatException; the catch below turns either
				// into null.
				for (int i = 0; i < hexString.Length; i += 2)
				{
					bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
				}

				int offset = CARD_IDENTIFICATION_SIZE; // Start after card identification (65 bytes)
				var identification = new WorkshopCardHolderIdentification();

				// Parse Workshop Name (36 bytes)
				identification.WorkshopName = ParseName(bytes, offset);
				offset += NAME_SEQUENCE_SIZE;

				// Parse Workshop Address (36 bytes)
				identification.WorkshopAddress = ParseAddress(bytes, offset);
				offset += ADDRESS_SIZE;

				// Parse Card Holder Name (72 bytes)
				identification.CardHolderName = ParseHolderName(bytes, offset);
				offset += HOLDER_NAME_SIZE;

				// Parse Language (2 bytes)
				identification.CardHolderPreferredLanguage = ParseIA5String(bytes, offset, LANGUAGE_SIZE);

				return identification;
			}
			catch (Exception ex)
			{
				// No partial object comes back, so callers must check for null before formatting.
				Console.WriteLine(ex.ToString());
				return null;
			}
		}

		private static Address ParseAddress(byte[] bytes, int offset)
		{
			var address = new Address();
			address.CodePage = bytes[offset];
			// The text is always decoded as ASCII whatever CodePage holds, so bytes above 127 come
			// out as '?'; NUL padding and spaces are trimmed from both ends.
			address.Value = Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ');
			return address;
		}

		private static HolderName ParseHolderName(byte[] bytes, int offset)
		{
			var holderName = new HolderName();
			// The surname block comes first and the first names follow 36 bytes later, which is
			// why Parse advances by 72 afterwards.
			holderName.HolderSurname = ParseName(bytes, offset);
			holderName.HolderFirstNames = ParseName(bytes, offset + NAME_SEQUENCE_SIZE);
			return holderName;
		}

		private static Name ParseName(byte[] bytes, int offset)
		{
			var name = new Name();
			name.CodePage = bytes[offset];
			name.Value = Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ');
			return name;
		}

		private static string ParseIA5String(byte[] bytes, int offset, int length)
		{
			// Validate IA5String characters (ASCII 0-127)
			if (!ValidateIA5String(bytes, offset, length))
			{
				// The exception reaches Parse, whose catch discards the whole identification, not
				// only the language.
				throw new FormatException("Language code contains invalid IA5String characters");
			}
			// Trim() with no arguments strips whitespace only.
			return Encoding.ASCII.GetString(bytes, offset, length).Trim();
		}

		private static bool ValidateIA5String(byte[] data, int start, int length)
		{
			for (int i = 0; i < length; i++)
			{
				if (data[start + i] > 127) // Non-IA5String character
					return false;
			}
			return true;
		}

		public static string FormatToString(WorkshopCardHolderIdentification identification)
		{
			if (identification == null)
				return "No workshop card holder identification found.";

			return $"Workshop Card Holder Identification:\r\n" +
				   $"================================\r\n" +
				   $"├─ Workshop Name:\r\n" +
				   $"│  ├─ Code Page: {identification.WorkshopName.CodePage}\r\n" +
				   $"│  └─ Name: {identification.WorkshopName.Value}\r\n" +
				   $"├─ Workshop Address:\r\n" +
				   $"│  ├─ Code Page: {identification.WorkshopAddress.CodePage}\r\n" +
				   $"│  └─ Address: {identification.WorkshopAddress.Value}\r\n" +
				   $"├─ Card Holder Name:\r\n" +
				   $"│  ├─ Surname:\r\n" +
				   $"│  │  ├─ Code Page: {identification.CardHolderName.HolderSurname.CodePage}\r\n" +
				   $"│  │  └─ Name: {identification.CardHolderName.HolderSurname.Value}\r\n" +
				   $"│  └─ First Names:\r\n" +
				   $"│     ├─ Code Page: {identification.CardHolderName.HolderFirstNames.CodePage}\r\n" +
				   $"│     └─ Name: {identification.CardHolderName.HolderFirstNames.Value}\r\n" +
				   $"└─ Preferred Language: {identification.CardHolderPreferredLanguage}";
		}
	}
}
