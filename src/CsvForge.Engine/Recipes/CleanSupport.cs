using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// The shared part of the cleaning steps (fixDates, fixNumbers): each filled cell of the listed
/// columns is rewritten in one clean form. A cell that cannot be read is counted, reported with
/// example rows after the run, and kept, emptied or made to fail the run as "onError" says.
/// </summary>
internal abstract class CleanSupport : IReportingStep
{
    private readonly int[] _columns;
    private readonly string[] _header;
    private readonly string _step, _what;
    private readonly ErrorMode _onError;
    private readonly List<long> _firstRows = new();
    private long _bad;

    public bool Counting { get; set; }

    protected CleanSupport(int[] columns, string[] header, RecipeStep raw, string step, string what)
    {
        _columns = columns;
        _header = header;
        _step = step;
        _what = what;
        _onError = (raw.OnError ?? "keep").Trim().ToLowerInvariant() switch
        {
            "keep" or "" => ErrorMode.Keep,
            "empty" or "blank" => ErrorMode.Empty,
            "fail" or "stop" => ErrorMode.Fail,
            _ => throw new RecipeException($"Step \"{step}\": \"onError\" must be keep, empty or fail."),
        };
    }

    /// <summary>The clean text of a filled cell, or null when it cannot be read.</summary>
    protected abstract string? Clean(ReadOnlySpan<byte> field);

    public bool Apply(RowBuffer row)
    {
        foreach (int i in _columns)
        {
            ReadOnlySpan<byte> f = row.Field(i);
            // Empty cells have nothing to fix and are no error.
            if (f.Trim((byte)' ').IsEmpty)
            {
                continue;
            }
            string? clean = Clean(f);
            if (clean is not null)
            {
                row.SetField(i, clean);
                continue;
            }
            if (Counting)
            {
                _bad++;
                if (_firstRows.Count < 10)
                {
                    _firstRows.Add(row.RowNumber);
                }
            }
            if (_onError == ErrorMode.Fail)
            {
                throw new RecipeException($"Row {row.RowNumber:N0}, column \"{_header[i]}\": \"{Encoding.UTF8.GetString(f)}\" could not be read as {_what}. The step is set to stop at the first bad value.");
            }
            if (_onError == ErrorMode.Empty)
            {
                row.SetField(i, ReadOnlySpan<byte>.Empty);
            }
        }
        return true;
    }

    public IEnumerable<string> Report()
    {
        if (_bad == 0)
        {
            yield break;
        }
        string done = _onError == ErrorMode.Empty ? "emptied" : "left as they were";
        yield return $"Step \"{_step}\": {_bad:N0} value(s) could not be read as {_what} and were {done}. First rows: {Examples(_firstRows)}.";
    }

    /// <summary>Row numbers as a short list for a report: "12, 40, 41".</summary>
    public static string Examples(IEnumerable<long> rows) =>
        string.Join(", ", rows.Select(r => r.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>"fixDates": dates as the file writes them ("from") rewritten in one format ("to").</summary>
internal sealed class FixDatesStep : CleanSupport
{
    private readonly DateReader _from;
    private readonly string _to;

    private FixDatesStep(int[] columns, string[] header, RecipeStep raw, DateReader from, string to)
        : base(columns, header, raw, "fixDates", "dates")
    {
        _from = from;
        _to = to;
    }

    public static FixDatesStep Create(int[] columns, string[] header, RecipeStep raw)
    {
        string to = string.IsNullOrWhiteSpace(raw.To) ? "yyyy-MM-dd" : raw.To!.Trim();
        if (!to.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // A format that cannot write a date fails when the recipe is compiled, not on the first row.
            try { _ = new DateTime(2001, 2, 3, 4, 5, 6).ToString(to, CultureInfo.InvariantCulture); }
            catch (FormatException) { throw new RecipeException($"Step \"fixDates\": \"to\" is not a date format: \"{raw.To}\"."); }
        }
        return new FixDatesStep(columns, header, raw, new DateReader(raw.From, "fixDates"), to);
    }

    protected override string? Clean(ReadOnlySpan<byte> field)
    {
        if (!_from.TryRead(field, out DateTime value, out bool hasTime, out _))
        {
            return null;
        }
        // "auto" writes the time only where the value has one.
        string format = _to.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? (hasTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd")
            : _to;
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

/// <summary>"fixNumbers": numbers with currency signs, separators, a decimal comma, a percent or
/// brackets rewritten as plain numbers with a decimal point: "$1,200.50" becomes 1200.50.</summary>
internal sealed class FixNumbersStep : CleanSupport
{
    private readonly bool? _decimalComma;
    private readonly int? _decimals;

    private FixNumbersStep(int[] columns, string[] header, RecipeStep raw, bool? decimalComma)
        : base(columns, header, raw, "fixNumbers", "numbers")
    {
        _decimalComma = decimalComma;
        _decimals = raw.Decimals;
    }

    public static FixNumbersStep Create(int[] columns, string[] header, RecipeStep raw)
    {
        bool? comma = (raw.Decimal ?? "auto").Trim().ToLowerInvariant() switch
        {
            "auto" or "" => null,
            "point" or "." => false,
            "comma" or "," => true,
            _ => throw new RecipeException("Step \"fixNumbers\": \"decimal\" must be auto, point or comma."),
        };
        // Math.Round takes 0 to 15 decimals.
        if (raw.Decimals is < 0 or > 15)
        {
            throw new RecipeException("Step \"fixNumbers\": \"decimals\" must be between 0 and 15.");
        }
        return new FixNumbersStep(columns, header, raw, comma);
    }

    protected override string? Clean(ReadOnlySpan<byte> field)
    {
        string text = Encoding.UTF8.GetString(field).Trim();
        if (!NumberParser.TryParse(text.AsSpan(), out double value, _decimalComma))
        {
            return null;
        }
        if (_decimals is int n)
        {
            return Math.Round(value, n, MidpointRounding.AwayFromZero).ToString("F" + n, CultureInfo.InvariantCulture);
        }
        // Without "decimals" a value keeps the decimals it was written with. The decimal mark is
        // the point when reading the text with a point gives the same value.
        bool comma = _decimalComma ?? !(NumberParser.TryParse(text.AsSpan(), out double withPoint, false) && withPoint == value);
        int mark = text.LastIndexOf(comma ? ',' : '.');
        int digits = 0;
        while (mark >= 0 && mark + 1 + digits < text.Length && char.IsDigit(text[mark + 1 + digits]))
        {
            digits++;
        }
        return value.ToString("F" + Math.Min(digits, 15), CultureInfo.InvariantCulture);
    }
}
