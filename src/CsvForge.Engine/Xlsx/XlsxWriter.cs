using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Xlsx;

/// <summary>
/// Writes rows to an .xlsx workbook as they come, every value as an inline string. The sheet XML
/// goes straight into its zip entry, so a big output is never held in memory; rows past what one
/// sheet holds continue on a new sheet under the header again. The parts that depend on the
/// number of sheets are written at <see cref="Close"/>.
/// </summary>
public sealed class XlsxWriter : IDisposable
{
    /// <summary>Excel's 1,048,576 rows less the header row.</summary>
    private const int MaxDataRows = 1_048_575;
    private const int MaxCellChars = 32_767;

    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string TypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>
    /// CR is entitized so that it survives reading back: XML otherwise turns every CRLF in a value
    /// into LF.
    /// </summary>
    private static readonly XmlWriterSettings XmlSettings = new()
    {
        Encoding = new UTF8Encoding(false),
        CloseOutput = true,
        NewLineHandling = NewLineHandling.Entitize,
    };

    private readonly string[] _header;
    private readonly Stream _output;
    private ZipArchive? _zip;
    private XmlWriter? _sheet;
    private int _sheetRows;
    private int _rowNumber;
    private string[] _columns = Array.Empty<string>();

    /// <summary>Data rows written, across all sheets; header rows are not counted.</summary>
    public long RowsWritten { get; private set; }

    public int Sheets { get; private set; }

    /// <summary>Data cells cut to Excel's limit of 32,767 characters.</summary>
    public long TruncatedCells { get; private set; }

    public XlsxWriter(Stream output, string[] header)
    {
        _output = output;
        _header = header;
        // The owner disposes the stream itself (it renames or deletes the file), so the archive
        // leaves it open.
        _zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        StartSheet();
    }

    public void WriteRow(RowBuffer row)
    {
        if (_sheetRows == MaxDataRows)
        {
            EndSheet();
            StartSheet();
        }
        BeginRow();
        for (int i = 0; i < row.Count; i++)
            WriteCell(i, Encoding.UTF8.GetString(row.Data, row.Starts[i], row.Lengths[i]), count: true);
        _sheet!.WriteEndElement();
        _sheetRows++;
        RowsWritten++;
    }

