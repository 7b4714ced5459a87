/*
 * Exercises the engine without the command line: date parsing in FlexDate and DateReader, the
 * fixNumbers, fixDates and validate steps run through RecipeRunner, TypeDetector's column kinds
 * and suggested steps, RowFeed's column remapping, and fixed-width opening. Most step tests go
 * through RunStep, which writes a one-column file under the header Value, runs a one-step recipe
 * with output and temp files in the test folder, and returns the data lines without the header.
 * Row numbers in warnings and errors count data rows from 1.
 */
using CsvForge.Engine;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;

namespace CsvForge.Tests;

public class EngineTests : IDisposable
{
    /// <summary>
    /// A new folder for each test, deleted with its contents by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("csvforge-engine-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Overwrites any earlier file of the same name; RunStep always writes in.csv, so each call
    /// replaces the last input.
    /// </summary>
    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs one step over a one-column file, as the runner does, and returns the output rows and warnings.</summary>
    private (string[] Lines, List<string> Warnings) RunStep(RecipeStep step, params string[] values)
    {
        string input = WriteFile("in.csv", "Value\r\n" + string.Join("\r\n", values) + "\r\n");
        var recipe = new Recipe();
        recipe.Steps.Add(step);
        // Files[0] is taken to be the main output; Skip(1) drops its header.
        RunResult result = RecipeRunner.Run(recipe, [input], new RunOptions { OutputFolder = _dir, TempFolder = _dir });
        return (File.ReadAllLines(result.Files[0]).Skip(1).ToArray(), result.Warnings);
    }

    /// <summary>
    /// Each case gives the text, the order, strict mode, the expected value (null when parsing must
    /// fail) and whether the result counts as ambiguous. For example, 03/04/2024 is 4 March under
    /// mdy and 3 April under dmy, and is ambiguous because both readings are valid dates.
    /// 24/01/1955 under mdy is swapped, since 24 cannot be a month, unless strict is set.
    /// </summary>
    [Theory]
    [InlineData("24/01/1955", DateOrder.Dmy, false, "1955-01-24 00:00", false)]
    [InlineData("03/04/2024", DateOrder.Mdy, false, "2024-03-04 00:00", true)]
    [InlineData("03/04/2024", DateOrder.Dmy, false, "2024-04-03 00:00", true)]
    [InlineData("24/01/1955", DateOrder.Mdy, false, "1955-01-24 00:00", false)]   // only the swap can be right
    [InlineData("24/01/1955", DateOrder.Mdy, true, null, false)]                   // strict refuses it
    [InlineData("1955-01-24", DateOrder.Dmy, true, "1955-01-24 00:00", false)]     // four digits first: y-m-d
    [InlineData("55.01.24", DateOrder.Ymd, false, "1955-01-24 00:00", false)]
    [InlineData("1/2/29", DateOrder.Mdy, false, "2029-01-02 00:00", true)]         // two-digit year pivot
    [InlineData("1 January 1955", DateOrder.Mdy, true, "1955-01-01 00:00", false)]
    [InlineData("Jan 24, 1955", DateOrder.Dmy, true, "1955-01-24 00:00", false)]
    [InlineData("23rd November, 1955", DateOrder.Mdy, false, "1955-11-23 00:00", false)]
    [InlineData("24/01/1955 2:30 PM", DateOrder.Dmy, false, "1955-01-24 14:30", false)]
    [InlineData("02/30/2020", DateOrder.Mdy, false, null, false)]                  // no 30 February
    [InlineData("13/13/2020", DateOrder.Mdy, false, null, false)]
    [InlineData("1 Jamuary 1955", DateOrder.Mdy, false, null, false)]
    public void Dates_are_read_in_the_given_order(string text, DateOrder order, bool strict, string? expected, bool ambiguous)
    {
        // The value and the ambiguity are checked only when parsing succeeds.
        bool ok = FlexDate.TryParse(text, order, out DateTime value, out _, out bool amb, strict);
        Assert.Equal(expected is not null, ok);
        if (ok)
        {
            Assert.Equal(expected, value.ToString("yyyy-MM-dd HH:mm"));
            Assert.Equal(ambiguous, amb);
        }
    }

