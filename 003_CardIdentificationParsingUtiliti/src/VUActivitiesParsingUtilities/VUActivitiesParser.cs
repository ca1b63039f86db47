/*
 * Converts a recorder's daily activity block between raw big-endian bytes and a typed
 * VUActivitiesData tree, and renders it as readable text. Parsing moves one shared offset, passed
 * by ref through every section reader in a fixed order: time, midnight odometer, card
 * insertion/withdrawal records, activity changes, place records, specific conditions, then an
 * optional 128-byte signature. Each counted section reads its count first and then that many
 * fixed-size records. Writing follows the same order and widths, and GetBinaryDataInDDD adds the
 * two bytes in front that the hex-string Parse skips.
 */
using System.Text.Json;

namespace VUActivitiesParsingUtilities;

/// <summary>
/// Parses VU Activities raw dataframe (TRTP-02) from a byte array or hex string
/// </summary>
public static class VUActivitiesParser
{
    /// <summary>
    /// Size constants for different components
    /// </summary>
    private const int ODOMETER_VALUE_MIDNIGHT_SIZE = 3;
    private const int HOLDER_NAME_SIZE = 72; // 2 * 36 (Name size)
    private const int FULL_CARD_NUMBER_SIZE = 18; // 2 + 16
    private const int CARD_SLOT_NUMBER_SIZE = 1;
    private const int MANUAL_INPUT_FLAG_SIZE = 1;
    private const int PREVIOUS_VEHICLE_INFO_SIZE = 19; // 14 + 4 + 1
    private const int ACTIVITY_CHANGE_INFO_SIZE = 2;
    private const int ENTRY_TYPE_SIZE = 1;
    private const int NATION_SIZE = 1;
    private const int REGION_SIZE = 1;
    private const int ODOMETER_SHORT_SIZE = 3;
    private const int SPECIFIC_CONDITION_TYPE_SIZE = 1;

    /// <summary>
    /// Parses VU Activities TRTP-02 from byte array
    /// </summary>
    /// <param name="data">The byte array containing the VU Activities data</param>
    /// <param name="startPosition">The starting offset in the byte array</param>
    /// <returns>Tuple containing the parsed VUActivitiesData and the new offset</returns>
    public static (VUActivitiesData? activitiesData, int nextPosition) Parse(byte[] data, int startPosition)
    {
        // Every section reader throws when its bytes run out, and some single-byte reads can throw
        // index errors. This catch turns any such failure into (null, startPosition), so callers
        // detect failure by a null result and an offset that did not move.
        try
        {
            // The test compares the bytes left after startPosition against the fixed value from
            // GetMinimumSize. Shorter input logs a message and returns without throwing.
            if (data == null || data.Length - startPosition < GetMinimumSize())
            {
                Console.WriteLine($"VUActivitiesParser.Parse: Input data is too short. Expected minimum {GetMinimumSize()} bytes, got {data?.Length - startPosition ?? 0}");
                return (null, startPosition);
            }

            var activities = new VUActivitiesData();
            // offset is the single cursor for the whole block. Each helper below reads at it and
            // advances it by exactly the bytes it consumed, so the call order here must match the
            // byte layout.
            int offset = startPosition;

            // Parse TimeReal (4 bytes)
            activities.TimeReal = ParseTimeReal(data, ref offset);

            // Parse OdometerValueMidnight (3 bytes)
            activities.OdometerValueMidnight = ParseOdometerShort(data, ref offset);

            // Parse VUCardIWData
            activities.VUCardIWData = ParseVUCardIWData(data, ref offset);

            // Parse VUActivityDailyData
            activities.VUActivityDailyData = ParseVUActivityDailyData(data, ref offset);

            // Parse VUPlaceDailyWorkPeriodData
            activities.VUPlaceDailyWorkPeriodData = ParseVUPlaceDailyWorkPeriodData(data, ref offset);

            // Parse VUSpecificConditionData
            activities.VUSpecificConditionData = ParseVUSpecificConditionData(data, ref offset);

            // Parse Signature (128 bytes)
            if (offset + 128 <= data.Length)
            {
                // The signature is optional. With fewer than 128 bytes left it is not read,
                // Signature is not assigned here, and the returned offset stops right after the
                // specific conditions.
                activities.Signature = ParseSignature(data, ref offset);
            }

            // The returned offset is an absolute index into data, so a caller reading further
            // blocks from the same array can continue from it.
            return (activities, offset);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VUActivitiesParser.Parse: Error parsing VU activities data: {ex.Message}");
            return (null, startPosition);
        }
    }

    /// <summary>
    /// Parses VU Activities TRTP-02 from hex string
    /// </summary>
    /// <param name="hexString">The hexadecimal string representation</param>
    /// <returns>Tuple containing the parsed VUActivitiesData and the new offset</returns>
    public static (VUActivitiesData? activitiesData, int nextPosition) Parse(string hexString)
    {
        try
        {
            if (string.IsNullOrEmpty(hexString))
            {
                Console.WriteLine("VUActivitiesParser.Parse: Input hex string is null or empty");
                return (null, 0);
            }

            // Spaces and dashes are removed during conversion. A non-hex character makes
            // Convert.ToByte throw, and the catch below turns that into (null, 0).
            byte[] data = HexStringToByteArray(hexString);
            // Reading starts at index 2, past the two prefix bytes that GetBinaryDataInDDD writes,
            // so the returned offset also counts those two bytes.
            return Parse(data, 2); // Skip first 2 bytes (76 02)
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VUActivitiesParser.Parse: Error converting hex string: {ex.Message}");
            return (null, 0);
        }
    }

