/*
 * Converts the overview block of a vehicle unit download between raw bytes and a tree of plain
 * data objects, and renders that tree as a text summary. Parsing walks the buffer in a fixed field
 * order. A single offset is passed by ref through the Parse helpers, and each helper checks the
 * remaining length, reads its field and advances the offset. Serialization writes the same fields
 * in the same order through the ToBytes helpers, so its output read back by Parse lines up field
 * by field. The only variable-length parts are the two record lists, each preceded by a one-byte
 * count, and GetBinaryDataInDDD adds the two-byte prefix that Parse skips by default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VUOverviewParsingUtilities;

public static class VUOverviewParser
{
    /// <summary>
    /// Fixed field widths in bytes, shared by the reader and the writer so both agree on the
    /// layout. NAME_SIZE is also used for addresses, and a full card number is 2 header bytes plus
    /// 16 characters.
    /// </summary>
    private const int VIN_SIZE = 17;
    private const int NATION_SIZE = 1;
    private const int CODE_PAGE_SIZE = 1;
    private const int VEHICLE_REG_NUMBER_SIZE = 13;
    private const int FULL_CARD_NUMBER_SIZE = 18;
    private const int NAME_SIZE = 36;
    /// <summary>
    /// A lock record is 4 + 4 + 36 + 36 + 18 = 98 bytes: two times, a name, an address and a card
    /// number.
    /// </summary>
    private const int COMPANY_LOCK_RECORD_SIZE = 98;
    /// <summary>
    /// A control record is 1 + 4 + 18 + 4 + 4 = 31 bytes: type byte, control time, card number and
    /// two period times.
    /// </summary>
    private const int CONTROL_RECORD_SIZE = 31;
    
    /// <summary>
    /// The default startPosition of 2 steps over the two prefix bytes that GetBinaryDataInDDD writes,
    /// so a prefixed buffer can be passed straight in. The returned offset points just past the
    /// last byte consumed, so a caller can continue with the next block.
    /// </summary>
    public static (VUOverviewData overviewData, int nextPosition) Parse(byte[] data, int startPosition = 2)
    {
        try
        {
            // The minimum is 621 bytes, from GetMinimumSize. A shorter or null buffer returns
            // startPosition unchanged, while any failure further on returns -1, which lets a caller
            // tell the two cases apart.
            if (data == null || data.Length < GetMinimumSize())
            {
                Console.WriteLine($"VUOverviewParser.Parse: Input data is too short. Expected minimum {GetMinimumSize()} bytes, got {data?.Length ?? 0}");
                return (null, startPosition);
            }

            var overviewData = new VUOverviewData();
            // From here every helper shares this one offset by ref, so the calls below must stay
            // in exactly this order to follow the byte layout.
            int offset = startPosition;

            // Parse certificates and data
            overviewData.MemberStateCertificate = ParseCertificate(data, ref offset);
            overviewData.VUCertificate = ParseCertificate(data, ref offset);
            overviewData.VehicleIdentificationNumber = ParseVIN(data, ref offset);
            overviewData.VehicleRegistrationIdentification = ParseVehicleRegistration(data, ref offset);
            overviewData.CurrentDateTime = ParseTimeReal(data, ref offset);
            overviewData.VUDownloadablePeriod = ParseDownloadablePeriod(data, ref offset);
            overviewData.CardSlotsStatus = ParseCardSlotsStatus(data, ref offset);
            overviewData.VUDownloadActivityData = ParseDownloadActivityData(data, ref offset);
            // Both list parsers read a count byte first and then that many fixed-size records. A
            // short buffer ends a list early with a warning rather than failing the whole parse.
            overviewData.VUCompanyLocksData = ParseCompanyLocksData(data, ref offset);
            overviewData.VUControlActivityData = ParseControlActivityData(data, ref offset);
            
            // The trailing signature is optional on input. If fewer than 128 bytes remain,
            // Signature keeps its default of 128 zero bytes, which is the same value ToBytes
            // writes when no signature is present.
            if (offset + 128 <= data.Length)
            {
                overviewData.Signature = ParseSignature(data, ref offset);
            }

            return (overviewData, offset);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VUOverviewParser.Parse: Error parsing VU overview data: {ex.Message}");
            return (null, -1);
        }
    }

    /// <summary>
    /// This overload always parses from offset 2 and keeps only the data, so the hex text must
    /// include the two prefix bytes. Bad hex digits make Convert.ToByte throw, and that ends up
    /// here as null.
    /// </summary>
    public static VUOverviewData Parse(string hexString)
    {
        try
        {
            if (string.IsNullOrEmpty(hexString))
            {
                Console.WriteLine("VUOverviewParser.Parse: Input hex string is null or empty");
                return null;
            }

            var bytes = HexStringToByteArray(hexString);
            return Parse(bytes).overviewData;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VUOverviewParser.Parse: Error converting hex string: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The tree is printed with box-drawing characters, and byte arrays are shown only by their
    /// length. Every nested object is dereferenced without a check, so all of them and all
    /// certificate and signature arrays must be non-null.
    /// </summary>
    public static string FormatToString(VUOverviewData overview)
    {
        if (overview == null)
            return "No VU overview data found.";

        var result = new StringBuilder();
        result.AppendLine("VU Overview Data (TRTP-01):");
        result.AppendLine("===========================");
        result.AppendLine($"├─ Vehicle Identification Number: {overview.VehicleIdentificationNumber}");
        result.AppendLine($"├─ Vehicle Registration:");
        result.AppendLine($"│  ├─ Nation: {overview.VehicleRegistrationIdentification.VehicleRegistrationNation}");
        result.AppendLine($"│  ├─ Code Page: {overview.VehicleRegistrationIdentification.VehicleRegistrationNumber.CodePage}");
        result.AppendLine($"│  └─ Number: {overview.VehicleRegistrationIdentification.VehicleRegistrationNumber.VehicleRegNumber}");
        result.AppendLine($"├─ Current Date/Time: {overview.CurrentDateTime:yyyy-MM-dd HH:mm:ss} UTC");
        result.AppendLine($"├─ Downloadable Period:");
        result.AppendLine($"│  ├─ From: {overview.VUDownloadablePeriod.MinDownloadableTime:yyyy-MM-dd HH:mm:ss} UTC");
        result.AppendLine($"│  └─ To: {overview.VUDownloadablePeriod.MaxDownloadableTime:yyyy-MM-dd HH:mm:ss} UTC");
        result.AppendLine($"├─ Card Slots Status:");
        result.AppendLine($"│  ├─ Driver Slot: {overview.CardSlotsStatus.DriverSlotCardType}");
        result.AppendLine($"│  └─ Co-Driver Slot: {overview.CardSlotsStatus.CoDriverSlotCardType}");
        result.AppendLine($"├─ Company Locks: {overview.VUCompanyLocksData.NoOfLocks} records");
        result.AppendLine($"├─ Control Activities: {overview.VUControlActivityData.NoOfControls} records");
        result.AppendLine($"├─ Member State Certificate:");
        result.AppendLine($"│  ├─ Signature: {overview.MemberStateCertificate.Signature.Length} bytes");
        result.AppendLine($"│  ├─ Public Key: {overview.MemberStateCertificate.PublicKeyRemainder.Length} bytes");
        result.AppendLine($"│  └─ CA Reference: {overview.MemberStateCertificate.CertificationAuthorityReference.Length} bytes");
        result.AppendLine($"├─ VU Certificate:");
        result.AppendLine($"│  ├─ Signature: {overview.VUCertificate.Signature.Length} bytes");
        result.AppendLine($"│  ├─ Public Key: {overview.VUCertificate.PublicKeyRemainder.Length} bytes");
        result.AppendLine($"│  └─ CA Reference: {overview.VUCertificate.CertificationAuthorityReference.Length} bytes");
        result.AppendLine($"└─ Signature: {overview.Signature.Length} bytes");

        return result.ToString();
    }
    /// <summary>
    /// The output is the two tag bytes followed by ToBytes. With no lock or control records that is
    /// 2 + 621 = 623 bytes.
    /// </summary>
    public static byte[] GetBinaryDataInDDD(VUOverviewData overview)
    {
        List<byte> result = new List<byte> { 0x76, 0x1 }; // TRTP 1
        List<byte> overviewBytes = ToBytes(overview).ToList();
        foreach (var item in overviewBytes)
        {
            result.Add(item);
        }
        return result.ToArray();
    }

    /// <summary>
    /// The fields are written in the same order Parse reads them. With empty lists the result is
    /// 194 * 2 + 17 + 15 + 4 + 8 + 1 + 58 + 1 + 1 + 128 = 621 bytes, and each lock record adds 98
    /// bytes and each control record adds 31.
    /// </summary>
    public static byte[] ToBytes(VUOverviewData overview)
    {
        if (overview == null)
            throw new ArgumentNullException(nameof(overview));

        var bytes = new List<byte>();

        // A null nested object throws NullReferenceException inside a helper. It is logged here
        // and rethrown unchanged, unlike Parse, which swallows its errors.
        try
        {
            // Member State Certificate (194 bytes)
            bytes.AddRange(CertificateToBytes(overview.MemberStateCertificate));

            // VU Certificate (194 bytes)
            bytes.AddRange(CertificateToBytes(overview.VUCertificate));

            // VIN (17 bytes)
            bytes.AddRange(VINToBytes(overview.VehicleIdentificationNumber));

            // Vehicle Registration Identification (15 bytes)
            bytes.AddRange(VehicleRegistrationIdentificationToBytes(overview.VehicleRegistrationIdentification));

            // Current Date Time (4 bytes)
            bytes.AddRange(TimeRealToBytes(overview.CurrentDateTime));

            // VU Downloadable Period (8 bytes)
            bytes.AddRange(VUDownloadablePeriodToBytes(overview.VUDownloadablePeriod));

            // Card Slots Status (1 byte)
            bytes.AddRange(CardSlotsStatusToBytes(overview.CardSlotsStatus));

            // VU Download Activity Data (58 bytes)
            bytes.AddRange(VUDownloadActivityDataToBytes(overview.VUDownloadActivityData));

            // VU Company Locks Data (1 + variable bytes)
            bytes.AddRange(VUCompanyLocksDataToBytes(overview.VUCompanyLocksData));

            // VU Control Activity Data (1 + variable bytes)
            bytes.AddRange(VUControlActivityDataToBytes(overview.VUControlActivityData));

            // Signature (128 bytes)
            if (overview.Signature != null && overview.Signature.Length == 128)
            {
                bytes.AddRange(overview.Signature);
            }
            else
            {
                // Add 128 zeros if no signature is present
                bytes.AddRange(new byte[128]);
            }

            return bytes.ToArray();
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original exception and stack trace for the caller.
            Console.WriteLine($"VUOverviewParser.ToBytes: Error converting to bytes: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Each part is copied only when it has exactly its expected length, 128, 58 or 8 bytes.
    /// Otherwise, including null, that part is written as zeros, so a certificate is always 194
    /// bytes.
    /// </summary>
    private static byte[] CertificateToBytes(Certificate certificate)
    {
        var bytes = new List<byte>();

        // Signature (128 bytes)
        if (certificate.Signature != null && certificate.Signature.Length == 128)
        {
            bytes.AddRange(certificate.Signature);
        }
        else
        {
            bytes.AddRange(new byte[128]);
        }

        // Public Key Remainder (58 bytes)
        if (certificate.PublicKeyRemainder != null && certificate.PublicKeyRemainder.Length == 58)
        {
            bytes.AddRange(certificate.PublicKeyRemainder);
        }
        else
        {
            bytes.AddRange(new byte[58]);
        }

        // Certification Authority Reference (8 bytes)
        if (certificate.CertificationAuthorityReference != null && certificate.CertificationAuthorityReference.Length == 8)
        {
            bytes.AddRange(certificate.CertificationAuthorityReference);
        }
        else
        {
            bytes.AddRange(new byte[8]);
        }

        return bytes.ToArray();
    }
    /// <summary>
    /// Characters outside ASCII encode as '?'. Longer input is cut to 17 bytes, and shorter input
    /// is padded with zero bytes, unlike the space padding used for the other text fields. ParseVIN
    /// trims both zeros and spaces, so either padding reads back the same.
    /// </summary>
    private static byte[] VINToBytes(string vin)
    {
        var vinString = vin ?? string.Empty;
        var vinBytes = Encoding.ASCII.GetBytes(vinString);
        
        // Ensure exactly 17 bytes, padding with null bytes if necessary
        if (vinBytes.Length >= VIN_SIZE)
        {
            return vinBytes.Take(VIN_SIZE).ToArray();
        }
        else
        {
            var paddedBytes = new List<byte>(vinBytes);
            paddedBytes.AddRange(new byte[VIN_SIZE - vinBytes.Length]);
            return paddedBytes.ToArray();
        }
    }

    /// <summary>
    /// Always 15 bytes: the nation byte followed by the 14-byte registration number.
    /// </summary>
    private static byte[] VehicleRegistrationIdentificationToBytes(VehicleRegistrationIdentification vehicleReg)
    {
        var bytes = new List<byte>();
        
        // Vehicle Registration Nation (1 byte)
        bytes.Add(vehicleReg.VehicleRegistrationNation);
        
        // Vehicle Registration Number (14 bytes)
        bytes.AddRange(VehicleRegistrationNumberToBytes(vehicleReg.VehicleRegistrationNumber));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// The code page byte is copied as stored and plays no part in encoding; the text is always
    /// encoded as ASCII. For example "AB123" becomes 5 bytes followed by 8 spaces, filling 13.
    /// </summary>
    private static byte[] VehicleRegistrationNumberToBytes(VehicleRegistrationNumber regNumber)
    {
        var bytes = new List<byte>();
        
        // Code Page (1 byte)
        bytes.Add(regNumber.CodePage);
        
        // Vehicle Registration Number (13 bytes)
        var regString = regNumber.VehicleRegNumber ?? string.Empty;
        var regBytes = Encoding.ASCII.GetBytes(regString);
        
        if (regBytes.Length >= VEHICLE_REG_NUMBER_SIZE)
        {
            bytes.AddRange(regBytes.Take(VEHICLE_REG_NUMBER_SIZE));
        }
        else
        {
            bytes.AddRange(regBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, VEHICLE_REG_NUMBER_SIZE - regBytes.Length)); // Pad with spaces
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// MinValue and years before 1970 are written as four zero bytes, which ParseTimeReal reads
    /// back as the epoch. The DateTimeOffset cast uses the value's Kind. Parsed values are Utc and
    /// convert back to the same seconds, but a Local or Unspecified value is shifted by the
    /// machine's local offset. The result is big-endian, so 3600 seconds becomes 00 00 0E 10.
    /// </summary>
    private static byte[] TimeRealToBytes(DateTime dateTime)
    {
        if (dateTime == DateTime.MinValue || dateTime.Year < 1970)
        {
            // Return zero time for invalid dates
            return new byte[4];
        }
        
        // Convert to Unix timestamp (seconds since 1970-01-01)
        uint unixTime = (uint)((DateTimeOffset)dateTime).ToUnixTimeSeconds();
        
        // Convert to big-endian bytes
        return new byte[]
        {
            (byte)((unixTime >> 24) & 0xFF),
            (byte)((unixTime >> 16) & 0xFF),
            (byte)((unixTime >> 8) & 0xFF),
            (byte)(unixTime & 0xFF)
        };
    }

    /// <summary>
    /// Minimum time first, then maximum, 8 bytes in total, the same order ParseDownloadablePeriod
    /// reads them.
    /// </summary>
    private static byte[] VUDownloadablePeriodToBytes(VUDownloadablePeriod downloadablePeriod)
    {
        var bytes = new List<byte>();
        
        // MinDownloadableTime (4 bytes)
        bytes.AddRange(TimeRealToBytes(downloadablePeriod.MinDownloadableTime));
        
        // MaxDownloadableTime (4 bytes)
        bytes.AddRange(TimeRealToBytes(downloadablePeriod.MaxDownloadableTime));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// RawValue is not used here; the byte is rebuilt from the two card types. Each value must fit
    /// in four bits to stay in its own half. For example a driver type of 1 and a co-driver type of
    /// 3 give 0x31.
    /// </summary>
    private static byte[] CardSlotsStatusToBytes(CardSlotsStatus cardSlotsStatus)
    {
        byte statusByte = 0;
        
        // Driver slot (lower 4 bits)
        statusByte |= (byte)cardSlotsStatus.DriverSlotCardType;
        
        // Co-driver slot (upper 4 bits)
        statusByte |= (byte)((byte)cardSlotsStatus.CoDriverSlotCardType << 4);
        
        return new byte[] { statusByte };
    }

    /// <summary>
    /// Always 4 + 18 + 36 = 58 bytes, matching the fixed activity size that GetMinimumSize counts.
    /// </summary>
    private static byte[] VUDownloadActivityDataToBytes(VUDownloadActivityData downloadData)
    {
        var bytes = new List<byte>();
        
        // Downloading Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(downloadData.DownloadingTime));
        
        // Full Card Number (18 bytes)
        bytes.AddRange(FullCardNumberToBytes(downloadData.FullCardNumber));
        
        // Company or Workshop Name (36 bytes)
        bytes.AddRange(NameToBytes(downloadData.CompanyOrWorkshopName));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// The count byte is taken from NoOfLocks and not from the list length, so the two must agree
    /// or Parse will misread every field after this block.
    /// </summary>
    private static byte[] VUCompanyLocksDataToBytes(VUCompanyLocksData companyLocks)
    {
        var bytes = new List<byte>();
        
        // Number of Locks (1 byte)
        bytes.Add(companyLocks.NoOfLocks);
        
        // Company Lock Records (98 bytes each)
        foreach (var record in companyLocks.VUCompanyLocksRecords)
        {
            bytes.AddRange(VUCompanyLocksRecordToBytes(record));
        }
        
        return bytes.ToArray();
    }

    private static byte[] VUCompanyLocksRecordToBytes(VUCompanyLocksRecord lockRecord)
    {
        var bytes = new List<byte>();
        
        // Lock In Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(lockRecord.LockInTime));
        
        // Lock Out Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(lockRecord.LockOutTime));
        
        // Company Name (36 bytes)
        bytes.AddRange(NameToBytes(lockRecord.CompanyName));
        
        // Company Address (36 bytes)
        bytes.AddRange(AddressToBytes(lockRecord.CompanyAddress));
        
        // Company Card Number (18 bytes)
        bytes.AddRange(FullCardNumberToBytes(lockRecord.CompanyCardNumber));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// As with company locks, NoOfControls is written as stored and only the list entries are
    /// serialized, so keep the count equal to VUControlActivityRecords.Count.
    /// </summary>
    private static byte[] VUControlActivityDataToBytes(VUControlActivityData controlData)
    {
        var bytes = new List<byte>();
        
        // Number of Controls (1 byte)
        bytes.Add(controlData.NoOfControls);
        
        // Control Activity Records (31 bytes each)
        foreach (var record in controlData.VUControlActivityRecords)
        {
            bytes.AddRange(VUControlActivityRecordToBytes(record));
        }
        
        return bytes.ToArray();
    }

    private static byte[] VUControlActivityRecordToBytes(VUControlActivityRecord controlRecord)
    {
        var bytes = new List<byte>();
        
        // Control Type (1 byte)
        bytes.AddRange(ControlTypeToBytes(controlRecord.ControlType));
        
        // Control Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(controlRecord.ControlTime));
        
        // Control Card Number (18 bytes)
        bytes.AddRange(FullCardNumberToBytes(controlRecord.ControlCardNumber));
        
        // Download Period Begin Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(controlRecord.DownloadPeriodBeginTime));
        
        // Download Period End Time (4 bytes)
        bytes.AddRange(TimeRealToBytes(controlRecord.DownloadPeriodEndTime));
        
        return bytes.ToArray();
    }

    /// <summary>
    /// Only the four high flag bits are written, and RawValue is ignored, so any low-nibble bits
    /// read by ParseControlType are lost on a round trip. For example CardDownloading together with
    /// Printing gives 0x80 | 0x20 = 0xA0.
    /// </summary>
    private static byte[] ControlTypeToBytes(ControlType controlType)
    {
        byte controlTypeByte = 0;
        
        if (controlType.CardDownloading) controlTypeByte |= 0x80;
        if (controlType.VUDownloading) controlTypeByte |= 0x40;
        if (controlType.Printing) controlTypeByte |= 0x20;
        if (controlType.Display) controlTypeByte |= 0x10;
        
        return new byte[] { controlTypeByte };
    }

    /// <summary>
    /// Two header bytes followed by exactly 16 ASCII characters, truncated or padded with spaces,
    /// 18 bytes in total.
    /// </summary>
    private static byte[] FullCardNumberToBytes(FullCardNumber cardNumber)
    {
        var bytes = new List<byte>();
        
        // Card Type (1 byte)
        bytes.Add(cardNumber.CardType);
        
        // Card Issuing Member State (1 byte)
        bytes.Add(cardNumber.CardIssuingMemberState);
        
        // Card Number (16 bytes)
        var cardNumberString = cardNumber.CardNumber ?? string.Empty;
        var cardNumberBytes = Encoding.ASCII.GetBytes(cardNumberString);
        
        if (cardNumberBytes.Length >= 16)
        {
            bytes.AddRange(cardNumberBytes.Take(16));
        }
        else
        {
            bytes.AddRange(cardNumberBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, 16 - cardNumberBytes.Length)); // Pad with spaces
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// One code page byte followed by 35 ASCII characters padded with spaces, matching NAME_SIZE of
    /// 36. AddressToBytes below uses the identical layout.
    /// </summary>
    private static byte[] NameToBytes(Name name)
    {
        var bytes = new List<byte>();
        
        // Code Page (1 byte)
        bytes.Add(name.CodePage);
        
        // Value (35 bytes)
        var nameString = name.Value ?? string.Empty;
        var nameBytes = Encoding.ASCII.GetBytes(nameString);
        
        if (nameBytes.Length >= 35)
        {
            bytes.AddRange(nameBytes.Take(35));
        }
        else
        {
            bytes.AddRange(nameBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, 35 - nameBytes.Length)); // Pad with spaces
        }
        
        return bytes.ToArray();
    }

    private static byte[] AddressToBytes(Address address)
    {
        var bytes = new List<byte>();
        
        // Code Page (1 byte)
        bytes.Add(address.CodePage);
        
        // Value (35 bytes)
        var addressString = address.Value ?? string.Empty;
        var addressBytes = Encoding.ASCII.GetBytes(addressString);
        
        if (addressBytes.Length >= 35)
        {
            bytes.AddRange(addressBytes.Take(35));
        }
        else
        {
            bytes.AddRange(addressBytes);
            bytes.AddRange(Enumerable.Repeat((byte)0x20, 35 - addressBytes.Length)); // Pad with spaces
        }
        
        return bytes.ToArray();
    }

    /// <summary>
    /// A certificate is read as three fixed slices, 128 + 58 + 8 = 194 bytes, copied into new
    /// arrays so the result does not share storage with the input buffer.
    /// </summary>
    private static Certificate ParseCertificate(byte[] data, ref int offset)
    {
        if (offset + 194 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for certificate at offset {offset}");
        }

        var certificate = new Certificate();
        
        // Parse signature (128 bytes)
        certificate.Signature = new byte[128];
        Array.Copy(data, offset, certificate.Signature, 0, 128);
        offset += 128;
        
        // Parse public key remainder (58 bytes)
        certificate.PublicKeyRemainder = new byte[58];
        Array.Copy(data, offset, certificate.PublicKeyRemainder, 0, 58);
        offset += 58;
        
        // Parse certification authority reference (8 bytes)
        certificate.CertificationAuthorityReference = new byte[8];
        Array.Copy(data, offset, certificate.CertificationAuthorityReference, 0, 8);
        offset += 8;
        
        return certificate;
    }

    /// <summary>
    /// Trimming strips zero and space padding from both ends, so a VIN written by VINToBytes with
    /// zero padding reads back as the original string.
    /// </summary>
    private static string ParseVIN(byte[] data, ref int offset)
    {
        if (offset + VIN_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for VIN at offset {offset}");
        }

        var vinBytes = new byte[VIN_SIZE];
        Array.Copy(data, offset, vinBytes, 0, VIN_SIZE);
        offset += VIN_SIZE;
        
        // Convert to string and trim null bytes and spaces
        return Encoding.ASCII.GetString(vinBytes).Trim('\0', ' ');
    }

    /// <summary>
    /// The nation byte is stored raw, without lookup or validation. The remaining 14 bytes are read
    /// by ParseVehicleRegistrationNumber through the same offset.
    /// </summary>
    private static VehicleRegistrationIdentification ParseVehicleRegistration(byte[] data, ref int offset)
    {
        var vehicleReg = new VehicleRegistrationIdentification();
        
        if (offset + NATION_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for vehicle registration nation at offset {offset}");
        }
        
        vehicleReg.VehicleRegistrationNation = data[offset];
        offset += NATION_SIZE;

        // Parse VehicleRegistrationNumber
        vehicleReg.VehicleRegistrationNumber = ParseVehicleRegistrationNumber(data, ref offset);
        
        return vehicleReg;
    }

    private static VehicleRegistrationNumber ParseVehicleRegistrationNumber(byte[] data, ref int offset)
    {
        var regNumber = new VehicleRegistrationNumber();
        
        if (offset + CODE_PAGE_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for code page at offset {offset}");
        }
        
        regNumber.CodePage = data[offset];
        offset += CODE_PAGE_SIZE;

        if (offset + VEHICLE_REG_NUMBER_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for vehicle registration number at offset {offset}");
        }

        var regNumberBytes = new byte[VEHICLE_REG_NUMBER_SIZE];
        Array.Copy(data, offset, regNumberBytes, 0, VEHICLE_REG_NUMBER_SIZE);
        
        // Filter out special values (0xFF, 0x00, 0x3F) that represent "not available"
        bool isEmpty = regNumberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F);
        
        if (isEmpty)
        {
            regNumber.VehicleRegNumber = "";
        }
        else
        {
            // The text is decoded straight from the source buffer at the still-unadvanced offset,
            // so the offset must only move forward after this line. Trimming '?' also removes the
            // replacement characters that 0xFF padding decodes to.
            regNumber.VehicleRegNumber = Encoding.ASCII.GetString(data, offset, VEHICLE_REG_NUMBER_SIZE).Trim('\0', ' ', 'ÿ', '?');
        }
        
        offset += VEHICLE_REG_NUMBER_SIZE;
        
        return regNumber;
    }

    /// <summary>
    /// Reads four bytes as a big-endian count of seconds since the Unix epoch. For example 00 00 0E
    /// 10 is 3600, which gives one hour past the epoch in UTC.
    /// </summary>
    private static DateTime ParseTimeReal(byte[] data, ref int offset)
    {
        if (offset + 4 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for TimeReal at offset {offset}");
        }

        uint unixTime = ((uint)data[offset] << 24) | 
                       ((uint)data[offset + 1] << 16) | 
                       ((uint)data[offset + 2] << 8) | 
                       data[offset + 3];
        offset += 4;

        // Both zero and 0xFFFFFFFF map to the epoch, so a stored 0xFFFFFFFF is written back by
        // TimeRealToBytes as four zero bytes.
        if (unixTime == 0 || unixTime == 0xFFFFFFFF)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;
    }

    /// <summary>
    /// The two calls run in the order the initializer lists them, so the minimum time is read
    /// first. Swapping them would exchange the two values.
    /// </summary>
    private static VUDownloadablePeriod ParseDownloadablePeriod(byte[] data, ref int offset)
    {
        return new VUDownloadablePeriod
        {
            MinDownloadableTime = ParseTimeReal(data, ref offset),
            MaxDownloadableTime = ParseTimeReal(data, ref offset)
        };
    }

    private static CardSlotsStatus ParseCardSlotsStatus(byte[] data, ref int offset)
    {
        if (offset + 1 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for card slots status at offset {offset}");
        }

        // The raw byte is kept in RawValue alongside the decoded nibbles. The CardType casts
        // accept any value from 0 to 15, whether or not the enum names it.
        byte statusByte = data[offset];
        offset += 1;

        return new CardSlotsStatus
        {
            RawValue = statusByte,
            // Lower 4 bits: Driver slot
            // Upper 4 bits: Co-driver slot
            DriverSlotCardType = (CardType)(statusByte & 0x0F),
            CoDriverSlotCardType = (CardType)((statusByte >> 4) & 0x0F)
        };
    }

    /// <summary>
    /// The initializer order fixes the read order: 4 time bytes, then an 18-byte card number, then
    /// a 36-byte name.
    /// </summary>
    private static VUDownloadActivityData ParseDownloadActivityData(byte[] data, ref int offset)
    {
        return new VUDownloadActivityData
        {
            DownloadingTime = ParseTimeReal(data, ref offset),
            FullCardNumber = ParseFullCardNumber(data, ref offset),
            CompanyOrWorkshopName = ParseName(data, ref offset)
        };
    }

    private static VUCompanyLocksData ParseCompanyLocksData(byte[] data, ref int offset)
    {
        // Only the count byte is required. A count of zero yields an empty list and consumes
        // exactly one byte.
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of locks at offset {offset}");
        }

        byte numOfLocks = data[offset];
        offset += 1;

        var result = new VUCompanyLocksData
        {
            NoOfLocks = numOfLocks,
            VUCompanyLocksRecords = new List<VUCompanyLocksRecord>()
        };

        // Parse each company lock record (98 bytes each)
        for (int i = 0; i < numOfLocks; i++)
        {
            // Each record is checked as a whole before any of its fields is read. When the buffer
            // runs out, the loop stops and NoOfLocks may end up larger than the number of records
            // in the list.
            if (offset + COMPANY_LOCK_RECORD_SIZE > data.Length)
            {
                Console.WriteLine($"Warning: Not enough bytes for company lock record {i+1} at offset {offset}");
                break;
            }

            var record = new VUCompanyLocksRecord
            {
                LockInTime = ParseTimeReal(data, ref offset),
                LockOutTime = ParseTimeReal(data, ref offset),
                CompanyName = ParseName(data, ref offset),
                CompanyAddress = ParseAddress(data, ref offset),
                CompanyCardNumber = ParseFullCardNumber(data, ref offset)
            };

            result.VUCompanyLocksRecords.Add(record);
        }

        return result;
    }

    private static VUControlActivityData ParseControlActivityData(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for number of controls at offset {offset}");
        }

        byte numOfControls = data[offset];
        offset += 1;

        var result = new VUControlActivityData
        {
            NoOfControls = numOfControls,
            VUControlActivityRecords = new List<VUControlActivityRecord>()
        };

        // Parse each control activity record (31 bytes each)
        for (int i = 0; i < numOfControls; i++)
        {
            // As with company locks, a short buffer ends the loop with a warning, leaving
            // NoOfControls possibly larger than the record count. The following signature check
            // then sees whatever bytes remain.
            if (offset + CONTROL_RECORD_SIZE > data.Length)
            {
                Console.WriteLine($"Warning: Not enough bytes for control record {i+1} at offset {offset}");
                break;
            }

            var record = new VUControlActivityRecord
            {
                ControlType = ParseControlType(data, ref offset),
                ControlTime = ParseTimeReal(data, ref offset),
                ControlCardNumber = ParseFullCardNumber(data, ref offset),
                DownloadPeriodBeginTime = ParseTimeReal(data, ref offset),
                DownloadPeriodEndTime = ParseTimeReal(data, ref offset)
            };

            result.VUControlActivityRecords.Add(record);
        }

        return result;
    }

    private static FullCardNumber ParseFullCardNumber(byte[] data, ref int offset)
    {
        if (offset + FULL_CARD_NUMBER_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for full card number at offset {offset}");
        }

        // The card type and issuing state bytes are stored raw, without decoding.
        var cardNumber = new FullCardNumber
        {
            CardType = data[offset],
            CardIssuingMemberState = data[offset + 1]
        };
        offset += 2;

        var cardNumberBytes = new byte[16];
        Array.Copy(data, offset, cardNumberBytes, 0, 16);
        
        // Filter out special values (0xFF, 0x00, 0x3F) that represent "not available"
        bool isEmpty = cardNumberBytes.All(b => b == 0xFF || b == 0x00 || b == 0x3F);
        
        if (isEmpty)
        {
            cardNumber.CardNumber = "";
        }
        else
        {
            cardNumber.CardNumber = Encoding.ASCII.GetString(data, offset, 16).Trim('\0', ' ', 'ÿ', '?');
        }
        
        offset += 16;

        return cardNumber;
    }

    private static Name ParseName(byte[] data, ref int offset)
    {
        if (offset + NAME_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for name at offset {offset}");
        }

        // The code page byte is kept but never used to decode; the 35 text bytes are always read
        // as ASCII, with zero and space padding trimmed from both ends.
        var name = new Name
        {
            CodePage = data[offset],
            Value = Encoding.ASCII.GetString(data, offset + 1, 35).Trim('\0', ' ')
        };
        offset += NAME_SIZE;

        return name;
    }

    /// <summary>
    /// Addresses share the name layout of 36 bytes, a code page plus 35 characters, and so reuse
    /// NAME_SIZE.
    /// </summary>
    private static Address ParseAddress(byte[] data, ref int offset)
    {
        if (offset + NAME_SIZE > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for address at offset {offset}");
        }

        var address = new Address
        {
            CodePage = data[offset],
            Value = Encoding.ASCII.GetString(data, offset + 1, 35).Trim('\0', ' ')
        };
        offset += NAME_SIZE;

        return address;
    }

    private static ControlType ParseControlType(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new ArgumentException($"Not enough bytes for control type at offset {offset}");
        }

        byte controlTypeByte = data[offset];
        offset += 1;

        // The four flags come from the top four bits, the same masks ControlTypeToBytes sets. The
        // low four bits survive only in RawValue.
        return new ControlType
        {
            RawValue = controlTypeByte,
            CardDownloading = (controlTypeByte & 0x80) != 0,
            VUDownloading = (controlTypeByte & 0x40) != 0,
            Printing = (controlTypeByte & 0x20) != 0,
            Display = (controlTypeByte & 0x10) != 0
        };
    }

    /// <summary>
    /// The caller in Parse already checks that 128 bytes remain, so this guard only matters if the
    /// method is called from somewhere else.
    /// </summary>
    private static byte[] ParseSignature(byte[] data, ref int offset)
    {
        if (offset + 128 > data.Length)
        {
            throw new ArgumentException($"Not enough bytes for signature at offset {offset}");
        }

        var signature = new byte[128];
        Array.Copy(data, offset, signature, 0, 128);
        offset += 128;

        return signature;
    }
    
    /// <summary>
    /// Spaces and dashes are removed, so "76 01" and "76-01" both parse. An odd-length string gets
    /// a leading zero: "ABC" becomes "0ABC" and yields 0x0A, 0xBC. Other separators or non-hex
    /// characters make Convert.ToByte throw.
    /// </summary>
    private static byte[] HexStringToByteArray(string hex)
    {
        hex = hex.Replace(" ", "").Replace("-", "");
        if (hex.Length % 2 != 0)
        {
            hex = "0" + hex; // Pad with leading zero if needed
        }

        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }
    
    /// <summary>
    /// 17 + 388 + 15 + 12 + 1 + 58 + 2 + 128 = 621, the size of a block with no lock or control
    /// records. The 12 covers the current time and the two period times, and the 2 covers the two
    /// count bytes.
    /// </summary>
    private static int GetMinimumSize()
    {
        // Calculate minimum size based on fixed-size components
        // VIN: 17, Certificates: 2 * 194, Vehicle Reg: 15, Times: 12, Status: 1,
        // Activity Data: 58, record counts: 2, signature: 128
        return VIN_SIZE + 2 * (128 + 58 + 8) + 15 + 12 + 1 + 58 + 2 + 128;
    }
}

/// <summary>
/// Every reference member starts as an empty object or a zeroed array of the expected size, so a
/// new instance can be serialized or formatted without null checks.
/// </summary>
public class VUOverviewData
{
    public Certificate MemberStateCertificate { get; set; } = new Certificate();
    public Certificate VUCertificate { get; set; } = new Certificate();
    public string VehicleIdentificationNumber { get; set; } = string.Empty;
    public VehicleRegistrationIdentification VehicleRegistrationIdentification { get; set; } = new VehicleRegistrationIdentification();
    public DateTime CurrentDateTime { get; set; }
    public VUDownloadablePeriod VUDownloadablePeriod { get; set; } = new VUDownloadablePeriod();
    public CardSlotsStatus CardSlotsStatus { get; set; } = new CardSlotsStatus();
    public VUDownloadActivityData VUDownloadActivityData { get; set; } = new VUDownloadActivityData();
    public VUCompanyLocksData VUCompanyLocksData { get; set; } = new VUCompanyLocksData();
    public VUControlActivityData VUControlActivityData { get; set; } = new VUControlActivityData();
    public byte[] Signature { get; set; } = new byte[128];
}

/// <summary>
/// The default array sizes, 128, 58 and 8, match what CertificateToBytes copies, so a fresh
/// certificate is written as is rather than replaced with zeros.
/// </summary>
public class Certificate
{
    public byte[] Signature { get; set; } = new byte[128];
    public byte[] PublicKeyRemainder { get; set; } = new byte[58];
    public byte[] CertificationAuthorityReference { get; set; } = new byte[8];
}

public class VehicleRegistrationIdentification
{
    public byte VehicleRegistrationNation { get; set; }
    public VehicleRegistrationNumber VehicleRegistrationNumber { get; set; } = new VehicleRegistrationNumber();
}

public class VehicleRegistrationNumber
{
    public byte CodePage { get; set; }
    public string VehicleRegNumber { get; set; } = string.Empty;
}

public class VUDownloadablePeriod
{
    public DateTime MinDownloadableTime { get; set; }
    public DateTime MaxDownloadableTime { get; set; }
}

/// <summary>
/// RawValue is filled only by parsing. Serialization rebuilds the byte from the two card types, so
/// changing RawValue alone has no effect on output.
/// </summary>
public class CardSlotsStatus
{
    public byte RawValue { get; set; }
    public CardType DriverSlotCardType { get; set; }
    public CardType CoDriverSlotCardType { get; set; }
}

public class VUDownloadActivityData
{
    public DateTime DownloadingTime { get; set; }
    public FullCardNumber FullCardNumber { get; set; } = new FullCardNumber();
    public Name CompanyOrWorkshopName { get; set; } = new Name();
}

/// <summary>
/// NoOfLocks is set independently of the list. ToBytes writes it as the count, so callers who add
/// or remove records must update it to match.
/// </summary>
public class VUCompanyLocksData
{
    public byte NoOfLocks { get; set; }
    public List<VUCompanyLocksRecord> VUCompanyLocksRecords { get; set; } = new List<VUCompanyLocksRecord>();
}

/// <summary>
/// Serializes to exactly 98 bytes, COMPANY_LOCK_RECORD_SIZE, in the order the properties are
/// declared here.
/// </summary>
public class VUCompanyLocksRecord
{
    public DateTime LockInTime { get; set; }
    public DateTime LockOutTime { get; set; }
    public Name CompanyName { get; set; } = new Name();
    public Address CompanyAddress { get; set; } = new Address();
    public FullCardNumber CompanyCardNumber { get; set; } = new FullCardNumber();
}
