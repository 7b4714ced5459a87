using System.Globalization;
using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
/// One column of a fixed-width file (a file where columns sit at fixed character
/// positions instead of being separated by commas, like most old mainframe and
/// government exports).
/// </summary>
/// <remarks>
/// Positions are one-based, the way they are written in format descriptions and copy
/// books: the first character of the line is position 1. <c>Width</c> 0 means the
/// column runs to the end of the line.
/// </remarks>
public sealed record FixedColumn(string Name, int Start, int Width);

/// <summary>
/// The reason a fixed-width file could not be interpreted as described. The message is
/// written for people, not programmers: say which column, give ranges as
/// <c>Id:1-5, Name:6-30</c>.
/// </summary>
public sealed class FixedWidthException : Exception
{
    public FixedWidthException(string message) : base(message) { }
}

/// <summary>
/// The description of a fixed-width file: the columns and where they live. Immutable.
/// </summary>
public sealed class FixedWidthSpec
{
    /// <summary>The columns, in the order they appear on the line.</summary>
    public IReadOnlyList<FixedColumn> Columns { get; init; } = Array.Empty<FixedColumn>();

    /// <summary>First line of the file is the column names (taken from the same positions).</summary>
    public bool HasHeaderLine { get; init; }

    public FixedWidthSpec WithHeaderLine(bool hasHeaderLine) =>
        new() { Columns = Columns, HasHeaderLine = hasHeaderLine };

    // Analysis works on a sample, not the whole file: a bounded number of lines, each
    // cut to a bounded length, so a megabyte-long record line does not become a
    // megabyte column name.
    private const int MaxAnalyseChars = 8192;
    private const int MaxAnalyseLines = 2000;

    /// <summary>
    /// Turns a user-written column description into a spec, or throws
    /// <see cref="FixedWidthException"/> with a sentence the worker can show as it is.
    /// </summary>
    /// <remarks>
    /// Accepted forms are <c>Name:1-10</c>, <c>1-10</c>, <c>Name:1-</c> (to the end of
    /// the line); columns are separated by commas, semicolons or new lines, so a whole
    /// description can be pasted.
    /// </remarks>
    public static FixedWidthSpec Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FixedWidthException("Describe the columns, for example: Id:1-5, Name:6-20, Notes:21-");

        // Tokens are split on commas, semicolons and both newline characters, so a CRLF
        // description yields empty tokens between CR and LF; those are skipped below.
        var cols = new List<FixedColumn>();
        foreach (var token in text.Split(',', ';', '\n', '\r'))
        {
            var t = token.Trim();
            if (t.Length == 0)
                continue;

            var name = (string?)null;
            var range = t;
            // LastIndexOf, so a name may itself contain a colon: "A:B:1-5" gives the name "A:B"
            // and the range "1-5".
            var colon = t.LastIndexOf(':');
            if (colon >= 0)
            {
                // An empty name before the colon (":1-5") is treated like no name and gets a
                // numbered default further down.
                name = t[..colon].Trim();
                range = t[(colon + 1)..].Trim();
            }

            // The first dash splits start from end, so "-5" fails the start check and "1-2-3"
            // fails the end check.
            var dash = range.IndexOf('-');
            if (dash < 0)
                throw new FixedWidthException(
                    $"Column \"{t}\": write its position as start-end, for example 6-20 (or 21- for the rest of the line).");

            var startText = range[..dash].Trim();
            var endText = range[(dash + 1)..].Trim();

            // NumberStyles.None refuses signs, spaces inside the number and thousands separators,
            // so "+3" or "1,000" gets the friendly message instead of a surprising parse.
            if (!int.TryParse(startText, NumberStyles.None, CultureInfo.InvariantCulture, out var start) || start < 1)
                throw new FixedWidthException(
                    $"Column \"{t}\": the start position must be a whole number from 1 (the first character of the line is position 1).");

            var width = 0;
            if (endText.Length > 0)
            {
                if (!int.TryParse(endText, NumberStyles.None, CultureInfo.InvariantCulture, out var end))
                    throw new FixedWidthException(
                        $"Column \"{t}\": the end position must be a whole number, or left empty for the rest of the line.");
                if (end < start)
                    throw new FixedWidthException(
                        $"Column \"{t}\": the end position ({end}) is before the start position ({start}).");
                // Inclusive range to width: "6-20" gives 20 - 6 + 1 = 15. Width 0 is kept only for
                // an open end like "21-".
                width = end - start + 1;
            }

            if (string.IsNullOrEmpty(name))
                name = "Column " + (cols.Count + 1).ToString(CultureInfo.InvariantCulture);
            cols.Add(new FixedColumn(name, start, width));
        }

