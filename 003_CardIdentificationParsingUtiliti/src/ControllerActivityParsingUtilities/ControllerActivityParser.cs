/*
 * Reads a control card activity log from hex text, working in hex-character offsets, two per byte,
 * with no byte array in between. Parse takes a 4-character pointer, and then
 * ParseControlActivityRecords reads fixed 92-character records until fewer than 92 remain or one
 * is all zeros. ParseSingleControlActivityRecord splits each record into control type, time,
 * controlled card, vehicle registration and download period. The helpers share one offset passed
 * by reference, each moving it past its own field. FormatToString turns the result into a numbered
 * text tree, or a not-found line for null.
 */
using System;
using System.Linq;
using System.Text;
using CompanyActivityParsingUtilities;

namespace ControllerActivityParsingUtilities
{
	public static class ControllerActivityParser
	{
		private const int POINTER_SIZE = 4;
		private const int CONTROL_TYPE_SIZE = 2;
		private const int CONTROL_TIME_SIZE = 8;
		private const int CARD_TYPE_SIZE = 2;
		private const int CARD_ISSUING_STATE_SIZE = 2;
		private const int CARD_NUMBER_SIZE = 32;
		private const int VEHICLE_NATION_SIZE = 2;
		private const int VEHICLE_REG_NUMBER_SIZE = 28;
		private const int DOWNLOAD_PERIOD_SIZE = 8;
		/// <summary>
		/// The field sizes sum to 92 hex characters (2 + 8 + 2 + 2 + 32 + 2 + 28 + 8 + 8), that is
		/// 46 bytes per record.
		/// </summary>
		private const int RECORD_SIZE = 92;

		public static ControlCardControlActivityData Parse(string hexString)
		{
			try
			{
				var controlCardControlActivityData = new ControlCardControlActivityData();
				var offset = 0;

				// Parse pointer to newest record (2 bytes)
				controlCardControlActivityData.ControlPointerNewestRecord = Convert.ToInt32(
					hexString.Substring(offset, POINTER_SIZE), 16);
				// Four hex characters, big-endian: "0101" gives 257, and the records begin right
				// after them.
				offset += POINTER_SIZE;

				// Parse activity records
				controlCardControlActivityData.ControlActivityRecords =
					ParseControlActivityRecords(hexString, offset);

				// Any exception from a record field lands in the catch, and the caller gets null
				// instead of the records parsed so far.
				return controlCardControlActivityData;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return null;
			}
		}

		private static System.Collections.Generic.List<ControlActivityRecord> ParseControlActivityRecords(
			 string hexString, int startOffset)
		{
			var records = new System.Collections.Generic.List<ControlActivityRecord>();
			var offset = startOffset;

			// Fewer than 92 leftover characters are skipped silently; after the pointer, 100
			// characters yield one record and leave 8 unread.
			while (offset + RECORD_SIZE <= hexString.Length)
			{
				var record = ParseSingleControlActivityRecord(hexString, ref offset);
				// The first empty record ends the loop, so no later record is examined.
				if (record == null)
					break;

				records.Add(record);
			}

			return records;
		}

		private static ControlActivityRecord ParseSingleControlActivityRecord(
			 string hexString, ref int offset)
		{
			if (offset + RECORD_SIZE > hexString.Length)
				return null;

			// Check if record is empty (all zeros or spaces)
			var recordData = hexString.Substring(offset, RECORD_SIZE);
			// Only the characters '0' and space make a record empty. A record of 'F's is parsed as
			// data, and its times become 0xFFFFFFFF seconds.
			if (IsEmptyRecord(recordData))
			{
				offset += RECORD_SIZE;
				return null;
			}

			var record = new ControlActivityRecord();

			// Parse control type (1 byte) - Controller action performed
			record.ControlType = Convert.ToByte(
				hexString.Substring(offset, CONTROL_TYPE_SIZE), 16);
			offset += CONTROL_TYPE_SIZE;

			// Parse control time (4 bytes) - When the action was performed
			record.ControlTime = ParseTimeReal(
				hexString.Substring(offset, CONTROL_TIME_SIZE));
			// Card number and registration follow at character 10 of the record and take 36 and 30
			// characters, so the download begin time starts at character 76 - 10 = 66.
			offset += CONTROL_TIME_SIZE;

			// Parse card number information
			record.ControlledCardNumber = ParseControlledCardNumber(hexString, ref offset);

			// Parse vehicle registration information
			record.ControlledVehicleRegistration = ParseControlledVehicleRegistration(
				hexString, ref offset);

			// Parse download period begin time (4 bytes)
			record.ControlDownloadPeriodBegin = ParseTimeReal(
				hexString.Substring(offset, DOWNLOAD_PERIOD_SIZE));
			offset += DOWNLOAD_PERIOD_SIZE;

			// Parse download period end time (4 bytes)
			record.ControlDownloadPeriodEnd = ParseTimeReal(
				hexString.Substring(offset, DOWNLOAD_PERIOD_SIZE));
			offset += DOWNLOAD_PERIOD_SIZE;

			// At this point offset has moved exactly 92 characters past the start of the record.
			return record;
		}

