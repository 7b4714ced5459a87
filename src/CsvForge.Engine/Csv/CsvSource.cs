using System.Text;
using CsvForge.Engine;
using CsvForge.Engine.Xlsx;

namespace CsvForge.Engine.Csv;

/// <summary>
/// An opened file and the structure found in it.
/// Opening is cheap: the file is inspected, not parsed.
/// </summary>
public sealed class CsvSource : IDisposable
{
    public string Path { get; }
    public string DisplayName => System.IO.Path.GetFileName(Path);

    /// <summary>The file the reader works on: the original, or a converted copy of it.</summary>
    public string ReadPath { get; private set; }
    public long DataStartOffset { get; private set; }
    public long ReadLength { get; private set; }

    public CsvDialect Dialect { get; private set; } = CsvDialect.Default;
    /// <summary>When the file has no header row, columns are called Column 1, Column 2...</summary>
    public string[] Header { get; private set; } = Array.Empty<string>();
    public RowIndex? Index { get; private set; }

    /// <summary>How the file was encoded before it was converted to UTF-8.</summary>
    public SourceEncoding OriginalEncoding { get; private set; }

    private string? _tempFile;

    public SourceKind Kind { get; private set; }

    /// <summary>Which sheet an .xlsx was read from, for the tab label.</summary>
    public string? SheetName { get; private set; }

    /// <summary>The layout used to read a .txt report, kept so it can be shown how it was read.</summary>
    public string? FixedWidthText { get; private set; }

    private long _estimate = -1;

    private CsvSource(string path) => (Path, ReadPath) = (path, path);

    public static CsvSource Open(string path, OpenOptions? options = null, string? tempFolder = null,
                                 IProgress<JobProgress>? progress = null, CancellationToken ct = default)
    {
        options ??= OpenOptions.Auto;
        CsvSource source = new(System.IO.Path.GetFullPath(path));
        try { source.Init(options, tempFolder, progress, ct); }
        catch { source.Dispose(); throw; }

        return source;
    }

    private void Init(OpenOptions o, string? tempFolder, IProgress<JobProgress>? progress, CancellationToken ct)
    {
        // An Excel workbook or a fixed width report is converted to CSV first, and everything below runs over the result. The original is untouched.
        o = PrepareConverted(o, tempFolder, progress, ct);
        if (_tempFile is not null) ReadPath = _tempFile;

        // Read up to 4 MiB, but never more than the file holds.
        byte[] buffer;
        int n;
        long fileLen;
        using (FileStream fs = OpenRead(ReadPath))
        {
            fileLen = fs.Length;
            // The buffer length is capped at 4 MiB (4 << 20), so the cast to int cannot overflow
            // even for a multi-gigabyte file.
            buffer = new byte[(int)Math.Min(fileLen, 4 << 20)];
            n = fs.Read(buffer, 0, buffer.Length);
        }

        // wholeFile tells the sniffer that it sees every byte, so a short file is not judged on a
        // truncated sample.
        var (enc, bom) = Sniffer.DetectEncoding(buffer.AsSpan(0, n), wholeFile: n == fileLen);
        SourceEncoding encoding = o.Encoding ?? enc;
        // The user's choice is where the bytes actually start: they may have said the source was
        // Latin-1 while claiming a UTF-8 BOM that is not really there.
        if (o.Encoding.HasValue && o.Encoding.Value != enc)
            bom = BomFor(encoding, buffer.AsSpan(0, n));
        OriginalEncoding = encoding;
        bool hasBom = bom > 0;

        // Refuse a file that is plainly not text before spending time opening it.
        if (o.Encoding is null && (encoding is SourceEncoding.Utf8 or SourceEncoding.Windows1252)
            && buffer.AsSpan(0, Math.Min(n, 1 << 16)).Contains((byte)0))
            throw new CsvFormatException($"\"{DisplayName}\" does not look like a text file (it contains binary data). CsvForge opens CSV, TSV and other delimited text files.");

        long dataStart = bom;
        if (encoding is SourceEncoding.Utf16Le or SourceEncoding.Utf16Be)
        {
            // The UTF-16 copy replaces ReadPath. Because its BOM is stripped, data starts at
            // offset 0 and the sample is reread from the converted bytes.
            ReadPath = Transcode(Path, encoding, bom, tempFolder, progress, ct);
            _tempFile = ReadPath;
            encoding = SourceEncoding.Utf8;
            dataStart = 0;
            using FileStream fs = OpenRead(ReadPath);
            buffer = new byte[(int)Math.Min(fs.Length, 4 << 20)];
            n = fs.Read(buffer, 0, buffer.Length);
            fileLen = fs.Length;
        }

        ReadLength = new FileInfo(ReadPath).Length;

        // --skip-lines: metadata above the table.
        int skip = Math.Max(0, o.SkipLines);
        // The skip loop counts only LF. With CR-only line endings, one skip can consume the whole
        // sample.
        int b = (int)Math.Min(dataStart, n);
        for (int s = skip; s > 0 && b < n; s--)
        {
            int nl = buffer.AsSpan(b, n - b).IndexOf((byte)'\n');
            b = nl < 0 ? n : b + nl + 1;
        }

        byte[] sampleArr = buffer.AsSpan(b, n - b).ToArray();
        bool wholeFile = n == fileLen;

        byte delim = o.Delimiter ?? Sniffer.DetectDelimiter(sampleArr, sampleArr.Length, wholeFile);
        string newline = Sniffer.DetectNewline(sampleArr, sampleArr.Length);
        // The file is treated as CR-only only when the sample has no LF at all. A single LF
        // anywhere keeps CR as part of a CRLF pair.
        bool crOnly = !Sniffer.HasLf(sampleArr, sampleArr.Length) && sampleArr.AsSpan().Contains((byte)'\r');

        CsvDialect d = new()
        {
            Delimiter = delim,
            Encoding = encoding,
            HasBom = hasBom,
            LoneCrIsNewline = crOnly,
            Newline = newline,
            SkipLines = skip,
        };

        // Header detection with a reader positioned at the data.
        using RowReader reader = new(OpenRead(ReadPath), d, dataStart, ownsStream: true);
        reader.SkipLines(skip);
        RowBuffer first = new();
        if (!reader.ReadRow(first))
        {
            // A file with no rows after the skipped lines gets an empty header, and data starts at
            // ReadLength, so readers return nothing.
            Dialect = d with { HasHeader = o.HasHeader ?? true };
            Header = Array.Empty<string>();
            DataStartOffset = ReadLength;
            return;
        }

        var firstCells = first.ToStrings();
        bool hasHeader = o.HasHeader ?? Sniffer.LooksLikeHeader(firstCells);
        d = d with { HasHeader = hasHeader };

        if (hasHeader)
        {
            Header = firstCells;
            DataStartOffset = reader.Position;
        }
        else
        {
            Header = Enumerable.Range(1, firstCells.Length).Select(i => "Column " + i).ToArray();
            // The first row was data: find where it starts so that it is read as data too.
            DataStartOffset = FirstRowStart(ReadPath, d, dataStart, skip);
        }

        Dialect = d;
    }

