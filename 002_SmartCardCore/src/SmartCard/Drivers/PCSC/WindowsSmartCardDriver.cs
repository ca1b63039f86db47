/*
 * The ISmartCardDriver the web API injects. Initialize, Connect, Disconnect and SendApdu go
 * straight to the PcscSmartCardDriver session; the rest is built on SendApdu from the tachograph
 * card commands. ReadFile selects a file (SELECT MF then SELECT EF for 00xx files, SELECT DF
 * Tachograph then SELECT EF for the others), reads it whole with READ BINARY and, when asked, gets
 * its signature with PERFORM HASH OF FILE and PSO COMPUTE DIGITAL SIGNATURE. VerifyPin sends
 * VERIFY, CheckCardStatus reads the card type from EF 0501 in a session of its own, and
 * GetDddFilesPath returns the SmartCard:DddFilesPath setting. Data and signatures come back as
 * compact uppercase hex, failures as ErrorResponse with the ErrorCodes constants.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SmartCard.Core.Drivers;
using SmartCard.Core.Models;

namespace SmartCard.Drivers.PCSC;

public class WindowsSmartCardDriver : ISmartCardDriver
{
    /// <summary>
    /// Setting naming the folder that downloaded .ddd files are saved in.
    /// </summary>
    private const string DddFilesPathSetting = "SmartCard:DddFilesPath";

    /// <summary>
    /// Bytes asked for by each READ BINARY.
    /// </summary>
    private const byte ReadChunkLength = 0xFF;

    private const string SwOk = "SW: 9000";
    private const string SwEndOfFileReached = "SW: 6282";
    private const string SwWrongOffset = "SW: 6B00";

    private static readonly byte[] SelectMf = [0x00, 0xA4, 0x00, 0x0C, 0x02, 0x3F, 0x00];
    private static readonly byte[] SelectDfTachograph = [0x00, 0xA4, 0x04, 0x0C, 0x06, 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F];
    private static readonly byte[] PerformHashOfFile = [0x80, 0x2A, 0x90, 0x00];
    private static readonly byte[] ComputeDigitalSignature = [0x00, 0x2A, 0x9E, 0x9A, 0x80];

    private readonly PcscSmartCardDriver _pcscDriver;
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;

    public WindowsSmartCardDriver(PcscSmartCardDriver pcscDriver, ILogger logger, IConfiguration configuration)
    {
        _pcscDriver = pcscDriver ?? throw new ArgumentNullException(nameof(pcscDriver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public bool Initialize() => _pcscDriver.Initialize();

    public bool Connect(out int returnCode) => _pcscDriver.Connect(out returnCode);

    public void Disconnect() => _pcscDriver.Disconnect();

    public bool SendApdu(byte[] command, out string response, out string statusWords) =>
        _pcscDriver.SendApdu(command, out response, out statusWords);

    /// <summary>
    /// Runs a whole session of its own: Initialize, Connect, read EF 0501 and Disconnect. The card
    /// type is the first two hex characters of 0501, e.g. "01" for a driver card.
    /// </summary>
    public (bool success, string? cardType, ErrorResponse? error) CheckCardStatus()
    {
        if (!Initialize())
        {
            return (false, null, new ErrorResponse
            {
                ErrorCode = ErrorCodes.READER_INIT_FAILED,
                Message = "Failed to initialize the smart card reader",
                Details = new { Location = nameof(CheckCardStatus) }
            });
        }

        try
        {
            if (!Connect(out int returnCode))
            {
                return (false, null, new ErrorResponse
                {
                    ErrorCode = ErrorCodes.READER_CONNECT_FAILED,
                    Message = "Failed to connect to the smart card reader",
                    Details = new { ReaderReturnCode = returnCode, Location = nameof(CheckCardStatus) }
                });
            }

            var (success, data, _, error) = ReadFile(0x05, 0x01, verifySignature: false);
            if (!success)
            {
                return (false, null, error);
            }

            string cardType = data.Substring(0, 2);
            _logger.LogInformation("WindowsSmartCardDriver.CheckCardStatus: Card type {cardType}", cardType);
            return (true, cardType, null);
        }
        finally
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Selects the file and reads it in READ BINARY chunks until the card answers 6282 (fewer bytes
    /// left than asked), 6B00 (offset past the end) or a short chunk. With verifySignature the
    /// signature comes from PERFORM HASH OF FILE and PSO COMPUTE DIGITAL SIGNATURE; a card that
    /// gives none (6985 or any other non-9000) leaves it null and the read still succeeds.
    /// </summary>
    public (bool success, string? data, string? digitalSignature, ErrorResponse? error) ReadFile(byte fileIdHigh, byte fileIdLow, bool verifySignature = true)
    {
        string fileId = $"0x{fileIdHigh:X2}{fileIdLow:X2}";
        byte[] selectEf = [0x00, 0xA4, 0x02, 0x0C, 0x02, fileIdHigh, fileIdLow];

        // Files 0002 and 0005 sit under the MF, all others under DF Tachograph.
        foreach (var select in new[] { fileIdHigh == 0x00 ? SelectMf : SelectDfTachograph, selectEf })
        {
            if (!SendApdu(select, out string selectResponse, out string selectSw))
            {
                return (false, null, null, ReadError(ErrorCodes.CARD_READ_FAILED, $"Failed to send SELECT for file {fileId}", fileId, selectResponse));
            }
            if (selectSw != SwOk)
            {
                _logger.LogWarning("WindowsSmartCardDriver.ReadFile: SELECT for file {fileId} refused with {sw}", fileId, selectSw);
                return (false, null, null, ReadError(ErrorCodes.CARD_FILE_NOT_FOUND, $"File {fileId} not found on the card", fileId, selectSw));
            }
        }

        var data = new StringBuilder();
        int offset = 0;
        while (true)
        {
            byte[] readBinary = [0x00, 0xB0, (byte)((offset >> 8) & 0x7F), (byte)(offset & 0xFF), ReadChunkLength];
            if (!SendApdu(readBinary, out string response, out string sw))
            {
                return (false, null, null, ReadError(ErrorCodes.CARD_READ_FAILED, $"Failed to read file {fileId}", fileId, response));
            }

            // Offset past the end: the previous chunk ended exactly at the end of the file.
            if (sw == SwWrongOffset)
            {
                break;
            }
            if (sw != SwOk && sw != SwEndOfFileReached)
            {
                return (false, null, null, ReadError(ErrorCodes.CARD_READ_FAILED, $"Failed to read file {fileId}", fileId, sw));
            }

            // A reply without data carries only its status word in response.
            string chunk = response.StartsWith("SW:") ? string.Empty : response.Replace("-", "");
            data.Append(chunk);
            offset += chunk.Length / 2;

            if (sw == SwEndOfFileReached || chunk.Length / 2 < ReadChunkLength)
            {
                break;
            }
        }

        if (data.Length == 0)
        {
            return (false, null, null, ReadError(ErrorCodes.CARD_FILE_EMPTY, $"File {fileId} is empty", fileId, null));
        }

        _logger.LogInformation("WindowsSmartCardDriver.ReadFile: Read {count} bytes from file {fileId}", offset, fileId);

        string? signature = verifySignature ? ReadSignature(fileId) : null;
        return (true, data.ToString(), signature, null);
    }

    /// <summary>
    /// Signature of the selected file, or null when the card gives none.
    /// </summary>
    private string? ReadSignature(string fileId)
    {
        if (!SendApdu(PerformHashOfFile, out _, out string hashSw) || hashSw != SwOk)
        {
            _logger.LogWarning("WindowsSmartCardDriver.ReadFile: No hash for file {fileId} ({sw})", fileId, hashSw);
            return null;
        }

        if (!SendApdu(ComputeDigitalSignature, out string response, out string signatureSw) || signatureSw != SwOk || response.StartsWith("SW:"))
        {
            _logger.LogWarning("WindowsSmartCardDriver.ReadFile: No signature for file {fileId} ({sw})", fileId, signatureSw);
            return null;
        }

        return response.Replace("-", "");
    }

    /// <summary>
    /// Sends VERIFY with the PIN as ASCII, padded with FF to eight bytes. On refusal the error's
    /// Details is the status text, e.g. "SW: 63C2" with two tries left.
    /// </summary>
    public (bool Success, string? Sw, ErrorResponse? Error) VerifyPin(string pinCode)
    {
        byte[] verify = [0x00, 0x20, 0x00, 0x00, 0x08, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
        Encoding.ASCII.GetBytes(pinCode, 0, Math.Min(pinCode.Length, 8), verify, 5);

        if (!SendApdu(verify, out string response, out string sw))
        {
            return (false, null, new ErrorResponse
            {
                ErrorCode = ErrorCodes.CARD_READ_FAILED,
                Message = "Failed to send VERIFY to the card",
                Details = response
            });
        }

        if (sw != SwOk)
        {
            _logger.LogWarning("WindowsSmartCardDriver.VerifyPin: PIN refused with {sw}", sw);
            return (false, sw, new ErrorResponse
            {
                ErrorCode = ErrorCodes.AUTH_INVALID_PIN,
                Message = "PIN verification failed",
                Details = sw
            });
        }

        _logger.LogInformation("WindowsSmartCardDriver.VerifyPin: PIN verified");
        return (true, sw, null);
    }

    /// <summary>
    /// The SmartCard:DddFilesPath setting, or an empty string when it is not set.
    /// </summary>
    public string GetDddFilesPath() => _configuration[DddFilesPathSetting] ?? string.Empty;

    private static ErrorResponse ReadError(string errorCode, string message, string fileId, string? statusWords) => new()
    {
        ErrorCode = errorCode,
        Message = message,
        Details = new { FileId = fileId, StatusWords = statusWords, Location = nameof(ReadFile) }
    };
}
