namespace CsvForge.Engine.Csv;

public sealed record CsvDialect
{
    /// <summary>The value separator. A single byte: the engine works on the raw bytes of the file.</summary>
    public byte Delimiter { get; init; } = (byte)',';
    /// <summary>
    /// Like Delimiter, this is a single raw byte compared against the file's bytes.
    /// </summary>
    public byte Quote { get; init; } = (byte)'"';

    public bool HasHeader { get; init; } = true;
    /// <summary>
    /// Counted in lines above the header row, for metadata written before the table.
    /// </summary>
    public int SkipLines { get; init; }

    public SourceEncoding Encoding { get; init; } = SourceEncoding.Utf8;
    /// <summary>
    /// True when a byte order mark was found. The reader starts after it.
    /// </summary>
    public bool HasBom { get; init; }

    /// <summary>A lone CR (old Mac format) also ends a line.</summary>
    public bool LoneCrIsNewline { get; init; }

    /// <summary>Newline to use when writing: the one found in the source, CRLF otherwise.</summary>
    public string Newline { get; init; } = "\r\n";

    /// <summary>One field may not be larger than this. Guards against a file that is missing a closing quote, which would otherwise pull the whole rest of it into one cell.</summary>
    public int MaxFieldBytes { get; init; } = RowReader.DefaultFieldLimit;

    /// <summary>
    /// Comma, double quote, UTF-8 and a header row. Opening a file replaces any of these that are
    /// detected.
    /// </summary>
    public static CsvDialect Default { get; } = new();

    public static string DelimiterName(byte d) => d switch
    {
        (byte)',' => "comma",
        (byte)';' => "semicolon",
        (byte)'\t' => "tab",
        (byte)'|' => "pipe",
        _ => ((char)d).ToString()
    };
}

public sealed record OpenOptions
{
    /// <summary>null means detect it.</summary>
    public byte? Delimiter { get; init; }
    /// <summary>
    /// null means detect it. A value given here overrides the detected byte order mark.
    /// </summary>
    public SourceEncoding? Encoding { get; init; }
    /// <summary>
    /// null means guess from the first row. A converted fixed-width file always has a header.
    /// </summary>
    public bool? HasHeader { get; init; }
    public int SkipLines { get; init; }

    /// <summary>For .txt reports: a layout such as "1-8,12-30"; "auto" means detect the columns.</summary>
    public string? FixedWidth { get; init; }

    /// <summary>For .xlsx files: the sheet to open. null means the first one.</summary>
    public string? Sheet { get; init; }

    public static OpenOptions Auto { get; } = new();
}

/// <summary>
///  <para>Text encoding of written output.</para>
/// </summary>
public enum OutputEncoding { Utf8, Utf8Bom, Windows1252, Utf16Le }

/// <summary>
///  <para>Text encoding of the source data.</para>
/// </summary>
public enum SourceEncoding { Utf8, Utf16Le, Utf16Be, Windows1252 }

/// <summary>
///  <para>Layout of the source data.</para>
/// </summary>
public enum SourceKind { Delimited, FixedWidth, Excel }
