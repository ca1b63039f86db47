/*
 * Reads a control card holder identification from a hex string. The layout matches the workshop
 * card: after the 65 skipped bytes come the control body name, the control body address, a
 * two-part holder name and a two-byte language. Every read is at a fixed offset from one running
 * counter, so each field depends on the widths of all fields before it. Any exception is written
 * to the console and makes Parse return null, and FormatToString prints a not-found line for null.
 */
using System;
using System.Text;

namespace CardIdentificationParsingUtilities
{
	public static class ControlCardHolderIdentificationParser
	{
		private const int NAME_SEQUENCE_SIZE = 36;
		private const int ADDRESS_SIZE = 36;
		private const int HOLDER_NAME_SIZE = 72;
		private const int LANGUAGE_SIZE = 2;
		/// <summary>
		/// Sizes are in bytes after hex conversion; 65 + 36 + 36 + 72 + 2 means 211 bytes, or 422
		/// hex characters, must be present.
		/// </summary>
		private const int CARD_IDENTIFICATION_SIZE = 65;

		public static ControlCardHolderIdentification Parse(string hexString)
		{
			try
			{
				// Convert hex string to bytes
				var bytes = new byte[hexString.Length / 2];
				for (int i = 0; i < hexString.Length; i += 2)
				{
					// Two hex characters per byte; an odd-length or non-hex string throws here and
					// ends up as a null result.
					bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
				}

				int offset = CARD_IDENTIFICATION_SIZE; // Start after card identification (65 bytes)
				var identification = new ControlCardHolderIdentification();

				// Parse Control Body Name (36 bytes)
				identification.ControlBodyName = ParseName(bytes, offset);
				offset += NAME_SEQUENCE_SIZE;

				// Parse Control Body Address (36 bytes)
				identification.ControlBodyAddress = ParseAddress(bytes, offset);
				offset += ADDRESS_SIZE;

				// Parse Card Holder Name (72 bytes)
				identification.CardHolderName = ParseHolderName(bytes, offset);
				// After the holder name the offset is 65 + 36 + 36 + 72 = 209, so the language
				// occupies bytes 209 and 210.
				offset += HOLDER_NAME_SIZE;

				// Parse Language (2 bytes)
				identification.CardHolderPreferredLanguage = ParseIA5String(bytes, offset, LANGUAGE_SIZE);

				return identification;
			}
			catch (Exception ex)
			{
				// The whole exception text is printed and nothing partial is kept.
				Console.WriteLine(ex.ToString());
				return null;
			}
		}

		private static Address ParseAddress(byte[] bytes, int offset)
		{
			var address = new Address();
			address.CodePage = bytes[offset];
			// The 35 text bytes start one past the code page byte and are decoded as ASCII
			// regardless of that byte; NULs and spaces are trimmed.
			address.Value = Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ');
			return address;
		}

		private static HolderName ParseHolderName(byte[] bytes, int offset)
		{
			var holderName = new HolderName();
			holderName.HolderSurname = ParseName(bytes, offset);
			// First names start one full 36-byte name block after the surname.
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
				// Propagates to Parse, so a single non-7-bit language byte nulls the entire
				// identification.
				throw new FormatException("Language code contains invalid IA5String characters");
			}
			// Only whitespace is trimmed here, unlike the name fields, which also strip NULs.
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

		public static string FormatToString(ControlCardHolderIdentification identification)
		{
			if (identification == null)
				return "No control card holder identification found.";

			// Lines use \r\n, and the tree nests the surname and first names under the holder
			// name.
			return $"Control Card Holder Identification:\r\n" +
				   $"==============================\r\n" +
				   $"├─ Control Body Name:\r\n" +
				   $"│  ├─ Code Page: {identification.ControlBodyName.CodePage}\r\n" +
				   $"│  └─ Name: {identification.ControlBodyName.Value}\r\n" +
				   $"├─ Control Body Address:\r\n" +
				   $"│  ├─ Code Page: {identification.ControlBodyAddress.CodePage}\r\n" +
				   $"│  └─ Address: {identification.ControlBodyAddress.Value}\r\n" +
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
