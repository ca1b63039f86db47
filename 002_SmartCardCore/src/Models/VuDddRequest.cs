using System.Linq;
using System.ComponentModel.DataAnnotations;

namespace SmartCard.Core.Models;

/// <summary>
/// Request model for VU DDD parser endpoints
/// </summary>
public class VuDddRequest
{
    /// <summary>
    /// Path to the VU DDD file (required)
    /// </summary>
    public string? FilePathWithName { get; set; }

    /// <summary>
    /// Optional Base64 encoded file content. If provided, file will be decoded from this content instead of reading from file path
    /// </summary>
    public string? Base64EncodedFileContent { get; set; }
}
