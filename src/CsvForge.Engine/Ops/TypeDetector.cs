using System.Text;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>What kind of values a column holds, worked out from a sample of the file.</summary>
public sealed class ColumnTypeInfo
{
    public string Name { get; init; } = "";
    public ColumnKind Kind { get; init; }
    public long NonEmpty { get; init; }
    public long Empty { get; init; }

    /// <summary>Cells that do not match the column's kind, for example text in a number column.</summary>
    public long Misfits { get; init; }

    public (long Row, string Value)[] MisfitExamples { get; init; } = [];

    /// <summary>What order day and month are written in, decided from the sample.</summary>
    public DateOrder DateOrder { get; init; }
    public bool DateOrderGuessed { get; init; }
    /// <summary>Some dates are day first and some are month first, which is wrong somewhere.</summary>
    public bool DateOrderMixed { get; init; }

    /// <summary>Numbers with a currency sign, a comma for a thousand or a percent sign.</summary>
    public long DirtyNumbers { get; init; }
    /// <summary>Dates that are not written as 2025-03-04.</summary>
    public long NonIsoDates { get; init; }

    public string KindText => Kind switch
    {
        ColumnKind.Empty => "empty",
        ColumnKind.Integer => "whole number",
        ColumnKind.Decimal => "number",
        ColumnKind.Date => "date",
        ColumnKind.DateTime => "date and time",
        ColumnKind.Boolean => "yes/no",
        _ => "text",
    };
}

/// <summary>
/// Works out what kind of values a column holds, by reading a sample of the file.
/// </summary>
/// <remarks>
/// Each cell is counted as a number, a date, a yes/no value or text.
/// The kind with the most cells wins if it holds at least 95 in a hundred of the
/// non-empty cells, so a few values typed by mistake do not make the column text;
/// otherwise the column is text.
/// A number column is a whole number column unless some value has a decimal part.
/// </remarks>
public static partial class TypeDetector
{
    /// <summary>Looks at the first <paramref name="maxRows"/> rows.</summary>
    public static ColumnTypeInfo[] Detect(CsvSource source, int maxRows = 100_000,
                                          IProgress<JobProgress>? progress = null,
                                          CancellationToken ct = default)
    {
        var profile = new TypeProfile(source.Header);
        using var reader = source.OpenReader();
        var row = new RowBuffer();
        long n = 0;
        while (n < maxRows && reader.ReadRow(row))
        {
            n++;
            profile.Add(row, n);
            // Every 4096 rows the job checks for a cancel and reports how far it has read, which
            // keeps the checks cheap.
            if ((n & 0xFFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new JobProgress("Looking at the columns", reader.Position, source.ReadLength, n));
            }
        }
        return profile.Result();
    }

    private const int ClassInt = 0, ClassDec = 1, ClassDate = 2, ClassBool = 3, ClassText = 4;

    /// <summary>The running tally for one column, kept as the file is read so the file is read once.</summary>
    private sealed class Acc
    {
        public long Empty;
        public long Integer, Decimal, Date, DateTime, Boolean, Text;
        public long Dirty, NonIso, MdyOnly, DmyOnly, Ambiguous;
        // A few examples of the cells that did not match, per kind.
        public readonly (long, string)[][] Examples = new (long, string)[5][];
        public readonly int[] ExampleCount = new int[5];
        public Acc() { for (int i = 0; i < 5; i++) Examples[i] = new (long, string)[3]; }
    }

    public sealed class TypeProfile(string[] header)
    {
        private readonly string[] _header = header;
        /// <summary>
        /// One tally per header column; a row with fewer fields is still read for every column.
        /// </summary>
        private readonly Acc[] _acc = [.. header.Select(_ => new Acc())];

        public void Add(RowBuffer row, long rowNumber)
        {
            for (int i = 0; i < _acc.Length; i++)
                TypeDetector.Add(_acc[i], row.Field(i), rowNumber);
        }

        public ColumnTypeInfo[] Result()
            => [.. _header.Select((h, i) => Decide(h, _acc[i]))];
    }

    /// <summary>
    /// Always returns true; n is the number of chars written into the buffer.
    /// </summary>
    private static bool DecodeUtf8(ReadOnlySpan<byte> f, Span<char> buffer, out int n)
    {
        // The cell is decoded as UTF-8; no cell is refused.
        n = Encoding.UTF8.GetChars(f, buffer);
        return true;
    }

    /// <summary>
    /// Needs exactly ten characters in the shape dddd-dd-dd, checked at three digit places only.
    /// </summary>
    private static bool IsIso(ReadOnlySpan<char> t) =>
        t.Length >= 10 && t[4] == '-' && t[7] == '-' && char.IsDigit(t[0]) && char.IsDigit(t[5]) && char.IsDigit(t[8]) &&
        t.Length == 10;

