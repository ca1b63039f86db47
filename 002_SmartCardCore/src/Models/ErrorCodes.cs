/*
 * Holds the string codes that are put into ErrorResponse.ErrorCode, so callers can tell failures
 * apart by code and not by message text. The VU DDD service reports read failures as
 * FILE_READ_FAILED and parse failures as PARSE_DATA_FAILED.
 */
namespace SmartCard.Core.Models;

public static class ErrorCodes
{
    public const string UNEXPECTED_ERROR = "UNEXPECTED_ERROR";
    
    // Authentication errors
    public const string AUTH_INVALID_TOKEN = "AUTH_INVALID_TOKEN";
    public const string AUTH_INVALID_PIN = "AUTH_INVALID_PIN";
    public const string AUTH_INVALID_PIN_WITH_COUNTER = "AUTH_INVALID_PIN_WITH_COUNTER";
    public const string AUTH_MISSING_PIN = "AUTH_MISSING_PIN";

    // Reader connection errors
    public const string READER_INIT_FAILED = "READER_001";
    public const string READER_CONNECT_FAILED = "READER_CONNECT_FAILED";

    // Card read errors
    public const string CARD_READ_FAILED = "CARD_READ_FAILED";
    public const string CARD_TYPE_INVALID = "CARD_TYPE_INVALID";
    public const string CARD_FILE_EMPTY = "CARD_FILE_EMPTY";
    public const string CARD_SIGNATURE_FAILED = "CARD_SIGNATURE_FAILED";
    public const string CARD_FILE_NOT_FOUND = "CARD_FILE_NOT_FOUND";

    // File errors
    public const string FILE_READ_FAILED = "FILE_READ_FAILED";
    public const string FILE_NOT_FOUND = "FILE_NOT_FOUND";
    public const string BASE64_DECODE_FAILED = "BASE64_DECODE_FAILED";
    public const string BASE64_INVALID_FORMAT = "BASE64_INVALID_FORMAT";

    /// <summary>
    /// The VU DDD service returns this when its input is null or empty, when the overview section
    /// cannot be parsed, or when parsing throws.
    /// </summary>
    public const string PARSE_DATA_FAILED = "PARSE_DATA_FAILED";
}
