/*
 * Tests VUDddService on the vehicle unit example. Parsed data is serialised to a JsonNode and
 * selected values are checked by dotted path. Other tests check that base64 input parses the same
 * as the file, and that file detection looks only at block headers. The last test expects short
 * and missing files to fail with FILE_READ_FAILED.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SmartCard.Core.Models;
using SmartCard.Core.Services;

namespace SmartCard.Tests;

/// <summary>VUDddService on tests/data/VehicleUnit_Example.ddd, a vehicle unit download of all five sections.</summary>
public class VuDddTests
{
    private static readonly string Example = TestPaths.Data("VehicleUnit_Example.ddd");

    /// <summary>
    /// Default serializer options apply no naming policy, so properties keep their C# casing. The
    /// paths below, including the lower-case vuDetailedSpeedData, depend on that.
    /// </summary>
    private static JsonNode Json(object? value) => JsonSerializer.SerializeToNode(value)!;

    /// <summary>Follows a dotted path of property names and list indexes, e.g. "VU_Activities.1.TimeReal".</summary>
    private static string At(JsonNode node, string path)
    {
        // A part that parses as an int indexes an array, so "VU_Activities.1" takes the second
        // element. A missing part gives null, and the next step or ToJsonString then throws.
        foreach (var part in path.Split('.'))
            node = int.TryParse(part, out var i) ? node[i]! : node[part]!;
        // The result is JSON text, so strings keep their quotes, as in "\"0621\"", while numbers
        // and booleans do not.
        return node.ToJsonString();
    }

    [Fact]
    public void ProcessVUDddFile_ReadsEverySectionOfTheExample()
    {
        var result = new VUDddService().ProcessVUDddFile(Example);

        Assert.True(result.Success, result.Error?.Message);
        var json = Json(result.ParsedData);
        // Dates are expected as ISO text with a Z suffix. ActivityChangeInfos' TimeOfChange is a
        // plain number.
        var expected = new (string Path, string Json)[]
        {
            ("Summary.ActivitiesSections", "3"),
            ("Summary.HasEventsFaults", "true"),
            ("Summary.HasDetailedSpeed", "true"),
            ("Summary.HasTechnicalData", "true"),
            ("VU_Overview.VehicleIdentificationNumber", "\"WMA06XZZ9LP104752\""),
            ("VU_Overview.VehicleRegistrationIdentification.VehicleRegistrationNumber.VehicleRegNumber", "\"B-TC 4821\""),
            ("VU_Overview.VUCompanyLocksData.VUCompanyLocksRecords.1.CompanyName.Value", "\"Nordfracht Logistik GmbH\""),
            ("VU_Overview.VUControlActivityData.VUControlActivityRecords.2.ControlCardNumber.CardNumber", "\"DK00000011730001\""),
            ("VU_Activities.1.TimeReal", "\"2025-03-13T00:00:00Z\""),
            ("VU_Activities.1.VUCardIWData.VUCardIWRecords.1.CardHolderName.HolderSurname.Value", "\"KOWALSKI\""),
            ("VU_Activities.1.VUCardIWData.VUCardIWRecords.1.CardExpiryDate", "\"2026-06-30T00:00:00Z\""),
            ("VU_Activities.1.VUActivityDailyData.ActivityChangeInfos.4.Activity", "3"),
            ("VU_Activities.1.VUActivityDailyData.ActivityChangeInfos.4.TimeOfChange", "312"),
            ("VU_Activities.1.VUPlaceDailyWorkPeriodData.VUPlaceDailyWorkPeriodRecords.2.PlaceRecord.VehicleOdometerValue", "414012"),
            ("VU_Activities.1.VUSpecificConditionData.SpecificConditionRecords.0.SpecificConditionType", "3"),
            ("VU_Activities.2.OdometerValueMidnight", "414012"),
            ("VU_Events_Faults.VUFaultData.VUFaultRecords.0.FaultType", "53"),
            ("VU_Events_Faults.VUEventData.VUEventRecords.3.EventType", "6"),
            ("VU_Events_Faults.VUOverSpeedingEventData.VUOverSpeedingEventRecords.1.MaxSpeedValue", "103"),
            ("VU_Events_Faults.VUTimeAdjustmentData.VUTimeAdjustmentRecords.1.WorkshopName.Value", "\"KFZ Elektrik Brandt\""),
            ("VU_Detailed_Speed.vuDetailedSpeedData.NoOfSpeedBlocks", "12"),
            ("VU_Detailed_Speed.vuDetailedSpeedData.VUDetailedSpeedBlocks.2.SpeedBlockBeginDate", "\"2025-03-13T08:13:00Z\""),
            ("VU_Detailed_Speed.vuDetailedSpeedData.VUDetailedSpeedBlocks.2.SpeedsPerSecond.0", "103"),
            ("VU_Technical_Data.VUIdentification.VUSerialNumber.SerialNumber", "3218765"),
            ("VU_Technical_Data.VUIdentification.VUSerialNumber.MonthYear", "\"0621\""),
            ("VU_Technical_Data.SensorPaired.SensorApprovalNumber", "\"e1-185\""),
            ("VU_Technical_Data.VUCalibrationData.VUCalibrationRecords.2.KConstantOfRecordingEquipment", "7986"),
            ("VU_Technical_Data.VUCalibrationData.VUCalibrationRecords.2.TyreSize", "\"315/70 R22.5\""),
            ("VU_Technical_Data.VUCalibrationData.VUCalibrationRecords.2.NextCalibrationDate", "\"2026-09-17T00:00:00Z\""),
        };
        // Comparing (path, value) tuples rather than bare values makes a failure message show
        // which path differed.
        foreach (var (path, value) in expected)
            Assert.Equal((path, value), (path, At(json, path)));
    }

    [Fact]
    public void ProcessVUDddFile_ParsesBase64ContentLikeTheFile()
    {
        var service = new VUDddService();
        var base64 = Convert.ToBase64String(File.ReadAllBytes(Example));

        // An empty path together with base64 content makes the service parse the content.
        var fromBase64 = service.ProcessVUDddFile("", base64);

        Assert.True(fromBase64.Success, fromBase64.Error?.Message);
        // Both parses are compared as whole serialised JSON strings, so any difference anywhere
        // fails.
        Assert.Equal(Json(service.ProcessVUDddFile(Example).ParsedData).ToJsonString(), Json(fromBase64.ParsedData).ToJsonString());
    }

    [Fact]
    public void GetVUDddFileInfo_TakesTheExampleForAVehicleUnitFile()
    {
        var result = new VUDddService().GetVUDddFileInfo(Example);

        Assert.True(result.Success);
        Assert.Equal("true", At(Json(result.Info), "IsVuDddFile"));
    }

    [Fact]
    public void GetVUDddFileInfo_LooksForCardFileIdsOnlyInBlockHeaders()
    {
        // The first odometer value, 414012 km (06 51 3C), becomes 336188 km (05 21 3C): card file 0521's ID
        var bytes = File.ReadAllBytes(Example);
        // Checks the offset still holds 06 51 3C before editing. A change to the example file then
        // fails here instead of silently editing other bytes.
        Assert.Equal([0x06, 0x51, 0x3C], bytes[1575..1578]);
        bytes[1575] = 0x05;
        bytes[1576] = 0x21;
        var file = Path.Combine(Path.GetTempPath(), $"VehicleUnit_odometer_{Guid.NewGuid():N}.ddd");
        File.WriteAllBytes(file, bytes);
        try
        {
            // The edited file still counts as a vehicle unit file, so the card ID inside the
            // odometer value is not taken for a card file.
            Assert.Equal("true", At(Json(new VUDddService().GetVUDddFileInfo(file).Info), "IsVuDddFile"));
            // The driver card must not be taken for a vehicle unit file.
            Assert.Equal("false", At(Json(new VUDddService().GetVUDddFileInfo(TestPaths.DriverCard).Info), "IsVuDddFile"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ProcessVUDddFile_FailsOnAShortOrMissingFile()
    {
        var service = new VUDddService();
        var shortFile = Path.Combine(Path.GetTempPath(), $"VehicleUnit_short_{Guid.NewGuid():N}.ddd");
        // Keeps the first 799 bytes of the example, cutting the download short.
        File.WriteAllBytes(shortFile, File.ReadAllBytes(Example)[..799]);
        try
        {
            var tooShort = service.ProcessVUDddFile(shortFile);
            var missing = service.ProcessVUDddFile(shortFile + ".missing");

            Assert.False(tooShort.Success);
            Assert.Equal(ErrorCodes.FILE_READ_FAILED, tooShort.Error!.ErrorCode);
            Assert.False(missing.Success);
            Assert.Equal(ErrorCodes.FILE_READ_FAILED, missing.Error!.ErrorCode);
        }
        finally
        {
            File.Delete(shortFile);
        }
    }
}
