namespace Sybevel.App.ViewModels;

/// <summary>The kind of file, in the words a person uses for it.</summary>
public static class FileTypes
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "PDF document",
        [".docx"] = "Word document",
        [".doc"] = "Word document",
        [".xlsx"] = "Excel workbook",
        [".pptx"] = "PowerPoint presentation",
        [".md"] = "Markdown file",
        [".markdown"] = "Markdown file",
        [".txt"] = "Text file",
        [".csv"] = "CSV file",
        [".jpg"] = "JPEG image",
        [".jpeg"] = "JPEG image",
        [".png"] = "PNG image",
        [".tif"] = "TIFF image",
        [".tiff"] = "TIFF image",
    };

    /// <summary>"Word document" for ".docx"; an unknown extension reads "XYZ file", none "File".</summary>
    public static string TypeName(string extension)
    {
        if (Names.TryGetValue(extension, out var name)) return name;
        var bare = extension.TrimStart('.');
        return bare.Length > 0 ? bare.ToUpperInvariant() + " file" : "File";
    }
}
