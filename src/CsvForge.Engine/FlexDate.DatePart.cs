namespace CsvForge.Engine;

using System;

public static partial class FlexDate
{
    /// <summary>Reads the date part alone: three numbers in the given order, or a day, a
    /// month name and a year. The calendar check is left to the caller.</summary>
    private static bool TryDate(ReadOnlySpan<char> s, DateOrder order, bool strict,
                                out int y, out int m, out int d, out bool ambiguous)
    {
        y = m = d = 0; ambiguous = false;
        Span<Range> parts = stackalloc Range[3];
        if (SplitDate(s, parts) != 3) return false;
        ReadOnlySpan<char> a = s[parts[0]], b = s[parts[1]], c = s[parts[2]];

        // A month written as a word leaves no doubt about which number is the day:
        // "1 January 1955" and "23rd November, 1955" put the day first, "Jan 24, 1955" the month.
        int monthB = MonthNumber(b), monthA = MonthNumber(a);
        if (monthB > 0 || monthA > 0)
        {
            if (!IsDay(monthB > 0 ? a : b, out d) || !IsNumber(c, out y)) return false;
            m = monthB > 0 ? monthB : monthA;
            y = Year(y, c.Length);
            return true;
        }

        if (!IsNumber(a, out int p) || !IsNumber(b, out int q) || !IsNumber(c, out int r)) return false;
        // A four-digit first part is always year, month, day, whatever the order says.
        if (a.Length == 4 || order == DateOrder.Ymd)
        {
            (y, m, d) = (Year(p, a.Length), q, r);
        }
        else
        {
            (m, d) = order == DateOrder.Mdy ? (p, q) : (q, p);
            y = Year(r, c.Length);
            ambiguous = p <= 12 && q <= 12;
        }
        if (m > 12)
        {
            // The given order cannot be right; the swapped one can only when the day fits a month.
            if (strict || d > 12) return false;
            (m, d) = (d, m);
        }
        return true;
    }

    /// <summary>A day number, with an English ordinal ending allowed: 1st, 2nd, 3rd, 24th.</summary>
    private static bool IsDay(ReadOnlySpan<char> s, out int day)
    {
        if (s.Length > 2 && (s.EndsWith("st".AsSpan(), StringComparison.OrdinalIgnoreCase)
                             || s.EndsWith("nd".AsSpan(), StringComparison.OrdinalIgnoreCase)
                             || s.EndsWith("rd".AsSpan(), StringComparison.OrdinalIgnoreCase)
                             || s.EndsWith("th".AsSpan(), StringComparison.OrdinalIgnoreCase)))
            s = s[..^2];
        return IsNumber(s, out day) && s.Length <= 2;
    }
}
