/*
 * Runs SmartCardService end to end against a card that CardStandInProcess serves on the virtual
 * reader. Each test starts that process with a card file and PIN and builds a fresh service whose
 * DDD folder is a per-test temp folder. It then compares what the service returns with the blocks
 * DddFileHandler reads straight from the same card file. The shared collection keeps these tests
 * from running in parallel with the other reader and key-pair tests, since the reader holds one
 * card at a time.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SmartCard.Core.Services;
using SmartCard.Drivers.PCSC;

namespace SmartCard.Tests;

/// <summary>Tests that use the one virtual reader, or write or read the key pair in SmartCardWebAPI/ssl, run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class CardReaderCollection
{
    /// <summary>
    /// The same string goes into [CollectionDefinition] and every [Collection] attribute. Tests
    /// that carry the same name are run one after another, never in parallel.
    /// </summary>
    public const string Name = "Card reader";
}

/// <summary>
/// SmartCardService over the real chain: WindowsSmartCardDriver, PcscSmartCardDriver, the PCSC
/// stand-in, pcscd with vpcd, and the card stand-in answering from a card .ddd file.
/// </summary>
[Collection(CardReaderCollection.Name)]
public class CardReaderTests : IDisposable
{
    /// <summary>
    /// The workshop card process is started with this PIN. The wrong-PIN test sends a different
    /// value on purpose.
    /// </summary>
    private const string WorkshopPin = "1234";
    private static readonly string WorkshopCard = TestPaths.Data("WorkshopCard_Example.ddd");

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder. The
    /// saved-file assertions therefore see only that test's files. Dispose deletes the folder
    /// recursively.
    /// </summary>
    private readonly string _dddFolder = Directory.CreateTempSubdirectory("ddd-files-").FullName;

    public void Dispose() => Directory.Delete(_dddFolder, true);

    /// <summary>
    /// Built as the web API builds it, with the DDD folder set to this test's temp folder.
    /// </summary>
    private SmartCardService Service()
    {
        // The only setting supplied is SmartCard:DddFilesPath. The configuration is handed to
        // WindowsSmartCardDriver, so any save goes to the temp folder.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["SmartCard:DddFilesPath"] = _dddFolder })
            .Build();
        var logger = NullLogger.Instance;
        // The drivers are nested from the inside out: PcscSmartCardDriver inside
        // WindowsSmartCardDriver inside SmartCardService. All three share the null logger, so
        // nothing is logged.
        return new SmartCardService(new WindowsSmartCardDriver(new PcscSmartCardDriver(logger), logger, configuration), logger);
    }

    /// <summary>
    /// Keys are block IDs such as "0xC100", read directly from the card file. Blocks with an empty
    /// value are dropped, so expected data covers only blocks the file actually holds. WebApiTests
    /// uses this method too.
    /// </summary>
    internal static Dictionary<string, string> Blocks(string cardFile) =>
        new DddFileHandler().ReadRawData(cardFile).Where(b => b.Value != "").ToDictionary();

    /// <summary>
    /// The result is an object, so its DddFileContent is read by reflection. That string is passed
    /// with a null path, which makes ReadRawData parse it as base64 content rather than as a file.
    /// </summary>
    private static Dictionary<string, string> DownloadedBlocks(object data) =>
        new DddFileHandler().ReadRawData(null, (string)data.GetType().GetProperty("DddFileContent")!.GetValue(data)!);

    /// <summary>
    /// If the property does not exist, GetProperty returns null and the call throws
    /// NullReferenceException. The test then fails rather than comparing against null.
    /// </summary>
    private static object? Property(object obj, string name) => obj.GetType().GetProperty(name)!.GetValue(obj);

    [Fact]
    public void BasicInfo_OfDriverCard_IsReadFromTheCard()
    {
        // A driver card needs no PIN, hence the empty string. Disposing at the end of the test
        // waits until the reader reports no card.
        using var card = new CardStandInProcess(TestPaths.DriverCard, "");

        var (success, data, error) = Service().CheckStatusOfCardAndReadBasicInfo();

        Assert.True(success, error?.Message);
        // A driver card reports "01"; the workshop card in CheckCardStatus_GivesTheCardType
        // reports "02".
        Assert.Equal("01", Property(data, "typeOfTachographCard"));
        Assert.Equal(Blocks(TestPaths.DriverCard)["0xC100"], Property(data, "EF_C100"));
    }

    [Fact]
    public void Download_OfDriverCard_HoldsTheCardFilesBlocks()
    {
        using var card = new CardStandInProcess(TestPaths.DriverCard, "");

        var (success, data, error) = Service().DownloadAllFromCard(saveToDisk: false);

        Assert.True(success, error?.Message);
        // Blocks drops empty values but DownloadedBlocks does not. The two are only equal if the
        // download also holds no empty-valued blocks.
        Assert.Equal(Blocks(TestPaths.DriverCard), DownloadedBlocks(data));
        Assert.Empty(Directory.GetFiles(_dddFolder));
    }

    [Fact]
    public void Download_WithSaveToDisk_SavesTheDddInTheConfiguredFolder()
    {
        using var card = new CardStandInProcess(TestPaths.DriverCard, "");

        var (success, data, error) = Service().DownloadAllFromCard(saveToDisk: true);

        Assert.True(success, error?.Message);
        // Assert.Single fails on zero matches and on more than one. When it passes, it returns the
        // path of the one saved file.
        string saved = Assert.Single(Directory.GetFiles(_dddFolder, "DriverCard_*.ddd"));
        Assert.Equal(DownloadedBlocks(data), Blocks(saved));
    }

    [Fact]
    public void Download_OfWorkshopCard_WithoutPin_IsRefused()
    {
        using var card = new CardStandInProcess(WorkshopCard, WorkshopPin);

        var (success, _, error) = Service().DownloadAllFromCard(saveToDisk: false);

        Assert.False(success);
        Assert.Equal("AUTH_MISSING_PIN", error.ErrorCode);
    }

    [Fact]
    public void Download_OfWorkshopCard_WithWrongPin_GivesTheTriesLeft()
    {
        using var card = new CardStandInProcess(WorkshopCard, WorkshopPin);

        var (success, _, error) = Service().DownloadAllFromCard("9999", saveToDisk: false);

        Assert.False(success);
        Assert.Equal("AUTH_INVALID_PIN_WITH_COUNTER", error.ErrorCode);
        // The counter is compared as the char '2', not as an int or a string. The card was started
        // with PIN 1234 and has seen exactly one wrong try, 9999.
        Assert.Equal('2', Property(error.Details!, "attemptCounter"));
    }

    [Fact]
    public void Download_OfWorkshopCard_WithRightPin_HoldsTheWorkshopFiles()
    {
        using var card = new CardStandInProcess(WorkshopCard, WorkshopPin);

        var (success, data, error) = Service().DownloadAllFromCard(WorkshopPin, saveToDisk: false);

        Assert.True(success, error?.Message);
        var blocks = DownloadedBlocks(data);
        var expected = Blocks(WorkshopCard);
        // Only the two workshop blocks are compared, not the whole dictionary.
        Assert.Equal(expected["0x0509"], blocks["0x0509"]);
        Assert.Equal(expected["0x050A"], blocks["0x050A"]);
    }

    [Fact]
    public void CheckCardStatus_GivesTheCardType()
    {
        using var card = new CardStandInProcess(WorkshopCard, WorkshopPin);

        var (success, cardType, error) = Service().CheckCardStatus();

        Assert.True(success, error?.Message);
        Assert.Equal("02", cardType);
    }

    [Fact]
    public void Download_WithNoCardOnTheReader_FailsToConnect()
    {
        // No card process is started here. Every earlier test's Dispose waited until the card was
        // gone, so the reader is empty.
        var (success, _, error) = Service().DownloadAllFromCard(saveToDisk: false);

        Assert.False(success);
        Assert.Equal("READER_CONNECT_FAILED", error.ErrorCode);
    }
}
