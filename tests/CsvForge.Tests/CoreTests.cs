/*
 * Checks the core rules apart from the command line. PlanPolicy turns a licence tier and its
 * feature values into a Plan; RunLog writes each entry; UpdateNoticeModel turns a feed into
 * notices and finds links in text; AutoTicketLogging chooses the error-report key. The class is in
 * the "Environment" collection with the CLI tests because the update test sets a process-wide
 * environment variable.
 */
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Core.Logging;
using CsvForge.Core.Updates;
using CsvForge.Engine.Recipes;
using SGU.Tools;

namespace CsvForge.Tests;

/// <summary>The core's rules: plans, the run log, update notices and the error-report key.</summary>
[Collection("Environment")]
public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// A new folder for each test, deleted with its contents by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("csvforge-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_plan_follows_the_tier_and_a_paid_licence_reads_its_features()
    {
        // The Free tier gives Plan.Free even though the lookup answers "true" for every feature.
        Assert.Equal(Plan.Free, PlanPolicy.For(AppLicenseTier.Free, _ => "true"));
        // Trial with no values has no row ceiling (null) and all three features on.
        Assert.Equal(new Plan("Trial", null, true, true, true), PlanPolicy.For(AppLicenseTier.Trial, _ => null));
        var features = new Dictionary<string, string?> { ["maxRows"] = "1000", ["recipes"] = "false", ["compare"] = null, ["watch"] = "maybe" };
        // Plan's fields are the name, the row ceiling, then recipes, compare and watch. "1000"
        // sets the ceiling, "false" turns recipes off, null leaves compare on, and "maybe" cannot
        // be read, so watch takes the free value, false.
        Assert.Equal(new Plan("Paid", 1000, false, true, false), PlanPolicy.For(AppLicenseTier.Paid, name => features[name]));
    }

    /// <summary>
    /// Flag trims its value and ignores case. Null counts as on whatever the free value is, "false"
    /// is off, and any other text gives the free edition's value.
    /// </summary>
    [Theory]
    [InlineData(null, false, true)]      // no value means on
    [InlineData(" TRUE ", false, true)]
    [InlineData("false", true, false)]
    [InlineData("maybe", false, false)]  // unreadable: the free edition's value
    public void A_feature_flag_reads_true_false_or_falls_back(string? value, bool freeValue, bool expected) =>
        Assert.Equal(expected, PlanPolicy.Flag(value, freeValue));

    /// <summary>
    /// Null or " Unlimited " means no ceiling and a positive plain integer is the ceiling. Zero, or
    /// a number written with a separator, falls back to FreeMaxRows.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(" Unlimited ", null)]
    [InlineData("5000", 5000L)]
    [InlineData("0", PlanPolicy.FreeMaxRows)]       // not above zero
    [InlineData("1,000", PlanPolicy.FreeMaxRows)]   // not a plain number
    public void A_row_ceiling_is_unlimited_a_number_or_the_free_ceiling(string? value, long? expected) =>
        Assert.Equal(expected, PlanPolicy.Rows(value));

    [Fact]
    public void The_run_log_appends_what_ran_how_it_ended_and_what_it_wrote()
    {
        var log = Path.Combine(_dir, "Logs", "runs.log");
        var input = Path.Combine(_dir, "in.csv");
        File.WriteAllText(input, "Id\n1\n");
        var result = new RunResult { RowsRead = 2, RowsWritten = 1, DuplicatesRemoved = 1 };
        result.Files.Add("/out/in_deduped.csv");
        result.Warnings.Add("Look here.");
        // The arguments are the log path, version, command, name, inputs, result, error message,
        // exit code, elapsed time and an optional summary. The second call logs a failure for a
        // file that does not exist, with no result.
        RunLog.Write(log, "1.2.3", "run", "Tidy", [input], result, null, 1, TimeSpan.FromSeconds(2), "a summary");
        RunLog.Write(log, "1.2.3", "compare", "", [Path.Combine(_dir, "gone.csv")], null, "It broke.", 2, TimeSpan.Zero);

        var lines = File.ReadAllLines(log);
        // The header holds a bracketed timestamp, the program and version, the command and the
        // quoted name; when the name is empty the quoted part is left out, as the second entry
        // shows.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] csvforge 1\.2\.3 run ""Tidy""$", lines[0]);
        // The input "Id\n1\n" is 5 bytes and is logged by name, size and folder. A count that was
        // never set, here rows filtered out, still prints as 0, and the time has one decimal.
        Assert.Equal([
            $"  input: in.csv (5 bytes) in {_dir}",
            "  rows: 2 read, 1 written, 0 filtered out, 1 duplicates removed",
            "  wrote: /out/in_deduped.csv",
            "  warning: Look here.",
            "  a summary",
            "  time: 2.0 s, exit code 1"], lines[1..7]);
        Assert.EndsWith("csvforge 1.2.3 compare", lines[7]);
        // A file that does not exist is logged as 0 bytes.
        Assert.Equal([$"  input: gone.csv (0 bytes) in {_dir}", "  FAILED: It broke.", "  time: 0.0 s, exit code 2"], lines[8..]);
    }

    [Fact]
    public async Task A_newer_version_gives_one_notice_with_its_link_only_when_it_is_a_web_link()
    {
        // No check result gives no notice.
        var model = new UpdateNoticeModel(CsvUpdates.CreateChecker(), "1.0.0");
        Assert.Empty(model.NoticesFor(null));
        var feed = Path.Combine(_dir, "feed.json");
        // This variable points the checker at a local JSON feed; it is cleared in finally so no
        // later test reads it.
        Environment.SetEnvironmentVariable(RatchetUpdateChecker.FeedEnvironmentVariable, feed);
        try
        {
            File.WriteAllText(feed, """{"version":"2.0.0","notes":"https://example.com/notes"}""");
            var notice = Assert.Single(model.NoticesFor(await model.CheckAsync()));
            Assert.Equal(new UpdateNotice(UpdateNoticeKind.NewVersion, "CsvForge 2.0.0 is available (you have 1.0.0).", "https://example.com/notes", "2.0.0"), notice);

            // When the notes link is not a web link, the notice is still given but carries no
            // link.
            File.WriteAllText(feed, """{"version":"2.0.0","notes":"file:///etc/notes"}""");
            Assert.Null(Assert.Single(model.NoticesFor(await model.CheckAsync())).ReleaseNotesUrl);

            // A feed version equal to the current one gives no notice.
            File.WriteAllText(feed, """{"version":"1.0.0"}""");
            Assert.Empty(model.NoticesFor(await model.CheckAsync()));
        }
        finally
        {
            Environment.SetEnvironmentVariable(RatchetUpdateChecker.FeedEnvironmentVariable, null);
        }
    }

    [Fact]
    public void Links_are_found_in_text_without_trailing_punctuation()
    {
        Assert.Empty(UpdateNoticeModel.LinksIn(null));
        // Each link comes as (start, length, text). The first starts after the five characters of
        // "Read " and is 25 characters long, without the full stop. The second loses its closing
        // parenthesis and comma. A scheme with nothing after it, and any scheme other than http or
        // https, is not taken as a link.
        Assert.Equal(
            [(5, 25, "https://example.com/notes"), (40, 20, "http://example.org/x")],
            UpdateNoticeModel.LinksIn("Read https://example.com/notes. Or (see http://example.org/x), not https://. or ftp://example.net"));
    }

    /// <summary>
    /// The trimmed environment value wins if it looks like a key, that is the lower-case prefix
    /// followed by at least one more character. Otherwise the embedded key is used if it qualifies,
    /// and null is returned when neither does.
    /// </summary>
    [Theory]
    [InlineData("at_embedded", " at_env ", "at_env")]    // the environment's key wins, trimmed
    [InlineData("at_embedded", "at_", "at_embedded")]    // a bare prefix is no key
    [InlineData("AT_embedded", "key", null)]             // the prefix is case-sensitive
    [InlineData(null, null, null)]
    public void The_error_report_key_prefers_the_environment_and_must_look_like_a_key(string? embedded, string? environment, string? expected) =>
        Assert.Equal(expected, AutoTicketLogging.ResolveKey(embedded, environment));
}
