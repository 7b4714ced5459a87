using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// "Check the data before anything else."
///
/// For every rule it can check one thing: that the cell is filled in (required), that it is a number or a date,
/// that it is not longer than a given number of letters, that its size falls between two limits, that
/// it fits a pattern, that it is only one of a list of values, or - for type "email" - that it is an email address.
///
/// What happens with a bad row is set by "invalid":
/// - report (default): the row is still in the output, the check only writes down what broke how often.
/// - reject: the row is moved out of the output into a separate file.
/// - fail: the work stops with an error, at the first bad row.
/// </summary>
public sealed partial class ValidateStep : IReportingStep, IRowStep
{
    /// <summary>
    /// Set by the pipeline once counting starts. While it is false, bad rows are neither counted,
    /// listed in the report nor written to the reject file, but reject and fail still act on them.
    /// </summary>
    public bool Counting { get; set; }

    /// The separate file that the bad rows are written to (only for invalid: reject). The pipeline sets it.
    public IRowSink? Rejects { get; set; }
    /// The columns as they are in the cells at the place of the check in the chain.
    public string[] HeaderAtStep { get; }

    /// <summary>
    /// Fixed at creation from "invalid". A blank value means report, and "move" and "stop" are
    /// accepted as other names for reject and fail.
    /// </summary>
    public InvalidMode Mode { get; }
    /// The rows that this step moved out to the separate file.
    public long Rejected { get; private set; }

    private readonly ValidateStep.Rule[] _rules;
    /// <summary>
    /// Keyed by column name and problem text, so the report can say which rule broke how often.
    /// </summary>
    private readonly Dictionary<(string, string), long> _counts = new();
    /// <summary>
    /// Holds the row numbers of at most the first ten bad rows, used as examples in the report.
    /// </summary>
    private readonly List<long> _firstRows = new();
    private long _badRows;
    private RowBuffer? _scratch;

    private ValidateStep(ValidateStep.Rule[] rules, InvalidMode mode, string[] header)
    {
        _rules = rules;
        Mode = mode;
        HeaderAtStep = header;
    }

