/*
 * Reads a company card activity log straight from hex text without first building a byte array, so
 * every offset and size counts hex characters, two per byte. Parse reads a 4-character pointer and
 * then ParseCompanyActivityRecords walks fixed 92-character records. Each record is split by
 * ParseSingleCompanyActivityRecord into type, time, card number, vehicle registration and download
 * period. One offset is passed by reference so every helper moves it past what it consumed.
 * Reading stops at the first all-zero record or when fewer than 92 characters remain, and
 * FormatToString renders the result as a text tree.
 */
using System;
using System.Linq;
using System.Text;

namespace CompanyActivityParsingUtilities
{
	public static class CompanyActivityParser
	{
		/// <summary>
		/// Sizes are hex characters; 2 + 8 + 2 + 2 + 32 + 2 + 28 + 8 + 8 adds up to RECORD_SIZE, so
		/// a record is 46 bytes.
		/// </summary>
		private const int POINTER_SIZE = 4;
		private const int COMPANY_ACTIVITY_TYPE_SIZE = 2;
		private const int COMPANY_ACTIVITY_TIME_SIZE = 8;
		private const int CARD_TYPE_SIZE = 2;
		private const int CARD_ISSUING_STATE_SIZE = 2;
		private const int CARD_NUMBER_SIZE = 32;
		private const int VEHICLE_NATION_SIZE = 2;
		private const int VEHICLE_REG_NUMBER_SIZE = 28;
		private const int DOWNLOAD_PERIOD_SIZE = 8;
		private const int RECORD_SIZE = 92;

		public static CompanyActivityData Parse(string hexString)
		{
			try
			{
				var companyActivityData = new CompanyActivityData();
				var offset = 0;

				// Parse pointer to newest record (2 bytes)
				companyActivityData.CompanyPointerNewestRecord = Convert.ToInt32(
					hexString.Substring(offset, POINTER_SIZE), 16);
				// The pointer was read as four hex characters, big-endian, so "002A" gives 42;
				// records start at character 4.
				offset += POINTER_SIZE;

				// Parse activity records
				companyActivityData.CompanyActivityRecords =
					ParseCompanyActivityRecords(hexString, offset);

				// Any throw below, such as a non-hex character inside a record, reaches the catch,
				// so the caller gets null rather than the records parsed so far.
				return companyActivityData;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return null;
			}
		}

		private static System.Collections.Generic.List<CompanyActivityRecord> ParseCompanyActivityRecords(
			 string hexString, int startOffset)
		{
			var records = new System.Collections.Generic.List<CompanyActivityRecord>();
			var offset = startOffset;

			// A remainder shorter than one record is ignored; for example, a 200-character string
			// holds the pointer plus two records (4 + 184) and leaves 12 characters unread.
			while (offset + RECORD_SIZE <= hexString.Length)
			{
				var record = ParseSingleCompanyActivityRecord(hexString, ref offset);
				// A null result ends the loop, so nothing after the first all-zero record is read.
				if (record == null)
					break;

				records.Add(record);
			}

			return records;
		}

		private static CompanyActivityRecord ParseSingleCompanyActivityRecord(
	  string hexString, ref int offset)
		{
			if (offset + RECORD_SIZE > hexString.Length)
				return null;

			// Check if record is empty (all zeros or spaces)
			var recordData = hexString.Substring(offset, RECORD_SIZE);
			// Only '0' and space count as empty, so a record of 'F's is parsed as data. The offset
			// still moves past an empty record even though the caller then stops.
			if (IsEmptyRecord(recordData))
			{
				offset += RECORD_SIZE;
				return null;
			}

			// Each single-byte field is exactly two hex characters converted with base 16.
			var record = new CompanyActivityRecord();

			// Parse company activity type (1 byte)
			record.CompanyActivityType = Convert.ToByte(
				hexString.Substring(offset, COMPANY_ACTIVITY_TYPE_SIZE), 16);
			offset += COMPANY_ACTIVITY_TYPE_SIZE;

			// Parse company activity time (4 bytes) - When the action was performed
			record.CompanyActivityTime = ParseTimeReal(
				hexString.Substring(offset, COMPANY_ACTIVITY_TIME_SIZE));
			offset += COMPANY_ACTIVITY_TIME_SIZE;

			// Parse card number information
			record.CardNumberInformation = ParseControlledCardNumber(hexString, ref offset);

			// Parse vehicle registration information
			record.VehicleRegistrationInformation = ParseControlledVehicleRegistration(
				hexString, ref offset);

			// Parse download period begin time (4 bytes)
			record.DownloadPeriodBegin = ParseTimeReal(
				hexString.Substring(offset, DOWNLOAD_PERIOD_SIZE));
			// The begin time above starts 66 characters into the record: 2 + 8 for type and time,
			// 36 for the card number and 30 for the registration.
			offset += DOWNLOAD_PERIOD_SIZE;

			// Parse download period end time (4 bytes)
			record.DownloadPeriodEnd = ParseTimeReal(
				hexString.Substring(offset, DOWNLOAD_PERIOD_SIZE));
			// The end time fills the last 8 characters, so offset has now moved exactly 92 from
			// where this record began.
			offset += DOWNLOAD_PERIOD_SIZE;

			return record;
		}

