/*
 * Hosts the web API in memory through WebApplicationFactory. The fixture writes a fresh key pair
 * in its constructor, before the host is first built. PostAsync fetches a token from GenerateToken
 * on every call and posts a JSON body with that token in the token header. WebApiTests shares one
 * fixture through IClassFixture and sits in the reader collection, because the fixture writes the
 * key pair and one test uses the reader.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using RSAEncryptionUtilities;
using SmartCardWebAPI.Controllers;

namespace SmartCard.Tests;

/// <summary>The web API as its Program builds it, with the key pair the key tool writes.</summary>
public class WebApiFactory : WebApplicationFactory<SmartCardWebApiController>
{
    /// <summary>
    /// WebApplicationFactory starts the host only on first use, so the keys exist on disk by the
    /// time the API loads them.
    /// </summary>
    public WebApiFactory() => new RSAEncryptionManager().generateAndWriteKeysToFile();

    public async Task<HttpResponseMessage> PostAsync(string endpoint, object? body = null, params (string Name, string Value)[] headers)
    {
        // Each call gets a new client, but all clients share the fixture's single host.
        var client = CreateClient();
        var token = await client.GetStringAsync("api/SmartCardWebApi/GenerateToken");
        var request = new HttpRequestMessage(HttpMethod.Post, "api/SmartCardWebApi/" + endpoint)
        {
            Content = JsonContent.Create(body ?? new { })
        };
        request.Headers.Add("token", token);
        foreach (var (name, value) in headers)
            request.Headers.Add(name, value);
        return await client.SendAsync(request);
    }

    /// <summary>
    /// The JsonDocument is never disposed. The returned RootElement stays readable because the
    /// document stays alive.
    /// </summary>
    public static async Task<JsonElement> JsonOf(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
}

[Collection(CardReaderCollection.Name)]
public class WebApiTests : IClassFixture<WebApiFactory>
{
    private readonly WebApiFactory _api;

    public WebApiTests(WebApiFactory api) => _api = api;

    [Fact]
    public async Task ParseCardDddFile_ByPathAndByBase64_GivesTheDriverCard()
    {
        var byPath = await _api.PostAsync("ParseCardDddFile", new { FilePathWithName = TestPaths.DriverCard });
        var byBase64 = await _api.PostAsync("ParseCardDddFile",
            new { Base64EncodedFileContent = Convert.ToBase64String(File.ReadAllBytes(TestPaths.DriverCard)) });

        // The by-path and by-base64 responses must have the same status and the same shape.
        foreach (var response in new[] { byPath, byBase64 })
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var card = await WebApiFactory.JsonOf(response);
            Assert.Equal("DriverCard-DDD File", card.GetProperty("source").GetString());
            // Here "source" is lower-case, but EF_Identification keeps its original casing.
            Assert.Equal(JsonValueKind.Object, card.GetProperty("EF_Identification").GetProperty("DriverCardHolderIdentification").ValueKind);
        }
    }

    [Fact]
    public async Task ParseVuDddFile_ByPathAndByBase64_UsesTheBase64ContentOverThePath()
    {
        var vuFile = TestPaths.Data("VehicleUnit_Example.ddd");
        var byPath = await _api.PostAsync("ParseVuDddFile", new { FilePathWithName = vuFile });
        // The path points to a file that does not exist. A successful answer therefore shows the
        // base64 content was used.
        var byBase64 = await _api.PostAsync("ParseVuDddFile", new
        {
            FilePathWithName = Path.Combine(Path.GetTempPath(), "no-such-file.ddd"),
            Base64EncodedFileContent = Convert.ToBase64String(File.ReadAllBytes(vuFile))
        });

        foreach (var response in new[] { byPath, byBase64 })
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var vu = await WebApiFactory.JsonOf(response);
            Assert.Equal("VehicleUnit-DDD File", vu.GetProperty("source").GetString());
            Assert.True(vu.GetProperty("summary").GetProperty("hasTechnicalData").GetBoolean());
        }
    }

    [Theory]
    [InlineData("ParseCardDddFile")]
    [InlineData("ParseVuDddFile")]
    public async Task ParseEndpoints_WithNeitherPathNorContent_GiveTheReadError(string endpoint)
    {
        // No arguments means the body is an empty object, with neither a path nor content.
        var response = await _api.PostAsync(endpoint);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("FILE_READ_FAILED", (await WebApiFactory.JsonOf(response)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task CardEndpoints_ReadAndDownloadTheCardOnTheReader()
    {
        using var card = new CardStandInProcess(TestPaths.DriverCard, "");

        var basicInfo = await _api.PostAsync("CheckStatusOfCardAndReadBasicInfo");
        // saveToDisk travels as a request header, not in the body.
        var download = await _api.PostAsync("DownloadAllFromCard", null, ("saveToDisk", "false"));

        Assert.Equal(HttpStatusCode.OK, basicInfo.StatusCode);
        Assert.Equal("01", (await WebApiFactory.JsonOf(basicInfo)).GetProperty("typeOfTachographCard").GetString());
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        var dddContent = (await WebApiFactory.JsonOf(download)).GetProperty("dddFileContent").GetString();
        // The returned dddFileContent is base64. It must hold the same non-empty blocks as the
        // card file.
        Assert.Equal(CardReaderTests.Blocks(TestPaths.DriverCard), new DddFileHandler().ReadRawData(null, dddContent));
    }

    [Fact]
    public async Task WrongToken_Gives511InvalidToken()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "api/SmartCardWebApi/ParseCardDddFile")
        {
            Content = JsonContent.Create(new { FilePathWithName = TestPaths.DriverCard })
        };
        // This value was never issued by GenerateToken. It goes straight to a client, skipping
        // PostAsync so no valid token is fetched.
        request.Headers.Add("token", Convert.ToBase64String(new byte[256]));

        var response = await _api.CreateClient().SendAsync(request);

        // The API answers an invalid token with status 511, not 401.
        Assert.Equal((HttpStatusCode)511, response.StatusCode);
        Assert.Equal("AUTH_INVALID_TOKEN", (await WebApiFactory.JsonOf(response)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task GenerateToken_OutsideDevelopment_HandsOutNoToken()
    {
        // WithWebHostBuilder builds a separate host in the Production environment, leaving the
        // shared Development host as it is.
        var client = _api.WithWebHostBuilder(builder => builder.UseEnvironment("Production")).CreateClient();

        // In Production, GenerateToken is not served at all and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/SmartCardWebApi/GenerateToken")).StatusCode);
    }

    [Fact]
    public async Task Swagger_InDevelopment_ServesTheUiAndTheDocument()
    {
        var client = _api.CreateClient();

        // WebApplicationFactory runs the host in the Development environment by default, which is
        // where Swagger is served.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("swagger/index.html")).StatusCode);
        Assert.Contains("ParseVuDddFile", await client.GetStringAsync("swagger/v1/swagger.json"));
    }
}
