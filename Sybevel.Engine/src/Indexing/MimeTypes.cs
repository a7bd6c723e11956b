/*
 * MIME type strings shared by the parsers and the resolver; XlsxParser matches on Xlsx and stamps
 * it on its parsed document.
 */
namespace Sybevel.Engine.Indexing;

public static class MimeTypes
{
    /// <summary>
    /// Matching uses string equality, which is ordinal and case-sensitive, so a resolver must
    /// return these exact spellings.
    /// </summary>
    public const string Pdf = "application/pdf";
    public const string Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public const string Doc = "application/msword";
    public const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const string Pptx = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
    public const string Markdown = "text/markdown";
    public const string PlainText = "text/plain";
    public const string Csv = "text/csv";
    /// <summary>
    /// Image types, read by <see cref="ImageParser"/>.
    /// </summary>
    public const string Jpeg = "image/jpeg";
    /// <summary>
    /// Png and Tiff are image types alongside Jpeg.
    /// </summary>
    public const string Png = "image/png";
    public const string Tiff = "image/tiff";
}
