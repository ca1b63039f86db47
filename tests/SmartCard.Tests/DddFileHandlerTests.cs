/*
 * Checks DddFileHandler against the driver and workshop example cards inside a per-instance temp
 * folder. One test checks that ReadFile writes the parsed card as JSON next to the input. The
 * other checks that blocks written to a file, and blocks generated in memory, parse back
 * unchanged.
 */
using System.Text.Json;

namespace SmartCard.Tests;

/// <summary>DddFileHandler's JSON output and its writers, in a temporary folder.</summary>
public sealed class DddFileHandlerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ddd-tests").FullName;
    private readonly DddFileHandler _handler = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ReadFileWritesTheParsedCardAsJsonBesideIt()
    {
        // The input is copied so that the JSON output lands in the temp folder and not beside the
        // repository file.
        var copy = Path.Combine(_dir, "driver.DDD");
        File.Copy(TestPaths.DriverCard, copy);

        _handler.ReadFile(copy);

        // The JSON file keeps the input's base name but has a .json extension.
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "driver.json")));
        Assert.Equal("HOFFMANN", json.RootElement.GetProperty("eF_Identification").GetProperty("DriverCardHolderIdentification")
            .GetProperty("CardHolderName").GetProperty("HolderSurname").GetProperty("Value").GetString());
    }

    [Fact]
    public void WrittenBlocksReadBackUnchanged()
    {
        var blocks = _handler.ReadRawData(TestPaths.Data("WorkshopCard_Example.ddd"));
        var written = Path.Combine(_dir, "written.ddd");

        _handler.CreateDddFileFromCardData(written, blocks);

        Assert.Equal(blocks, _handler.ReadRawData(written));
        // GenerateDddContentInMemory returns bytes. These are base64-encoded because ReadRawData's
        // second argument takes base64 text.
        Assert.Equal(blocks, _handler.ReadRawData(null, Convert.ToBase64String(_handler.GenerateDddContentInMemory(blocks))));
    }
}