    /// <summary>
    /// Converts VUActivitiesData to byte array (TRTP-02)
    /// </summary>
    /// <param name="activities">The VU Activities data to convert</param>
    /// <returns>Byte array representation</returns>
    public static byte[] ToBytes(VUActivitiesData activities)
    {
        // Only the top-level object is checked for null. The nested sections are dereferenced
        // without checks, so a null section surfaces as an exception that the catch below logs and
        // rethrows.
        if (activities == null)
        {
            throw new ArgumentNullException(nameof(activities));
        }

        // Sections are appended in the same order Parse reads them, and every multi-byte number is
        // written most significant byte first.
        var bytes = new List<byte>();

        try
        {
            // TimeReal (4 bytes)
            bytes.AddRange(TimeRealToBytes(activities.TimeReal));

            // OdometerValueMidnight (3 bytes)
            bytes.AddRange(OdometerShortToBytes(activities.OdometerValueMidnight));

            // VUCardIWData
            bytes.AddRange(VUCardIWDataToBytes(activities.VUCardIWData));

            // VUActivityDailyData
            bytes.AddRange(VUActivityDailyDataToBytes(activities.VUActivityDailyData));

            // VUPlaceDailyWorkPeriodData
            bytes.AddRange(VUPlaceDailyWorkPeriodDataToBytes(activities.VUPlaceDailyWorkPeriodData));

            // VUSpecificConditionData
            bytes.AddRange(VUSpecificConditionDataToBytes(activities.VUSpecificConditionData));

            // Signature (128 bytes)
            if (activities.Signature != null && activities.Signature.Length == 128)
            {
                // Only a signature of exactly 128 bytes is copied. A null signature, or one of any
                // other length, is replaced by 128 zero bytes, which keeps the block length fixed
                // so a re-parse still finds a full signature.
                bytes.AddRange(activities.Signature);
            }
            else
            {
                bytes.AddRange(new byte[128]); // Empty signature
            }

            return bytes.ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VUActivitiesParser.ToBytes: Error converting to bytes: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Gets the binary data in DDD format
    /// </summary>
    /// <param name="activities">The VU Activities data</param>
    /// <returns>Byte array in DDD format</returns>
    public static byte[] GetBinaryDataInDDD(VUActivitiesData activities)
    {
        // These are the two bytes that Parse(string) skips, so passing this output as hex to that
        // overload starts reading at the block's first byte.
        var ddd = new List<byte> { 0x76, 0x02 };
        ddd.AddRange(ToBytes(activities));
        return ddd.ToArray();
    }

    #region TRTP-02 to Byte Conversion Methods

    /// <summary>
    /// Converts TimeReal to bytes
    /// </summary>
    private static byte[] TimeRealToBytes(DateTime dateTime)
    {
        // DateTime.MinValue and dates before 1970 have no unsigned Unix timestamp, so they become
        // four zero bytes. The epoch that ParseTimeReal returns for 0 and 0xFFFFFFFF converts to
        // timestamp 0 and therefore also writes as zeros.
        if (dateTime == DateTime.MinValue || dateTime.Year < 1970)
        {
            return new byte[4]; // Return all zeros
        }

        // The DateTimeOffset cast takes a UTC DateTime at offset zero but applies the local offset
        // to Local or Unspecified kinds, so the UTC values from ParseTimeReal round-trip exactly.
        // For example, 1,600,000,000 seconds is 0x5F5E1000 and is written as 5F 5E 10 00.
        var timestamp = (uint)((DateTimeOffset)dateTime).ToUnixTimeSeconds();
        return new[]
        {
            (byte)((timestamp >> 24) & 0xFF),
            (byte)((timestamp >> 16) & 0xFF),
            (byte)((timestamp >> 8) & 0xFF),
            (byte)(timestamp & 0xFF)
        };
    }

    /// <summary>
    /// Converts a Datef calendar date to bytes
    /// </summary>
    private static byte[] DatefToBytes(DateTime date)
    {
        // Four packed decimal bytes, two digits each, for yyyy, MM and dd: 2029-08-31 is written
        // as 20 29 08 31. The time of day is dropped.
        return Convert.FromHexString(date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts odometer short value to bytes
    /// </summary>
    private static byte[] OdometerShortToBytes(int odometer)
    {
        // Only the low 24 bits are kept, high byte first: 100000 (0x0186A0) is written as 01 86
        // A0. Values above 16,777,215, or negative values, lose their upper bits.
        return new[]
        {
            (byte)((odometer >> 16) & 0xFF),
            (byte)((odometer >> 8) & 0xFF),
            (byte)(odometer & 0xFF)
        };
    }

    /// <summary>
    /// Converts VUCardIWData to bytes
    /// </summary>
    private static byte[] VUCardIWDataToBytes(VUCardIWData cardIWData)
    {
        // The 2-byte count comes from NoOfVUCardIWRecords and not from the list length. The two
        // must agree, or the output will not parse back into the same records.
        var bytes = new List<byte>();

        // Number of card I/W records
        bytes.Add((byte)((cardIWData.NoOfVUCardIWRecords >> 8) & 0xFF));
        bytes.Add((byte)(cardIWData.NoOfVUCardIWRecords & 0xFF));

        // Card I/W records
        foreach (var record in cardIWData.VUCardIWRecords)
        {
            bytes.AddRange(VUCardIWRecordToBytes(record));
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VUCardIWRecord to bytes
    /// </summary>
    private static byte[] VUCardIWRecordToBytes(VUCardIWRecord record)
    {
        // Each record takes 129 bytes in the order ParseVUCardIWRecord reads them: 72 name, 18
        // card number, 4 date, 4 time, 3 odometer, 1 slot, 4 time, 3 odometer, 19 previous vehicle
        // and 1 flag byte.
        var bytes = new List<byte>();

        // Card holder name (72 bytes)
        bytes.AddRange(HolderNameToBytes(record.CardHolderName));

        // Full card number (18 bytes)
        bytes.AddRange(FullCardNumberToBytes(record.FullCardNumber));

        // Card expiry date (4 bytes)
        bytes.AddRange(DatefToBytes(record.CardExpiryDate));

        // Card insertion time (4 bytes)
        bytes.AddRange(TimeRealToBytes(record.CardInsertionTime));

        // Vehicle odometer value at insertion (3 bytes)
        bytes.AddRange(OdometerShortToBytes(record.VehicleOdometerValueAtInsertion));

        // Card slot number (1 byte)
        bytes.Add((byte)record.CardSlotNumber);

        // Card withdrawal time (4 bytes)
        bytes.AddRange(TimeRealToBytes(record.CardWithdrawalTime));

        // Vehicle odometer value at withdrawal (3 bytes)
        bytes.AddRange(OdometerShortToBytes(record.VehicleOdometerValueAtWithdrawal));

        // Previous vehicle info (19 bytes)
        bytes.AddRange(PreviousVehicleInfoToBytes(record.PreviousVehicleInfo));

        // Manual input flag (1 byte)
        bytes.Add((byte)record.ManualInputFlag);

        return bytes.ToArray();
    }

    /// <summary>
    /// Converts HolderName to bytes
    /// </summary>
    private static byte[] HolderNameToBytes(HolderName holderName)
    {
        // The order must match ParseHolderName, whose initializer reads HolderSurname before
        // HolderFirstNames.
        var bytes = new List<byte>();
        
        // Surname (36 bytes)
        bytes.AddRange(NameToBytes(holderName.HolderSurname));
        
        // First names (36 bytes)
        bytes.AddRange(NameToBytes(holderName.HolderFirstNames));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts Name to bytes
    /// </summary>
    private static byte[] NameToBytes(Name name)
    {
        // A Name is one code page byte followed by 35 text bytes. Encoding.ASCII turns any
        // non-ASCII character into '?'. Longer text is cut at 35 bytes and shorter text is padded
        // with spaces, so "ABC" gives the code page, 41 42 43, then 32 spaces.
        var bytes = new List<byte> { name.CodePage };
        
        // String value (35 bytes, space-padded)
        var valueBytes = System.Text.Encoding.ASCII.GetBytes(name.Value ?? string.Empty);
        if (valueBytes.Length > 35)
        {
            bytes.AddRange(valueBytes.Take(35));
        }
        else
        {
            bytes.AddRange(valueBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, 35 - valueBytes.Length));
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts FullCardNumber to bytes
    /// </summary>
    private static byte[] FullCardNumberToBytes(FullCardNumber cardNumber)
    {
        // The card number is padded with zero bytes, not spaces. An empty CardNumber therefore
        // writes 16 zeros, and ParseFullCardNumber reads those back as an empty string.
        var bytes = new List<byte>
        {
            cardNumber.CardType,
            cardNumber.CardIssuingMemberState
        };
        
        // Card number string (16 bytes, zero-padded)
        var numberBytes = System.Text.Encoding.ASCII.GetBytes(cardNumber.CardNumber ?? string.Empty);
        if (numberBytes.Length > 16)
        {
            bytes.AddRange(numberBytes.Take(16));
        }
        else
        {
            bytes.AddRange(numberBytes);
            bytes.AddRange(new byte[16 - numberBytes.Length]);
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts PreviousVehicleInfo to bytes
    /// </summary>
    private static byte[] PreviousVehicleInfoToBytes(PreviousVehicleInfo prevVehicleInfo)
    {
        var bytes = new List<byte>();
        
        // Vehicle registration identification (15 bytes)
        bytes.AddRange(VehicleRegistrationIdentificationToBytes(prevVehicleInfo.VehicleRegistrationIdentification));
        
        // Card withdrawal time (4 bytes)
        bytes.AddRange(TimeRealToBytes(prevVehicleInfo.CardWithdrawalTime));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VehicleRegistrationIdentification to bytes
    /// </summary>
    private static byte[] VehicleRegistrationIdentificationToBytes(VehicleRegistrationIdentification vehicleReg)
    {
        // Produces 15 bytes: the nation byte, then the 14-byte number block made of a code page
        // and 13 characters.
        var bytes = new List<byte> { vehicleReg.VehicleRegistrationNation };
        bytes.AddRange(VehicleRegistrationNumberToBytes(vehicleReg.VehicleRegistrationNumber));
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VehicleRegistrationNumber to bytes
    /// </summary>
    private static byte[] VehicleRegistrationNumberToBytes(VehicleRegistrationNumber regNumber)
    {
        // Works like NameToBytes but with 13 text bytes. An empty number writes the code page and
        // 13 spaces; parsing does not treat spaces as filler, but its trim still reduces them to
        // an empty string.
        var bytes = new List<byte> { regNumber.CodePage };
        
        // Vehicle registration number (13 bytes, space-padded)
        var regBytes = System.Text.Encoding.ASCII.GetBytes(regNumber.VehicleRegNumber ?? string.Empty);
        if (regBytes.Length > 13)
        {
            bytes.AddRange(regBytes.Take(13));
        }
        else
        {
            bytes.AddRange(regBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, 13 - regBytes.Length));
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VUActivityDailyData to bytes
    /// </summary>
    private static byte[] VUActivityDailyDataToBytes(VUActivityDailyData activityData)
    {
        // NoOfActivityChanges, not the list size, becomes the 2-byte count, and each change then
        // adds exactly 2 bytes.
        var bytes = new List<byte>();
        
        // Number of activity changes (2 bytes)
        bytes.Add((byte)((activityData.NoOfActivityChanges >> 8) & 0xFF));
        bytes.Add((byte)(activityData.NoOfActivityChanges & 0xFF));
        
        // Activity change info records
        foreach (var changeInfo in activityData.ActivityChangeInfos)
        {
            bytes.AddRange(ActivityChangeInfoToBytes(changeInfo));
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts ActivityChangeInfo to bytes
    /// </summary>
    private static byte[] ActivityChangeInfoToBytes(ActivityChangeInfo changeInfo)
    {
        // Packs one 16-bit word, the reverse of ParseActivityChangeInfo. Bits 15, 14 and 13 are
        // single flags, each set only for one specific enum value. Bits 12-11 take the low two
        // bits of Activity, and bits 10-0 take TimeOfChange, so a time of 2048 or more loses its
        // upper bits instead of spilling into the activity field.
        ushort rawValue = 0;

        // Bit 15: Driver/Co-driver slot
        if (changeInfo.Slot == SlotType.CoDriver)
        {
            rawValue |= 0x8000;
        }

        // Bit 14: Driving/Not driving status
        if (changeInfo.DrivingStatus == DrivingStatus.Crew)
        {
            rawValue |= 0x4000;
        }

        // Bit 13: Card inserted/not inserted
        if (changeInfo.DriverCardStatus == CardStatus.NotInserted)
        {
            rawValue |= 0x2000;
        }

        // Bits 12-11: Activity type
        rawValue |= (ushort)(((byte)changeInfo.Activity & 0x03) << 11);

        // Bits 10-0: Time of change
        rawValue |= (ushort)(changeInfo.TimeOfChange & 0x07FF);

        // Example: with the slot bit set, activity 1 and time 572, the word is 0x8000 | 0x0800 |
        // 0x023C = 0x8A3C, written as 8A 3C.
        return new[]
        {
            (byte)((rawValue >> 8) & 0xFF),
            (byte)(rawValue & 0xFF)
        };
    }

    /// <summary>
    /// Converts VUPlaceDailyWorkPeriodData to bytes
    /// </summary>
    private static byte[] VUPlaceDailyWorkPeriodDataToBytes(VUPlaceDailyWorkPeriodData placeData)
    {
        // The place count is a single byte taken from NoOfPlaceRecords, so at most 255 records can
        // be declared. The loop still writes every record in the list.
        var bytes = new List<byte> { placeData.NoOfPlaceRecords };
        
        // Place records
        foreach (var record in placeData.VUPlaceDailyWorkPeriodRecords)
        {
            bytes.AddRange(VUPlaceDailyWorkPeriodRecordToBytes(record));
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VUPlaceDailyWorkPeriodRecord to bytes
    /// </summary>
    private static byte[] VUPlaceDailyWorkPeriodRecordToBytes(VUPlaceDailyWorkPeriodRecord record)
    {
        // Each place record is 28 bytes: an 18-byte card number followed by a 10-byte PlaceRecord.
        var bytes = new List<byte>();
        
        // Full card number (18 bytes)
        bytes.AddRange(FullCardNumberToBytes(record.FullCardNumber));
        
        // Place record (10 bytes)
        bytes.AddRange(PlaceRecordToBytes(record.PlaceRecord));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts PlaceRecord to bytes
    /// </summary>
    private static byte[] PlaceRecordToBytes(PlaceRecord placeRecord)
    {
        // The 10 bytes must follow the order ParsePlaceRecord reads them. The entry type is
        // written as its raw byte, so the cast truncates enum values above 255.
        var bytes = new List<byte>();
        
        // Entry time (4 bytes)
        bytes.AddRange(TimeRealToBytes(placeRecord.EntryTime));
        
        // Entry type (1 byte)
        bytes.Add((byte)placeRecord.EntryTypeDailyWorkPeriod);
        
        // Country and region (1 byte each)
        bytes.Add(placeRecord.DailyWorkPeriodCountry);
        bytes.Add(placeRecord.DailyWorkPeriodRegion);
        
        // Vehicle odometer value (3 bytes)
        bytes.AddRange(OdometerShortToBytes(placeRecord.VehicleOdometerValue));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts VUSpecificConditionData to bytes
    /// </summary>
    private static byte[] VUSpecificConditionDataToBytes(VUSpecificConditionData conditionData)
    {
        // As in the other counted sections, the 2-byte count comes from
        // NoOfSpecificConditionRecords, and each record then adds 5 bytes.
        var bytes = new List<byte>();
        
        // Number of specific condition records (2 bytes)
        bytes.Add((byte)((conditionData.NoOfSpecificConditionRecords >> 8) & 0xFF));
        bytes.Add((byte)(conditionData.NoOfSpecificConditionRecords & 0xFF));
        
        // Specific condition records
        foreach (var record in conditionData.SpecificConditionRecords)
        {
            bytes.AddRange(SpecificConditionRecordToBytes(record));
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Converts SpecificConditionRecord to bytes
    /// </summary>
    private static byte[] SpecificConditionRecordToBytes(SpecificConditionRecord record)
    {
        // Writes the 5 bytes that the parse loop in ParseVUSpecificConditionData checks for before
        // reading each record.
        var bytes = new List<byte>();
        
        // Entry time (4 bytes)
        bytes.AddRange(TimeRealToBytes(record.EntryTime));
        
        // Specific condition type (1 byte)
        bytes.Add((byte)record.SpecificConditionType);
        
        return bytes.ToArray();
    }

    #endregion

    #region Parsing Methods

    /// <summary>
    /// Parses TimeReal from byte array
    /// </summary>
    private static DateTime ParseTimeReal(byte[] data, ref int offset)
    {
        // Reads a 32-bit big-endian Unix timestamp in seconds and advances offset by 4 only after
        // the bounds test passes.
        if (offset + 4 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for TimeReal at offset {offset}");
        }

        var value = ((uint)data[offset] << 24) |
                    ((uint)data[offset + 1] << 16) |
                    ((uint)data[offset + 2] << 8) |
                    data[offset + 3];
        offset += 4;

        // Both 0 and 0xFFFFFFFF map to the UTC epoch, so the two raw values cannot be told apart
        // after parsing. Any other value becomes that many seconds after the epoch in UTC; for
        // example, 0x5F5E1000 gives 1,600,000,000 seconds.
        if (value == 0 || value == 0xFFFFFFFF)
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        return DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
    }

    /// <summary>
    /// Parses Datef from 4 packed decimal bytes
    /// </summary>
    private static DateTime ParseDatef(byte[] data, ref int offset)
    {
        if (offset + 4 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for Datef at offset {offset}");
        }

        // Each nibble is one decimal digit, so the hex text of the bytes is the date as yyyyMMdd:
        // 20 29 08 31 gives 2029-08-31 UTC. A nibble above 9, or a month or day that DateTime
        // rejects, throws.
        var digits = Convert.ToHexString(data, offset, 4);
        offset += 4;

        return new DateTime(int.Parse(digits[..4]), int.Parse(digits[4..6]), int.Parse(digits[6..]), 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Parses odometer short from 3 bytes
    /// </summary>
    private static int ParseOdometerShort(byte[] data, ref int offset)
    {
        if (offset + ODOMETER_SHORT_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for OdometerShort at offset {offset}");
        }

        // Three bytes, high byte first, give a value from 0 to 16,777,215; for example, 01 86 A0
        // yields 100000.
        var value = (data[offset] << 16) |
                    (data[offset + 1] << 8) |
                    data[offset + 2];
        offset += ODOMETER_SHORT_SIZE;

        return value;
    }

    /// <summary>
    /// Parses VUCardIWData from byte array
    /// </summary>
    private static VUCardIWData ParseVUCardIWData(byte[] data, ref int offset)
    {
        if (offset + 2 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of card I/W records at offset {offset}");
        }

        // The count is 16-bit big-endian, so up to 65535 records may be declared, each read as 129
        // bytes.
        var noOfRecords = (ushort)((data[offset] << 8) | data[offset + 1]);
        offset += 2;

        var cardIWData = new VUCardIWData
        {
            NoOfVUCardIWRecords = noOfRecords,
            VUCardIWRecords = new List<VUCardIWRecord>()
        };

        // A failed record fails the whole parse: offset has already moved past whatever the failed
        // record read before it threw, so the sections after it would be read out of place.
        for (int i = 0; i < noOfRecords; i++)
        {
            var record = ParseVUCardIWRecord(data, ref offset);
            if (record != null)
            {
                cardIWData.VUCardIWRecords.Add(record);
            }
            else
            {
                throw new ArgumentException($"Failed to parse card I/W record {i + 1} at offset {offset}");
            }
        }

        return cardIWData;
    }

    /// <summary>
    /// Parses a single VUCardIWRecord from byte array
    /// </summary>
    private static VUCardIWRecord? ParseVUCardIWRecord(byte[] data, ref int offset)
    {
        try
        {
            // Reads fields in the same order that VUCardIWRecordToBytes writes them. Any exception
            // from a helper is caught below and returned as null, which the caller turns into a
            // failure of the whole parse.
            var record = new VUCardIWRecord();

            // Card holder name (72 bytes)
            record.CardHolderName = ParseHolderName(data, ref offset);

            // Full card number (18 bytes)
            record.FullCardNumber = ParseFullCardNumber(data, ref offset);

            // Card expiry date (4 bytes)
            record.CardExpiryDate = ParseDatef(data, ref offset);

            // Card insertion time (4 bytes)
            record.CardInsertionTime = ParseTimeReal(data, ref offset);

            // Vehicle odometer value at insertion (3 bytes)
            record.VehicleOdometerValueAtInsertion = ParseOdometerShort(data, ref offset);

            // Card slot number (1 byte)
            record.CardSlotNumber = ParseCardSlotNumber(data, ref offset);

            // Card withdrawal time (4 bytes)
            record.CardWithdrawalTime = ParseTimeReal(data, ref offset);

            // Vehicle odometer value at withdrawal (3 bytes)
            record.VehicleOdometerValueAtWithdrawal = ParseOdometerShort(data, ref offset);

            // Previous vehicle info (19 bytes)
            record.PreviousVehicleInfo = ParsePreviousVehicleInfo(data, ref offset);

            // Manual input flag (1 byte)
            record.ManualInputFlag = ParseManualInputFlag(data, ref offset);

            return record;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error parsing VUCardIWRecord at offset {offset}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Parses HolderName from byte array
    /// </summary>
    private static HolderName ParseHolderName(byte[] data, ref int offset)
    {
        // Object initializers run in written order, so the surname is read first and the first
        // names second, each advancing offset by 36.
        return new HolderName
        {
            HolderSurname = ParseName(data, ref offset),
            HolderFirstNames = ParseName(data, ref offset)
        };
    }

    /// <summary>
    /// Parses Name from byte array
    /// </summary>
    private static Name ParseName(byte[] data, ref int offset)
    {
        // The text is decoded as ASCII whatever the code page byte says, and bytes above 0x7F come
        // out as '?'. Zeros and spaces are trimmed from both ends, so an all-space field yields an
        // empty Value.
        if (offset + 36 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for Name at offset {offset}");
        }

        var name = new Name
        {
            CodePage = data[offset],
            Value = System.Text.Encoding.ASCII.GetString(data, offset + 1, 35).Trim('\0', ' ')
        };
        offset += 36;

        return name;
    }

    /// <summary>
    /// Parses FullCardNumber from byte array
    /// </summary>
    private static FullCardNumber ParseFullCardNumber(byte[] data, ref int offset)
    {
        if (offset + FULL_CARD_NUMBER_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for FullCardNumber at offset {offset}");
        }

        var fullCardNumber = new FullCardNumber
        {
            CardType = data[offset],
            CardIssuingMemberState = data[offset + 1]
        };
        offset += 2;

        // Card number is 16 bytes ASCII (padded with spaces) or undefined (0xFF)
        byte[] cardNumberBytes = new byte[16];
        // The 16 number bytes are copied out only to test for filler. When every byte is 0xFF,
        // 0x00 or '?', CardNumber becomes empty; otherwise the ASCII text, in which bytes above
        // 0x7F become '?', has its filler characters trimmed from both ends.
        Array.Copy(data, offset, cardNumberBytes, 0, 16);
        
        // Check if all bytes are 0xFF (undefined), 0x00 or '?'
        if (cardNumberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F)) // 0x3F is '?'
        {
            fullCardNumber.CardNumber = "";
        }
        else
        {
            // Convert to string and trim padding characters
            fullCardNumber.CardNumber = System.Text.Encoding.ASCII.GetString(data, offset, 16).Trim('\0', ' ', 'ÿ', '?');
        }
        
        // offset advances by 16 whichever branch ran, so the record stays aligned even when the
        // number is blank.
        offset += 16;

        return fullCardNumber;
    }

    /// <summary>
    /// Parses CardSlotNumber from byte array
    /// </summary>
    private static CardSlotNumber ParseCardSlotNumber(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for CardSlotNumber at offset {offset}");
        }

        var slotValue = data[offset];
        offset += 1;

        // The byte is cast straight to the enum without a range check, so an undefined value is
        // kept as a plain number.
        return (CardSlotNumber)slotValue;
    }

    /// <summary>
    /// Parses PreviousVehicleInfo from byte array
    /// </summary>
    private static PreviousVehicleInfo ParsePreviousVehicleInfo(byte[] data, ref int offset)
    {
        return new PreviousVehicleInfo
        {
            VehicleRegistrationIdentification = ParseVehicleRegistrationIdentification(data, ref offset),
            CardWithdrawalTime = ParseTimeReal(data, ref offset)
        };
    }

    /// <summary>
    /// Parses VehicleRegistrationIdentification from byte array
    /// </summary>
    private static VehicleRegistrationIdentification ParseVehicleRegistrationIdentification(byte[] data, ref int offset)
    {
        // The nation byte is read with offset++ and no bounds test. If it lies past the end, the
        // resulting IndexOutOfRangeException is caught by ParseVUCardIWRecord, which is the only
        // path to this method.
        return new VehicleRegistrationIdentification
        {
            VehicleRegistrationNation = data[offset++],
            VehicleRegistrationNumber = ParseVehicleRegistrationNumber(data, ref offset)
        };
    }

    /// <summary>
    /// Parses VehicleRegistrationNumber from byte array
    /// </summary>
    private static VehicleRegistrationNumber ParseVehicleRegistrationNumber(byte[] data, ref int offset)
    {
        if (offset + 14 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for VehicleRegistrationNumber at offset {offset}");
        }

        var regNumber = new VehicleRegistrationNumber
        {
            CodePage = data[offset]
        };

        // Vehicle registration number is 13 bytes ASCII (padded with spaces) or undefined (0xFF)
        byte[] regBytes = new byte[13];
        // This uses the same filler test as the card number but starts at offset + 1. offset
        // itself stays on the code page byte until the single 14-byte advance at the end.
        Array.Copy(data, offset + 1, regBytes, 0, 13);
        
        // Check if all bytes are 0xFF (undefined), 0x00 or '?'
        if (regBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F)) // 0x3F is '?'
        {
            regNumber.VehicleRegNumber = "";
        }
        else
        {
            // Convert to string and trim padding characters
            regNumber.VehicleRegNumber = System.Text.Encoding.ASCII.GetString(data, offset + 1, 13).Trim('\0', ' ', 'ÿ', '?');
        }
        
        offset += 14;

        return regNumber;
    }

    /// <summary>
    /// Parses ManualInputFlag from byte array
    /// </summary>
    private static ManualInputFlag ParseManualInputFlag(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for ManualInputFlag at offset {offset}");
        }

        var flagValue = data[offset];
        offset += 1;

        // The flag byte is cast to the enum unchecked, just as the slot number is.
        return (ManualInputFlag)flagValue;
    }

    /// <summary>
    /// Parses VUActivityDailyData from byte array
    /// </summary>
    private static VUActivityDailyData ParseVUActivityDailyData(byte[] data, ref int offset)
    {
        if (offset + 2 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of activity changes at offset {offset}");
        }

        var noOfActivityChanges = (ushort)((data[offset] << 8) | data[offset + 1]);
        offset += 2;

        var activityData = new VUActivityDailyData
        {
            NoOfActivityChanges = noOfActivityChanges,
            ActivityChangeInfos = new List<ActivityChangeInfo>()
        };

        // A truncated change list does not throw. It stops with a warning when fewer than 2 bytes
        // remain, keeps the changes already read and leaves the declared count unchanged.
        for (int i = 0; i < noOfActivityChanges; i++)
        {
            if (offset + ACTIVITY_CHANGE_INFO_SIZE > data.Length)
            {
                Console.WriteLine($"Warning: Not enough bytes for activity change {i + 1} at offset {offset}");
                break;
            }

            var changeInfo = ParseActivityChangeInfo(data, ref offset);
            activityData.ActivityChangeInfos.Add(changeInfo);
        }

        return activityData;
    }

    /// <summary>
    /// Parses ActivityChangeInfo from byte array
    /// </summary>
    private static ActivityChangeInfo ParseActivityChangeInfo(byte[] data, ref int offset)
    {
        if (offset + ACTIVITY_CHANGE_INFO_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for ActivityChangeInfo at offset {offset}");
        }

        // Example: bytes 8A 3C give 0x8A3C. Bit 15 is set, so Slot is (SlotType)1, and bits 14 and
        // 13 are clear. (0x8A3C >> 11) & 3 gives Activity 1, and 0x8A3C & 0x7FF gives TimeOfChange
        // 572.
        var rawValue = (ushort)((data[offset] << 8) | data[offset + 1]);
        offset += ACTIVITY_CHANGE_INFO_SIZE;

        // RawValue keeps the undecoded word, but ActivityChangeInfoToBytes ignores it and rebuilds
        // the word from the decoded fields.
        return new ActivityChangeInfo
        {
            RawValue = rawValue,
            Slot = (SlotType)((rawValue & 0x8000) == 0 ? 0 : 1),
            DrivingStatus = (DrivingStatus)((rawValue & 0x4000) == 0 ? 0 : 1),
            DriverCardStatus = (CardStatus)((rawValue & 0x2000) == 0 ? 0 : 1),
            Activity = (ActivityType)((rawValue >> 11) & 0x03),
            TimeOfChange = (ushort)(rawValue & 0x07FF)
        };
    }

    /// <summary>
    /// Parses VUPlaceDailyWorkPeriodData from byte array
    /// </summary>
    private static VUPlaceDailyWorkPeriodData ParseVUPlaceDailyWorkPeriodData(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of place records at offset {offset}");
        }

        // The place count is one byte, unlike the 2-byte counts of the other sections, so at most
        // 255 records are read.
        var noOfPlaceRecords = data[offset];
        offset += 1;

        var placeData = new VUPlaceDailyWorkPeriodData
        {
            NoOfPlaceRecords = noOfPlaceRecords,
            VUPlaceDailyWorkPeriodRecords = new List<VUPlaceDailyWorkPeriodRecord>()
        };

        // A failed place record fails the whole parse, as in the card loop, because offset is left
        // wherever the failed read stopped.
        for (int i = 0; i < noOfPlaceRecords; i++)
        {
            var record = ParseVUPlaceDailyWorkPeriodRecord(data, ref offset);
            if (record != null)
            {
                placeData.VUPlaceDailyWorkPeriodRecords.Add(record);
            }
            else
            {
                throw new ArgumentException($"Failed to parse place record {i + 1} at offset {offset}");
            }
        }

        return placeData;
    }

    /// <summary>
    /// Parses VUPlaceDailyWorkPeriodRecord from byte array
    /// </summary>
    private static VUPlaceDailyWorkPeriodRecord? ParseVUPlaceDailyWorkPeriodRecord(byte[] data, ref int offset)
    {
        try
        {
            // Reads an 18-byte card number and then a 10-byte place record. Exceptions from
            // either, including index errors from the unchecked byte reads in ParsePlaceRecord,
            // become null.
            return new VUPlaceDailyWorkPeriodRecord
            {
                FullCardNumber = ParseFullCardNumber(data, ref offset),
                PlaceRecord = ParsePlaceRecord(data, ref offset)
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error parsing VUPlaceDailyWorkPeriodRecord at offset {offset}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Parses PlaceRecord from byte array
    /// </summary>
    private static PlaceRecord ParsePlaceRecord(byte[] data, ref int offset)
    {
        // Single bytes are read with offset++ inside the initializer, which runs in written order
        // and so follows the layout. These reads have no bounds test of their own and depend on
        // the catch in the calling method.
        return new PlaceRecord
        {
            EntryTime = ParseTimeReal(data, ref offset),
            EntryTypeDailyWorkPeriod = (EntryTypeDailyWorkPeriod)data[offset++],
            DailyWorkPeriodCountry = data[offset++],
            DailyWorkPeriodRegion = data[offset++],
            VehicleOdometerValue = ParseOdometerShort(data, ref offset)
        };
    }

    /// <summary>
    /// Parses VUSpecificConditionData from byte array
    /// </summary>
    private static VUSpecificConditionData ParseVUSpecificConditionData(byte[] data, ref int offset)
    {
        if (offset + 2 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of specific condition records at offset {offset}");
        }

        var noOfSpecificConditionRecords = (ushort)((data[offset] << 8) | data[offset + 1]);
        offset += 2;

        var conditionData = new VUSpecificConditionData
        {
            NoOfSpecificConditionRecords = noOfSpecificConditionRecords,
            SpecificConditionRecords = new List<SpecificConditionRecord>()
        };

        for (int i = 0; i < noOfSpecificConditionRecords; i++)
        {
            // Each condition needs 4 time bytes plus 1 type byte. Checking both before reading
            // keeps the unchecked type read below in range, and a short buffer ends the loop with
            // a warning.
            if (offset + 4 + SPECIFIC_CONDITION_TYPE_SIZE > data.Length)
            {
                Console.WriteLine($"Warning: Not enough bytes for specific condition record {i + 1} at offset {offset}");
                break;
            }

            var record = new SpecificConditionRecord
            {
                EntryTime = ParseTimeReal(data, ref offset),
                SpecificConditionType = (SpecificConditionType)data[offset++]
            };

            conditionData.SpecificConditionRecords.Add(record);
        }

        return conditionData;
    }

    /// <summary>
    /// Parses Signature from byte array
    /// </summary>
    private static byte[] ParseSignature(byte[] data, ref int offset)
    {
        // Copies the signature into a new array, so the result does not share storage with the
        // input.
        if (offset + 128 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for signature at offset {offset}");
        }

        var signature = new byte[128];
        Array.Copy(data, offset, signature, 0, 128);
        offset += 128;

        return signature;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Converts hex string to byte array
    /// </summary>
    private static byte[] HexStringToByteArray(string hex)
    {
        // Removing spaces and dashes lets "76 02" and "76-02" both parse. Any other separator
        // stays in the string and makes Convert.ToByte throw.
        hex = hex.Replace(" ", "").Replace("-", "");
        
        if (hex.Length % 2 != 0)
        {
            // An odd digit count gets a leading zero, so "ABC" becomes 0A BC. Every byte shifts by
            // one nibble rather than the last digit being dropped.
            hex = "0" + hex;
        }

        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }

        return bytes;
    }

    /// <summary>
    /// Gets the minimum size required to parse the VU Activities data
    /// </summary>
    private static int GetMinimumSize()
    {
        // Parse compares this value against the bytes left after startPosition before it reads
        // any section: 4 time and 3 odometer bytes and the four counts (2 + 2 + 1 + 2), with no
        // records and without the optional signature.
        return 14;
    }

    #endregion

    #region ToString Methods

    /// <summary>
    /// Formats a VU Activities data for display
    /// </summary>
    public static string FormatToString(VUActivitiesData activities)
    {
        if (activities == null)
        {
            return "No VU activities data found.";
        }

        var builder = new System.Text.StringBuilder();

        builder.AppendLine("VU Activities Data (TRTP-02):");
        builder.AppendLine("=============================");
        // Values are printed as stored. The nested sections and Signature are dereferenced
        // directly, so every one of them must be non-null.
        builder.AppendLine($"├─ Activity Date: {activities.TimeReal:yyyy-MM-dd HH:mm:ss} UTC");
        builder.AppendLine($"├─ Odometer at Midnight: {activities.OdometerValueMidnight} km");
        // The header shows the declared counts, which can be larger than the number of records
        // listed below when parsing stopped early.
        builder.AppendLine($"├─ Card I/W Records: {activities.VUCardIWData.NoOfVUCardIWRecords}");
        builder.AppendLine($"├─ Activity Changes: {activities.VUActivityDailyData.NoOfActivityChanges}");
        builder.AppendLine($"├─ Place Records: {activities.VUPlaceDailyWorkPeriodData.NoOfPlaceRecords}");
        builder.AppendLine($"├─ Specific Conditions: {activities.VUSpecificConditionData.NoOfSpecificConditionRecords}");
        builder.AppendLine($"└─ Signature: {activities.Signature.Length} bytes");

        if (activities.VUCardIWData.VUCardIWRecords.Count > 0)
        {
            builder.AppendLine("\nCard Insertion/Withdrawal Records:");
            for (int i = 0; i < activities.VUCardIWData.VUCardIWRecords.Count; i++)
            {
                var record = activities.VUCardIWData.VUCardIWRecords[i];
                builder.AppendLine($"  {i + 1}. {record.CardHolderName.HolderSurname.Value}, {record.CardHolderName.HolderFirstNames.Value}");
                builder.AppendLine($"     Inserted: {record.CardInsertionTime:yyyy-MM-dd HH:mm:ss}");
                builder.AppendLine($"     Withdrawn: {record.CardWithdrawalTime:yyyy-MM-dd HH:mm:ss}");
                builder.AppendLine($"     Slot: {record.CardSlotNumber}");
            }
        }

        if (activities.VUActivityDailyData.ActivityChangeInfos.Count > 0)
        {
            builder.AppendLine("\nActivity Change Records:");
            for (int i = 0; i < activities.VUActivityDailyData.ActivityChangeInfos.Count; i++)
            {
                var change = activities.VUActivityDailyData.ActivityChangeInfos[i];
                // D4 pads TimeOfChange to four digits, so 572 prints as 0572. The enums print by
                // name when the value is defined and as a number otherwise.
                builder.AppendLine($"  {i + 1}. Time: {change.TimeOfChange:D4} min, Activity: {change.Activity}, Slot: {change.Slot}");
                builder.AppendLine($"     Status: {change.DrivingStatus}, Card: {change.DriverCardStatus}");
            }
        }

        if (activities.VUPlaceDailyWorkPeriodData.VUPlaceDailyWorkPeriodRecords.Count > 0)
        {
            builder.AppendLine("\nPlace Records:");
            for (int i = 0; i < activities.VUPlaceDailyWorkPeriodData.VUPlaceDailyWorkPeriodRecords.Count; i++)
            {
                var record = activities.VUPlaceDailyWorkPeriodData.VUPlaceDailyWorkPeriodRecords[i];
                builder.AppendLine($"  {i + 1}. Entry: {record.PlaceRecord.EntryTime:yyyy-MM-dd HH:mm:ss}");
                // Country is printed as its raw byte number, and the region byte is not shown at
                // all.
                builder.AppendLine($"     Type: {record.PlaceRecord.EntryTypeDailyWorkPeriod}, Country: {record.PlaceRecord.DailyWorkPeriodCountry}");
                builder.AppendLine($"     Odometer: {record.PlaceRecord.VehicleOdometerValue} km");
            }
        }

        if (activities.VUSpecificConditionData.SpecificConditionRecords.Count > 0)
        {
            builder.AppendLine("\nSpecific Condition Records:");
            for (int i = 0; i < activities.VUSpecificConditionData.SpecificConditionRecords.Count; i++)
            {
                var condition = activities.VUSpecificConditionData.SpecificConditionRecords[i];
                builder.AppendLine($"  {i + 1}. Time: {condition.EntryTime:yyyy-MM-dd HH:mm:ss}");
                builder.AppendLine($"     Condition: {condition.SpecificConditionType}");
            }
        }

        return builder.ToString();
    }

    #endregion
}
