/*
 * Builds small .xlsx packages by hand and checks that CsvSource and XlsxReader read them, and that
 * a workbook written by XlsxWriter reads back. Workbook writes the least the reader needs:
 * workbook.xml with the given sheet entries, its relationships file pointing rId1 at the one
 * worksheet and at shared strings and styles, the worksheet with the given rows, and any extra
 * parts passed in. Reading goes through CsvSource.Open, or through XlsxReader.ToCsv, which writes
 * a sheet out as a CSV file in the test folder.
 */
using System.IO.Compression;
using System.Text;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Xlsx;

namespace CsvForge.Tests;

public sealed class XlsxTests : IDisposable
{
    /// <summary>
    /// Namespaces of the Office Open XML SpreadsheetML standard; the parts are written in them so
    /// the reader finds their elements.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private readonly string _dir = Directory.CreateTempSubdirectory("xlsxtests").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Opening_a_workbook_reads_every_kind_of_cell()
    {
        // A title row, then a missing row 2 (both skipped, since skip lines count sheet rows), the
        // header in row 3 and two data rows. C4 is absent, B4 has a number format with a quoted
        // "d" that is not a date, E4 has a built-in date format and E5 a custom date-time one.
        string path = Workbook(
            """<sheet name="Data" sheetId="1" r:id="rId1"/>""",
            """
            <row r="1"><c r="A1" t="inlineStr"><is><t>Monthly report</t></is></c></row>
            <row r="3"><c r="A3" t="s"><v>0</v></c><c r="B3" t="s"><v>1</v></c><c r="C3" t="s"><v>2</v></c><c r="D3" t="s"><v>3</v></c><c r="E3" t="s"><v>4</v></c></row>
            <row r="4"><c r="A4" t="s"><v>5</v></c><c r="B4" s="3"><v>12.5</v></c><c r="D4" t="b"><v>1</v></c><c r="E4" s="1"><v>45306</v></c></row>
            <row r="5"><c r="A5" t="s"><v>6</v></c><c r="B5"><v>0.30000000000000004</v></c><c r="C5" t="inlineStr"><is><t>x, y</t></is></c><c r="D5" t="b"><v>0</v></c><c r="E5" s="2"><v>45306.5</v></c></row>
            """,
            ("xl/sharedStrings.xml", $"""<sst xmlns="{Main}"><si><t>Name</t></si><si><t>Amount</t></si><si><t>Note</t></si><si><t>Paid</t></si><si><t>When</t></si><si><t>Ann</t></si><si><r><t>Bo</t></r><r><t>b</t></r></si></sst>"""),
            ("xl/styles.xml", $"""<styleSheet xmlns="{Main}"><numFmts><numFmt numFmtId="164" formatCode="dd/mm/yyyy hh:mm"/><numFmt numFmtId="165" formatCode="0.0&quot;d&quot;"/></numFmts><cellXfs><xf numFmtId="0"/><xf numFmtId="14"/><xf numFmtId="164"/><xf numFmtId="165"/></cellXfs></styleSheet>"""));

        using CsvSource source = CsvSource.Open(path, new OpenOptions { SkipLines = 2, HasHeader = true }, _dir);

        Assert.Equal(SourceKind.Excel, source.Kind);
        Assert.Equal("Data", source.SheetName);
        Assert.Equal(["Name", "Amount", "Note", "Paid", "When"], source.Header);
        // B4's format is not a date, so 12.5 stays a number, and 0.30000000000000004 comes out as
        // 0.3. Boolean 1 and 0 become TRUE and FALSE. Serial 45306 under built-in format 14 is
        // 2024-01-15, and the .5 in E5 adds noon. The two rich-text runs of shared string 6 are
        // joined, and the absent C4 is empty.
        Assert.Equal(
            [["Ann", "12.5", "", "TRUE", "2024-01-15"], ["Bob", "0.3", "x, y", "FALSE", "2024-01-15 12:00:00"]],
            ReadRows(source));
    }

