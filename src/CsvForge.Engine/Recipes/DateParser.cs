using System;
using System.Globalization;

namespace CsvForge.Engine.Recipes;

public static class DateParser
{
    // Plain yyyy-MM-dd dates take a fast, range-checked path; anything else (a time part included) goes to the
    // invariant-culture parser.
    public static bool TryParse(string text, out DateTime value)
    {
        text = text.Trim();
        // The day limit is checked with DaysInMonth, so "2023-02-30" fails the fast path.
        if (text.Length >= 10 && text[4] == '-' && text[7] == '-'
            && int.TryParse(text.AsSpan(0, 4), out int y) && int.TryParse(text.AsSpan(5, 2), out int mo)
            && int.TryParse(text.AsSpan(8, 2), out int dd)
            && y >= 1
            && mo is >= 1 and <= 12 && dd >= 1 && dd <= DateTime.DaysInMonth(Math.Clamp(y, 1, 9999), mo)
            && (text.Length == 10 || text[10] == ' ' || text[10] == 'T'))
        {
            // A date followed by " " or "T" passes the checks but still goes to the general parser
            // below.
            if (text.Length == 10)
            {
                value = new DateTime(y, mo, dd);
                return true;
            }
        }
        // Anything that doesn't take the fast path is parsed with the invariant culture, where a
        // string like "03/04/2024" reads month first.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value);
    }
}