    [Fact]
    public void A_date_reader_takes_an_order_or_an_exact_format_and_refuses_a_bad_one()
    {
        // An exact .NET format string is applied as given; "sort" is the step name used in error
        // messages.
        Assert.True(new DateReader("dd.MM.yyyy", "sort").TryRead("24.01.1955", out DateTime d));
        Assert.Equal(new DateTime(1955, 1, 24), d);
        Assert.False(new DateReader("dd.MM.yyyy", "sort").TryRead("01/24/1955", out _));
        // With no format, the byte-span overload reads 01/02/1955 as 2 January, month first,
        // reports no time and marks it ambiguous.
        Assert.True(new DateReader(null, "sort").TryRead("01/02/1955"u8, out d, out bool hasTime, out bool ambiguous));
        Assert.Equal((new DateTime(1955, 1, 2), false, true), (d, hasTime, ambiguous));
        // Text that is neither an order nor a usable format throws at construction, and the
        // message names the step in quotes.
        var e = Assert.Throws<RecipeException>(() => new DateReader("sometime", "sort"));
        Assert.Contains("\"sort\"", e.Message);
    }

    [Fact]
    public void Fix_numbers_cleans_signs_separators_and_decimal_commas()
    {
        // The values are quoted because of their commas. A currency sign is dropped, "1.234,5" is
        // read with a decimal comma, parentheses make a negative, and a percent sign is dropped
        // without dividing by 100.
        var (lines, warnings) = RunStep(new RecipeStep { Op = "fixNumbers", Columns = ["Value"] },
            "\"$1,200.50\"", "\"1.234,5\"", "(5)", "12%", "-€3", "7");
        Assert.Equal(["1200.50", "1234.5", "-5", "12", "-3", "7"], lines);
        Assert.Empty(warnings);

        (lines, _) = RunStep(new RecipeStep { Op = "fixNumbers", Columns = ["Value"], Decimal = "comma", Decimals = 1 }, "\"1,25\"", "3");
        Assert.Equal(["1.3", "3.0"], lines);
    }

    [Fact]
    public void Fix_steps_keep_empty_or_fail_on_values_they_cannot_read()
    {
        // By default unreadable values are kept as they are, with one warning listing their rows:
        // "abc" is data row 2 and "n/a" data row 4.
        var (lines, warnings) = RunStep(new RecipeStep { Op = "fixNumbers", Columns = ["Value"] }, "1", "abc", "2", "n/a");
        Assert.Equal(["1", "abc", "2", "n/a"], lines);
        Assert.Contains("could not be read as numbers", Assert.Single(warnings));
        Assert.Contains("First rows: 2, 4.", warnings[0]);

        (lines, warnings) = RunStep(new RecipeStep { Op = "fixDates", Columns = ["Value"], OnError = "empty" }, "1/24/1955", "someday");
        Assert.Equal(["1955-01-24", "\"\""], lines);
        Assert.Contains("emptied", Assert.Single(warnings));

        // With "fail" the run throws and names the bad value; an unknown OnError value throws even
        // when every value can be read.
        var e = Assert.Throws<RecipeException>(() => RunStep(new RecipeStep { Op = "fixDates", Columns = ["Value"], OnError = "fail" }, "1/24/1955", "someday"));
        Assert.Contains("someday", e.Message);
        Assert.Throws<RecipeException>(() => RunStep(new RecipeStep { Op = "fixDates", Columns = ["Value"], OnError = "shrug" }, "1/24/1955"));
    }

