/*
 * Parses a csvforge command line, turns each command into work for the engine, and returns one of
 * the exit codes declared below. RunAsync strips the GUI marker, parses the arguments, removes the
 * command word and dispatches. Most file operations go through Simple: a Build method turns the
 * options into a one-step Recipe and an input list, ApplyCommon layers the shared reading and
 * writing options on top, and Execute runs it. Run loads a recipe from JSON instead, while types,
 * info, compare and license call the engine or licensing directly. Plan checks come from
 * PlanProvider, and the catch blocks in RunAsync map failures onto exit codes.
 */
using System.Diagnostics;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Engine;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;
using CsvForge.Engine.Xlsx;

namespace CsvForge.Cli;

/// <summary>
/// Exit codes: 0 done, 1 done with warnings (see the report), 2 failed,
/// 3 the plan does not include this operation or the trial is over,
/// 4 the command line itself was wrong or the run was cancelled.
/// </summary>
public static partial class CliApp
{
    /// <summary>
    /// These are the codes the summary above describes; RunAsync maps caught exceptions onto
    /// Failed, Refused and BadArguments.
    /// </summary>
    public const int Ok = 0;
    public const int Warnings = 1;
    public const int Failed = 2;
    public const int Refused = 3;
    public const int BadArguments = 4;

    public static string Version =>
        typeof(CliApp).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// Who may do what; the app wires in the activated plan.
    public static Func<Plan> PlanProvider { get; set; } = PlanPolicy.Current;

    /// <summary>
    /// This is a raw string literal, so the indentation in front of the closing quotes is removed
    /// from every line and the text prints flush left. The exit codes it states should stay in line
    /// with the constants above.
    /// </summary>
    public const string Help = """
        csvforge - open, split, merge, de-duplicate and compare big CSV files. Your files never leave this PC.

        csvforge run <recipe.json> <input file> [more files] [--out <folder or file>] [--log <file>] [--quiet]
        csvforge info <file> [--count]
        csvforge split <file> (--rows N | --size-mb N | --column NAME) [--out <folder>]
        csvforge merge <file1> <file2> [...] [--out <file>] [--source-column] [--strict | --by-position]
        csvforge dedupe <file> [--keys a,b] [--keep first|last] [--trim] [--ignore-case] [--duplicates]
        csvforge filter <file> --column NAME --is <equals|notEquals|contains|startsWith|endsWith|isEmpty|isNotEmpty|greaterThan|lessThan|matches> [--value TEXT] [--type text|number|date]
        csvforge convert <file> --to csv|tsv|xlsx|parquet [--parquet-types text|auto]
        csvforge sort <file> --by "Country, Amount:desc:number"      (asc|desc, text|number|date, matchcase)
        csvforge fix-dates <file> --columns a,b [--from mdy|dmy|ymd|"dd.MM.yyyy"] [--to yyyy-MM-dd]
        csvforge fix-numbers <file> --columns a,b [--decimal auto|point|comma] [--decimals N]
        csvforge types <file> [--suggest]                             (what each column holds; --suggest prints tidy-up steps)
        csvforge compare <old> <new> --key a,b [--columns a,b] [--ignore-case] [--no-trim] [--xlsx] [--out <folder>]
        csvforge license [status | trial <email> | activate <key> <email>]

        Reading:  --delimiter auto|comma|semicolon|tab|pipe  --encoding auto|utf-8|utf-16|windows-1252  --no-header  --header (fixed-width: first line is a header)  --skip-lines N
                  --fixed auto|"Id:1-5, Name:6-20, Notes:21-"  (fixed-width text)   --sheet NAME|N  (Excel .xlsx files open directly; info <file> --sheets lists the sheets)
        Writing:  --format csv|tsv|xlsx|parquet  --output-delimiter X  --output-encoding auto|utf-8|utf-16|windows-1252  --bom | --no-bom  --line-ending crlf|lf
        Results are always NEW files; the input file is never changed. Exit codes: 0 done, 1 done with warnings, 2 failed, 3 needs a license or the trial, 4 bad arguments or cancelled.
        Every run is added to the run log (default %LOCALAPPDATA%\SGU\CsvForge\Logs\runs.log; choose another with --log).
        """;

