namespace SmartCard.Core.Models
{
    /// <summary>
    /// Represents an error response structure for API endpoints
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Error code identifier (e.g., "READER_INIT_FAILED")
        /// </summary>
        public string ErrorCode { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable error message
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Optional additional error details
        /// </summary>
        public object? Details { get; set; }

        /// <summary>
        /// Creates a JSON error response string
        /// </summary>
        public static string CreateResponse(string errorCode, string message, object? details = null)
        {
            var response = new ErrorResponse
            {
                ErrorCode = errorCode,
                Message = message,
                Details = details
            };

            return System.Text.Json.JsonSerializer.Serialize(response);
        }
    }
}
