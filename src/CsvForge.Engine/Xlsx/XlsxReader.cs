using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Xlsx;

/// <summary>
/// Reads .xlsx workbooks: lists their sheets and converts one sheet to a UTF-8 CSV file, which the
/// engine then opens like any other file. The sheet XML is streamed, so a big sheet is never held
/// in memory; only the shared strings and the date styles are.
/// </summary>
public static class XlsxReader
{
    private const string Stage = "Reading Excel sheet";
    private const string WorkbookPart = "xl/workbook.xml";

    /// <summary>Excel's last column, XFD; a reference beyond it would only make us pad a huge row.</summary>
    private const int MaxColumns = 16384;

    private static readonly XmlReaderSettings XmlSettings = new() { CloseInput = true };

    private sealed record Sheet(XlsxSheetInfo Info, string Part);

    private sealed record Book(List<Sheet> Sheets, string? SharedStrings, string? Styles, bool Date1904);

    /// <summary>A zip that holds xl/workbook.xml. Never throws: anything unreadable is simply not a workbook.</summary>
    public static bool LooksLikeXlsx(string path)
    {
        try
        {
            if (!Head(path, 4).AsSpan().SequenceEqual("PK\u0003\u0004"u8)) return false;
            using FileStream fs = OpenFile(path);
            using ZipArchive zip = new(fs, ZipArchiveMode.Read);
            return zip.GetEntry(WorkbookPart) is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// An OLE compound file: an old .xls, or an .xlsx that a password has wrapped in one.
    /// Never throws.
    /// </summary>
    public static bool LooksLikeLegacyXls(string path)
    {
        try { return Head(path, 8).AsSpan().SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }); }
        catch { return false; }
    }

    public static IReadOnlyList<XlsxSheetInfo> ListSheets(string path)
        => Guarded(path, (zip, _) => ReadBook(zip, path).Sheets.Select(s => s.Info).ToList());

    /// <summary>
    /// Writes one sheet as UTF-8 CSV with RFC 4180 quoting and CRLF line ends.
    /// </summary>
    /// <param name="sheet">null for the first sheet, a sheet name, or a 1-based sheet number.</param>
    /// <param name="skipLines">Sheet rows to leave out at the top, counted as Excel numbers them, so
    /// rows that are empty (and so absent from the file) count too.</param>
    /// <param name="sheetName">The name of the sheet that was read.</param>
    public static void ToCsv(string path, string? sheet, int skipLines, string destPath,
                             IProgress<JobProgress>? progress, CancellationToken ct, out string? sheetName)
        => sheetName = Guarded(path, (zip, fs) => Convert(zip, fs, path, sheet, skipLines, destPath, progress, ct));

    private static string Convert(ZipArchive zip, FileStream fs, string path, string? wanted, int skipLines,
                                  string destPath, IProgress<JobProgress>? progress, CancellationToken ct)
    {
        Book book = ReadBook(zip, path);
        Sheet sheet = Pick(book.Sheets, wanted, path);
        List<string> strings = ReadSharedStrings(zip, book.SharedStrings, path);
        bool[] dateStyles = ReadDateStyles(zip, book.Styles, path);

        ZipArchiveEntry entry = zip.GetEntry(sheet.Part) ?? throw Damaged(path, sheet.Part + " is missing");
        long total = entry.CompressedLength, start = -1;
        using XmlReader xr = XmlReader.Create(entry.Open(), XmlSettings);
        using RowWriter w = new(new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20),
                                new WriterOptions { Encoding = OutputEncoding.Utf8, Newline = "\r\n" });