		private static ControlledCardNumber ParseControlledCardNumber(
		   string hexString, ref int offset)
		{
			var card = new ControlledCardNumber();

			// Card Type (1 byte)
			card.CardType = Convert.ToByte(
				hexString.Substring(offset, CARD_TYPE_SIZE), 16);
			offset += CARD_TYPE_SIZE;

			// Card Issuing Member State (1 byte)
			card.CardIssuingMemberState = Convert.ToByte(
				hexString.Substring(offset, CARD_ISSUING_STATE_SIZE), 16);
			offset += CARD_ISSUING_STATE_SIZE;

			// Card Number - OctetString (16 bytes)
			card.CardNumber = ParseOctetString(
				hexString.Substring(offset, CARD_NUMBER_SIZE));
			offset += CARD_NUMBER_SIZE;

			// The offset has advanced 36 characters here: 2 for type, 2 for state and 32 for the
			// number.
			return card;
		}

		private static ControlledVehicleRegistration ParseControlledVehicleRegistration(
			 string hexString, ref int offset)
		{
			var registration = new ControlledVehicleRegistration();

			// Vehicle Registration Nation (1 byte)
			registration.VehicleRegistrationNation = Convert.ToByte(
				hexString.Substring(offset, VEHICLE_NATION_SIZE), 16);
			offset += VEHICLE_NATION_SIZE;

			// Vehicle Registration Number (14 bytes)
			registration.VehicleRegistrationNumber = ParseVehicleRegistrationNumber(
				hexString.Substring(offset, VEHICLE_REG_NUMBER_SIZE));
			offset += VEHICLE_REG_NUMBER_SIZE;

			// The offset has advanced 30 characters: 2 for the nation and 28 for the number.
			return registration;
		}

