/*
 * Tests ESMService's two steps: ReadDDDFile loads a card download, from a path or from base64, as
 * raw blocks keyed by file id, and ProcessDDDData turns those blocks into JSON sections. The
 * example cards are parsed both ways and spot-checked, one driver block is patched before
 * processing, and bad inputs must end in their error codes.
 */
using System.Text.Json;
using SmartCard.Core.Services;

namespace SmartCard.Tests;

/// <summary>ESMService over the example card downloads and over small hand-made inputs.</summary>
public class CardDddTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so no test sees another's service state.
    /// </summary>
    private readonly ESMService _esm = new();

    /// <summary>
    /// Rows are path, expected source, section, field and expected value; for an array field the
    /// value is its element count as a string.
    /// </summary>
    public static TheoryData<string, string, string, string, string> Cards => new()
    {
        { TestPaths.DriverCard, "DriverCard-DDD File", "EF_Driving_Licence_Info", "DrivingLicenceNumber", "B072RRE2I55" },
        { TestPaths.Data("WorkshopCard_Example.ddd"), "WorkshopCard-DDD File", "EF_Calibration", "CalibrationRecords", "3" },
        { TestPaths.Data("ControlCard_Example.ddd"), "ControlCard-DDD File", "EF_Control_Activity_Data", "ControlActivityRecords", "5" },
        { TestPaths.Data("CompanyCard_Example.ddd"), "CompanyCard-DDD File", "EF_Company_Activity_Data", "CompanyActivityRecords", "7" },
    };

    [Theory, MemberData(nameof(Cards))]
    public void EachCardTypeParsesByPathAndByBase64(string path, string source, string section, string field, string expected)
    {
        // The same bytes go in once by path and once as base64, and both results must pass the
        // same checks.
        foreach (var (read, raw, readError) in new[] { _esm.ReadDDDFile(path), _esm.ReadDDDFile(null, Convert.ToBase64String(File.ReadAllBytes(path))) })
        {
            Assert.True(read, readError?.Message);
            // Process asserts that processing succeeded before the sections are read.
            var result = Process(raw);
            Assert.Equal(source, result["source"].GetString());
            var value = result[section].GetProperty(field);
            Assert.Equal(expected, value.ValueKind == JsonValueKind.Array ? value.GetArrayLength().ToString() : value.GetString());
        }
    }

    [Fact]
    public void DriverCardGivesTheHolderAndCardNumberWrittenInTheFile()
    {
        var result = Process(_esm.ReadDDDFile(TestPaths.DriverCard).rawData);
        // 2024-11-18 05:40:12 UTC, stored big-endian like every time on the card
        Assert.Equal(1731908412u, result["EF_Events_Data"][0].GetProperty("EventBeginTime").GetUInt32());
        var identification = result["EF_Identification"];
        var name = identification.GetProperty("DriverCardHolderIdentification").GetProperty("CardHolderName");
        Assert.Equal("HOFFMANN", name.GetProperty("HolderSurname").GetProperty("Value").GetString());
        Assert.Equal("Lukas Johannes", name.GetProperty("HolderFirstNames").GetProperty("Value").GetString());
        var number = identification.GetProperty("CardIdentification").GetProperty("CardNumber");
        // The card number is the three parts joined in this order.
        Assert.Equal("DF00003456789201", string.Concat(new[] { "DriverIdentification", "CardReplacementIndex", "CardRenewalIndex" }
            .Select(part => number.GetProperty(part).GetString())));
    }

    [Fact]
    public void DriverLicenceNumberPaddedWithFFGivesTheNumber()
    {
        var raw = _esm.ReadDDDFile(TestPaths.DriverCard).rawData;
        // "B072RRE2I55" and five bytes of the 0xFF padding the licence number field defines
        raw["0x0521"] = raw["0x0521"][..^10] + "FFFFFFFFFF";
        // Processing must drop the padding rather than turn it into characters.
        Assert.Equal("B072RRE2I55", Process(raw)["EF_Driving_Licence_Info"].GetProperty("DrivingLicenceNumber").GetString());
    }

    public static TheoryData<string, string, string> BadInputs => new()
    {
        { null, Base64("0002000004" + "03010203"), "PARSE_DATA_FAILED" },                // no 0501 block
        { null, Base64("0501000005" + "0501000C18"), "CARD_TYPE_INVALID" },              // card type 05
        { null, "not*base64", "FILE_READ_FAILED" },
        { Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ddd"), null, "FILE_READ_FAILED" },
        { null, Base64("05010000FF" + "0100"), "FILE_READ_FAILED" },                     // declares 255 bytes, 2 follow
    };

    [Theory, MemberData(nameof(BadInputs))]
    public void BadInputGivesItsErrorCode(string path, string base64, string errorCode)
    {
        var (success, raw, error) = _esm.ReadDDDFile(path, base64);
        // Only inputs that read without error go on to ProcessDDDData, so each row's code is
        // checked at whichever of the two steps fails first.
        if (success)
            (success, _, error) = _esm.ProcessDDDData(raw);
        Assert.False(success);
        Assert.Equal(errorCode, error.ErrorCode);
    }

    private Dictionary<string, JsonElement> Process(Dictionary<string, string> raw)
    {
        var (success, data, error) = _esm.ProcessDDDData(raw);
        Assert.True(success, error?.Message);
        // IsType also checks the exact type, so a different dictionary type from ProcessDDDData
        // fails here rather than at indexing.
        return Assert.IsType<Dictionary<string, JsonElement>>(data);
    }

    /// <summary>
    /// Converts hex to base64 so the BadInputs rows can go in through the base64 path.
    /// </summary>
    private static string Base64(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));
}