        var cells = new List<string>();
        int width = 0, col = -1;
        long rowNumber = 0, rowsSeen = 0, written = 0;
        var sw = Stopwatch.StartNew();
        // Starting at -1000 makes the first row send a report at once.
        long lastReport = -1000;
        xr.Read();
        while (!xr.EOF)
        {
            if (xr.NodeType != XmlNodeType.Element || xr.LocalName != "row")
            {
                xr.Read();
                continue;
            }

            rowNumber = long.TryParse(xr.GetAttribute("r"), NumberStyles.None, CultureInfo.InvariantCulture, out long r) ? r : rowNumber + 1;
            cells.Clear();
            col = -1;
            if (!xr.IsEmptyElement)
            {
                int depth = xr.Depth;
                xr.Read();
                while (xr.Depth > depth)
                {
                    if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "c") ReadCell();
                    else xr.Read();
                }
            }
            xr.Read();
            if ((++rowsSeen & 0x3FF) == 0) ct.ThrowIfCancellationRequested();

            // A row without values is blank in Excel and would read back as a blank line, which
            // the reader skips anyway, so it is left out.
            if (rowNumber <= skipLines || cells.Count == 0) continue;
            // Trailing empty cells are not stored in the sheet; padding to the widest row so far
            // (normally the header) keeps such rows as wide as the table.
            width = Math.Max(width, cells.Count);
            while (cells.Count < width) cells.Add("");
            w.WriteRow(cells);
            written++;

            if (progress is not null && sw.ElapsedMilliseconds - lastReport >= 150)
            {
                lastReport = sw.ElapsedMilliseconds;
                // The file position is measured from the first report on, so it counts only the
                // sheet's own compressed bytes (the entry is read straight through).
                if (start < 0) start = fs.Position;
                progress.Report(new JobProgress(Stage, Math.Min(total, fs.Position - start), total, written));
            }
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report(new JobProgress(Stage, total, total, written));
        return sheet.Info.Name;

        void ReadCell()
        {
            string? reference = xr.GetAttribute("r"), type = xr.GetAttribute("t"), style = xr.GetAttribute("s");
            col = reference is null ? col + 1 : ColumnIndex(reference, path);
            string? v = null;
            if (!xr.IsEmptyElement)
            {
                int depth = xr.Depth;
                xr.Read();
                while (xr.Depth > depth)
                {
                    if (xr.NodeType != XmlNodeType.Element) xr.Read();
                    else if (xr.LocalName == "v") v = xr.ReadElementContentAsString();
                    else if (xr.LocalName == "is") v = ReadText(xr);
                    else xr.Skip();   // the formula and anything else that is not the value
                }
            }
            xr.Read();

            string text = v is null ? "" : type switch
            {
                "s" => SharedString(int.Parse(v, CultureInfo.InvariantCulture), reference),
                "b" => v == "1" ? "TRUE" : "FALSE",
                "inlineStr" or "str" or "e" or "d" => v,
                _ => Number(v, style is null ? 0 : int.Parse(style, CultureInfo.InvariantCulture), dateStyles, book.Date1904),
            };
            // Empty values are not placed, so a row whose cells are all empty stays blank.
            if (text.Length == 0) return;
            while (cells.Count <= col) cells.Add("");
            cells[col] = text;
        }

