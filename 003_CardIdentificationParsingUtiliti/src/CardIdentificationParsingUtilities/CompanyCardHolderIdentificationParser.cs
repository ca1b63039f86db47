/*
 * Reads a company card holder identification from a hex string, using the same byte-oriented
 * layout as the other identification parsers. Hex pairs become bytes, the first 65 bytes are
 * skipped, and then a 36-byte company name, a 36-byte address and a 2-byte language are read in
 * turn from a shared offset. Any failure is printed and yields null, which FormatToString prints
 * as a not-found message.
 */
using System;
using System.Text;

namespace CardIdentificationParsingUtilities
{
	public static class CompanyCardHolderIdentificationParser
	{
		private const int NAME_SEQUENCE_SIZE = 36;
		private const int ADDRESS_SIZE = 36;
		private const int LANGUAGE_SIZE = 2;
		private const int CARD_IDENTIFICATION_SIZE = 65;

		public static CompanyCardHolderIdentification Parse(string hexString)
		{
			try
			{
				var bytes = new byte[hexString.Length / 2];
				for (int i = 0; i < hexString.Length; i += 2)
				{
					bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
				}

				// There is no holder name block here, so the language sits at byte 65 + 36 + 36 =
				// 137 and the input needs at least 139 bytes, that is 278 hex characters.
				int offset = CARD_IDENTIFICATION_SIZE;
				var identification = new CompanyCardHolderIdentification();

				// Parse Company Name (36 bytes)
				identification.CompanyName = ParseName(bytes, offset);
				offset += NAME_SEQUENCE_SIZE;

				// Parse Company Address (36 bytes)
				identification.CompanyAddress = ParseAddress(bytes, offset);
				offset += ADDRESS_SIZE;

				// Parse Language (2 bytes)
				identification.CardHolderPreferredLanguage = ParseIA5String(bytes, offset, LANGUAGE_SIZE);

				return identification;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return null;
			}
		}

		private static Address ParseAddress(byte[] bytes, int offset)
		{
			var address = new Address();
			address.CodePage = bytes[offset];
			address.Value = Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ');
			return address;
		}

		private static Name ParseName(byte[] bytes, int offset)
		{
			var name = new Name();
			name.CodePage = bytes[offset];
			// Each 36-byte block is one code page byte plus 35 ASCII bytes. Trailing and leading
			// NULs and spaces are trimmed, and CodePage is kept only as a number.
			name.Value = Encoding.ASCII.GetString(bytes, offset + 1, 35).Trim('\0', ' ');
			return name;
		}

		private static string ParseIA5String(byte[] bytes, int offset, int length)
		{
			if (!ValidateIA5String(bytes, offset, length))
			{
				throw new FormatException("Language code contains invalid IA5String characters");
			}
			return Encoding.ASCII.GetString(bytes, offset, length).Trim();
		}

		private static bool ValidateIA5String(byte[] data, int start, int length)
		{
			for (int i = 0; i < length; i++)
			{
				// Any byte of 128 or more fails the check, which makes ParseIA5String throw and
				// Parse return null.
				if (data[start + i] > 127)
					return false;
			}
			return true;
		}

		public static string FormatToString(CompanyCardHolderIdentification identification)
		{
			if (identification == null)
				return "No company card holder identification found.";

			// Nested objects are dereferenced without checks. Parse fills all of them whenever it
			// returns a non-null result.
			return $"Company Card Holder Identification:\r\n" +
				   $"==============================\r\n" +
				   $"├─ Company Name:\r\n" +
				   $"│  ├─ Code Page: {identification.CompanyName.CodePage}\r\n" +
				   $"│  └─ Name: {identification.CompanyName.Value}\r\n" +
				   $"├─ Company Address:\r\n" +
				   $"│  ├─ Code Page: {identification.CompanyAddress.CodePage}\r\n" +
				   $"│  └─ Address: {identification.CompanyAddress.Value}\r\n" +
				   $"└─ Preferred Language: {identification.CardHolderPreferredLanguage}";
		}
	}
}