		private static string ParseVehicleRegistrationNumber(string hexValue)
		{
			try
			{
				// Convert hex string to bytes
				var bytes = new System.Collections.Generic.List<byte>();
				// The i + 1 check drops a lone trailing character; the fixed 28-character input
				// always gives 14 bytes.
				for (int i = 0; i < hexValue.Length; i += 2)
				{
					if (i + 1 < hexValue.Length)
					{
						bytes.Add(Convert.ToByte(hexValue.Substring(i, 2), 16));
					}
				}

				var data = bytes.ToArray();

				// Vehicle registration number: 28 hex chars = 14 bytes
				// According to spec: "byte 1 empty (set to '00')" and up to 13 bytes ASCII text
				if (data.Length < 14)
				{
					return string.Empty;
				}

				// Extract the string part (13 bytes after code page)
				var stringStart = 1; // Skip code page byte
				// The first of the 14 bytes is skipped as a code page, and only the following 13
				// are treated as text.
				var stringLength = 13; // Max 13 characters

				var stringBytes = new byte[stringLength];
				Array.Copy(data, stringStart, stringBytes, 0, stringLength);

				// Check if all are unknown/not available
				if (stringBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
				{
					// 0xFF, 0x00 and 0x3F ('?') in every position count as no value and give an
					// empty string.
					return "";
				}

				// ASCII decoding turns 0xFF and every other byte above 127 into '?'. The trim set
				// then strips that filler from both ends along with NULs and spaces, but filler
				// inside the text stays.
				return Encoding.ASCII.GetString(stringBytes).Trim('\0', ' ', 'ÿ', '?');
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads eight hex characters big-endian as unsigned seconds since the 1970 UTC epoch; for
		/// example "00000E10" is 3600, one hour past the epoch. Even 0xFFFFFFFF stays inside the
		/// DateTimeOffset range, and the method never returns null.
		/// </summary>
		private static DateTime? ParseTimeReal(string hexValue)
		{
			try
			{
				// TimeReal is "the number of seconds since 00.00 hours, 01.01.1970"
				var seconds = Convert.ToUInt32(hexValue, 16);

				// Handle special cases
				if (seconds == 0x00000000)
				{
					// Zero gives the same epoch value that FromUnixTimeSeconds(0) would.
					return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				}

				// Convert Unix timestamp to DateTime
				return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
			}
			catch
			{
				// Unparseable hex also maps to the epoch, so a bad time prints as the epoch
				// instead of failing the record.
				return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			}
		}

		private static string ParseOctetString(string hexValue)
		{
			try
			{
				// Convert hex string to bytes then to ASCII
				var bytes = new System.Collections.Generic.List<byte>();
				for (int i = 0; i < hexValue.Length; i += 2)
				{
					if (i + 1 < hexValue.Length)
					{
						bytes.Add(Convert.ToByte(hexValue.Substring(i, 2), 16));
					}
				}

				// Check if all bytes are 0xFF, 0x00 or '?' (unavailable/unknown)
				if (bytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
				{
					// Unlike the registration number, no code page byte is skipped; all 16 bytes
					// are treated as text.
					return "";
				}

				return Encoding.ASCII.GetString(bytes.ToArray()).Trim('\0', ' ', 'ÿ', '?');
			}
			catch
			{
				return string.Empty;
			}
		}

		private static bool IsEmptyRecord(string recordData)
		{
			// Check if record contains all zeros or spaces
			foreach (char c in recordData)
			{
				// This compares hex characters, not decoded bytes, so only the digit '0' and space
				// pass.
				if (c != '0' && c != ' ')
					return false;
			}
			return true;
		}

		public static string FormatToString(CompanyActivityData companyData)
		{
			if (companyData == null)
				return "No company activity data found.";

			var sb = new StringBuilder();
			sb.AppendLine("Company Activity Data:");
			sb.AppendLine("=====================");
			// The pointer prints as a decimal number, and records are numbered from 1 in storage
			// order.
			sb.AppendLine($"Newest Record Pointer: {companyData.CompanyPointerNewestRecord}");
			sb.AppendLine($"Total Records: {companyData.CompanyActivityRecords.Count}");

			for (int i = 0; i < companyData.CompanyActivityRecords.Count; i++)
			{
				sb.AppendLine(FormatCompanyActivityRecordToString(companyData.CompanyActivityRecords[i], i + 1));
			}

			return sb.ToString();
		}

		private static string FormatCompanyActivityRecordToString(CompanyActivityRecord record, int index)
		{
			// A null time would format as an empty string, but ParseTimeReal always returns a
			// value.
			return $"Record #{index}:\r\n" +
				   $"├─ Activity Type: {record.CompanyActivityType}\r\n" +
				   $"├─ Activity Time: {record.CompanyActivityTime:yyyy-MM-dd HH:mm:ss}\r\n" +
				   $"├─ Card Information:\r\n" +
				   $"│  ├─ Card Type: {record.CardNumberInformation.CardType}\r\n" +
				   $"│  ├─ Issuing State: {record.CardNumberInformation.CardIssuingMemberState}\r\n" +
				   $"│  └─ Card Number: {record.CardNumberInformation.CardNumber}\r\n" +
				   $"├─ Vehicle Registration:\r\n" +
				   $"│  ├─ Nation: {record.VehicleRegistrationInformation.VehicleRegistrationNation}\r\n" +
				   $"│  └─ Registration Number: {record.VehicleRegistrationInformation.VehicleRegistrationNumber}\r\n" +
				   $"├─ Download Period Begin: {record.DownloadPeriodBegin:yyyy-MM-dd HH:mm:ss}\r\n" +
				   $"└─ Download Period End: {record.DownloadPeriodEnd:yyyy-MM-dd HH:mm:ss}";
		}
	}

	public class CompanyActivityData
	{
		public int CompanyPointerNewestRecord { get; set; }
		/// <summary>
		/// Starts as an empty list so Count works even on an object built without parsing.
		/// </summary>
		public System.Collections.Generic.List<CompanyActivityRecord> CompanyActivityRecords { get; set; } = new System.Collections.Generic.List<CompanyActivityRecord>();
	}


	public class CompanyActivityRecord
	{
		public byte CompanyActivityType { get; set; }
		public DateTime? CompanyActivityTime { get; set; }
		/// <summary>
		/// Nested objects start non-null, so the formatter can dereference them on any record.
		/// </summary>
		public ControlledCardNumber CardNumberInformation { get; set; } = new ControlledCardNumber();
		public ControlledVehicleRegistration VehicleRegistrationInformation { get; set; } = new ControlledVehicleRegistration();
		public DateTime? DownloadPeriodBegin { get; set; }
		public DateTime? DownloadPeriodEnd { get; set; }
	}

	public class ControlledCardNumber
	{
		public byte CardType { get; set; }
		public byte CardIssuingMemberState { get; set; }
		public string CardNumber { get; set; } = string.Empty;
	}

	public class ControlledVehicleRegistration
	{
		public byte VehicleRegistrationNation { get; set; }
		public string VehicleRegistrationNumber { get; set; } = string.Empty;
	}
}