    [Fact]
    public void A_written_workbook_reads_back()
    {
        string path = Path.Combine(_dir, "out.xlsx");
        // 40,000 characters, over Excel's limit of 32,767 characters in a cell.
        string longText = new('x', 40_000);
        using (FileStream fs = File.Create(path))
        using (XlsxWriter writer = new(fs, ["Id", "Text"]))
        {
            // A leading space, a character outside the Basic Multilingual Plane before a control
            // character XML cannot hold, an embedded CRLF, an empty cell before a filled one, and a
            // cell over Excel's limit.
            writer.WriteRow(Row("1", " lead \U0001F600\u0001"));
            writer.WriteRow(Row("2", "a\r\nb"));
            writer.WriteRow(Row("", "3"));
            writer.WriteRow(Row("4", longText));
            // Close comes before the counts are checked. The four data rows are counted without
            // the header, and only the long cell is truncated.
            writer.Close();
            Assert.Equal(4, writer.RowsWritten);
            Assert.Equal(1, writer.TruncatedCells);
        }

        string csv = Path.Combine(_dir, "out.csv");
        XlsxReader.ToCsv(path, null, 0, csv, null, default, out string? sheet);

        Assert.Equal("Sheet1", sheet);
        // The control character is dropped, while the leading space and the character beyond the
        // Basic Multilingual Plane are kept. The CRLF field comes back quoted, the empty cell
        // stays empty, and the long text is cut to its first 32,767 characters.
        Assert.Equal($"Id,Text\r\n1, lead \U0001F600\r\n2,\"a\r\nb\"\r\n,3\r\n4,{longText[..32_767]}\r\n", File.ReadAllText(csv));
    }

    [Fact]
    public void An_unknown_sheet_is_named_in_the_error()
    {
        // An empty sheet is enough, since the requested name "Totals" is not among the sheets.
        string path = Workbook("""<sheet name="Data" sheetId="1" r:id="rId1"/>""", "");

        var ex = Assert.Throws<XlsxException>(() =>
            XlsxReader.ToCsv(path, "Totals", 0, Path.Combine(_dir, "x.csv"), null, default, out _));
        Assert.Contains("\"Totals\"", ex.Message);
    }

    [Fact]
    public void List_sheets_marks_hidden_sheets()
    {
        string path = Workbook(
            """<sheet name="Data" sheetId="1" r:id="rId1"/><sheet name="Lookup" sheetId="2" state="hidden" r:id="rId1"/>""", "");

        // Both entries point at rId1; state="hidden" is what marks the second sheet as hidden.
        Assert.Equal([new XlsxSheetInfo(1, "Data", false), new XlsxSheetInfo(2, "Lookup", true)], XlsxReader.ListSheets(path));
    }

    /// <summary>A workbook with the given sheet entries, all pointing at one sheet holding rows.</summary>
    private string Workbook(string sheets, string rows, params (string Name, string Xml)[] more)
    {
        // A new name per call, so one test can build several workbooks. The styles relationship
        // gives a target from the package root, while the others are relative to xl/, so the
        // reader has to resolve both forms.
        string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".xlsx");
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        (string, string)[] parts =
        [
            ("xl/workbook.xml", $"""<workbook xmlns="{Main}" xmlns:r="{Rel}"><sheets>{sheets}</sheets></workbook>"""),
            ("xl/_rels/workbook.xml.rels", $"""
                <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                <Relationship Id="rId1" Type="{Rel}/worksheet" Target="worksheets/sheet1.xml"/>
                <Relationship Id="rId2" Type="{Rel}/sharedStrings" Target="sharedStrings.xml"/>
                <Relationship Id="rId3" Type="{Rel}/styles" Target="/xl/styles.xml"/>
                </Relationships>
                """),
            ("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{Main}"><sheetData>{rows}</sheetData></worksheet>"""),
            .. more,
        ];
        // In Create mode a ZipArchive allows only one entry stream open at a time; the using
        // closes each one before the next CreateEntry.
        foreach (var (name, xml) in parts)
        {
            using Stream s = zip.CreateEntry(name).Open();
            s.Write(Encoding.UTF8.GetBytes(xml));
        }
        return path;
    }

    private static RowBuffer Row(params string[] fields)
    {
        RowBuffer row = new();
        foreach (string f in fields) row.AddField(f);
        return row;
    }

    /// <summary>
    /// The same buffer is refilled by every ReadRow, so ToStrings takes each row's values as it is
    /// read.
    /// </summary>
    private static List<string[]> ReadRows(CsvSource source)
    {
        var rows = new List<string[]>();
        using RowReader reader = source.OpenReader();
        RowBuffer row = new();
        while (reader.ReadRow(row)) rows.Add(row.ToStrings());
        return rows;
    }
}