    [Fact]
    public void Fix_dates_writes_the_chosen_format_and_the_time_only_where_there_is_one()
    {
        // With To "auto", a date-only value is written as yyyy-MM-dd, a value with a time gets
        // HH:mm:ss added, and input already in ISO form passes through.
        var (lines, _) = RunStep(new RecipeStep { Op = "fixDates", Columns = ["Value"], From = "dmy", To = "auto" },
            "24/01/1955", "24/01/1955 14:30", "1955-01-24");
        Assert.Equal(["1955-01-24", "1955-01-24 14:30:00", "1955-01-24"], lines);

        (lines, _) = RunStep(new RecipeStep { Op = "fixDates", Columns = ["Value"], From = "yyyyMMdd", To = "dd MMM yyyy" }, "19550124");
        Assert.Equal(["24 Jan 1955"], lines);
    }

    [Fact]
    public void Type_detection_reads_kinds_dirty_numbers_and_the_date_order()
    {
        // In Born, 24/01 and 13/12 can only be day first and 03/04 could be either, so the order
        // is Dmy, not mixed, and all 3 values are non-ISO. Only Amount's "$1,200.50" needs
        // cleaning, giving one dirty number, and every Blank value is empty.
        string path = WriteFile("types.csv",
            "Id,Amount,Born,Seen,Ok,Name,Blank\r\n" +
            "1,\"$1,200.50\",24/01/1955,2024-01-02 10:00,yes,Ann,\r\n" +
            "2,3.5,03/04/1960,2024-01-03 11:00,no,Bob,\r\n" +
            "3,4,13/12/1970,2024-01-04 12:00,yes,Cy,\r\n");
        using CsvSource source = CsvSource.Open(path, tempFolder: _dir);
        ColumnTypeInfo[] t = TypeDetector.Detect(source);

        Assert.Equal([ColumnKind.Integer, ColumnKind.Decimal, ColumnKind.Date, ColumnKind.DateTime, ColumnKind.Boolean, ColumnKind.Text, ColumnKind.Empty],
            t.Select(c => c.Kind));
        Assert.Equal(1, t[1].DirtyNumbers);
        Assert.Equal((DateOrder.Dmy, false, 3L), (t[2].DateOrder, t[2].DateOrderMixed, t[2].NonIsoDates));
        // The expected suggestions are fixDates with dmy for Born, fixDates with mdy for Seen and
        // fixNumbers with no From for Amount, in that order.
        List<RecipeStep> steps = TypeDetector.SuggestSteps(t);
        Assert.Equal(["fixDates:dmy:Born", "fixDates:mdy:Seen", "fixNumbers::Amount"],
            steps.Select(s => $"{s.Op}:{s.From}:{string.Join(",", s.Columns!)}"));
    }

