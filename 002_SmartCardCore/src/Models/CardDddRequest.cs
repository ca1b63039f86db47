using System.ComponentModel.DataAnnotations;

namespace SmartCard.Core.Models;

/// <summary>
/// Request model for CardDDD endpoints
/// </summary>
public class CardDddRequest
{
    public string? FilePathWithName { get; set; }
    public string? Base64EncodedFileContent { get; set; }
}
