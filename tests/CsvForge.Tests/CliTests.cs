/*
 * Drives the command line end to end with real files and checks what the program prints, which
 * exit code it returns and which files it writes. Each test writes CSV text into its own temporary
 * folder and calls CliApp.RunAsync with in-memory writers for standard output and error. Outputs
 * land beside the input or in the given out folder, and are read back with line endings turned
 * into "\n". A static constructor points the data environment variable at a separate temporary
 * folder before any test runs, so the run log, temp files and licence folder are kept there. Tests
 * that need compare or recipes swap CliApp.PlanProvider for a trial plan and restore it in
 * finally, so later tests get the default free plan again.
 */
using System.Text;
using CsvForge.Cli;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Engine.Recipes;
using SGU.Tools;

namespace CsvForge.Tests;

/// <summary>
/// The command line, through <see cref="CliApp.RunAsync"/> as the program calls it. The tests that set
/// CliApp.PlanProvider or environment variables share one collection, so none of them runs beside another.
/// </summary>
[Collection("Environment")]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it with everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("csvforge-cli-").FullName;

    // Every path of Paths (run log, temp, licence folder) goes under a temporary folder.
    static CliTests() =>
        Environment.SetEnvironmentVariable(Paths.DataEnvironmentVariable, Directory.CreateTempSubdirectory("csvforge-data-").FullName);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The default text has a header and four rows, and the third row repeats the first exactly.
    /// The dedupe, sort and compare tests count on that repeat. Returns the full path.
    /// </summary>
    private string Make(string name, string text = "Id,Name,Amount\n1,Ann,10\n2,Bob,20\n1,Ann,10\n3,Cy,5\n")
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The name is relative to the test folder and may include a subfolder, as the compare test's
    /// diff output does; normalising CRLF lets expected strings use "\n" only.
    /// </summary>
    private string Lines(string name) => File.ReadAllText(Path.Combine(_dir, name)).ReplaceLineEndings("\n");

    /// <summary>
    /// Both streams are captured in memory; tests deconstruct the result as (code, output, error).
    /// </summary>
    private static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task Help_is_printed_for_no_command_help_and_its_spellings()
    {
        // Collection expressions have no type of their own, so the one new[] element gives the
        // outer array the element type string[]. The first case passes no arguments at all.
        foreach (var args in new[] { [], ["help"], ["--help"], new[] { "/?" } })
        {
            var (code, output, _) = await Run(args);
            Assert.Equal(CliApp.Ok, code);
            // The usage line for split serves as proof that the whole help text was printed.
            Assert.Contains("csvforge split <file>", output);
        }
    }

    [Fact]
    public async Task Info_counts_rows_and_lists_the_sheets_of_an_xlsx()
    {
        // The default file gives 3 columns and 4 data rows, the repeated row included; the padding
        // after each label is part of the asserted text.
        var (code, output, _) = await Run("info", Make("a.csv"), "--count");
        Assert.Equal(CliApp.Ok, code);
        Assert.Contains("Columns:    3", output);
        Assert.Contains("Rows:       4", output);

        // Convert names its output a_converted.xlsx beside the input. The next call opens that
        // workbook, whose only sheet is Sheet1.
        Assert.Equal(CliApp.Ok, (await Run("convert", Make("a.csv"), "--to", "xlsx")).Code);
        (code, output, _) = await Run("info", Path.Combine(_dir, "a_converted.xlsx"), "--sheets");
        Assert.Equal(CliApp.Ok, code);
        Assert.Contains("  1. Sheet1", output);
        Assert.Contains("Excel sheet: Sheet1", output);
    }

    [Fact]
    public async Task Split_writes_parts_into_the_out_folder()
    {
        // With --rows 3 the 4 data rows become parts of 3 and 1. Each part repeats the header, so
        // the parts read back as 4 and 2 lines; Order() sorts the file names so the larger part
        // comes first.
        var (code, _, _) = await Run("split", Make("a.csv"), "--rows", "3", "--out", Path.Combine(_dir, "parts"));
        Assert.Equal(CliApp.Ok, code);
        var parts = Directory.GetFiles(Path.Combine(_dir, "parts")).Order().Select(File.ReadAllLines).ToArray();
        Assert.Equal([4, 2], parts.Select(p => p.Length));
        Assert.All(parts, p => Assert.Equal("Id,Name,Amount", p[0]));
    }

    [Fact]
    public async Task Merge_appends_the_files_into_the_out_file()
    {
        // With --source-column, each row ends with the name (not the path) of its file. The output
        // holds the header, the four rows of a.csv and then the row of b.csv at index 5, so
        // b.csv's header is not written again.
        var (code, _, _) = await Run("merge", Make("a.csv"), Make("b.csv", "Id,Name,Amount\n9,Dee,1\n"),
            "--out", Path.Combine(_dir, "all.csv"), "--source-column");
        Assert.Equal(CliApp.Ok, code);
        var lines = Lines("all.csv").Split('\n');
        Assert.Equal("Id,Name,Amount,_source_file", lines[0]);
        Assert.Equal("9,Dee,1,b.csv", lines[5]);
    }

    [Fact]
    public async Task Dedupe_keeps_the_first_of_each_key_and_writes_the_duplicates()
    {
        // Keyed on Id, only the fourth row repeats an earlier key. It is dropped from
        // a_deduped.csv and written, under its own header, to a_deduped_duplicates.csv.
        var (code, output, _) = await Run("dedupe", Make("a.csv"), "--keys", "Id", "--duplicates");
        Assert.Equal(CliApp.Ok, code);
        Assert.Contains("1 duplicates removed", output);
        Assert.Equal("Id,Name,Amount\n1,Ann,10\n2,Bob,20\n3,Cy,5\n", Lines("a_deduped.csv"));
        Assert.Equal("Id,Name,Amount\n1,Ann,10\n", Lines("a_deduped_duplicates.csv"));
    }

    [Fact]
    public async Task Filter_keeps_the_matching_rows()
    {
        // The number type matters: 10, 20 and 10 are above 9 and 5 is not, while as text "10"
        // would sort before "9".
        var (code, _, _) = await Run("filter", Make("a.csv"), "--column", "Amount", "--is", "greaterThan", "--value", "9", "--type", "number");
        Assert.Equal(CliApp.Ok, code);
        Assert.Equal("Id,Name,Amount\n1,Ann,10\n2,Bob,20\n1,Ann,10\n", Lines("a_filtered.csv"));
    }

    [Fact]
    public async Task Convert_writes_tsv_xlsx_and_parquet()
    {
        // Replaces a.csv with a two-column file; each format then lands in a_converted with its
        // own extension.
        Make("a.csv", "Id,Name\n1,Ann\n");
        foreach (var format in new[] { "tsv", "xlsx", "parquet" })
            Assert.Equal(CliApp.Ok, (await Run("convert", Path.Combine(_dir, "a.csv"), "--to", format)).Code);
        Assert.Equal("Id\tName\n1\tAnn\n", Lines("a_converted.tsv"));
        // An .xlsx is a zip archive, which begins with "PK", and a Parquet file begins with
        // "PAR1". Reading them as text only checks those leading bytes.
        Assert.StartsWith("PK", Lines("a_converted.xlsx"));
        Assert.StartsWith("PAR1", Lines("a_converted.parquet"));
        // A tab character given as the delimiter, as a shell or a decoded JSON escape hands it on.
        Assert.Equal(CliApp.Ok, (await Run("convert", Path.Combine(_dir, "a.csv"), "--to", "csv", "--output-delimiter", "\t")).Code);
        // A tab given as the output delimiter gives the same text as the tsv conversion.
        Assert.Equal("Id\tName\n1\tAnn\n", Lines("a_converted.csv"));
    }

    [Fact]
    public async Task Sort_orders_by_the_given_columns()
    {
        // Sorts by Amount descending as a number, then by Id: 20, 10, 10, 5. As text, "5" would
        // come first in descending order.
        var (code, _, _) = await Run("sort", Make("a.csv"), "--by", "Amount:desc:number, Id");
        Assert.Equal(CliApp.Ok, code);
        Assert.Equal("Id,Name,Amount\n2,Bob,20\n1,Ann,10\n1,Ann,10\n3,Cy,5\n", Lines("a_sorted.csv"));
    }

    [Fact]
    public async Task Fix_dates_rewrites_day_first_dates_as_iso()
    {
        // With dmy, 24/01/2024 is read as 24 January; the output is named with a _dates suffix.
        var (code, _, _) = await Run("fix-dates", Make("d.csv", "Id,Date\n1,24/01/2024\n2,31/12/2023\n"), "--columns", "Date", "--from", "dmy");
        Assert.Equal(CliApp.Ok, code);
        Assert.Equal("Id,Date\n1,2024-01-24\n2,2023-12-31\n", Lines("d_dates.csv"));
    }

    [Fact]
    public async Task Fix_numbers_rewrites_comma_decimals_as_plain_numbers()
    {
        // The amounts are quoted because they hold commas. With --decimal comma, "1.234,50" loses
        // its dot separator and keeps both decimals, giving 1234.50.
        var (code, _, _) = await Run("fix-numbers", Make("n.csv", "Id,Amount\n1,\"1.234,50\"\n2,\"20,5\"\n"), "--columns", "Amount", "--decimal", "comma");
        Assert.Equal(CliApp.Ok, code);
        Assert.Equal("Id,Amount\n1,1234.50\n2,20.5\n", Lines("n_numbers.csv"));
    }

    [Fact]
    public async Task Types_reports_each_column_and_suggests_the_tidy_up_recipe()
    {
        // Both dates are day-first and neither is yyyy-MM-dd, hence the count of 2. --suggest
        // prints a recipe, recognised here by its fixDates step in JSON.
        var (code, output, _) = await Run("types", Make("d.csv", "Id,Date\n1,24/01/2024\n2,31/12/2023\n"), "--suggest");
        Assert.Equal(CliApp.Ok, code);
        Assert.Contains("  Id: whole number", output);
        Assert.Contains("  Date: date (day first), 2 not yyyy-MM-dd", output);
        Assert.Contains("\"op\": \"fixDates\"", output);
    }

    [Fact]
    public async Task Compare_is_refused_on_the_free_plan_and_runs_on_a_plan_with_compare()
    {
        // Against old.csv, the new file changes the Amount of Id 1, keeps Id 2, drops Id 3 and
        // adds Id 4. The same arguments are used for both runs.
        string[] args = ["compare", Make("old.csv"), Make("new.csv", "Id,Name,Amount\n1,Ann,11\n2,Bob,20\n4,Di,7\n"), "--key", "Id", "--out", Path.Combine(_dir, "diff")];
        var (code, _, error) = await Run(args);
        Assert.Equal(CliApp.Refused, code);
        Assert.Contains("Compare needs a license", error);

        var saved = CliApp.PlanProvider;
        // Trial tier with a feature lookup that returns null for every name. As CoreTests shows, a
        // missing value counts as on, so compare and recipes are allowed.
        CliApp.PlanProvider = () => PlanPolicy.For(AppLicenseTier.Trial, _ => null);
        try
        {
            (code, _, error) = await Run(args);
        }
        finally
        {
            CliApp.PlanProvider = saved;
        }
        Assert.Contains("Warning: 1 rows in the old file repeat", error); // old.csv repeats Id 1
        // A compare that finishes but reports warnings exits with Warnings rather than Ok.
        Assert.Equal(CliApp.Warnings, code);
        // The added row appears in the diff file, which is named after both inputs and written
        // into the out folder.
        Assert.Contains("4,Di,7", Lines(Path.Combine("diff", "old_vs_new_diff.csv")));
    }

    [Fact]
    public async Task Run_is_refused_on_the_free_plan_and_on_a_recipe_plan_runs_and_logs_every_run()
    {
        // One dedupe step with no keys; the expected output shows it drops the fully repeated row.
        var recipe = new Recipe { Name = "No doubles" };
        recipe.Steps.Add(new RecipeStep { Op = "dedupe" });
        var recipePath = Make("r.json", recipe.ToJson());
        var log = Path.Combine(_dir, "runs.log");
        // The .tsv extension on --out gives tab-separated output. Both runs append to the same
        // --log file.
        string[] args = ["run", recipePath, Make("a.csv"), "--out", Path.Combine(_dir, "result.tsv"), "--log", log];
        var (code, _, error) = await Run(args);
        Assert.Equal(CliApp.Refused, code);
        Assert.Contains("Recipes need a license", error);

        var saved = CliApp.PlanProvider;
        CliApp.PlanProvider = () => PlanPolicy.For(AppLicenseTier.Trial, _ => null);
        try
        {
            (code, _, _) = await Run(args);
            Assert.Equal(CliApp.Ok, code);
            Assert.Equal("Id\tName\tAmount\n1\tAnn\t10\n2\tBob\t20\n3\tCy\t5\n", Lines("result.tsv"));
            (code, _, _) = await Run("run", recipePath, Path.Combine(_dir, "missing.csv"), "--log", log);
            Assert.Equal(CliApp.Failed, code);
        }
        finally
        {
            CliApp.PlanProvider = saved;
        }
        // The log holds an entry for the successful run (exit code 0) and one for the failed run,
        // with its FAILED line and exit code 2.
        var entries = File.ReadAllText(log);
        Assert.Contains("run \"No doubles\"", entries);
        Assert.Contains("exit code 0", entries);
        Assert.Contains("FAILED: The file", entries);
        Assert.Contains("exit code 2", entries);
    }

    [Fact]
    public async Task License_shows_the_free_plan_and_trial_and_activation_are_refused()
    {
        // No licence is stored in the temporary data folder, so the status is the free plan, with
        // its row ceiling printed with thousands separators.
        var (code, output, _) = await Run("license", "status");
        Assert.Equal(CliApp.Ok, code);
        Assert.Contains("Plan: Free; rows per operation: 250,000", output);

        // Both a trial request and an activation must end with some code other than Ok and the
        // service's refusal text on standard error.
        foreach (var args in new[] { new[] { "license", "trial", "me@example.com" }, ["license", "activate", "KEY-1", "me@example.com"] })
        {
            string error;
            (code, _, error) = await Run(args);
            Assert.NotEqual(CliApp.Ok, code);
            Assert.Contains("The license service refuses this request", error);
        }
    }

    [Fact]
    public async Task A_file_over_the_free_row_limit_is_refused()
    {
        var text = new StringBuilder("Id\n");
        // The loop runs from 0 to FreeMaxRows inclusive, so it writes one data row more than the
        // free ceiling.
        for (var i = 0; i <= PlanPolicy.FreeMaxRows; i++) text.Append(i).Append('\n');
        var (code, _, error) = await Run("dedupe", Make("big.csv", text.ToString()));
        Assert.Equal(CliApp.Refused, code);
        Assert.StartsWith("Error: ", error);
        // The refusal comes before any output is written, so no partial deduped file is left
        // behind.
        Assert.False(File.Exists(Path.Combine(_dir, "big_deduped.csv")));
    }

    [Fact]
    public async Task A_usage_mistake_gives_4()
    {
        // Split without --rows is a usage mistake: it returns BadArguments and prints split's
        // usage on standard error.
        var (code, _, error) = await Run("split", Make("a.csv"));
        Assert.Equal(CliApp.BadArguments, code);
        Assert.Contains("Usage: csvforge split", error);
    }

    [Fact]
    public async Task Gui_is_taken_out_before_parsing_and_reported_when_the_desktop_program_is_missing()
    {
        // Split removes each --gui argument, whatever its case and position, keeps the rest in
        // order and reports through gui that one was present.
        Assert.Equal(["info", "a.csv"], AppMode.Split(["--GUI", "info", "a.csv", "--gui"], out var gui));
        Assert.True(gui);

        // With --GUI the command line looks for the desktop program; since it is not found there,
        // the run fails with an error message.
        var (code, _, error) = await Run("--GUI", Make("a.csv"));
        Assert.Equal(CliApp.Failed, code);
        Assert.Contains("The desktop program was not found", error);
    }
}