    /// <summary>Finishes the last sheet and writes the workbook parts around it.</summary>
    public void Close()
    {
        if (_zip is null) return;
        EndSheet();

        WritePart("[Content_Types].xml", "Types", TypesNs, x =>
        {
            Element(x, TypesNs, "Default", "Extension", "rels", "ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            Element(x, TypesNs, "Default", "Extension", "xml", "ContentType", "application/xml");
            Element(x, TypesNs, "Override", "PartName", "/xl/workbook.xml", "ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            for (int i = 1; i <= Sheets; i++)
                Element(x, TypesNs, "Override", "PartName", $"/xl/worksheets/sheet{i}.xml", "ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        });
        WritePart("_rels/.rels", "Relationships", PackageRelNs, x =>
            Element(x, PackageRelNs, "Relationship", "Id", "rId1", "Type", RelNs + "/officeDocument", "Target", "xl/workbook.xml"));
        WritePart("xl/workbook.xml", "workbook", MainNs, x =>
        {
            x.WriteAttributeString("xmlns", "r", null, RelNs);
            x.WriteStartElement("sheets", MainNs);
            for (int i = 1; i <= Sheets; i++)
            {
                x.WriteStartElement("sheet", MainNs);
                x.WriteAttributeString("name", "Sheet" + i);
                x.WriteAttributeString("sheetId", i.ToString(CultureInfo.InvariantCulture));
                x.WriteAttributeString("id", RelNs, "rId" + i);
                x.WriteEndElement();
            }
            x.WriteEndElement();
        });
        WritePart("xl/_rels/workbook.xml.rels", "Relationships", PackageRelNs, x =>
        {
            for (int i = 1; i <= Sheets; i++)
                Element(x, PackageRelNs, "Relationship", "Id", "rId" + i, "Type", RelNs + "/worksheet", "Target", $"worksheets/sheet{i}.xml");
        });

        // Disposing the archive writes its central directory, which makes the workbook whole.
        _zip.Dispose();
        _zip = null;
        _output.Flush();
    }

    /// <summary>
    /// Without <see cref="Close"/> the workbook is left unfinished on purpose: the owner is
    /// aborting and discards the file, and finishing the entries would write a valid-looking
    /// workbook with part of the data. The writers are only let go.
    /// </summary>
    public void Dispose()
    {
        _sheet = null;
        _zip = null;
    }

    private void StartSheet()
    {
        Sheets++;
        // Create mode allows one open entry at a time, which is why a full sheet is ended before
        // the next one starts. Fastest compression, because outputs can be very large.
        Stream entry = _zip!.CreateEntry($"xl/worksheets/sheet{Sheets}.xml", CompressionLevel.Fastest).Open();
        _sheet = XmlWriter.Create(entry, XmlSettings);
        _sheet.WriteStartDocument(true);
        _sheet.WriteStartElement("worksheet", MainNs);
        _sheet.WriteStartElement("sheetData", MainNs);
        _rowNumber = 0;
        _sheetRows = 0;

        BeginRow();
        for (int i = 0; i < _header.Length; i++)
            WriteCell(i, _header[i], count: false);
        _sheet.WriteEndElement();
    }

    private void EndSheet()
    {
        _sheet!.WriteEndElement();   // sheetData
        _sheet.WriteEndElement();    // worksheet
        _sheet.WriteEndDocument();
        // This also closes the entry stream, which completes the entry in the zip.
        _sheet.Dispose();
        _sheet = null;
    }

    private void BeginRow()
    {
        _rowNumber++;
        _sheet!.WriteStartElement("row", MainNs);
        _sheet.WriteAttributeString("r", _rowNumber.ToString(CultureInfo.InvariantCulture));
    }

    private void WriteCell(int column, string value, bool count)
    {
        value = XmlSafe(value);
        // An empty cell is left out; the references of the others keep them in their columns.
        if (value.Length == 0) return;
        if (value.Length > MaxCellChars)
        {
            // Cutting between the halves of a surrogate pair would leave half a character.
            value = value.Substring(0, char.IsHighSurrogate(value[MaxCellChars - 1]) ? MaxCellChars - 1 : MaxCellChars);
            if (count) TruncatedCells++;
        }

        XmlWriter x = _sheet!;
        x.WriteStartElement("c", MainNs);
        x.WriteAttributeString("r", ColumnName(column) + _rowNumber.ToString(CultureInfo.InvariantCulture));
        x.WriteAttributeString("t", "inlineStr");
        x.WriteStartElement("is", MainNs);
        x.WriteStartElement("t", MainNs);
        // Without this a reader may trim the value's leading or trailing spaces.
        if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]))
            x.WriteAttributeString("xml", "space", null, "preserve");
        x.WriteString(value);
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndElement();
    }

    /// <summary>"A" for 0, "Z" for 25, "AA" for 26; names are kept, since every row asks again.</summary>
    private string ColumnName(int column)
    {
        if (column >= _columns.Length) Array.Resize(ref _columns, Math.Max(column + 1, _columns.Length * 2));
        if (_columns[column] is { } known) return known;
        string name = "";
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return _columns[column] = name;
    }

    /// <summary>Drops the characters XML 1.0 cannot hold (most control characters, lone surrogates).</summary>
    private static string XmlSafe(string s)
    {
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            if (XmlConvert.IsXmlChar(s[i])) sb?.Append(s[i]);
            else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i])) { sb?.Append(s, i, 2); i++; }
            else sb ??= new StringBuilder(s.Length).Append(s, 0, i);
        }
        return sb?.ToString() ?? s;
    }

    private void WritePart(string name, string root, string ns, Action<XmlWriter> body)
    {
        using XmlWriter x = XmlWriter.Create(_zip!.CreateEntry(name, CompressionLevel.Fastest).Open(), XmlSettings);
        x.WriteStartDocument(true);
        x.WriteStartElement(root, ns);
        body(x);
        x.WriteEndElement();
        x.WriteEndDocument();
    }

    /// <summary>An empty element with attributes given as name, value pairs.</summary>
    private static void Element(XmlWriter x, string ns, string name, params string[] attributes)
    {
        x.WriteStartElement(name, ns);
        for (int i = 0; i < attributes.Length; i += 2)
            x.WriteAttributeString(attributes[i], attributes[i + 1]);
        x.WriteEndElement();
    }
}
