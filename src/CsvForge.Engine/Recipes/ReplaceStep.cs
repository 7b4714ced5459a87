using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>Replace text in columns — literal (bytes, a single <c>IndexOf</c> scan per field) or regex.</summary>
internal sealed class ReplaceStep : IRowStep
{
    private readonly int[]? _columns;
    private readonly byte[] _find, _with;
    private readonly string _findS, _withS;
    private readonly bool _ignoreCase;
    private readonly Regex? _regex;
    private readonly bool _findAscii;

    /// <summary>
    /// Both the byte and string forms of find and with are kept, because the literal path uses
    /// bytes and the ignore-case and regex paths use strings.
    /// </summary>
    public ReplaceStep(int[]? columns, string find, string with, bool regex, bool ignoreCase)
    {
        _columns = columns;
        _findS = find; _withS = with;
        _find = Encoding.UTF8.GetBytes(find);
        _with = Encoding.UTF8.GetBytes(with);
        _ignoreCase = ignoreCase;
        _findAscii = Ascii.IsValid(_find);
        if (regex)
        {
            // NonBacktracking: linear time — a user editing a recipe can't hang the engine with a pathological
            // pattern (that's the ReDoS class of bug). Constructs it can't do fall back to the backtracking engine
            // with a one-second timeout. A pattern that's not a valid regex is an error.
            RegexOptions opts = RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            // A construct NonBacktracking rejects surfaces as NotSupportedException; a malformed
            // pattern surfaces as ArgumentException.
            try { _regex = new Regex(find, opts | RegexOptions.NonBacktracking); }
            catch (System.NotSupportedException) { _regex = new Regex(find, opts, System.TimeSpan.FromSeconds(1)); }
            catch (System.ArgumentException e) { throw new RecipeException("The find pattern is not a valid regular expression: " + e.Message); }
        }
    }

    public bool Apply(RowBuffer row)
    {
        if (_columns is null)
        {
            for (int i = 0; i < row.Count; ++i) ReplaceInField(row, i);
        }
        else
        {
            // Listed indexes past the end of a short row are ignored rather than thrown on.
            foreach (int i in _columns)
                if (i < row.Count) ReplaceInField(row, i);
        }
        return true;
    }

    private void ReplaceInField(RowBuffer row, int i)
    {
        System.ReadOnlySpan<byte> f = row.Field(i);
        // Empty fields are left as they are, so a pattern that matches empty text never writes
        // into a blank field.
        if (f.IsEmpty) return;

        // Byte-exact literal replacement (the common case, and the only way to keep this allocation-light).
        if (_regex is null && !_ignoreCase)
        {
            int first = f.IndexOf(_find);
            if (first < 0) return;
            // The extra 16 bytes of capacity leave room for replacements that grow the field a
            // little without resizing.
            var grown = new List<byte>(f.Length + 16);
            System.ReadOnlySpan<byte> rest = f;
            while (first >= 0)
            {
                System.ReadOnlySpan<byte> before = rest.Slice(0, first);
                for (int k = 0; k < before.Length; k++) grown.Add(before[k]);
                foreach (byte t in _with) grown.Add(t);
                // Searching resumes after the replaced text, so a replacement that contains the
                // find text is never rescanned.
                rest = rest.Slice(first + _find.Length);
                first = rest.IndexOf(_find);
            }
            for (int k = 0; k < rest.Length; k++) grown.Add(rest[k]);
            row.SetField(i, CollectionsMarshal.AsSpan(grown)); return;
        }

        // Ignore-case literal or regex: decode the field and work on text.
        if (_regex is null && !TextMatch.Contains(f, _find, _findS, true)) return;
        string text = Encoding.UTF8.GetString(f);
        string replaced = _regex is not null ? _regex.Replace(text, _withS) : ReplaceIgnoreCase(text, _findS, _withS);
        // The field is written back only when the text changed, which avoids re-encoding fields
        // that matched nothing.
        if (!ReferenceEquals(replaced, text) && replaced != text) row.SetField(i, replaced);
    }

    /// <summary>
    /// Ordinal ignore-case comparison with no culture rules, so the matched length equals
    /// find.Length. An empty find would never advance, so this path relies on a non-empty find.
    /// </summary>
    private static string ReplaceIgnoreCase(string s, string find, string with)
    {
        var b = new StringBuilder(s.Length);
        int idx = 0;
        while (true)
        {
            int i = s.IndexOf(find, idx, System.StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            b.Append(s, idx, i - idx).Append(with);
            idx = i + find.Length;
        }
        return b.Append(s, idx, s.Length - idx).ToString();
    }
}
