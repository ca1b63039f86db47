using Microsoft.AspNetCore.Mvc;
using RSAEncryptionUtilities;
using Serilog;
using SmartCard.Core.Models;
using SmartCard.Core.Services;
using System.Globalization;
using System.Web;

namespace SmartCardWebAPI.Controllers
{
    /// <summary>
    /// Smart Card Web API Controller
    /// Provides REST endpoints for reading driver cards
    /// All endpoints require RSA token authentication (except when disabled in configuration)
    /// </summary>
    /// <remarks>
    /// Authentication Flow:
    /// 1. Client calls GenerateToken to create encrypted token (development only; elsewhere the client makes it)
    /// 2. Token contains: opportunityid (GUID) + currenttime
    /// 3. Client passes token in 'token' header for subsequent requests
    /// 4. Server validates token using RSA decryption
    /// 5. Set RSA:bypassTokenValidation=1 in config to skip validation (development only)
    /// 
    /// PIN Handling:
    /// - Driver cards require a user PIN code to read secure data
    /// - Client passes PIN in 'userPinCode' header
    /// - PIN is passed as-is to the service layer
    /// 
    /// Error Handling:
    /// - All errors return structured ErrorResponse with:
    ///   * ErrorCode: Machine-readable error identifier (e.g., "AUTH_INVALID_PIN")
    ///   * Message: Human-readable error description
    ///   * Details: Optional additional context
    /// - HTTP 511 (Network Authentication Required) used for invalid token errors (RFC 6585)
    /// 
    /// Key Endpoints:
    /// - DownloadAllFromCard: Download driver card data + driver activities
    /// - CheckStatusOfCardAndReadBasicInfo: Quick card status check + basic info
    /// - ParseCardDddFile / ParseVuDddFile: Decode a card or vehicle unit DDD file (path or Base64)
    /// </remarks>
    [Route("api/[controller]")]
    [ApiController]
    public class SmartCardWebApiController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly Serilog.ILogger _logger;
        private readonly bool _bypassTokenValidation;
        private readonly SmartCardService _smartCardService;
        private readonly VUDddService _vuDddService;

        /// <summary>
        /// Initializes a new instance of the SmartCardWebApiController
        /// </summary>
        /// <param name="pConfiguration">Application configuration containing RSA key paths and other settings</param>
        /// <param name="pLogger">Serilog logger instance for logging operations</param>
        /// <param name="smartCardService">Service layer for smart card operations</param>
        /// <param name="vuDddService">Service layer for VUD/DDD processing</param>
        public SmartCardWebApiController(IConfiguration pConfiguration, Serilog.ILogger pLogger,
            SmartCardService smartCardService, VUDddService vuDddService)
        {
            _configuration = pConfiguration;
            _logger = pLogger;
            _bypassTokenValidation = _configuration.GetValue<string>("RSA:bypassTokenValidation") == "1";
            _smartCardService = smartCardService;
            _vuDddService = vuDddService;
        }

        /// <summary>
        /// Generates an encrypted RSA token for API authentication
        /// </summary>
        /// <returns>HTTP 200 OK with encrypted token string</returns>
        /// <remarks>
        /// Token format (before encryption): "opportunityid={GUID}&amp;currenttime={yyyy-MM-dd HH:mm:ss}"
        /// Token is encrypted using the public key
        /// Client must pass this token in subsequent API requests via 'token' header
        /// Handed out only in development, as this endpoint asks for no credentials; elsewhere it gives 404
        /// and the client makes the token itself with the public key, as the key tool does
        /// </remarks>
        [HttpGet("GenerateToken")]
        public IActionResult GenerateToken([FromServices] IWebHostEnvironment environment)
        {
            if (!environment.IsDevelopment())
                return NotFound();

            return Ok(GenerateToken());
        }

        /// <summary>
        /// Resolves a key path - if relative, makes it relative to app directory
        /// </summary>
        /// <param name="path">Path that may be relative or absolute</param>
        /// <returns>Absolute path or original if already absolute</returns>
        /// <remarks>
        /// This handles both:
        /// - Relative paths: appsettings has "KeyRSA/public.pem" → resolved to app directory
        /// - Absolute paths: appsettings has full path → used as-is
        /// </remarks>
        private static string ResolveKeyPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            if (!Path.IsPathRooted(path))
                return Path.Combine(AppContext.BaseDirectory, path);