    /// <summary>
    /// An xlsx or a fixed width report is converted to UTF-8 CSV first, and the engine then
    /// works on that with the settings the conversion produced. The original is untouched.
    /// </summary>
    private OpenOptions PrepareConverted(OpenOptions o, string? tempFolder,
                                          IProgress<JobProgress>? progress, CancellationToken ct)
    {
        string? kind = null;
        if (XlsxReader.LooksLikeXlsx(Path)) { Kind = SourceKind.Excel; kind = "xlsx"; }
        else if (XlsxReader.LooksLikeLegacyXls(Path))
            throw new CsvFormatException($"\"{DisplayName}\" is an old Excel file (.xls) or a password-protected workbook. In Excel, use File > Save As and choose \"Excel Workbook (.xlsx)\" or \"CSV UTF-8\", then open that file.");
        else if (!string.IsNullOrWhiteSpace(o.FixedWidth)) { Kind = SourceKind.FixedWidth; kind = "fixed"; }

        if (kind is null) return o;

        string folder = tempFolder ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CsvForge");
        Directory.CreateDirectory(folder);
        // The path is stored in _tempFile before conversion, so if conversion fails, Open's catch
        // calls Dispose and the partial file is deleted.
        string path = _tempFile = System.IO.Path.Combine(folder, $"conv_{Guid.NewGuid():N}.csv");
        try
        {
            if (Kind == SourceKind.Excel)
            {
                XlsxReader.ToCsv(Path, o.Sheet, Math.Max(0, o.SkipLines), path, progress, ct, out string? sheet);
                SheetName = sheet;
                // The conversion already applied SkipLines, so it is reset to 0 here. Otherwise
                // the lines would be skipped a second time on the CSV copy.
                return o with { Encoding = SourceEncoding.Utf8, Delimiter = (byte)',', SkipLines = 0, FixedWidth = null };
            }

            // A column position given by hand covers the whole line, header and all: it cannot
            // know that the line straight under it is the header. Ask for the header separately.
            FixedWidthSpec spec = o.FixedWidth!.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase)
                ? FixedWidthSpec.Detect(Path, Math.Max(0, o.SkipLines), o.HasHeader)
                : FixedWidthSpec.Parse(o.FixedWidth!).WithHeaderLine(o.HasHeader ?? false);
            FixedWidthText = spec.ToText();   // exactly what was used, automatic or not
            FixedWidthConverter.ToCsv(Path, path, spec, Math.Max(0, o.SkipLines), o.Encoding, progress, ct);
            // The converter always writes a header line, so HasHeader is forced to true regardless
            // of what the user asked for.
            return o with { Encoding = SourceEncoding.Utf8, Delimiter = (byte)',', HasHeader = true, SkipLines = 0 };
        }
        catch (Exception ex) when (ex is Xlsx.XlsxException or FixedWidthException)
        {
            // Conversion errors are rewrapped as CsvFormatException, so callers handle a single
            // exception type for unreadable input.
            throw new CsvFormatException(ex.Message);
        }
    }

    /// <summary>Where to read from for a dialect that has no header row: the start of the first data row.</summary>
    private static long FirstRowStart(string path, CsvDialect d, long start, int skip)
    {
        using RowReader r = new(OpenRead(path), d, start, ownsStream: true);
        r.SkipLines(skip);
        return r.Position;
    }

    /// <summary>
    /// Returns the BOM length only when the bytes actually match the chosen encoding. For example,
    /// Latin-1 or a UTF-8 file without EF BB BF gives 0.
    /// </summary>
    private static int BomFor(SourceEncoding enc, ReadOnlySpan<byte> s) => enc switch
    {
        SourceEncoding.Utf8 when s.Length >= 3 && s[0] == 0xEF && s[1] == 0xBB && s[2] == 0xBF => 3,
        SourceEncoding.Utf16Le when s.Length >= 2 && s[0] == 0xFF && s[1] == 0xFE => 2,
        SourceEncoding.Utf16Be when s.Length >= 2 && s[0] == 0xFE && s[1] == 0xFF => 2,
        _ => 0,
    };

    /// <summary>
    /// UTF-16 is the most awkward input for a byte oriented engine: the delimiter is no longer
    /// a byte, and quotes and newlines interleave NULs.
    /// Convert once, up front, to UTF-8 in a temp file.
    /// </summary>
    private static string Transcode(string path, SourceEncoding enc, int bom,
                                    string? tempFolder, IProgress<JobProgress>? progress, CancellationToken ct)
    {
        string folder = tempFolder ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CsvForge");
        Directory.CreateDirectory(folder);
        string tmp = System.IO.Path.Combine(folder, "u16_" + Guid.NewGuid().ToString("N") + ".csv");
        var src = enc == SourceEncoding.Utf16Be ? new UnicodeEncoding(bigEndian: true, byteOrderMark: false)
                                                : new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
        try
        {
            using FileStream fin = OpenRead(path);
            // Decoding starts past the BOM, and the encoder is created without byteOrderMark, so
            // no BOM is copied into the output.
            fin.Position = bom;
            using StreamReader r = new(fin, src, false, 1 << 20);
            using FileStream fout = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
            using StreamWriter w = new(fout, new UTF8Encoding(false), 1 << 20);
            char[] buf = new char[1 << 18];
            int got; long total = fin.Length;
            while ((got = r.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                w.Write(buf, 0, got);
                // Progress is reported in source bytes, so it can be compared against fin.Length.
                progress?.Report(new JobProgress("Preparing a UTF-16 file", fin.Position, total, 0));
            }
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
        return tmp;
    }

    /// <summary>Opens the file read-only, letting others read, write or delete it meanwhile.</summary>
    public static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read,
               FileShare.ReadWrite | FileShare.Delete,
               bufferSize: 1, FileOptions.SequentialScan);

    public RowReader OpenReader() => new(OpenRead(ReadPath), Dialect, DataStartOffset, ownsStream: true);

    public RowReader OpenReaderAt(long offset) => new(OpenRead(ReadPath), Dialect, offset, ownsStream: true);

    /// <summary>Builds the full row index.</summary>
    public RowIndex BuildIndex(IProgress<JobProgress>? progress = null, CancellationToken ct = default)
    {
        var idx = Index;
        // A complete index is reused. An incomplete one is resumed through StartIndex instead of
        // being replaced.
        if (idx is { Complete: true }) return idx;
        idx = StartIndex();
        idx.Build(progress, ct);
        return idx;
    }

    /// <summary>Creates (or returns) the index without building it.</summary>
    public RowIndex StartIndex() => Index ??= new RowIndex(this);

    /// <summary>A cheap estimate of the number of rows. Samples the head of the file.</summary>
    public long EstimateRows()
    {
        var idx = Index;
        if (idx is { Complete: true }) return idx.RowCount;
        if (_estimate >= 0) return _estimate;

        long body = Math.Max(0, ReadLength - DataStartOffset);
        long rows = 0;
        long sampleBytes = 0;
        using (RowReader r = OpenReader())
        {
            // The sample covers at most 2000 rows. Fewer rows means the file was read to its end,
            // and that count is exact.
            long start = r.Position;
            while (rows < 2000 && r.ReadRow()) rows++;
            sampleBytes = r.Position - start;
        }

        // Extrapolates from the average row size. For example, 2000 rows in 200,000 bytes gives
        // 100 bytes per row, so a 50,000,000-byte body is estimated at 500,000 rows.
        _estimate = sampleBytes <= 0 || rows == 0 ? 0
                  : rows >= 2000 ? (long)(body / ((double)sampleBytes / rows)) : rows;
        return _estimate;
    }

    public void Dispose()
    {
        // Dispose only deletes the temporary copy and is safe to call twice. Deletion errors are
        // ignored, for example when a reader still has the file open.
        if (_tempFile is not null)
        {
            try { File.Delete(_tempFile); } catch { }
            _tempFile = null;
        }
    }
}
