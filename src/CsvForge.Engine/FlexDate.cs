namespace CsvForge.Engine;

using System;
using System.Globalization;
using System.Linq;

/// <summary>Dates the way people write them: an explicit date order plus an optional
/// time.</summary>
public static partial class FlexDate
{
    public static bool TryParse(ReadOnlySpan<char> text, DateOrder order, out DateTime value)
        => TryParse(text, order, out value, out _, out _);

    /// <param name="ambiguous">True when both dd and mm were at most 12: the day/month
    /// reading came from the date order alone, not from the digits.</param>
    /// <param name="strict">True when the caller chose the date order from the column
    /// itself.</param>
    public static bool TryParse(ReadOnlySpan<char> text, DateOrder order, out DateTime value,
                                out bool hasTime, out bool ambiguous, bool strict = false)
    {
        value = default; hasTime = false; ambiguous = false;
        text = text.Trim();
        // The shortest accepted text is six characters, such as "1/1/55". Anything over 64
        // characters is rejected before splitting.
        if (text.Length is < 6 or > 64) return false;

        var timePart = ReadOnlySpan<char>.Empty;
        var datePart = text;
        // A time starts where hh:mm does: cut at the first ':'.
        int colon = text.IndexOf(':');
        if (colon >= 0)
        {
            // Walk back over the hour digits. In "24/01/1955 14:30" the cut lands at index 11. It
            // fails if there is no digit before the ':', more than two digits, or no date before
            // the hour.
            int s = colon;
            while (s > 0 && char.IsDigit(text[s - 1])) s--;
            if (s == colon || colon - s > 2 || s == 0) return false;
            // This drops joiners left before the time, such as the T in "1955-01-24T14:30" or a
            // trailing comma.
            datePart = text[..s].TrimEnd(" Tt,".AsSpan());
            timePart = text[s..];
        }
        if (datePart.IsEmpty) return false;

        if (!TryDate(datePart, order, strict, out int y, out int m, out int d,
                     out ambiguous)) return false;
        // This calendar check rejects dates like 31 February and year 0, and it keeps new DateTime
        // below from throwing.
        if (d < 1 || m < 1 || m > 12 || y < 1 || y > 9999 || d > DateTime.DaysInMonth(y, m))
            return false;

        int hh = 0, mi = 0, ss = 0, ms = 0;
        if (!timePart.IsEmpty)
        {
            if (!TryTime(timePart, out hh, out mi, out ss, out ms)) return false;
            hasTime = true;
        }
        value = new DateTime(y, m, d, hh, mi, ss, ms);
        return true;
    }

    private static int SplitDate(ReadOnlySpan<char> s, Span<Range> parts)
    {
        // Split on any punctuation or space: 24/01/1955, 01-01-1955,
        // 1 January 1955, 23rd November, 1955. Returns part count; more than
        // parts.Length = unrecognized.
        int n = 0, start = -1;
        for (int i = 0; i <= s.Length; i++)
        {
            bool sep = i == s.Length || s[i] is ' ' or ',' or '-' or '.' or '/' or (char)160;
            if (!sep) { if (start < 0) start = i; }
            else if (start >= 0)
            {
                // Returning n+1 signals too many parts without writing past the span.
                if (n >= parts.Length) return n + 1;
                parts[n++] = new Range(start, i); start = -1;
            }
        }
        return n;
    }

