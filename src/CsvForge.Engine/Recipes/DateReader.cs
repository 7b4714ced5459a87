using System;
using System.Globalization;
using System.Text;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// Reads the dates of one column the way a step was told they are written: "mdy", "dmy" or
/// "ymd" (month first when nothing is said), or an exact format such as "dd.MM.yyyy".
/// One reader keeps one decode buffer, so it is not to be shared between threads.
/// </summary>
public sealed class DateReader
{
    private readonly DateOrder _order;
    private readonly string? _format;
    private readonly char[] _chars = new char[64];

    public DateReader(string? from, string step)
    {
        string f = (from ?? "").Trim();
        switch (f.ToLowerInvariant())
        {
            case "" or "mdy": _order = DateOrder.Mdy; break;
            case "dmy": _order = DateOrder.Dmy; break;
            case "ymd": _order = DateOrder.Ymd; break;
            default:
                // A format must hold a day, a month and a year, and read back what it writes;
                // anything else would turn every value of the column into an error.
                var sample = new DateTime(2001, 2, 3, 4, 5, 6);
                bool ok;
                try
                {
                    ok = f.Contains('d') && f.Contains('M') && f.Contains('y')
                         && DateTime.TryParseExact(sample.ToString(f, CultureInfo.InvariantCulture), f,
                                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                }
                catch (FormatException) { ok = false; }
                if (!ok)
                    throw new RecipeException($"Step \"{step}\": \"from\" must be mdy, dmy, ymd or a date format such as dd.MM.yyyy, not \"{from}\".");
                _format = f;
                break;
        }
    }

    public bool TryRead(ReadOnlySpan<byte> field, out DateTime value, out bool hasTime, out bool ambiguous)
    {
        value = default; hasTime = false; ambiguous = false;
        // Both readers refuse text over 64 characters, so a longer cell is no date.
        if (field.Length > _chars.Length) return false;
        int n = Encoding.UTF8.GetChars(field, _chars);
        return Read(_chars.AsSpan(0, n), out value, out hasTime, out ambiguous);
    }

    public bool TryRead(string text, out DateTime value) => Read(text.AsSpan(), out value, out _, out _);

    private bool Read(ReadOnlySpan<char> text, out DateTime value, out bool hasTime, out bool ambiguous)
    {
        ambiguous = false;
        return _format is null
            ? FlexDate.TryParse(text, _order, out value, out hasTime, out ambiguous)
            : FlexDate.TryParseExact(text, _format, out value, out hasTime);
    }
}