        string SharedString(int index, string? reference) => index >= 0 && index < strings.Count ? strings[index]
            : throw Damaged(path, $"cell {reference} points at shared string {index}, but there are only {strings.Count}");
    }

    /// <summary>
    /// A number as Excel shows it in General format: at most 15 significant digits, so a stored
    /// 0.30000000000000004 reads 0.3; a date-formatted number as a date.
    /// </summary>
    private static string Number(string v, int style, bool[] dateStyles, bool date1904)
    {
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return v;
        // 2958466 is 10000-01-01, past what Excel (and DateTime) can show as a date.
        if (style < dateStyles.Length && dateStyles[style] && d >= 0 && d < 2958466 - (date1904 ? 1462 : 0))
        {
            // Excel counts 1900 as a leap year, so its serials before 1 March 1900 are one day
            // ahead of the real calendar.
            if (!date1904 && d < 60) d += 1;
            long seconds = (long)Math.Round(d * 86400);
            DateTime t = (date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30)).AddSeconds(seconds);
            return t.ToString(seconds % 86400 == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        string g = d.ToString("G15", CultureInfo.InvariantCulture);
        return g.Length < v.Length ? g : v;
    }

    /// <summary>Zero-based column of a reference such as "AB12".</summary>
    private static int ColumnIndex(string reference, string path)
    {
        int n = 0;
        foreach (char c in reference)
        {
            if (c < 'A' || c > 'Z') break;
            n = n * 26 + (c - 'A' + 1);
            if (n > MaxColumns) throw Damaged(path, $"cell {reference} lies outside the sheet");
        }
        return n == 0 ? throw Damaged(path, $"cell reference \"{reference}\" has no column") : n - 1;
    }

    private static Book ReadBook(ZipArchive zip, string path)
    {
        var rels = new Dictionary<string, string>();
        string? sharedStrings = null, styles = null;
        using (XmlReader xr = Open(zip, "xl/_rels/workbook.xml.rels", path))
        {
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element || xr.LocalName != "Relationship") continue;
                string target = xr.GetAttribute("Target") ?? "";
                // Targets are relative to xl/ unless they start at the package root.
                target = target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : "xl/" + target;
                rels[xr.GetAttribute("Id") ?? ""] = target;
                string type = xr.GetAttribute("Type") ?? "";
                if (type.EndsWith("/sharedStrings", StringComparison.Ordinal)) sharedStrings = target;
                else if (type.EndsWith("/styles", StringComparison.Ordinal)) styles = target;
            }
        }

        var sheets = new List<Sheet>();
        bool date1904 = false;
        using (XmlReader xr = Open(zip, WorkbookPart, path))
        {
            while (xr.Read())
            {
                if (xr.NodeType != XmlNodeType.Element) continue;
                if (xr.LocalName == "workbookPr") date1904 = xr.GetAttribute("date1904") is "1" or "true";
                if (xr.LocalName != "sheet") continue;
                string name = xr.GetAttribute("name") ?? "";
                string? id = RelationshipId(xr);
                if (id is null || !rels.TryGetValue(id, out string? part))
                    throw Damaged(path, $"sheet \"{name}\" has no part");
                bool hidden = xr.GetAttribute("state") is "hidden" or "veryHidden";
                sheets.Add(new Sheet(new XlsxSheetInfo(sheets.Count + 1, name, hidden), part));
            }
        }
        return new Book(sheets, sharedStrings, styles, date1904);
    }

    /// <summary>
    /// The r:id attribute, found by local name so that both the transitional and the strict
    /// relationship namespace work.
    /// </summary>
    private static string? RelationshipId(XmlReader xr)
    {
        string? id = null;
        for (bool more = xr.MoveToFirstAttribute(); more && id is null; more = xr.MoveToNextAttribute())
            if (xr.LocalName == "id" && xr.NamespaceURI.Length > 0) id = xr.Value;
        xr.MoveToElement();
        return id;
    }

    private static Sheet Pick(List<Sheet> sheets, string? wanted, string path)
    {
        if (sheets.Count == 0) throw Damaged(path, "it has no sheets");
        if (wanted is null) return sheets[0];
        // A name wins over a number, since a sheet may well be called "2".
        Sheet? byName = sheets.FirstOrDefault(s => string.Equals(s.Info.Name, wanted, StringComparison.OrdinalIgnoreCase));
        if (byName is not null) return byName;
        if (int.TryParse(wanted, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= sheets.Count)
            return sheets[n - 1];
        throw new XlsxException($"\"{Path.GetFileName(path)}\" has no sheet \"{wanted}\". Its sheets are: {string.Join(", ", sheets.Select(s => s.Info.Name))}.");
    }

    private static List<string> ReadSharedStrings(ZipArchive zip, string? part, string path)
    {
        var strings = new List<string>();
        if (part is null || zip.GetEntry(part) is null) return strings;
        using XmlReader xr = Open(zip, part, path);
        xr.Read();
        while (!xr.EOF)
        {
            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "si") strings.Add(ReadText(xr));
            else xr.Read();
        }
        return strings;
    }

    /// <summary>
    /// The text of a string item or inline string: its t elements, rich text runs joined, phonetic
    /// guides (rPh) left out. Leaves the reader past the element.
    /// </summary>
    private static string ReadText(XmlReader xr)
    {
        if (xr.IsEmptyElement) { xr.Read(); return ""; }
        var sb = new StringBuilder();
        int depth = xr.Depth;
        xr.Read();
        while (xr.Depth > depth)
        {
            if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "t") sb.Append(xr.ReadElementContentAsString());
            else if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "rPh") xr.Skip();
            else xr.Read();
        }
        xr.Read();
        return sb.ToString();
    }

    /// <summary>For each cell style (cellXfs index), whether its number format shows a date or time.</summary>
    private static bool[] ReadDateStyles(ZipArchive zip, string? part, string path)
    {
        var dates = new List<bool>();
        if (part is null || zip.GetEntry(part) is null) return dates.ToArray();
        var custom = new Dictionary<int, bool>();
        bool inCellXfs = false;
        using XmlReader xr = Open(zip, part, path);
        while (xr.Read())
        {
            if (xr.NodeType == XmlNodeType.EndElement && xr.LocalName == "cellXfs") inCellXfs = false;
            if (xr.NodeType != XmlNodeType.Element) continue;
            // Custom formats come first in the file; cellStyleXfs also holds xf elements, which
            // cells do not point at, so only those inside cellXfs count.
            if (xr.LocalName == "numFmt")
                custom[int.Parse(xr.GetAttribute("numFmtId") ?? "0", CultureInfo.InvariantCulture)] = IsDateFormat(xr.GetAttribute("formatCode") ?? "");
            else if (xr.LocalName == "cellXfs")
                inCellXfs = !xr.IsEmptyElement;
            else if (xr.LocalName == "xf" && inCellXfs)
            {
                int id = int.Parse(xr.GetAttribute("numFmtId") ?? "0", CultureInfo.InvariantCulture);
                dates.Add(custom.TryGetValue(id, out bool date) ? date : id is >= 14 and <= 22 or >= 45 and <= 47);
            }
        }
        return dates.ToArray();
    }

    /// <summary>
    /// A format shows a date when it has d, m, y, h or s outside quoted text, [brackets] (colours,
    /// locales) and escaped or padding characters.
    /// </summary>
    private static bool IsDateFormat(string code)
    {
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            if (c is '"' or '[')
            {
                i = code.IndexOf(c == '"' ? '"' : ']', i + 1);
                if (i < 0) return false;
            }
            else if (c is '\\' or '_' or '*') i++;
            else if ("dmyhsDMYHS".IndexOf(c) >= 0) return true;
        }
        return false;
    }

    private static XmlReader Open(ZipArchive zip, string part, string path)
        => XmlReader.Create((zip.GetEntry(part) ?? throw Damaged(path, part + " is missing")).Open(), XmlSettings);

    private static XlsxException Damaged(string path, string what)
        => new($"\"{Path.GetFileName(path)}\" is a damaged Excel workbook: {what}.");

    /// <summary>
    /// Runs work over the opened archive and turns the ways a broken zip or XML fails into an
    /// <see cref="XlsxException"/>, the one error type callers expect for an unreadable workbook.
    /// </summary>
    private static T Guarded<T>(string path, Func<ZipArchive, FileStream, T> work)
    {
        try
        {
            using FileStream fs = OpenFile(path);
            using ZipArchive zip = new(fs, ZipArchiveMode.Read);
            return work(zip, fs);
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException or FormatException or OverflowException)
        {
            throw new XlsxException($"\"{Path.GetFileName(path)}\" could not be read as an Excel workbook: {ex.Message}");
        }
    }

    private static byte[] Head(string path, int count)
    {
        using FileStream fs = OpenFile(path);
        byte[] head = new byte[count];
        return fs.Read(head, 0, count) == count ? head : Array.Empty<byte>();
    }

    private static FileStream OpenFile(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
}