    private static bool IsNumber(ReadOnlySpan<char> s, out int v)
    {
        v = 0;
        // At most four digits keeps int.Parse in range.
        if (s.Length is 0 or > 4) return false;
        foreach (char c in s) if (c is < '0' or > '9') return false;
        v = int.Parse(s, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Two-digit years pivot at 30: 29 gives 2029 and 30 gives 1930. Three or four digits are taken
    /// as written.
    /// </summary>
    private static int Year(int y, int digits) =>
        digits > 2 ? y : (y >= 30 ? 1900 + y : 2000 + y);

    private static readonly string[] Months =
        { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
    private static int MonthNumber(ReadOnlySpan<char> s)
    {
        if (s.Length is < 3 or > 9) return 0;
        foreach (char c in s) if (!char.IsLetter(c)) return 0;
        // A word matches when it has the three-letter stem and is also a prefix of the full
        // invariant month name. "Sept" and "Septemb" give 9; "Sepx" gives 0.
        for (int i = 0; i < 12; i++)
            if (s.StartsWith(Months[i], StringComparison.OrdinalIgnoreCase)
                && (s.Length == 3 || FullMonth(i).AsSpan().StartsWith(s, StringComparison.OrdinalIgnoreCase)
                    || s.Equals("sept".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                return i + 1;
        return 0;
    }
    private static string FullMonth(int i) => CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(i + 1);

    private static bool TryTime(ReadOnlySpan<char> t, out int h, out int mi, out int s, out int ms)
    {
        ms = h = mi = s = 0;
        int i = 0;
        // The hour takes one or two digits, while minutes and seconds need exactly two.
        if (!Digits(t, ref i, 1, 2, out h)) return false;
        if (i >= t.Length || t[i] != ':') return false;
        i++;
        if (!Digits(t, ref i, 2, 2, out mi)) return false;
        if (i < t.Length && t[i] == ':')
        {
            i++;
            if (!Digits(t, ref i, 2, 2, out s)) return false;
            if (i < t.Length && (t[i] is ',' or '.'))
            {
                i++;
                int start = i;
                while (i < t.Length && char.IsDigit(t[i])) i++;
                if (i == start) return false;
                // Only the first three fraction digits count: "5" gives 500 ms, "25" gives 250 and
                // "1234" gives 123.
                string frac = t.Slice(start, Math.Min(i, start + 3) - start).ToString();
                ms = int.Parse(frac, CultureInfo.InvariantCulture) * (frac.Length == 1 ? 100 : frac.Length == 2 ? 10 : 1);
            }
        }
        while (i < t.Length && t[i] == ' ') i++;
        if (i + 1 < t.Length && t[i] is 'A' or 'P' or 'a' or 'p' && t[i + 1] is 'M' or 'm')
        {
            bool pm = t[i] is 'P' or 'p';
            // A 12-hour clock value must be 1..12. 12 AM becomes 0, 12 PM stays 12 and 1 PM
            // becomes 13.
            if (h is < 1 or > 12) return false;
            h = (h % 12) + (pm ? 12 : 0);
            i += 2;
            while (i < t.Length && t[i] == ' ') i++;
        }
        // The rest (beyond what Digits consumed) must be nothing, or a timezone.
        if (i < t.Length)
        {
            // A zone is only checked, never applied. The DateTime keeps the written clock time,
            // and its Kind is Unspecified.
            var z = t[i..];
            if (!z.Equals("Z".AsSpan(), StringComparison.OrdinalIgnoreCase)
                && !z.Equals("UTC".AsSpan(), StringComparison.OrdinalIgnoreCase)
                && !z.Equals("GMT".AsSpan(), StringComparison.OrdinalIgnoreCase)
                && !IsOffset(z)) return false;
        }
        // Hours above 23 fail here. AM/PM hours are already in 0..23 by this point.
        return h is >= 0 and <= 23 && mi is < 60 && s is < 60;
    }

    private static bool IsOffset(ReadOnlySpan<char> z)
    {
        if (z.Length < 3 || z[0] is not ('+' or '-')) return false;
        var rest = z[1..];
        // Accepted offsets are "+05", "+0530" and "+05:30".
        if (rest.Length == 2) return char.IsDigit(rest[0]) && char.IsDigit(rest[1]);
        if (rest.Length == 4) return rest.ToString().All(char.IsDigit);
        return rest.Length == 5 && rest[2] == ':' && char.IsDigit(rest[0]) && char.IsDigit(rest[1])
               && char.IsDigit(rest[3]) && char.IsDigit(rest[4]);
    }

    private static bool Digits(ReadOnlySpan<char> t, ref int i, int min, int max, out int v)
    {
        v = 0; int start = i;
        while (i < t.Length && i - start < max && t[i] is >= '0' and <= '9')
        { v = v * 10 + (t[i] - '0'); i++; }
        return i - start >= min;
    }


    /// <summary>A fixed date format (dd/MM/yyyy, MM-dd-yyyy…) — set when the user
    /// or corpus says what the file uses; no guessing.</summary>
    public static bool TryParseExact(ReadOnlySpan<char> text, string format, out DateTime value, out bool hasTime)
    {
        // hasTime comes from the format letters, not from the parsed value.
        hasTime = format.Contains('H') || format.Contains('h') || (format.Contains('m') && format.Contains(':'));
        return DateTime.TryParseExact(text.Trim(), format.AsSpan(), CultureInfo.InvariantCulture,
                                      DateTimeStyles.AllowWhiteSpaces, out value);
    }
}