            return path;
        }

        /// <summary>
        /// Generates RSA-encrypted authentication token
        /// </summary>
        /// <returns>Encrypted token string containing opportunity ID and current timestamp</returns>
        /// <exception cref="InvalidOperationException">Thrown if RSA key path configuration is missing</exception>
        /// <remarks>
        /// Token content format: "opportunityid={GUID}&amp;currenttime={yyyy-MM-dd HH:mm:ss}"
        /// Uses RSA public/private key pair for encryption
        /// Key paths can be relative (to app directory) or absolute
        /// </remarks>
        private string GenerateToken()
        {
            var opportunityid = Guid.NewGuid();

            RSAEncryptionManager rsaEncryptionManager = new RSAEncryptionManager();

            var publicKeyPath = _configuration["RSA:PublicKeyPath"];
            var privateKeyPath = _configuration["RSA:PrivateKeyPath"];
            if (String.IsNullOrWhiteSpace(publicKeyPath) || String.IsNullOrWhiteSpace(privateKeyPath))
                throw new InvalidOperationException("RSA key path configuration is missing");

            rsaEncryptionManager.readKeys(ResolveKeyPath(publicKeyPath), ResolveKeyPath(privateKeyPath));

            string currenttime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string content = $"opportunityid={opportunityid:D}&currenttime={currenttime}";

            return rsaEncryptionManager.encryptWithPublicKey(content);
        }

        /// <summary>
        /// Validates RSA authentication token from client request
        /// </summary>
        /// <param name="token">Encrypted token from HTTP header 'token'</param>
        /// <exception cref="Exception">Thrown if token is null, invalid, expired, or cannot be decrypted</exception>
        /// <remarks>
        /// Validation steps:
        /// 1. Check if validation is bypassed in configuration (RSA:bypassTokenValidation=1)
        /// 2. Verify token is not null or empty
        /// 3. Decrypt token using private key
        /// 4. Parse decrypted content for opportunityid and currenttime
        /// 5. Validate that opportunityid is a parseable Guid
        /// 6. Validate that currenttime parses with the expected format
        /// 7. Optionally enforce token age (RSA:TokenMaxAgeMinutes, default 10)
        /// 
        /// For production, ensure:
        /// - RSA:bypassTokenValidation is NOT set to 1
        /// - Public/private keys are properly configured
        /// </remarks>
        private void checkRSAToken(string token)
        {
            if (_bypassTokenValidation)
            {
                _logger.Warning("checkRSAToken :_bypassTokenValidation=TRUE");
                return;
            }

            if (String.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Token is missing");

            RSAEncryptionManager rsaEncryptionManager = new RSAEncryptionManager();

            var publicKeyPath = _configuration["RSA:PublicKeyPath"];
            var privateKeyPath = _configuration["RSA:PrivateKeyPath"];
            if (publicKeyPath == null || privateKeyPath == null)
            {
                _logger.Error("checkRSAToken :publicKeyPath == null || privateKeyPath == null");
                throw new InvalidOperationException("RSA key path configuration is missing");
            }

            rsaEncryptionManager.readKeys(ResolveKeyPath(publicKeyPath), ResolveKeyPath(privateKeyPath));

            string rsaTokenDecrypted = rsaEncryptionManager.decryptWithPrivateKey(token);
            var queryParameters = HttpUtility.ParseQueryString(rsaTokenDecrypted);
            string? strOpportunityid = queryParameters["opportunityid"];
            string? strCurrenttime = queryParameters["currenttime"];

            if (!Guid.TryParse(strOpportunityid, out _))
            {
                _logger.Error("checkRSAToken: token content is missing a valid opportunityid");
                throw new InvalidOperationException("Token content is invalid");
            }

            if (!DateTime.TryParseExact(strCurrenttime, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime clientTime))
            {
                _logger.Error("checkRSAToken: token content is missing a valid currenttime");
                throw new InvalidOperationException("Token content is invalid");
            }

            // Enforce token age if configured (default: 10 minutes)
            int maxAgeMinutes = _configuration.GetValue<int>("RSA:TokenMaxAgeMinutes", 10);
            if (maxAgeMinutes > 0)
            {
                var age = DateTime.Now - clientTime;
                if (age > TimeSpan.FromMinutes(maxAgeMinutes) || age < TimeSpan.FromMinutes(-5))
                {
                    _logger.Error($"checkRSAToken: token expired or clock-skewed (age={age})");
                    throw new InvalidOperationException("Token has expired");
                }
            }
        }

        /// <summary>
        /// Downloads driver card data
        /// </summary>
        /// <param name="token">RSA authentication token from 'token' header</param>
        /// <param name="userPinCode">User PIN code from 'userPinCode' header (required for driver cards)</param>
        /// <param name="saveToDisk">Save the downloaded file to disk? (default: true)</param>
        /// <returns>HTTP 200 OK with the service result, or error status</returns>
        /// <remarks>
        /// Prerequisites:
        /// - Card reader connected and initialized
        /// - Driver card inserted in reader
        /// - Correct PIN code provided
        /// 
        /// Error Responses:
        /// - ErrorCode "AUTH_INVALID_PIN_WITH_COUNTER": Wrong PIN (shows remaining attempts)
        /// - ErrorCode "AUTH_MISSING_PIN": No PIN provided
        /// - ErrorCode "AUTH_INVALID_PIN": Wrong PIN
        /// - ErrorCode "READER_CONNECT_FAILED": Cannot connect to reader
        /// </remarks>
        [HttpPost("DownloadAllFromCard")]
        [ProducesResponseType(typeof(object), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult DownloadAllFromCard(
            [FromHeader] string token,
            [FromHeader] string? userPinCode = null,
            [FromHeader] bool saveToDisk = true)
        {
            _logger.Information("SmartCardWebApiController.DownloadAllFromCard: Starting...");

            try { checkRSAToken(token); }
            catch (Exception ex)
            {
                var correlationId = Guid.NewGuid().ToString("N");
                _logger.Error(ex, "DownloadAllFromCard: token validation failed. CorrelationId={CorrelationId}", correlationId);
                return StatusCode(511, new ErrorResponse { ErrorCode = "AUTH_INVALID_TOKEN", Message = "Invalid security token", Details = new { CorrelationId = correlationId } });
            }

            var (success, result, error) = _smartCardService.DownloadAllFromCard(userPinCode, saveToDisk);

            if (!success)
            {
                var statusCode = error.ErrorCode switch
                {
                    "READER_001" => 500,
                    "READER_CONNECT_FAILED" => 500,
                    "AUTH_MISSING_PIN" => 403,
                    "AUTH_INVALID_PIN" => 403,
                    "AUTH_INVALID_PIN_WITH_COUNTER" => 403,
                    _ => 500
                };
                return StatusCode(statusCode, error);
            }

            _logger.Information("SmartCardWebApiController.DownloadAllFromCard: Completed successfully");
            return Ok(result);
        }

        /// <summary>
        /// Checks smart card status and reads basic cardholder information
        /// </summary>
        /// <param name="token">RSA authentication token from 'token' header</param>
        /// <param name="userPinCode">User PIN code from 'userPinCode' header (required for driver cards)</param>
        /// <returns>HTTP 200 OK with JSON response containing card information, or error status</returns>
        /// <remarks>
        /// Use this endpoint for:
        /// - UI status indicators
        /// - Verifying correct card/PIN before download
        /// - Checking reader connectivity
        /// 
        /// Error Responses:
        /// - ErrorCode "AUTH_INVALID_PIN_WITH_COUNTER": Wrong PIN (shows remaining attempts)
        /// - ErrorCode "AUTH_MISSING_PIN": No PIN provided for driver card
        /// - ErrorCode "AUTH_INVALID_PIN": Wrong PIN
        /// - ErrorCode "READER_CONNECT_FAILED": Cannot connect to reader (HTTP 503)
        /// - ErrorCode "CARD_READ_FAILED": Card inserted but cannot read data
        /// - ErrorCode "CARD_TYPE_INVALID": Card type is not supported
        /// </remarks>
        [HttpPost("CheckStatusOfCardAndReadBasicInfo")]
        [ProducesResponseType(typeof(object), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult CheckStatusOfCardAndReadBasicInfo(
            [FromHeader] string token,
            [FromHeader] string? userPinCode = null)
        {
            _logger.Information("SmartCardWebApiController.CheckStatusOfCardAndReadBasicInfo: Starting...");

            try { checkRSAToken(token); }
            catch (Exception ex)
            {
                var correlationId = Guid.NewGuid().ToString("N");
                _logger.Error(ex, "CheckStatusOfCardAndReadBasicInfo: token validation failed. CorrelationId={CorrelationId}", correlationId);
                return StatusCode(511, new ErrorResponse { ErrorCode = "AUTH_INVALID_TOKEN", Message = "Invalid security token", Details = new { CorrelationId = correlationId, Location = "CheckStatusOfCardAndReadBasicInfo" } });
            }

            var (success, cardInfo, error) = _smartCardService.CheckStatusOfCardAndReadBasicInfo(userPinCode);

            if (!success)
            {
                var statusCode = error.ErrorCode switch
                {
                    "READER_001" => 503,
                    "READER_CONNECT_FAILED" => 503,
                    "CARD_READ_FAILED" => 500,
                    "CARD_TYPE_INVALID" => 500,
                    "AUTH_MISSING_PIN" => 403,
                    "AUTH_INVALID_PIN" => 403,
                    "AUTH_INVALID_PIN_WITH_COUNTER" => 403,
                    _ => 500
                };
                return StatusCode(statusCode, error);
            }

            // Guard against a successful result without card data
            if (cardInfo == null)
            {
                return StatusCode(500, new ErrorResponse
                {
                    ErrorCode = "CARD_READ_FAILED",
                    Message = "Card data is null or invalid",
                    Details = new { Location = "CheckStatusOfCardAndReadBasicInfo" }
                });
            }

            _logger.Information("SmartCardWebApiController.CheckStatusOfCardAndReadBasicInfo: Completed successfully");
            return Ok(cardInfo);
        }

        /// <summary>
        /// Parses a card DDD file given by path or as Base64 content
        /// </summary>
        /// <param name="token">RSA authentication token from 'token' header</param>
        /// <param name="request">Path of the .ddd file or its Base64 encoded content (used instead of the path when given)</param>
        /// <returns>HTTP 200 OK with the decoded card data shaped by card type, or error status</returns>
        /// <remarks>
        /// Error Responses:
        /// - ErrorCode "FILE_READ_FAILED": File missing, not a .ddd file, bad Base64 or broken blocks (HTTP 400)
        /// - ErrorCode "PARSE_DATA_FAILED": No application identification (EF 0501) or undecodable data
        /// - ErrorCode "CARD_TYPE_INVALID": Card type is not supported
        /// </remarks>
        [HttpPost("ParseCardDddFile")]
        [ProducesResponseType(typeof(object), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult ParseCardDddFile([FromHeader] string token, [FromBody] CardDddRequest request)
        {
            _logger.Information("SmartCardWebApiController.ParseCardDddFile: Starting...");

            var tokenRejected = RejectInvalidToken(token, nameof(ParseCardDddFile));
            if (tokenRejected != null)
            {
                return tokenRejected;
            }

            var esmService = new ESMService();
            var (readSuccess, rawData, readError) = esmService.ReadDDDFile(request.FilePathWithName, request.Base64EncodedFileContent);
            if (!readSuccess)
            {
                return StatusCode(DddErrorStatusCode(readError), readError);
            }

            var (success, cardData, error) = esmService.ProcessDDDData(rawData);
            if (!success)
            {
                return StatusCode(DddErrorStatusCode(error), error);
            }

            _logger.Information("SmartCardWebApiController.ParseCardDddFile: Completed successfully");
            return Ok(cardData);
        }

        /// <summary>
        /// Parses a vehicle unit (VU) DDD file given by path or as Base64 content
        /// </summary>
        /// <param name="token">RSA authentication token from 'token' header</param>
        /// <param name="request">Path of the VU .ddd file or its Base64 encoded content (used instead of the path when given)</param>
        /// <returns>HTTP 200 OK with overview, activities, events and faults, detailed speed and technical data, or error status</returns>
        /// <remarks>
        /// Error Responses:
        /// - ErrorCode "FILE_READ_FAILED": File missing, bad Base64 or not a VU download (HTTP 400)
        /// - ErrorCode "PARSE_DATA_FAILED": VU data could not be decoded
        /// </remarks>
        [HttpPost("ParseVuDddFile")]
        [ProducesResponseType(typeof(object), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public IActionResult ParseVuDddFile([FromHeader] string token, [FromBody] VuDddRequest request)
        {
            _logger.Information("SmartCardWebApiController.ParseVuDddFile: Starting...");

            var tokenRejected = RejectInvalidToken(token, nameof(ParseVuDddFile));
            if (tokenRejected != null)
            {
                return tokenRejected;
            }

            var (success, vuData, error) = _vuDddService.ProcessVUDddFile(request.FilePathWithName, request.Base64EncodedFileContent);
            if (!success)
            {
                return StatusCode(DddErrorStatusCode(error), error);
            }

            _logger.Information("SmartCardWebApiController.ParseVuDddFile: Completed successfully");
            return Ok(vuData);
        }

        /// <summary>
        /// Checks the RSA token and gives the 511 AUTH_INVALID_TOKEN response when it fails, or null when it passes
        /// </summary>
        private IActionResult? RejectInvalidToken(string token, string location)
        {
            try { checkRSAToken(token); }
            catch (Exception ex)
            {
                var correlationId = Guid.NewGuid().ToString("N");
                _logger.Error(ex, location + ": token validation failed. CorrelationId={CorrelationId}", correlationId);
                return StatusCode(511, new ErrorResponse { ErrorCode = "AUTH_INVALID_TOKEN", Message = "Invalid security token", Details = new { CorrelationId = correlationId, Location = location } });
            }
            return null;
        }

        /// <summary>
        /// HTTP status for a DDD file error: the request's file or content is at fault for a read failure
        /// </summary>
        private static int DddErrorStatusCode(ErrorResponse error) => error.ErrorCode switch
        {
            "FILE_READ_FAILED" => 400,
            "PARSE_DATA_FAILED" => 500,
            "CARD_TYPE_INVALID" => 500,
            _ => 500
        };
    }
}
