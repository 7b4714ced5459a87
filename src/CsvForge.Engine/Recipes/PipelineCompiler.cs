/*
 * Compiles a parsed recipe into a runnable pipeline. It walks the steps once and keeps the current
 * column list, so each step resolves its columns against the shape produced by the steps before
 * it. Row-changing steps go into one of three lists, depending on whether a dedupe or sort has
 * been seen yet. Dedupe and sort are recorded as specs rather than row steps. ColumnResolver does
 * every name lookup, and a missing column on an optional step becomes a warning instead of an
 * error.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;

namespace CsvForge.Engine.Recipes;

/// <summary>"dedupe": the rows whose chosen columns have the same value are seen only once.</summary>
public sealed record DedupeSpec(int[] KeyColumns, bool Trim, bool IgnoreCase, bool KeepLast, bool WriteDuplicates);

/// <summary>A recipe turned into something the engine can run, plus warnings about steps that were left out.</summary>
public sealed class CompiledPipeline
{
    /// Steps before the optional "dedupe".
    public required IRowStep[] Before { get; init; }
    /// <summary>
    /// Null when the recipe has no dedupe step; otherwise its key indexes refer to HeaderAtDedupe,
    /// not the input header.
    /// </summary>
    public DedupeSpec? Dedupe { get; init; }
    /// Steps between "dedupe" and "sort".
    public required IRowStep[] After { get; init; }
    /// <summary>
    /// Null when there is no sort step; its keys were resolved against the column list at the
    /// sort's place.
    /// </summary>
    public SortKeySpec[]? Sort { get; init; }
    /// Steps after "sort".
    public IRowStep[] AfterSort { get; init; } = Array.Empty<IRowStep>();
    /// The column names as they stand at the "dedupe" step.
    public string[] HeaderAtDedupe { get; init; } = Array.Empty<string>();
    /// The step that sets the bad rows aside, if that is what it was told to do.
    public ValidateStep? Rejecting { get; init; }
    /// The column names as they will be written out (after select/drop/rename).
    public required string[] OutputHeader { get; init; }
    /// <summary>
    /// Filled once by Compile, with one line per optional step skipped for a missing column.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// Every step that reports, from all three lists.
    public IEnumerable<IReportingStep> Reporters =>
        Before.Concat(After).Concat(AfterSort).OfType<IReportingStep>();

    /// <summary>
    /// Sets Counting on each reporting step in the three lists. ValidateStep only tallies problems
    /// and writes rejected rows while this flag is set.
    /// </summary>
    public void StartCounting()
    {
        foreach (IReportingStep r in Reporters)
        {
            r.Counting = true;
        }
    }

    /// Returns false as soon as a step has taken out or set aside the row.
    public static bool Run(IRowStep[] steps, RowBuffer row)
    {
        // Steps run in list order and share the same row, so each step sees the edits of the ones
        // before it.
        foreach (IRowStep s in steps)
        {
            // Returning here skips the remaining steps for this row.
            if (!s.Apply(row))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Turns the parsed steps into engine objects and knows the shape of the data at each one. "select"/"drop"/"rename"
/// change the shape, and every step finds its columns in the shape at its own place.
/// </summary>
public static class PipelineCompiler
{
    /// <summary>
    /// Throws RecipeException for any malformed step, except that ColumnNotFoundException on an
    /// optional step is turned into a warning.
    /// </summary>
    public static CompiledPipeline Compile(IReadOnlyList<RecipeStep> steps, string[] header)
    {
        List<string> warnings = new();
        List<IRowStep> before = new(), after = new(), afterSort = new();
        SortKeySpec[]? sort = null;
        ValidateStep? rejecting = null;
        DedupeSpec? dedupe = null;
        string[] headerAtDedupe = Array.Empty<string>();
        // Replaced by select, drop and rename, so later lookups and OutputHeader reflect the
        // reshaped columns.
        string[] current = header;

        for (int i = 0; i < steps.Count; i++)
        {
            RecipeStep raw = steps[i];
            // A missing op becomes empty text and falls through to the unknown-step error.
            string op = (raw.Op ?? "").Trim().ToLowerInvariant();
            // For steps trim, dedupe, filter, sort, select: trim goes to before, filter to after,
            // and select to afterSort.
            List<IRowStep> target = sort is not null ? afterSort : dedupe is null ? before : after;
            // Only ColumnNotFoundException on an optional step is caught; other recipe errors stop
            // compilation even for optional steps.
            try
            {
                switch (op)
                {
                    case "select" or "keep":
                    {
                        // Lookups finish before anything is added, so a missing column leaves
                        // target and current untouched when the step is skipped.
                        List<int> keep = Require(raw.Columns, "select", "columns").Select(c => ColumnResolver.Find(current, c)).ToList();
                        // Rest appends the unnamed columns in their current order. Example:
                        // columns A,B,C with columns [C] gives indexes 2,0,1 and header C,A,B.
                        if (raw.Rest)
                        {
                            for (int k = 0; k < current.Length; k++)
                            {
                                if (!keep.Contains(k))
                                {
                                    keep.Add(k);
                                }
                            }
                        }
                        target.Add(new RemapStep(keep.ToArray()));
                        // Later steps must find columns by their new positions, so the header is
                        // rebuilt from the same index list the row step uses.
                        current = keep.Select(k => current[k]).ToArray();
                        break;
                    }
                    case "remove" or "drop":
                    {
                        // A set, so naming a column twice drops it once; the kept columns stay in
                        // their original order.
                        HashSet<int> gone = Require(raw.Columns, "drop", "columns").Select(c => ColumnResolver.Find(current, c)).ToHashSet();
                        int[] keep = Enumerable.Range(0, current.Length).Where(k => !gone.Contains(k)).ToArray();
                        target.Add(new RemapStep(keep));
                        current = keep.Select(k => current[k]).ToArray();
                        break;
                    }
                    case "rename":
                    {
                        // Rename adds no row step; only the header names change.
                        Dictionary<string, string> map = raw.Map ?? throw new RecipeException("Step \"rename\" needs a \"map\" of old name to new name.");
                        string[] renamed = (string[])current.Clone();
                        foreach ((string from, string to) in map)
                        {
                            // Old names are looked up in current, not in renamed, so a map A to B
                            // and B to A swaps the two columns. A failed lookup leaves current
                            // unchanged, because it is only assigned after the loop.
                            renamed[ColumnResolver.Find(current, from)] = to;
                        }
                        current = renamed;
                        break;
                    }
                    case "filter":
                    {
                        List<RecipeCondition> conds = raw.Where ?? throw new RecipeException("Step \"filter\" needs a \"where\" list.");
                        // Match "any", in any case, makes the filter pass when one condition
                        // holds; any other value requires all conditions.
                        target.Add(new FilterStep(Predicate.Compile(conds, current, string.Equals(raw.Match, "any", StringComparison.OrdinalIgnoreCase))));
                        break;
                    }
                    case "trim":
                    {
                        // When no columns are listed, TrimStep gets null instead of an index
                        // array.
                        int[]? cols = raw.Columns is { Count: > 0 } ? raw.Columns!.Select(c => ColumnResolver.Find(current, c)).ToArray() : null;
                        target.Add(new TrimStep(cols));
                        break;
                    }
                    case "replace":
                    {
                        if (string.IsNullOrEmpty(raw.Find))
                        {
                            throw new RecipeException("Step \"replace\" needs a \"find\" text.");
                        }

                        // A blank column or "*" passes null instead of a single column index.
                        int[]? cols = string.IsNullOrWhiteSpace(raw.Column) || raw.Column == "*" ? null : new[] { ColumnResolver.Find(current, raw.Column) };
                        target.Add(new ReplaceStep(cols, raw.Find, raw.With ?? "", raw.Regex, raw.IgnoreCase ?? false));
                        break;
                    }
                    case "dedupe" or "dedup" or "deduplicate":
                    {
                        // Dedupe is allowed once and must come before sort, because the pipeline
                        // has a single dedupe slot between before and after.
                        if (dedupe is not null)
                        {
                            throw new RecipeException("Only one \"dedupe\" step is allowed in a recipe.");
                        }
                        if (sort is not null)
                        {
                            throw new RecipeException("Put the \"dedupe\" step before the \"sort\" step (removing duplicates after sorting would keep a different row).");
                        }

                        // With no keys, every column in the current shape is part of the key.
                        int[] keys = raw.Keys is null || raw.Keys.Count <= 0
                            ? Enumerable.Range(0, current.Length).ToArray()
                            : raw.Keys.Select(c => ColumnResolver.Find(current, c)).ToArray();
                        string keep = (raw.Keep ?? "first").Trim().ToLowerInvariant();
                        if (keep is not ("first" or "last"))
                        {
                            throw new RecipeException("Step \"dedupe\": \"keep\" must be \"first\" or \"last\".");
                        }

                        dedupe = new DedupeSpec(keys, raw.Trim, raw.IgnoreCase ?? false, keep == "last", raw.WriteDuplicates);
                        // Snapshot of the shape at this point, because later select/drop/rename
                        // steps keep changing current.
                        headerAtDedupe = current;
                        break;
                    }
                    case "sort":
                    {
                        if (sort is not null)
                        {
                            throw new RecipeException("Only one \"sort\" step is allowed in a recipe.");
                        }
                        if (raw.By is null || raw.By.Count <= 0)
                        {
                            throw new RecipeException("Step \"sort\" needs a \"by\" list: [{ \"column\": \"Date\", \"order\": \"desc\", \"type\": \"date\" }].");
                        }

                        // The sort is stored as key specs resolved against the current shape;
                        // every step after it goes to afterSort.
                        sort = raw.By.Select(k => SortKeySpec.FromRecipe(k, current)).ToArray();
                        break;
                    }
                    case "fixdate" or "dates" or "fixdates":
                    {
                        int[] cols = Require(raw.Columns, "fixDates", "columns").Select(c => ColumnResolver.Find(current, c)).ToArray();
                        target.Add(FixDatesStep.Create(cols, current, raw));
                        break;
                    }
                    case "numbers" or "fixnumbers" or "fixnumber":
                    {
                        int[] cols = Require(raw.Columns, "fixNumbers", "columns").Select(c => ColumnResolver.Find(current, c)).ToArray();
                        target.Add(FixNumbersStep.Create(cols, current, raw));
                        break;
                    }
                    case "check" or "validate":
                    {
                        // Checks the columns as they are at this place.
                        ValidateStep v = ValidateStep.Create(current, raw);
                        // A reject step is remembered in Rejecting so its rows can be routed to
                        // the separate file. Only one is allowed, but it is still added to the
                        // step list like any other.
                        if (v.Mode == InvalidMode.Reject)
                        {
                            if (rejecting is not null)
                            {
                                throw new RecipeException("Only one \"validate\" step may move rows to a separate file (\"invalid\": \"reject\").");
                            }
                            rejecting = v;
                        }
                        target.Add(v);
                        break;
                    }
                    default:
                        // The message repeats the op as written in the recipe, not its trimmed
                        // lowercase form.
                        throw new RecipeException($"Unknown step \"{raw.Op}\". Steps are: select, drop, rename, filter, trim, replace, fixDates, fixNumbers, validate, dedupe, sort.");
                }
            }
            catch (ColumnNotFoundException ex) when (raw.Optional)
            {
                // optional: true skips the step when the column is not in this file (for recipes that run over different files).
                warnings.Add($"Step {i + 1} ({op}) was skipped: {ex.Message}");
            }
        }

        CompiledPipeline pipe = new()
        {
            Before = before.ToArray(),
            Dedupe = dedupe,
            After = after.ToArray(),
            Sort = sort,
            AfterSort = afterSort.ToArray(),
            Rejecting = rejecting,
            OutputHeader = current,
            HeaderAtDedupe = headerAtDedupe,
        };
        // Warnings is a get-only list, so the collected warnings are copied in after construction.
        pipe.Warnings.AddRange(warnings);
        return pipe;
    }

    /// <summary>
    /// A null or empty list is an error, so callers can select over the result without checks.
    /// </summary>
    private static List<string> Require(List<string>? v, string step, string what)
    {
        if (v is null || v.Count <= 0)
        {
            throw new RecipeException($"Step \"{step}\" needs \"{what}\".");
        }
        return v;
    }
}

/// <summary>Finds a column by the name in the recipe: its exact name first, then with spaces trimmed, case ignored.</summary>
public static class ColumnResolver
{
    /// <summary>
    /// Lookup order: exact ordinal match, then a trimmed case-insensitive match, then the "#n"
    /// form. Example: header [" Amount ", "Date"] with name "amount" fails the exact pass and
    /// returns 0 in the second pass.
    /// </summary>
    public static int Find(string[] header, string name)
    {
        string trimmed = name.Trim();
        for (int i = 0; i < header.Length; i++)
        {
            if (string.Equals(header[i], name, StringComparison.Ordinal))
            {
                return i;
            }
        }
        for (int i = 0; i < header.Length; i++)
        {
            if (string.Equals(header[i].Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        // Positional form is tried last, so a column actually named "#3" wins. With five columns
        // "#3" gives 2, while "#0" or "#6" fall through to the error.
        if (trimmed.Length > 1 && trimmed[0] == '#' && int.TryParse(trimmed.AsSpan(1), out int n) && n >= 1 && n <= header.Length)
        {
            return n - 1; // #3 means the third column, for headers that are hard to type or very long
        }

        // At most 30 names are listed, followed by ", ..." when there are more.
        string known = string.Join(", ", header.Take(30).Select(h => "\"" + h + "\"")) + (header.Length > 30 ? ", ..." : "");
        throw new ColumnNotFoundException($"Column \"{name}\" was not found. The columns are: {known}.");
    }

    /// Same lookup, but returns -1 instead of throwing.
    public static int FindOrMinusOne(string[] header, string name)
    {
        // Relies on Find throwing only ColumnNotFoundException for an unknown name.
        try { return Find(header, name); } catch (ColumnNotFoundException) { return -1; }
    }
}

/// <summary>
/// Derives from RecipeException, so general recipe error handling also catches it; Compile's filter
/// catches only this type for optional steps.
/// </summary>
public sealed class ColumnNotFoundException : RecipeException
{
    public ColumnNotFoundException(string message) : base(message) { }
}