    [Fact]
    public void Validate_reports_each_broken_rule()
    {
        // Data row 1 passes every rule. Row 2 has an empty name, "abc" and 31 February. Row 3 has
        // a 21-character name, 3.5 and a birth before 1950. Row 4 has age 150, and row 5 passes.
        // So rows 2, 3 and 4 broke the checks.
        string input = WriteFile("people.csv",
            "Name,Age,Born,Member,Mail,Code,Size\r\n" +
            "Ann,34,24/01/1955,yes,ann@example.com,AB12,S\r\n" +
            ",abc,31/02/1955,maybe,ann.example.com,ab12,XL\r\n" +
            "Averyveryverylongname,3.5,01/01/1900,no,bob@example.com,cd34,m\r\n" +
            "Cy,150,01/01/2001,no,cy@example.com,EF56,XL\r\n" +
            "Di,40,01/01/2001,no,di@example,EF56,L\r\n");
        var recipe = new Recipe();
        recipe.Steps.Add(new RecipeStep
        {
            Op = "validate",
            Rules =
            [
                new RecipeRule { Column = "Name", Required = true, MaxLength = 10 },
                new RecipeRule { Column = "Age", Type = "integer", Min = "0", Max = "120" },
                new RecipeRule { Column = "Born", Type = "date", From = "dmy", Min = "01/01/1950" },
            ],
        });
        var options = new RunOptions { OutputFolder = _dir, TempFolder = _dir };
        // With the default Invalid setting, every problem goes into a single warning and the run
        // goes on.
        string report = Assert.Single(RecipeRunner.Run(recipe, [input], options).Warnings);
        foreach (string problem in new[]
        {
            "Name: is empty", "Name: is longer than 10 characters", "Age: is not a number", "Age: is not a whole number",
            "Age: is above the maximum of 120", "Born: is not a date", "Born: is before 1950-01-01",
        })
            Assert.Contains(problem, report);
        Assert.Contains("3 row(s) broke the checks", report);
        Assert.EndsWith("First rows: 2, 3, 4.", report);

        // "fail" throws at the first broken row, naming its row and column.
        recipe.Steps[0].Invalid = "fail";
        var e = Assert.Throws<RecipeException>(() => RecipeRunner.Run(recipe, [input], options));
        Assert.Contains("Row 2, column \"Name\": is empty", e.Message);

        // With "reject", a row that breaks any rule goes to a file whose name contains _invalid.
        // Only row 1 passes: row 2 has "maybe" and a mail without "@", row 3 has lower-case "cd34"
        // and "m", row 4 has "XL", and row 5's mail has no dot after "@". That gives 1 written and
        // 4 rejected.
        recipe.Steps[0] = new RecipeStep
        {
            Op = "validate",
            Invalid = "reject",
            Rules =
            [
                new RecipeRule { Column = "Member", Type = "boolean" },
                new RecipeRule { Column = "Mail", Type = "email" },
                new RecipeRule { Column = "Code", Pattern = "[A-Z]{2}[0-9]{2}" },
                new RecipeRule { Column = "Size", OneOf = ["S", "M", "L"] },
            ],
        };
        RunResult result = RecipeRunner.Run(recipe, [input], options);
        Assert.Equal((1L, 4L), (result.RowsWritten, result.RowsRejected));
        string rejected = File.ReadAllText(result.Files.Single(f => f.Contains("_invalid")));
        foreach (string problem in new[] { "Member: is not a yes/no value", "Mail: is not an email address", "Code: does not match the pattern", "Size: is not one of the allowed values" })
            Assert.Contains(problem, rejected);
    }

    [Fact]
    public void A_remapped_row_drops_the_columns_its_map_leaves_out_and_keeps_its_extra_fields()
    {
        // The second data row has a fourth field beyond the three headers.
        string path = WriteFile("wide.csv", "A,B,C\r\n1,2,3\r\n4,5,6,7\r\n");
        using CsvSource source = CsvSource.Open(path, new OpenOptions(), _dir);
        // The one map for the one source takes source column 1 and then column 0, so column C is
        // dropped while the extra field is kept at the end. The same RowBuffer is refilled by each
        // Next.
        using var feed = new RowFeed([source], [[1, 0]], false, OperationLimits.Unlimited, "Reading", null, default);
        var row = new RowBuffer();
        Assert.True(feed.Next(row));
        Assert.Equal(["2", "1"], row.ToStrings());
        Assert.True(feed.Next(row));
        Assert.Equal(["5", "4", "7"], row.ToStrings());
    }

    [Fact]
    public void A_fixed_width_file_opens_twice()
    {
        // Columns are aligned with spaces, and FixedWidth "auto" works out their widths from the
        // text.
        string path = WriteFile("report.txt",
            "Id   Name      Amount\r\n" +
            "1    Ann       12.50\r\n" +
            "2    Bob       7.00\r\n");
        // using disposes each source before the next opening, so the loop checks that a second
        // opening of the same file gives the same kind and header.
        for (int i = 0; i < 2; i++)
        {
            using CsvSource source = CsvSource.Open(path, new OpenOptions { FixedWidth = "auto" }, _dir);
            Assert.Equal(SourceKind.FixedWidth, source.Kind);
            Assert.Equal(["Id", "Name", "Amount"], source.Header);
        }
    }
}
