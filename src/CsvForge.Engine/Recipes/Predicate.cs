using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// A filter condition, compiled once. Everything that can be decided once — the column's index, the condition,
/// its type, the value pre-encoded to UTF-8 — is decided once here, so the per-row text tests operate on the
/// raw bytes (the equality ops <c>SequenceEqual</c> their way through).
/// </summary>
public sealed class Predicate
{
    private readonly (int Index, FieldTest Test)[] _tests;
    private readonly bool _any;

    private Predicate((int, FieldTest)[] tests, bool any) { _tests = tests; _any = any; }

    /// <summary>
    /// With no conditions every row passes. "any" returns on the first true test and "all" returns
    /// on the first false one.
    /// </summary>
    public bool Matches(RowBuffer row)
    {
        if (_tests.Length == 0) return true;
        if (_any)
        {
            foreach ((int i, FieldTest test) in _tests)
                if (test(row.Field(i))) return true;
            return false;
        }
        foreach ((int i, FieldTest test) in _tests)
            if (!test(row.Field(i))) return false;
        return true;
    }

    public static Predicate Compile(IReadOnlyList<RecipeCondition> where, string[] header, bool any)
    {
        var tests = new List<(int, FieldTest)>();
        foreach (RecipeCondition c in where)
        {
            // The column is resolved once against the header, so each row only does an index
            // lookup.
            int index = ColumnResolver.Find(header, c.Column);
            tests.Add((index, CompileOne(c)));
        }
        return new Predicate(tests.ToArray(), any);
    }

    private static FieldTest CompileOne(RecipeCondition c)
    {
        // Operator names are normalised: "Not_Equals", "not equals" and "NotEquals" all become
        // "notequals".
        string op = (c.Is ?? "equals").Trim().ToLowerInvariant().Replace("_", "").Replace(" ", "");
        op = op switch { "==" or "is" or "=" => "equals", "!=" or "<>" or "isnot" => "notequals",
                         ">" => "greaterthan", ">=" => "greaterorequal", "<" => "lessthan", "<=" => "lessorequal",
                         "regex" => "matches", _ => op };
        string type = (c.Type ?? "text").Trim().ToLowerInvariant();
        string value = c.Value ?? "";
        // Case-insensitive unless the condition says otherwise.
        bool ic = c.IgnoreCase ?? true;       // CSVs are messy: ignore case by default (ND, Nd and nd are one value)
        byte[] vb = Encoding.UTF8.GetBytes(value);

        switch (op)
        {
            // isEmpty and isNotEmpty ignore both the value and the type.
            case "isempty": return f => IsBlank(f);
            case "isnotempty": return f => !IsBlank(f);
        }

        if (op is "matches" or "notmatches")
        {
            // One regex for the whole run: NonBacktracking (bounded) when it can; otherwise backtracking with a
            // safety timeout rather than risk an unbounded walk on input the user didn't write.
            RegexOptions ro = RegexOptions.CultureInvariant | (ic ? RegexOptions.IgnoreCase : RegexOptions.None);
            Regex rx;
            try { rx = new Regex(value, ro | RegexOptions.NonBacktracking); }
            catch (NotSupportedException) { rx = new Regex(value, ro, TimeSpan.FromSeconds(1)); }
            catch (ArgumentException e) { throw new RecipeException("The pattern is not a valid regular expression: " + e.Message); }
            bool want = op == "matches";
            // Each row decodes its field to a string before the regex test.
            return f => rx.IsMatch(Encoding.UTF8.GetString(f)) == want;
        }

        // A number column: compare as numbers, so "9" > "1000" and "$45.50" matches "45.5". The threshold is
        // parsed once, up front — a bad value fails the run, not every row.
        if (type == "number" && op is "equals" or "notequals" or "greaterthan" or "greaterorequal" or "lessthan" or "lessorequal")
        {
            // The "or"s combine the patterns of one "is" test, so the whole operator list is a
            // single test joined to the type check by "&&".
            if (!NumberParser.TryParse(value, out double target))
                throw new RecipeException($"\"{value}\" is not a number (condition on column \"{c.Column}\").");
            return f =>
            {
                // A field that doesn't parse as a number never matches, even for notEquals.
                return NumberParser.TryParse(f, out double n) && Compare(n.CompareTo(target), op);
            };
        }

        if (type == "date" && op is "equals" or "notequals" or "greaterthan" or "greaterorequal" or "lessthan" or "lessorequal")
        {
            if (!DateParser.TryParse(value, out DateTime target))
                throw new RecipeException($"\"{value}\" is not a date (condition on column \"{c.Column}\").");
            // A field that doesn't parse as a date never matches either.
            return f => DateParser.TryParse(Encoding.UTF8.GetString(f), out DateTime d) && Compare(d.CompareTo(target), op);
        }

        // The common, allocation-free path: raw bytes against the pre-encoded value, SequenceEqual decides.
        return op switch
        {
            "equals" => (System.ReadOnlySpan<byte> f) => TextMatch.Equal(f, vb, value, ic),
            "notequals" => (System.ReadOnlySpan<byte> f) => !TextMatch.Equal(f, vb, value, ic),
            "contains" => (System.ReadOnlySpan<byte> f) => TextMatch.Contains(f, vb, value, ic),
            "notcontains" => (System.ReadOnlySpan<byte> f) => !TextMatch.Contains(f, vb, value, ic),
            "startswith" => (System.ReadOnlySpan<byte> f) => TextMatch.StartsWith(f, vb, value, ic),
            "endswith" => (System.ReadOnlySpan<byte> f) => TextMatch.EndsWith(f, vb, value, ic),
            // Text ordering comparison: an ordinal compare of the decoded field.
            "lessthan" or "greaterthan" or "lessorequal" or "greaterorequal" => (System.ReadOnlySpan<byte> f) =>
                Compare(string.Compare(Encoding.UTF8.GetString(f), value,
                    ic ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal), op),
            _ => throw new RecipeException($"Unknown condition \"{c.Is}\". Use: equals, notEquals, contains, notContains, startsWith, endsWith, isEmpty, isNotEmpty, greaterThan, greaterOrEqual, lessThan, lessOrEqual, matches, notMatches."),
        };
    }

    /// <summary>
    /// Anything that isn't one of the named operators is treated as lessorequal, so this may only
    /// be called with the six comparison operators.
    /// </summary>
    private static bool Compare(int cmp, string op) => op switch
    {
        "equals" => cmp == 0, "notequals" => cmp != 0,
        "greaterthan" => cmp > 0, "greaterorequal" => cmp >= 0,
        "lessthan" => cmp < 0, _ => cmp <= 0,
    };

    /// <summary>
    /// Only ASCII space, tab, LF and CR count as blank here; a NBSP-only field is not blank.
    /// </summary>
    private static bool IsBlank(System.ReadOnlySpan<byte> f)
    {
        foreach (byte b in f) if (b is not (0x20 or 0x09 or 0x0A or 0x0D)) return false;
        return true;
    }
}