        Validate(cols);
        return new FixedWidthSpec { Columns = cols };
    }

    /// <summary>
    /// Renders the columns back into the text form <see cref="Parse"/> reads.
    /// </summary>
    public string ToText() =>
        string.Join(", ", Columns.Select(c =>
        {
            // Width 0 is written back with an empty end ("Notes:21-"), so ToText and Parse
            // round-trip open-ended columns.
            var end = c.Width == 0 ? "" : (c.Start + c.Width - 1).ToString(CultureInfo.InvariantCulture);
            return $"{CleanName(c.Name)}:{c.Start.ToString(CultureInfo.InvariantCulture)}-{end}";
        }));

    /// <summary>Checks that columns are in range, unambiguous and do not overlap.</summary>
    internal static void Validate(IReadOnlyList<FixedColumn> cols)
    {
        if (cols is null || cols.Count == 0)
            throw new FixedWidthException("Describe at least one column, for example: Id:1-5, Name:6-20, Notes:21-");

        // Names are compared trimmed and case-insensitively, so "id" and "ID " count as the same
        // column.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            if (string.IsNullOrWhiteSpace(c.Name))
                throw new FixedWidthException($"Column {i + 1} has no name.");
            if (c.Start < 1)
                throw new FixedWidthException($"Column \"{c.Name}\": the start position must be 1 or more.");
            if (c.Width < 0)
                throw new FixedWidthException($"Column \"{c.Name}\": the width cannot be negative.");
            if (!seen.Add(c.Name.Trim()))
                throw new FixedWidthException($"The column name \"{c.Name}\" is used twice. Give every column its own name.");

            if (i > 0)
            {
                var prev = cols[i - 1];
                // Only the last column may be open-ended; any column after one of width 0 is
                // refused.
                if (prev.Width == 0)
                    throw new FixedWidthException(
                        $"Column \"{prev.Name}\" runs to the end of the line, so \"{c.Name}\" cannot come after it.");
                var prevEnd = prev.Start + prev.Width - 1;
                // Columns must be strictly left to right: Id:1-5 then Name:5-9 overlaps at 5, and
                // a start at or before the previous start gets the ordering message instead.
                if (c.Start <= prevEnd)
                    throw new FixedWidthException(c.Start <= prev.Start
                        ? $"Column \"{c.Name}\" starts at {c.Start}, before column \"{prev.Name}\" (it starts at {prev.Start}). List the columns from left to right."
                        : $"Column \"{c.Name}\" (starts at {c.Start}) overlaps column \"{prev.Name}\" (ends at {prevEnd}).");
            }
        }
    }

    /// <summary>Cleans a column name so it does not break the description format it is written into.</summary>
    private static string CleanName(string name)
    {
        var sb = new StringBuilder(name.Length);
        var previousSpace = false;
        foreach (var ch in name)
        {
            // Commas, colons, semicolons and line breaks become spaces so the name cannot split or
            // retarget a token when ToText output is parsed again; runs of spaces collapse to one.
            var c = ch is ',' or ':' or ';' or '\n' or '\r' or '\t' ? ' ' : ch;
            if (c == ' ')
            {
                if (previousSpace)
                    continue;
                previousSpace = true;
            }
            else
            {
                previousSpace = false;
            }
            sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Works out the columns from sample lines: a position where (almost) every line has
    /// a space is the gap between two columns. Lines that are only rule characters (the
    /// "-----" line under a form's header) are not evidence and are left out.
    /// </summary>
    public static FixedWidthSpec Detect(string path, int skipLines = 0, bool? hasHeaderLine = null)
    {
        // Read a bounded number of leading lines, never the whole file.
        var lines = new List<string>();
        using (var reader = FixedWidthIo.OpenText(path, null, out _, out _))
        {
            // Skipped and blank lines do not count towards MaxAnalyseLines, but every line read to
            // skip them is still read from the file.
            var skip = Math.Max(0, skipLines);
            string? line;
            while (lines.Count < MaxAnalyseLines && (line = reader.ReadLine()) is not null)
            {
                if (skip > 0) { skip--; continue; }
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                lines.Add(line.Length > MaxAnalyseChars ? line[..MaxAnalyseChars] : line);
            }
        }
        if (lines.Count == 0)
            return new FixedWidthSpec { Columns = new[] { new FixedColumn("Column 1", 1, 0) }, HasHeaderLine = hasHeaderLine == true };

        bool header;
        List<(int Start, int End)> runs;
        if (hasHeaderLine == true)
        {
            // The user has stated there is a header row, so take the column names from
            // the first line whatever it contains: declaring a header wins over the guess.
            header = true;
            // With a declared header the first line is left out of the measurement when there is
            // data below it; a one-line file measures that line itself.
            runs = FindRuns(Evaluated(lines, excludeFirst: lines.Count >= 2));
        }
        else if (hasHeaderLine == false)
        {
            // The user has stated there is none, so take every column name from an
            // ordinary data position instead.
            header = false;
            runs = FindRuns(Evaluated(lines, excludeFirst: false));
        }
        else
        {
            // Whether the first line is a header is settled by finding the columns from
            // the data below it and checking whether the first line divides into cells
            // that look like names.
            runs = FindRuns(Evaluated(lines, excludeFirst: lines.Count >= 2));
            // A header is only guessed with at least one data line and two columns, since a single
            // cell cannot be told apart from data.
            header = lines.Count >= 2 && runs.Count >= 2 && Sniffer.LooksLikeHeader(CellsOf(lines[0], runs));

            // Not a header: measure again with the first line counted as data.
            if (!header)
                runs = FindRuns(Evaluated(lines, excludeFirst: false));
        }

        // A guessed header is only trusted when there are at least two columns.
        if (header && runs.Count < 2 && !hasHeaderLine.HasValue)
            header = false;

        var cols = new List<FixedColumn>(runs.Count);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < runs.Count; i++)
        {
            var raw = "";
            if (header)
            {
                var line = lines[0];
                var s = runs[i].Start;
                // The header cell runs to the next column's start rather than this column's end,
                // so a name wider than its data column is not cut short.
                var e = i + 1 < runs.Count ? runs[i + 1].Start : line.Length;
                if (s < line.Length)
                    raw = CleanName(line[s..Math.Min(e, line.Length)]);
            }
            if (raw.Length == 0)
                raw = "Column " + (i + 1).ToString(CultureInfo.InvariantCulture);
            var name = raw;
            var n = 2;
            // Repeated header names get numbered copies: a second "Date" becomes "Date (2)", and a
            // third becomes "Date (3)".
            while (!used.Add(name))
                name = $"{raw} ({n++})";

            var last = i == runs.Count - 1;
            // Runs are zero-based and inclusive; a run (5, 19) becomes start 6, width 15. The last
            // column is left open-ended so longer lines are not cut off.
            cols.Add(new FixedColumn(name, runs[i].Start + 1, last ? 0 : runs[i].End - runs[i].Start + 1));
        }

        return new FixedWidthSpec { Columns = cols, HasHeaderLine = header };
    }

    // The lines fed to the run analysis: rule lines are left out, and the first line
    // too when asked. If nothing is left, the lines are used as they are.
    private static List<string> Evaluated(List<string> lines, bool excludeFirst)
    {
        var kept = new List<string>(lines.Count);
        for (var i = excludeFirst ? 1 : 0; i < lines.Count; i++)
            if (!IsRuleLine(lines[i]))
                kept.Add(lines[i]);
        if (kept.Count == 0)
            kept.AddRange(excludeFirst ? lines.Skip(1) : lines);   // every line was rule characters
        return kept;
    }

    // A dashed-rule line: made only of rule characters and spaces (at least three of
    // them), which is what a legacy form draws underneath its column heads.
    private static bool IsRuleLine(string line)
    {
        var rule = 0;
        foreach (var c in line)
        {
            if (char.IsWhiteSpace(c))
                continue;
            if (c is not ('*' or '-' or '=' or '_' or '~'))
                return false;
            rule++;
        }
        return rule >= 3;
    }

    // Finds the column structure: a position counts as blank when at most 1% of the
    // lines have a character there, and contiguous non-blank positions form a column
    // ("run").
    private static List<(int Start, int End)> FindRuns(List<string> data)
    {
        var width = 0;
        foreach (var line in data)
            if (line.Length > width) width = line.Length;

        var runs = new List<(int Start, int End)>();
        if (width == 0)
        {
            runs.Add((0, 0));
            return runs;
        }

        var counts = new int[width];
        foreach (var line in data)
            for (var i = 0; i < line.Length; i++)
                if (!char.IsWhiteSpace(line[i])) counts[i]++;

        // Integer division: with fewer than 100 lines this is 0, so a single character at a
        // position in any line makes it part of a column.
        var max = data.Count / 100;

        var runStart = -1;
        for (var i = 0; i < width; i++)
        {
            var blank = counts[i] <= max;
            if (!blank && runStart < 0)
            {
                runStart = i;
            }
            else if (blank && runStart >= 0)
            {
                runs.Add((runStart, i - 1));
                runStart = -1;
            }
        }
        if (runStart >= 0)
            runs.Add((runStart, width - 1));

        // If every position counts as blank, the whole width becomes one column so callers never
        // see an empty list.
        if (runs.Count == 0)
            runs.Add((0, width - 1));
        return runs;
    }

    // Cuts a line into cells at the runs' start positions, for the header-row check.
    private static string[] CellsOf(string line, List<(int Start, int End)> runs)
    {
        var cells = new string[runs.Count];
        for (var i = 0; i < runs.Count; i++)
        {
            var s = runs[i].Start;
            var e = i + 1 < runs.Count ? runs[i + 1].Start : line.Length;
            cells[i] = s >= line.Length ? "" : line[s..Math.Min(e, line.Length)].Trim();
        }
        return cells;
    }
}