    /// <summary>
    /// Handles one command line, with normal results going to output and messages to error, and
    /// returns an exit code. Exception types not caught below propagate to the caller.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error,
        CancellationToken ct = default)
    {
        try
        {
            // A file association opens this same program with "--gui"; that means
            // the normal application. Keep this at the very front so nothing
            // else ever sees the marker as a file name.
            args = AppMode.Split(args, out var guiRequested);
            // When the marker is present the GUI starts and its return value becomes the exit
            // code; no command parsing happens.
            if (guiRequested)
                return AppMode.StartGui(args, output, error);
            // pos has to be declared before the call because, with no arguments, the short-circuit
            // skips TryParse and pos stays 0.
            var pos = 0;
            if (args.Length == 0 || !Args.TryParse(args, out var a, out pos))
            {
                output.WriteLine(Help);
                // No arguments shows the help as a success. After a failed parse, a position equal
                // to the argument count also returns Ok; any other position returns BadArguments.
                return args.Length == 0 || pos == args.Length ? Ok : BadArguments;
            }
            // The match is case-insensitive, so HELP and -H also print the help.
            if (a.Positional.Count == 0 || a.Positional[0].ToLowerInvariant() is "help" or "--help" or "-h" or "/?")
            {
                output.WriteLine(Help);
                return Ok;
            }
            var command = a.Positional[0];
            // The command word is removed so that every handler sees Positional[0] as its first
            // file or sub-command argument.
            a.Positional.RemoveAt(0);
            // Only the license branch awaits; the others run synchronously. An unknown word throws
            // a UsageException, which the catch below turns into BadArguments.
            return command.ToLowerInvariant() switch
            {
                "run" => Run(a, output, error, ct),
                "merge" => Simple(a, output, error, ct, BuildMerge),
                "split" => Simple(a, output, error, ct, BuildSplit),
                "dedupe" => Simple(a, output, error, ct, BuildDedupe),
                "filter" => Simple(a, output, error, ct, BuildFilter),
                "convert" => Simple(a, output, error, ct, BuildConvert),
                "sort" => Simple(a, output, error, ct, BuildSort),
                "fix-dates" => Simple(a, output, error, ct, BuildFixDates),
                "fix-numbers" => Simple(a, output, error, ct, BuildFixNumbers),
                "types" => Types(a, output, ct),
                "compare" => Compare(a, output, error, ct),
                "info" => Info(a, output),
                "license" => await LicenseCommand(a, output, error),
                _ => throw new UsageException($"\"{command}\" is not a csvforge command. Run \"csvforge help\"."),
            };
        }
        catch (UsageException e)
        {
            // Usage mistakes get a second line pointing at the help instead of the full help text.
            await error.WriteLineAsync("csvforge: " + e.Message);
            await error.WriteLineAsync("Run \"csvforge help\" for the commands and options.");
            return BadArguments;
        }
        catch (Exception e) when (e is RecipeException or CsvFormatException or FileNotFoundException
            or InvalidOperationException or IOException or EditionLimitException)
        {
            // Only these failure types are reported as a plain message. EditionLimitException
            // returns Refused (3) and the others return Failed (2).
            await error.WriteLineAsync("Error: " + e.Message);
            return e is EditionLimitException ? Refused : Failed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through ct returns BadArguments, the same code 4 that the summary gives
            // for a wrong command line.
            await error.WriteLineAsync("Cancelled.");
            return BadArguments;
        }
    }

    // ---------- run a recipe (the same JSON the app uses) ----------

    private static int Run(Args a, TextWriter output, TextWriter error, CancellationToken ct)
    {
        // Positional[0] is the recipe file and the rest are inputs, so at least two entries are
        // needed.
        var pos = a.Positional;
        if (pos.Count < 2)
            throw new UsageException("Usage: csvforge run <recipe.json> <input file> [more input files] [--out <folder or file>] [--log <file>] [--quiet]");
        // The plan is checked before the recipe is loaded, so a plan without recipes is refused
        // without reading the JSON.
        var plan = PlanProvider();
        if (!plan.Recipes)
        {
            error.WriteLine(PlanPolicy.NeedsLicense("Recipes"));
            return Refused;
        }
        var recipe = Recipe.Load(pos[0]);
        // Inputs become absolute paths, resolved against the current directory.
        var inputs = pos.Skip(1).Select(Path.GetFullPath).ToList();
        // Several inputs always switch merging on, so run r.json a.csv b.csv treats both files as
        // merged input even when the recipe's Input.Merge is false.
        if (inputs.Count > 1 && !recipe.Input.Merge)
            recipe.Input.Merge = true;
        // The recipe's name is passed along here, while Simple passes an empty string.
        return Execute(recipe, inputs, a, output, error, ct, plan, recipe.Name);
    }

    // ---------- any operation, built from its own options ----------

    private static int Simple(Args a, TextWriter output, TextWriter error, CancellationToken ct,
        Func<Args, (Recipe recipe, List<string> inputs)> build)
    {
        // The plan is read before build runs. build may throw a UsageException, which RunAsync
        // turns into BadArguments.
        var plan = PlanProvider();
        var (recipe, inputs) = build(a);
        // ApplyCommon runs after the builder, so shared options win over what the builder set:
        // convert x.csv --to xlsx --format csv ends with Output.Format set to csv.
        ApplyCommon(a, recipe);
        return Execute(recipe, inputs, a, output, error, ct, plan, "");
    }

    private static (Recipe, List<string>) BuildSplit(Args a)
    {
        var input = One(a, "split");
        var recipe = new Recipe();
        var spec = new SplitSpec();
        // Only the first of --rows, --size-mb and --column that is present is used, in that order;
        // the others are ignored.
        if (a.Has("--rows")) { spec.By = "rows"; spec.Rows = a.Long("--rows"); }
        else if (a.Has("--size-mb")) { spec.By = "size"; spec.SizeMb = (int)a.Long("--size-mb"); }
        else if (a.Has("--column")) { spec.By = "column"; spec.Column = a.Get("--column"); }
        else throw new UsageException("Usage: csvforge split <file> (--rows N | --size-mb N | --column NAME) [--out <folder>] [--format csv|tsv|xlsx]");
        // Split has no recipe steps and is set only on the output side.
        recipe.Output.Split = spec;
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildMerge(Args a)
    {
        // Merge needs at least two files, and every positional argument becomes an input.
        if (a.Positional.Count < 2)
            throw new UsageException("Usage: csvforge merge <file1> <file2> [more files] [--out <file>] [--source-column] [--strict]");
        var recipe = new Recipe();
        recipe.Input.Merge = true;
        recipe.Input.SourceColumn = a.Flag("--source-column");
        // When both --strict and --by-position are given, --by-position wins because it is
        // assigned last.
        if (a.Flag("--strict")) recipe.Input.Headers = "strict";
        if (a.Flag("--by-position")) recipe.Input.Headers = "position";
        // The output name is the fixed word merged, not an {input} pattern like the single-file
        // builders use.
        recipe.Output.Name = "merged";
        return (recipe, a.Positional.Select(Path.GetFullPath).ToList());
    }

    private static (Recipe, List<string>) BuildDedupe(Args a)
    {
        var input = One(a, "dedupe");
        var recipe = new Recipe();
        // Without --keys, Keys stays null. --keys "a, b,,c" becomes a, b, c because entries are
        // trimmed and empty ones are dropped. --keep defaults to first.
        recipe.Steps.Add(new RecipeStep
        {
            Op = "dedupe",
            Keys = a.Has("--keys") ? a.Get("--keys").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() : null,
            Keep = a.Get("--keep", "first"),
            Trim = a.Flag("--trim"),
            IgnoreCase = a.Flag("--ignore-case"),
            WriteDuplicates = a.Flag("--duplicates"),
        });
        recipe.Output.Name = "{input}_deduped";
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildFilter(Args a)
    {
        var input = One(a, "filter");
        // Both --column and --is are required. --value defaults to an empty string and --type
        // defaults to text.
        if (!a.Has("--column") || !a.Has("--is"))
            throw new UsageException("Usage: csvforge filter <file> --column NAME --is <equals|contains|greaterThan|...> [--value TEXT] [--type text|number|date] [--out <folder>]");
        var recipe = new Recipe();
        // The filter step holds exactly one condition, built from these four options.
        recipe.Steps.Add(new RecipeStep
        {
            Op = "filter",
            Where = [new RecipeCondition { Column = a.Get("--column"), Is = a.Get("--is"), Value = a.Get("--value", ""), Type = a.Get("--type", "text") }],
        });
        recipe.Output.Name = "{input}_filtered";
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildConvert(Args a)
    {
        var input = One(a, "convert");
        var recipe = new Recipe();
        // The --to value is stored as given, with csv as the default. A later --format applied by
        // ApplyCommon replaces it.
        recipe.Output.Format = a.Get("--to", "csv");
        recipe.Output.Name = "{input}_converted";
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildSort(Args a)
    {
        var input = One(a, "sort");
        if (!a.Has("--by"))
            throw new UsageException("Usage: csvforge sort <file> --by \"Column[:desc][:number|date][:matchcase]\" [--by-more ...] [--out <folder>]. Several columns: --by \"Country, Amount:desc:number\"");
        var recipe = new Recipe();
        // Each comma-separated part becomes one SortKey in order, so the first part is the primary
        // sort. For "Country, Amount:desc:number", Country gets default settings, then Amount gets
        // Order desc and Type number.
        var step = new RecipeStep { Op = "sort", By = [] };
        // The first sort column, then as many as written: --by "Country, Amount:desc:number".
        foreach (var part in a.Get("--by").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Empty fields are kept here because there is no RemoveEmptyEntries, so "Amount:"
            // yields an empty word that reaches the default case and throws.
            var fields = part.Split(':', StringSplitOptions.TrimEntries);
            // When --date-order is given it is copied onto every key, not only onto date keys.
            var key = new SortKey { Column = fields[0], From = a.Has("--date-order") ? a.Get("--date-order") : null };
            // Words after the column may come in any order. A later word of the same kind replaces
            // an earlier one, so Amount:asc:desc sorts descending.
            foreach (var word in fields.Skip(1))
                switch (word.ToLowerInvariant())
                {
                    case "asc" or "desc": key.Order = word.ToLowerInvariant(); break;
                    case "text" or "number" or "date": key.Type = word.ToLowerInvariant(); break;
                    // matchcase only turns IgnoreCase off; the value IgnoreCase has otherwise
                    // comes from SortKey.
                    case "matchcase": key.IgnoreCase = false; break;
                    default: throw new UsageException($"\"{word}\" in --by is not known. Use asc, desc, text, number, date or matchcase.");
                }
            step.By.Add(key);
        }
        // This is reached only when every part was empty, for example --by ",".
        if (step.By.Count == 0) throw new UsageException("--by needs at least one column name.");
        recipe.Steps.Add(step);
        recipe.Output.Name = "{input}_sorted";
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildFixDates(Args a)
    {
        var input = One(a, "fix-dates");
        if (!a.Has("--columns"))
            throw new UsageException("Usage: csvforge fix-dates <file> --columns a,b [--from mdy|dmy|ymd|\"dd.MM.yyyy\"] [--to yyyy-MM-dd] [--on-error keep|empty|fail] [--out <folder>]");
        var recipe = new Recipe();
        // Options that are not given are left null rather than filled in here.
        recipe.Steps.Add(new RecipeStep
        {
            Op = "fixDates",
            Columns = List(a.Get("--columns")),
            From = a.Has("--from") ? a.Get("--from") : null,
            To = a.Has("--to") ? a.Get("--to") : null,
            OnError = a.Has("--on-error") ? a.Get("--on-error") : null,
        });
        recipe.Output.Name = "{input}_dates";
        return (recipe, [Path.GetFullPath(input)]);
    }

    private static (Recipe, List<string>) BuildFixNumbers(Args a)
    {
        var input = One(a, "fix-numbers");
        if (!a.Has("--columns"))
            throw new UsageException("Usage: csvforge fix-numbers <file> --columns a,b [--decimal auto|point|comma] [--decimals N] [--on-error keep|empty|fail] [--out <folder>]");
        var recipe = new Recipe();
        recipe.Steps.Add(new RecipeStep
        {
            Op = "fixNumbers",
            Columns = List(a.Get("--columns")),
            Decimal = a.Has("--decimal") ? a.Get("--decimal") : null,
            Decimals = a.Has("--decimals") ? (int)a.LongOrZero("--decimals") : null,
            OnError = a.Has("--on-error") ? a.Get("--on-error") : null,
        });
        recipe.Output.Name = "{input}_numbers";
        return (recipe, [Path.GetFullPath(input)]);
    }

    /// "a, b,c" -> a, b, c .
    private static List<string> List(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Report what each column holds; --suggest prints the recipe that tidies it.</summary>
    private static int Types(Args a, TextWriter output, CancellationToken ct)
    {
        var input = One(a, "types");
        var recipe = new Recipe();
        // The fresh recipe carries only the reading options from ApplyCommon, so the file opens
        // with the same delimiter, encoding, header and fixed-width settings an operation would
        // use.
        ApplyCommon(a, recipe);
        using var source = CsvSource.Open(Path.GetFullPath(input), RecipeRunner.ToOpenOptions(recipe.Input),
            Paths.TempDir, null, ct);
        // Detection looks at no more than the first 100,000 rows, the figure the next line prints.
        var columns = TypeDetector.Detect(source, 100000, null, ct);
        output.WriteLine($"{source.DisplayName}: {columns.Length} columns (looked at the first 100,000 rows)");
        foreach (var c in columns)
        {
            var line = "  " + c.Name + ": " + c.KindText;
            // Date notes are chosen in this order: mixed orders, then an order that cannot be told
            // (reported as month first), then day first. A known month-first order adds nothing.
            if (c.Kind is ColumnKind.Date or ColumnKind.DateTime)
                line += c.DateOrderMixed ? " (day-first and month-first mixed!)"
                    : c.DateOrderGuessed ? " (day or month first cannot be told; month first assumed)"
                    : c.DateOrder == DateOrder.Dmy ? " (day first)" : "";
            // Empty counts are left out for text columns.
            if (c.Empty > 0 && c.Kind != ColumnKind.Text)
                line += $", {c.Empty:N0} empty";
            // Each example prints as a row number and the quoted value, for example 1,204 ("n/a").
            if (c.Misfits > 0)
                line += $", {c.Misfits:N0} odd value(s), e.g. rows "
                    + string.Join(", ", c.MisfitExamples.Select(e => $"{e.Row:N0} (\"{e.Value}\")"));
            if (c.DirtyNumbers > 0)
                line += $", {c.DirtyNumbers:N0} need tidying";
            if (c.NonIsoDates > 0)
                line += $", {c.NonIsoDates:N0} not yyyy-MM-dd";
            output.WriteLine(line);
        }
        // --suggest wraps the suggested steps in a recipe named after the source and prints it as
        // JSON. With no steps, a plain sentence is printed instead.
        if (a.Flag("--suggest"))
        {
            var steps = TypeDetector.SuggestSteps(columns);
            var fix = new Recipe { Name = "Tidy " + source.DisplayName };
            fix.Steps.AddRange(steps);
            output.WriteLine(steps.Count == 0
                ? "Nothing to tidy: dates and numbers are already plain."
                : fix.ToJson());
        }
        // Types always returns Ok when it gets this far; failures while opening or detecting throw
        // to RunAsync.
        return Ok;
    }

    private static string One(Args a, string cmd)
    {
        // Exactly one positional argument is allowed. Zero files, or two or more, give a usage
        // error that names the command.
        if (a.Positional.Count != 1)
            throw new UsageException($"Usage: csvforge {cmd} <file> [options]. Run \"csvforge help\" for the options.");
        return a.Positional[0];
    }

    /// Reading and writing options every operation understands.
    private static void ApplyCommon(Args a, Recipe r)
    {
        // Each option changes the recipe only when it is given, so unset options keep the Recipe
        // defaults.
        if (a.Has("--delimiter")) r.Input.Delimiter = a.Get("--delimiter");
        if (a.Has("--encoding")) r.Input.Encoding = a.Get("--encoding");
        if (a.Flag("--no-header")) r.Input.Header = false;
        // --header is applied after --no-header, so passing both leaves Header true.
        if (a.Flag("--header")) r.Input.Header = true;
        // --skip-lines goes through LongOrZero and is cast to int.
        if (a.Has("--skip-lines")) r.Input.SkipLines = (int)a.LongOrZero("--skip-lines");
        if (a.Has("--fixed")) r.Input.FixedWidth = a.Get("--fixed");
        if (a.Has("--sheet")) r.Input.Sheet = a.Get("--sheet");
        if (a.Has("--parquet-types")) r.Output.ParquetTypes = a.Get("--parquet-types");
        if (a.Has("--format")) r.Output.Format = a.Get("--format");
        if (a.Has("--output-delimiter")) r.Output.Delimiter = a.Get("--output-delimiter");
        if (a.Has("--output-encoding")) r.Output.Encoding = a.Get("--output-encoding");
        if (a.Flag("--bom")) r.Output.Bom = true;
        // --no-bom is applied after --bom, so passing both leaves Bom false.
        if (a.Flag("--no-bom")) r.Output.Bom = false;
        if (a.Has("--line-ending")) r.Output.LineEnding = a.Get("--line-ending");
    }

    /// Append one entry per command to the run log (a command-line log is the same log the app writes).
    internal static void WriteRunLog(string path, string recipe, IReadOnlyList<string> inputs, RunResult? r,
        string? failure, int code, TimeSpan elapsed)
        => Core.Config.RunLog.Write(path, Version, "run", recipe, inputs, r, failure, code, elapsed, null);

    // ---------- compare two files (needs the Compare plan) ----------

    private static int Compare(Args a, TextWriter output, TextWriter error, CancellationToken ct)
    {
        // Argument checks come before the plan check, so a malformed compare command gives
        // BadArguments even without the Compare plan.
        if (a.Positional.Count != 2 || !a.Has("--key"))
            throw new UsageException("Usage: csvforge compare <old file> <new file> --key <column[,column]> [--columns a,b] [--ignore-case] [--no-trim] [--xlsx] [--out <folder>]");
        var plan = PlanProvider();
        if (!plan.Compare)
        {
            error.WriteLine(PlanPolicy.NeedsLicense("Compare"));
            return Refused;
        }
        // Keys and Columns use the same trimmed comma splitting as List. A null Columns means
        // --columns was not given. Trimming stays on unless --no-trim is passed.
        var spec = new CompareSpec
        {
            Keys = a.Get("--key").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Columns = a.Has("--columns") ? a.Get("--columns").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() : null,
            IgnoreCase = a.Flag("--ignore-case"),
            Trim = !a.Flag("--no-trim"),
            Format = a.Flag("--xlsx") ? "xlsx" : "csv",
        };
        var sw = Stopwatch.StartNew();
        // The try or catch fills these in and finally reads them, so the log entry records how the
        // run ended.
        CompareResult? result = null;
        var code = Ok;
        string? failure = null;
        var inputs = a.Positional.Select(Path.GetFullPath).ToList();
        try
        {
            // The plan's limits and the token go to the compare job. --out is made absolute, and
            // without it OutputFolder is null.
            result = CompareJob.Run(inputs[0], inputs[1], spec, new RunOptions
            {
                Limits = plan.Limits,
                Ct = ct,
                OutputFolder = a.Has("--out") ? Path.GetFullPath(a.Get("--out")) : null,
                TempFolder = Paths.TempDir,
            });
            // --quiet hides the summary and the list of written files, but warnings are still
            // written to error.
            if (!a.Flag("--quiet"))
            {
                output.WriteLine(result.Summary());
                foreach (var f in result.Files) output.WriteLine("  wrote " + f);
            }
            foreach (var w in result.Warnings) error.WriteLine("Warning: " + w);
            // Any warning turns the exit code into Warnings (1).
            code = result.Warnings.Count > 0 ? Warnings : Ok;
        }
        catch (Exception e) when (e is RecipeException or CsvFormatException or FileNotFoundException
            or InvalidOperationException or IOException or EditionLimitException)
        {
            failure = e.Message;
            // This is the same mapping RunAsync uses: EditionLimitException gives Refused, and the
            // other listed types give Failed.
            code = e is EditionLimitException ? Refused : Failed;
            error.WriteLine(e.Message);
        }
        finally
        {
            // --log chooses the log file; otherwise Paths.RunLogFile is used.
            var logPath = a.Has("--log") ? Path.GetFullPath(a.Get("--log")) : Paths.RunLogFile;
            // I/O and access errors while logging are swallowed, so writing the log never changes
            // the exit code that follows.
            try
            {
                // The log's folder is created first, so the first entry can be written even when
                // the folder does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // The compare entry is written here directly, not through WriteRunLog. It holds a
                // timestamp line, the old and new file names without folders, the summary or
                // failure text, and the exit code, in UTF-8 without a byte order mark.
                File.AppendAllText(logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] csvforge {Version} compare\n" +
                    $"  old: {Path.GetFileName(inputs[0])}\n  new: {Path.GetFileName(inputs[1])}\n" +
                    (result != null ? "  " + result.Summary() + "\n" : "") +
                    (failure != null ? "  FAILED: " + failure + "\n" : "") +
                    $"  exit code {code}\n", new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return code;
    }

    // ---------- info ----------

    private static int Info(Args a, TextWriter output)
    {
        var input = One(a, "info");
        var recipe = new Recipe();
        ApplyCommon(a, recipe); // so fixed-width and headerless files are interpreted correctly, like the app does
        // The opened source supplies every detail printed below.
        using var source = CsvSource.Open(Path.GetFullPath(input), RecipeRunner.ToOpenOptions(recipe.Input), Paths.TempDir);
        // --sheets lists the workbook's sheets before the other details, with hidden sheets
        // marked.
        if (a.Flag("--sheets"))
            foreach (var sh in XlsxReader.ListSheets(source.Path))
                output.WriteLine($"  {sh.Number}. {sh.Name}{(sh.Hidden ? " (hidden)" : "")}");
        output.WriteLine("File:       " + source.Path);
        if (source.Kind == SourceKind.Excel) output.WriteLine("Excel sheet: " + source.SheetName);
        if (source.Kind == SourceKind.FixedWidth) output.WriteLine("Fixed-width: " + source.FixedWidthText);
        output.WriteLine($"Size:       {new FileInfo(source.Path).Length:N0} bytes");
        output.WriteLine($"Encoding:   {source.OriginalEncoding}{(source.Dialect.HasBom ? " (with byte order mark)" : "")}");
        output.WriteLine("Delimiter:  " + CsvDialect.DelimiterName(source.Dialect.Delimiter));
        output.WriteLine("Header row: " + (source.Dialect.HasHeader ? "yes" : "no (columns are named Column 1, Column 2, ...)"));
        output.WriteLine($"Columns:    {source.Header.Length}");
        // At most 60 column names are printed. With 75 columns the list stops at 60, and the next
        // line reports 15 more.
        for (var i = 0; i < Math.Min(source.Header.Length, 60); i++)
            output.WriteLine($"  {i + 1,3}. {source.Header[i]}");
        if (source.Header.Length > 60) output.WriteLine($"  ... and {source.Header.Length - 60} more");
        if (a.Flag("--count"))
        {
            // --count builds the row index to get exact figures. Ragged and blank lines are
            // reported only when present, and at most five ragged row numbers are printed.
            var index = source.BuildIndex();
            output.WriteLine($"Rows:       {index.RowCount:N0}");
            if (index.RaggedRows > 0)
                output.WriteLine($"Ragged:     {index.RaggedRows:N0} rows have a different number of fields than the header (first at row {string.Join(", ", index.FirstRaggedRows.Take(5))})");
            if (index.BlankRows > 0)
                output.WriteLine($"Blank:      {index.BlankRows:N0} blank lines are skipped");
        }
        else
        {
            // Without --count the row figure is the source's estimate.
            output.WriteLine($"Rows:       about {source.EstimateRows():N0} (add --count to count exactly)");
        }
        return Ok;
    }

    // ---------- license ----------

    private static async Task<int> LicenseCommand(Args a, TextWriter output, TextWriter error)
    {
        // Licensing is initialized before any sub-command reads its state.
        AppLicense.Initialize();
        // No sub-command means status.
        var sub = a.Positional.Count > 0 ? a.Positional[0].ToLowerInvariant() : "status";
        switch (sub)
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                // Status reads PlanPolicy.Current directly rather than PlanProvider.
                var plan = PlanPolicy.Current();
                // A null MaxRows prints as unlimited.
                output.WriteLine($"Plan: {plan.Name}; rows per operation: {plan.MaxRows?.ToString("N0") ?? "unlimited"}; recipes: {Yn(plan.Recipes)}; compare: {Yn(plan.Compare)}; folder watch: {Yn(plan.Watch)}");
                return Ok;
            case "trial":
                // trial needs a valid email as the second positional argument. A missing or
                // invalid one is a usage error (4), while an unsuccessful trial call returns
                // Failed (2) with its message.
                if (a.Positional.Count < 2 || !AppLicense.IsValidEmail(a.Positional[1]))
                    throw new UsageException("Usage: csvforge license trial <your email address>");
                var trialResult = await AppLicense.StartTrialAsync(a.Positional[1], null);
                if (!trialResult.Success) { error.WriteLine(trialResult.Message); return Failed; }
                output.WriteLine(AppLicense.StatusText());
                return Ok;
            case "activate":
                // activate takes the key, then the email. Only the email is checked here before
                // the call.
                if (a.Positional.Count < 3 || !AppLicense.IsValidEmail(a.Positional[2]))
                    throw new UsageException("Usage: csvforge license activate <license key> <your email address>");
                var act = await AppLicense.ActivateAsync(a.Positional[1], a.Positional[2], null);
                if (!act.Success) { error.WriteLine(act.Message); return Failed; }
                output.WriteLine(AppLicense.StatusText());
                return Ok;
            default:
                throw new UsageException("Usage: csvforge license [status | trial <email> | activate <key> <email>]");
        }
    }

    /// <summary>
    /// The "no" text also tells the user how to get the feature.
    /// </summary>
    private static string Yn(bool b) => b ? "yes" : "no (needs a license or the trial)";
}
