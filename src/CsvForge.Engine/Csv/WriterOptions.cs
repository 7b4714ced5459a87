using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace CsvForge.Engine.Csv;

public sealed record WriterOptions
{
    public byte Delimiter { get; init; } = (byte)',';
    public byte Quote     { get; init; } = (byte)'"';
    public string Newline { get; init; } = "\r\n";

    /// <summary>The default is UTF-8 with a signature: that is what Windows, Excel and VBA treat as the
    /// encoding of a file.</summary>
    public OutputEncoding Encoding { get; init; } = OutputEncoding.Utf8Bom;

    /// <summary>
    /// Keeps the source's delimiter, quote and newline; a Windows-1252 source stays Windows-1252,
    /// and otherwise a BOM is written only when the source had one.
    /// </summary>
    public static WriterOptions LikeSource(CsvDialect d) => new()
    { Delimiter = d.Delimiter, Quote = d.Quote, Newline = d.Newline, Encoding = d.Encoding is SourceEncoding.Windows1252 ? OutputEncoding.Windows1252 : d.HasBom ? OutputEncoding.Utf8Bom : OutputEncoding.Utf8 };
}
