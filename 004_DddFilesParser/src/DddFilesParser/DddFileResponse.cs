/*
 * Three string properties carrying a file name, a MIME type and content.
 */
using DddFilesParser;

namespace DddFilesParser
{
    public class DddFileResponse
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string Content { get; set; }
    }
}