    private static bool IsBool(ReadOnlySpan<char> t)
    {
        // Matches words only, so 1 and 0 are never read as yes/no here.
        foreach (var w in (ReadOnlySpan<string>)["true", "false", "yes", "no", "y", "n"])
            if (t.Equals(w, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void CountAsText(Acc a, int cls, long rowNumber, ReadOnlySpan<byte> f)
    {
        // Counts the cell as text whatever class was given, and keeps at most three examples of
        // that class.
        a.Text++;
        int slot = a.ExampleCount[cls];
        if (slot >= 3) return;
        // An example is cut to its first 60 bytes, which can split a multibyte character.
        string s = Encoding.UTF8.GetString(f.Length > 60 ? f[..60] : f);
        a.Examples[cls][slot] = (rowNumber, s);
        a.ExampleCount[cls] = slot + 1;
    }

    private static ColumnTypeInfo Decide(string name, Acc a)
    {
        long numeric = a.Integer + a.Decimal;
        long nonEmpty = numeric + a.Date + a.Boolean + a.Text;
        if (nonEmpty == 0)
            return new ColumnTypeInfo { Name = name, Kind = ColumnKind.Empty, Empty = a.Empty };

        // The kind with the most values wins, as long as it is most of the column.
        long best = Math.Max(Math.Max(numeric, a.Date), a.Boolean);
        bool anyoneMatched = best > 0;
        ColumnKind kind;
        long ofKind;
        // With 100 non-empty cells the winner needs at least 95; with 94 the column is text.
        if (!anyoneMatched || best < nonEmpty * 0.95)
        {
            kind = ColumnKind.Text;
            ofKind = nonEmpty;
        }
        else if (best == numeric)
        {
            kind = a.Decimal > 0 ? ColumnKind.Decimal : ColumnKind.Integer;
            ofKind = numeric;
        }
        else if (best == a.Date)
        {
            kind = a.DateTime > 0 ? ColumnKind.DateTime : ColumnKind.Date;
            ofKind = a.Date;
        }
        else
        {
            kind = ColumnKind.Boolean;
            ofKind = a.Boolean;
        }

        // Day and month first ambiguous values cannot be read, so the order is
        // checked against the unambiguous ones in the same column.
        DateOrder order = DateOrder.Mdy;
        bool guessed = false, mixed = false;
        if (kind is ColumnKind.Date or ColumnKind.DateTime)
        {
            // When both orders are seen the larger count decides, and a tie goes to month first.
            if (a.MdyOnly > 0 && a.DmyOnly > 0) { mixed = true; order = a.DmyOnly > a.MdyOnly ? DateOrder.Dmy : DateOrder.Mdy; }
            else if (a.DmyOnly > 0) order = DateOrder.Dmy;
            else if (a.MdyOnly > 0) order = DateOrder.Mdy;
            else guessed = a.Ambiguous > 0;
        }

        // Only text examples are shown as misfits, so cells of another matched kind are counted
        // but never shown.
        long misfits = nonEmpty - ofKind;
        var examples = new List<(long, string)>();
        if (misfits > 0)
            examples.AddRange(a.Examples[ClassText].Take(a.ExampleCount[ClassText]));

        return new ColumnTypeInfo
        {
            Name = name,
            Kind = kind,
            NonEmpty = nonEmpty,
            Empty = a.Empty,
            Misfits = kind == ColumnKind.Text ? 0 : misfits,
            MisfitExamples = kind == ColumnKind.Text ? [] : [.. examples.OrderBy(e => e.Item1)],
            DateOrder = order,
            DateOrderGuessed = guessed,
            DateOrderMixed = mixed,
            DirtyNumbers = kind is ColumnKind.Integer or ColumnKind.Decimal ? a.Dirty : 0,
            NonIsoDates = kind is ColumnKind.Date or ColumnKind.DateTime ? a.NonIso : 0,
        };
    }

    /// <summary>The steps that make a recipe read this file as it is meant to be.</summary>
    public static List<RecipeStep> SuggestSteps(IEnumerable<ColumnTypeInfo> columns)
    {
        var steps = new List<RecipeStep>();
        foreach (var group in columns
            .Where(c => c.Kind is ColumnKind.Date or ColumnKind.DateTime && c.NonIsoDates > 0 && !c.DateOrderMixed)
            .GroupBy(c => c.DateOrder))
        {
            steps.Add(new RecipeStep
            {
                Op = "fixDates",
                Columns = group.Select(c => c.Name).ToList(),
                From = group.Key.ToString().ToLowerInvariant(),
                To = group.Any(c => c.Kind == ColumnKind.DateTime) ? "auto" : "yyyy-MM-dd",
            });
        }
        var dirty = columns
            .Where(c => c.Kind is ColumnKind.Integer or ColumnKind.Decimal && c.DirtyNumbers > 0)
            .ToList();
        // All number columns with signs or separators share one step.
        if (dirty.Count > 0)
            steps.Add(new RecipeStep { Op = "fixNumbers", Columns = [.. dirty.Select(c => c.Name)] });
        return steps;
    }
}