/// <summary>
/// How text files on disk are opened and read, shared by column detection and by the
/// conversion, so both read exactly the same bytes the same way.
/// </summary>
internal static class FixedWidthIo
{
    internal static StreamReader OpenText(string path, SourceEncoding? forced, out FileStream stream, out SourceEncoding used)
    {
        var fs = CsvSource.OpenRead(path);
        try
        {
            var fileLength = fs.Length;
            // At most 4 MiB is probed; the cast is safe because that limit is below int.MaxValue.
            var probe = new byte[(int)Math.Min(fileLength, 4L << 20)];
            var probed = 0;
            while (probed < probe.Length)
            {
                var r = fs.Read(probe, probed, probe.Length - probed);
                if (r <= 0)
                    break;
                probed += r;
            }
            var prefix = probe.AsSpan(0, probed);
            // The second argument tells detection whether it saw the whole file or only a prefix.
            var (detected, skip) = Sniffer.DetectEncoding(prefix, probed == fileLength);
            var enc = forced ?? detected;
            // A BOM belongs to the file's declared encoding, not to a reader the user
            // forced: keep only the BOM that matches the encoding actually in use.
            if (forced is not null && forced != detected)
                skip = BomLength(enc, prefix);

            // When the encoding was detected rather than chosen, refuse a file whose
            // first 64 KiB hold NUL bytes, which no plain text file in these encodings
            // has: a clear error instead of garbage columns.
            if (forced is null
                && (enc is SourceEncoding.Utf8 or SourceEncoding.Windows1252)
                && prefix[..Math.Min(probed, 64 * 1024)].Contains((byte)0))
            {
                throw new CsvFormatException(
                    "\"" + Path.GetFileName(path) + "\" does not look like a text file (it contains binary data).");
            }

            // The reader starts after any BOM, and detectEncodingFromByteOrderMarks is false, so
            // the BOM is neither decoded as text nor allowed to override the chosen encoding.
            fs.Position = skip;
            Encoding e = enc switch
            {
                SourceEncoding.Utf16Le => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
                SourceEncoding.Utf16Be => new UnicodeEncoding(bigEndian: true, byteOrderMark: false),
                SourceEncoding.Windows1252 => Cp1252Encoding(),
                _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            };

            // Read through a 1 MiB buffer.
            stream = fs;
            used = enc;
            return new StreamReader(fs, e, detectEncodingFromByteOrderMarks: false, bufferSize: 1 << 20);
        }
        catch
        {
            // The caller only gets ownership of the stream through the returned reader, so on any
            // failure the file is closed here.
            fs.Dispose();
            throw;
        }
    }

    private static Encoding Cp1252Encoding()
    {
        // Code page 1252 is only available once the CodePages provider is registered; registering
        // again on later calls has no further effect here.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }

    private static int BomLength(SourceEncoding enc, ReadOnlySpan<byte> s) => enc switch
    {
        SourceEncoding.Utf8 when s.Length >= 3 && s[0] == 0xEF && s[1] == 0xBB && s[2] == 0xBF => 3,
        SourceEncoding.Utf16Le when s.Length >= 2 && s[0] == 0xFF && s[1] == 0xFE => 2,
        SourceEncoding.Utf16Be when s.Length >= 2 && s[0] == 0xFE && s[1] == 0xFF => 2,
        _ => 0,
    };
}