    internal static ValidateStep Create(string[] header, RecipeStep s)
    {
        // A missing "invalid" falls back to report. Any word other than the six listed stops the
        // recipe from loading.
        var mode = (s.Invalid ?? "report").Trim().ToLowerInvariant() switch
        {
            "report" or "" => InvalidMode.Report,
            "reject" or "move" => InvalidMode.Reject,
            "fail" or "stop" => InvalidMode.Fail,
            _ => throw new RecipeException("Step \"validate\": \"invalid\" must be report, reject or fail.")
        };

        if (s.Rules is null || s.Rules.Count <= 0)
        {
            throw new RecipeException("Step \"validate\" needs a \"rules\" list: [{ \"column\": \"Amount\", \"type\": \"number\", \"required\": true }].");
        }

        List<ValidateStep.Rule> rules = new();
        foreach (RecipeRule r in s.Rules)
        {
            // A rule without a type is a text rule.
            string type = (r.Type ?? "text").Trim().ToLowerInvariant();
            if (type is not ("text" or "integer" or "number" or "date" or "boolean" or "email"))
            {
                throw new RecipeException($"Step \"validate\": the type \"{r.Type}\" is not known. Use text, integer, number, date, boolean or email.");
            }

            // Looked up in the header at this step's place, so the stored Name is the column as it
            // is spelled there, not as the recipe wrote it.
            int column = ColumnResolver.Find(header, r.Column);
            ValidateStep.Rule rule = new() { Name = header[column], Column = column, Type = type, Required = r.Required,
                MaxLength = r.MaxLength };

            if (type == "date")
            {
                // Built before the bounds are read, because ParseBound reads a date min or max
                // with this same reader.
                rule.Dates = new DateReader(r.From, "validate");
            }
            if (r.Min is not null)
            {
                ParseBound(r.Min, type, rule, true);
            }
            if (r.Max is not null)
            {
                ParseBound(r.Max, type, rule, false);
            }
            if (r.Pattern is not null && r.Pattern.Length > 0)
            {
                try
                {
                    // The pattern is wrapped so it must match the whole cell, not just a part of
                    // it. For example "[0-9]{5}" fails on "123456".
                    rule.Pattern = new Regex("^(?:" + r.Pattern + ")$",
                        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
                }
                catch (NotSupportedException)
                {
                    // NonBacktracking rejects some constructs, such as backreferences and
                    // lookarounds. Those patterns run with backtracking and a one-second limit per
                    // match instead.
                    rule.Pattern = new Regex("^(?:" + r.Pattern + ")$", RegexOptions.CultureInvariant,
                        TimeSpan.FromSeconds(1));
                }
                catch (ArgumentException ex)
                {
                    throw new RecipeException($"Step \"validate\", column \"{r.Column}\": the pattern is not a valid regular expression: {ex.Message}");
                }
            }
            if (r.OneOf is not null && r.OneOf.Count > 0)
            {
                // The allowed values are trimmed and compared without case.
                rule.OneOf = new HashSet<string>(r.OneOf.Select(v => v.Trim()), StringComparer.OrdinalIgnoreCase);
            }

            rules.Add(rule);
        }

        return new ValidateStep(rules.ToArray(), mode, header);
    }

    /// min or max of a rule: a number or a date; the other types refuse one.
    private static void ParseBound(string text, string type, ValidateStep.Rule rule, bool min)
    {
        // Integer bounds are read as doubles too, so a min of "2.5" is accepted for an integer
        // rule.
        if (type is "integer" or "number")
        {
            if (!NumberParser.TryParse(text, out double v))
            {
                throw new RecipeException($"Step \"validate\", column \"{rule.Name}\": \"{text}\" is not a number.");
            }
            if (min) { rule.MinNum = v; } else { rule.MaxNum = v; }
        }
        else if (type == "date")
        {
            if (!rule.Dates!.TryRead(text, out DateTime d))
            {
                throw new RecipeException($"Step \"validate\", column \"{rule.Name}\": \"{text}\" is not a date.");
            }
            if (min) { rule.MinDate = d; } else { rule.MaxDate = d; }
        }
        else
        {
            // A min or max on a text, boolean or email rule stops the recipe from loading instead
            // of being ignored.
            throw new RecipeException($"Step \"validate\", column \"{rule.Name}\": min and max work for the types integer, number and date.");
        }
    }

    public bool Apply(RowBuffer row)
    {
        // In report mode every rule is checked, so the report counts each one that breaks; otherwise the first
        // broken rule decides.
        string? what = null;
        // Together with "what", this keeps the first broken rule in rule order. That rule is the
        // one named in the error or the reject reason.
        string first = null;
        bool any = false;
        foreach (ValidateStep.Rule rule in _rules)
        {
            string? problem = Check(rule, row.Field(rule.Column));
            if (problem is null)
            {
                continue;
            }

            any = true;
            if (Counting)
            {
                // Only rules that ran are counted. Outside report mode the loop stops at the first
                // broken rule, so the later ones never count.
                _counts[(rule.Name, problem)] = _counts.GetValueOrDefault((rule.Name, problem)) + 1;
            }

            what ??= problem;
            first ??= rule.Name;
            // Reject and fail only need to know the row is bad. Checking the rest of the rules
            // would only feed counts.
            if (Mode != InvalidMode.Report) { break; } // one is enough for a decision
        }

        if (!any)
        {
            return true;
        }

        if (Counting)
        {
            // Counts rows, not broken rules: a row that breaks three rules adds one here.
            _badRows++;
            if (_firstRows.Count < 10)
            {
                _firstRows.Add(row.RowNumber);
            }
        }

        switch (Mode)
        {
            case InvalidMode.Fail:
                throw new RecipeException($"Row {row.RowNumber:N0}, column \"{first}\": {what}. The check is set to stop at the first bad row.");
            case InvalidMode.Reject:
                // With no sink or before counting starts, the row is still dropped from the
                // output, but nothing is written and Rejected stays the same.
                if (Counting && Rejects is not null)
                {
                    // One scratch buffer is reused for every rejected row. The original row is
                    // left untouched.
                    _scratch ??= new RowBuffer();
                    _scratch.CopyFrom(row);
                    // The reject file gets two more columns than the checked shape: the source row
                    // number, then "column: problem".
                    _scratch.AddField(row.RowNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    _scratch.AddField(first + ": " + what);
                    Rejects.Write(_scratch);
                    Rejected++;
                }
                return false; // gone from the output
            default:
                return true;
        }
    }

    private static bool IsBool(ReadOnlySpan<char> t)
    {
        // Compared without case, so "YES" and "N" count as booleans.
        ReadOnlySpan<string> words = ["true", "false", "yes", "no", "y", "n", "1", "0"];
        foreach (string w in words)
        {
            if (t.Equals(w, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool LooksLikeEmail(string s)
    {
        int at = s.IndexOf('@');
        // The "@" needs at least one character before it and must be the only one, and the text
        // may not contain spaces.
        if (at < 1 || at != s.LastIndexOf('@') || s.Contains(' '))
        {
            return false;
        }
        int dot = s.LastIndexOf('.');
        return dot > at + 1 && dot < s.Length - 1;
    }

    public IEnumerable<string> Report()
    {
        // Gives no lines at all when counting found no bad rows.
        if (_badRows == 0)
        {
            yield break;
        }

        // Lists the eight most frequent column and problem pairs, most frequent first.
        string detail = string.Join("; ", _counts
            .OrderByDescending(kv => kv.Value)
            .Take(8)
            .Select(kv => $"{kv.Key.Item1}: {kv.Key.Item2} ({kv.Value:N0})"));
        string which = Mode == InvalidMode.Reject
            ? $"{_badRows:N0} row(s) broke the checks and were moved to the \"_invalid\" file"
            : $"{_badRows:N0} row(s) broke the checks";
        yield return $"Check data: {which} - {detail}. First rows: {CleanSupport.Examples(_firstRows)}.";
    }

    private sealed class Rule
    {
        public string Name = "", Type = "text";
        public int Column;
        public bool Required;
        public double? MinNum, MaxNum;
        public DateTime? MinDate, MaxDate;
        public int? MaxLength;
        public Regex? Pattern;
        public HashSet<string>? OneOf;
        public DateReader? Dates;
    }
}