		private static ControlledCardNumber ParseControlledCardNumber(
			 string hexString, ref int offset)
		{
			// ControlledCardNumber resolves to the class at the end of this file, because names in
			// the enclosing namespace are found before the file-level using directive.
			// ControlledVehicleRegistration likewise resolves to this namespace's own class in
			// ControlledVehicleRegistration.cs.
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

			// The offset has moved 36 characters: 2 for type, 2 for state and 32 for the 16-byte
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

			// The offset has moved 30 characters: 2 for the nation and 28 for the 14-byte number.
			return registration;
		}

		private static string ParseVehicleRegistrationNumber(string hexValue)
		{
			try
			{
				// Convert hex string to bytes
				var bytes = new System.Collections.Generic.List<byte>();
				// Pairs only; a single trailing character is dropped, and the fixed 28 characters
				// make 14 bytes.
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
				// Bytes 1 to 13 are taken as text after the code page byte at index 0.
				var stringLength = 13; // Max 13 characters

				var stringBytes = new byte[stringLength];
				Array.Copy(data, stringStart, stringBytes, 0, stringLength);

				// Check if all are unknown/not available
				if (stringBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F))
				{
					// A value made only of 0xFF, 0x00 or '?' bytes is reported as empty.
					return "";
				}

				// Bytes above 127 decode to '?' under ASCII and are trimmed only at the ends,
				// together with NULs and spaces.
				return Encoding.ASCII.GetString(stringBytes).Trim('\0', ' ', 'ÿ', '?');
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Eight hex characters are read big-endian as unsigned seconds from the 1970 UTC epoch;
		/// for example, "00015180" is 86400, one day after it. A value is always returned, never
		/// null.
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
					return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				}

				// Convert Unix timestamp to DateTime
				return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
			}
			catch
			{
				// Bad hex yields the epoch, so one broken time does not discard the record.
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
				if (c != '0' && c != ' ')
					return false;
			}
			return true;
		}

		public static string FormatToString(ControlCardControlActivityData controlData)
		{
			if (controlData == null)
				return "No control activity data found.";

			var sb = new StringBuilder();
			sb.AppendLine("Control Activity Data:");
			sb.AppendLine("=====================");
			sb.AppendLine($"Newest Record Pointer: {controlData.ControlPointerNewestRecord}");
			sb.AppendLine($"Total Records: {controlData.ControlActivityRecords.Count}");

			for (int i = 0; i < controlData.ControlActivityRecords.Count; i++)
			{
				// Records are listed in storage order and numbered from 1, each followed by a line
				// break.
				sb.AppendLine(FormatControlActivityRecordToString(controlData.ControlActivityRecords[i], i + 1));
			}

			return sb.ToString();
		}

		private static string FormatControlActivityRecordToString(ControlActivityRecord record, int index)
		{
			return $"Record #{index}:\r\n" +
				   $"├─ Control Type: {record.ControlType}\r\n" +
				   $"├─ Control Time: {record.ControlTime:yyyy-MM-dd HH:mm:ss}\r\n" +
				   $"├─ Controlled Card:\r\n" +
				   $"│  ├─ Card Type: {record.ControlledCardNumber.CardType}\r\n" +
				   $"│  ├─ Issuing State: {record.ControlledCardNumber.CardIssuingMemberState}\r\n" +
				   $"│  └─ Card Number: {record.ControlledCardNumber.CardNumber}\r\n" +
				   $"├─ Vehicle Registration:\r\n" +
				   $"│  ├─ Nation: {record.ControlledVehicleRegistration.VehicleRegistrationNation}\r\n" +
				   $"│  └─ Registration Number: {record.ControlledVehicleRegistration.VehicleRegistrationNumber}\r\n" +
				   $"├─ Download Period Begin: {record.ControlDownloadPeriodBegin:yyyy-MM-dd HH:mm:ss}\r\n" +
				   $"└─ Download Period End: {record.ControlDownloadPeriodEnd:yyyy-MM-dd HH:mm:ss}";
		}
	}

	public class ControlCardControlActivityData
	{
		public int ControlPointerNewestRecord { get; set; }
		/// <summary>
		/// Starts empty, so FormatToString can read Count without a null check.
		/// </summary>
		public System.Collections.Generic.List<ControlActivityRecord> ControlActivityRecords { get; set; } = new System.Collections.Generic.List<ControlActivityRecord>();
	}

	public class ControlActivityRecord
	{
		public byte ControlType { get; set; }
		public DateTime? ControlTime { get; set; }
		/// <summary>
		/// Both nested objects start non-null, which the formatter relies on when it reads their
		/// fields.
		/// </summary>
		public ControlledCardNumber ControlledCardNumber { get; set; } = new ControlledCardNumber();
		public ControlledVehicleRegistration ControlledVehicleRegistration { get; set; } = new ControlledVehicleRegistration();
		public DateTime? ControlDownloadPeriodBegin { get; set; }
		public DateTime? ControlDownloadPeriodEnd { get; set; }
	}

	/// <summary>
	/// This has the same shape as the company parser's ControlledCardNumber but is a separate type,
	/// so values of one cannot be assigned to the other without copying.
	/// </summary>
	public class ControlledCardNumber
	{
		public byte CardType { get; set; }
		public byte CardIssuingMemberState { get; set; }
		public string CardNumber { get; set; } = string.Empty;
	}
}
