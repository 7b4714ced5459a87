namespace CsvForge.Engine;

using System;
using System.Globalization;
using System.Text;

/// <summary>Numbers the way people write them: grouping separators, a decimal comma or
/// point, a leading currency sign, a trailing percent or minus, and accounting
/// parentheses for negatives.</summary>
public static class NumberParser
{
    /// <param name="decimalComma">True or false when the file's decimal mark is known;
    /// null to guess it from the value.</param>
    public static bool TryParse(ReadOnlySpan<char> text, out double value, bool? decimalComma = null)
    {
        value = 0;
        // The cleaned text is never longer than the input, so text.Length chars is enough. Only
        // inputs of 64 chars or fewer use the stack.
        Span<char> buffer = text.Length <= 64 ? stackalloc char[text.Length] : new char[text.Length];
        if (!Clean(text, decimalComma, buffer, out int n, out bool negative)) return false;
        if (!double.TryParse(buffer[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
        if (negative) value = -value;
        return true;
    }

    /// <summary>Reduces the text to digits, one '.', and an optional exponent; the sign
    /// comes out separately.</summary>
    private static bool Clean(ReadOnlySpan<char> text, bool? decimalComma, Span<char> clean, out int n, out bool negative)
    {
        n = 0; negative = false;
        text = text.Trim();
        if (text.IsEmpty) return false;
        // Accounting negatives: "(1,234.50)" gives -1234.5.
        if (text.Length > 1 && text[0] == '(' && text[^1] == ')')
        {
            negative = true;
            text = text[1..^1].Trim();
        }
        if (text.IsEmpty) return false;
        // A trailing minus flips the sign, so "(5-)" ends up positive. A trailing '%' is dropped
        // without scaling, so "12%" gives 12.
        if (text[^1] == '-')
        {
            negative = !negative;
            text = text[..^1].TrimEnd();
        }
        else if (text[^1] == '%')
            text = text[..^1].TrimEnd();
        if (text.IsEmpty) return false;
        if (text[0] is '+' or '-')
        {
            if (text[0] == '-') negative = !negative;
            text = text[1..].TrimStart();
        }
        // Only one currency sign is allowed, and only after a leading sign: "-$5" parses, but
        // "$-5" fails.
        if (text.Length > 0 && text[0] is '$' or '£' or '¥' or '€')
            text = text[1..].TrimStart();
        if (text.IsEmpty) return false;

        // A known decimalComma overrides the guess. Whichever mark is not decimal becomes the
        // grouping mark.
        char dec = decimalComma is { } comma ? (comma ? ',' : '.') : GuessDecimal(text);
        char group = dec == ',' ? '.' : ',';
        bool seenDecimal = false;
        int digits = 0;
        foreach (char c in text)
        {
            if (n >= clean.Length) return false;
            if (c is >= '0' and <= '9') { clean[n++] = c; digits++; }
            else if (c == dec)
            {
                if (seenDecimal) return false;
                seenDecimal = true;
                clean[n++] = '.';
            }
            else if (c == group || c == ' ' || c == (char)160)
            {
                // Grouping marks and spaces before the decimal mark are dropped wherever they
                // appear, so "1,2,3" gives 123.
                if (seenDecimal) return false;  // no grouping after the decimal mark
            }
            else if (c is 'E' or 'e' && digits > 0 && n < clean.Length - 1) clean[n++] = 'E';
            else if (c is '+' or '-' && n > 0 && clean[n - 1] == 'E') clean[n++] = c;
            else return false;
        }
        // Text with no digit at all, such as "." or "E", fails.
        return digits > 0;
    }

    /// <summary>The decimal mark a value most likely uses. With both marks the last one is
    /// decimal; a lone comma with three characters after it and one to three leading
    /// characters not starting with 0 ("1,234") is a grouping separator.</summary>
    private static char GuessDecimal(ReadOnlySpan<char> s)
    {
        int dot = s.LastIndexOf('.');
        int comma = s.LastIndexOf(',');
        if (comma < 0) return '.';
        // When both marks appear, the later one is decimal: "1.234,5" gives ',' and "1,234.5"
        // gives '.'.
        if (dot >= 0) return dot <= comma ? ',' : '.';
        if (s.Count(',') > 1) return '.';
        int after = s.Length - comma - 1;
        // "1,234" is read as grouping (1234), while "0,123" and "12,34" use a decimal comma.
        return after == 3 && comma is >= 1 and <= 3 && s[0] != '0' ? '.' : ',';
    }

    public static bool TryParse(ReadOnlySpan<byte> utf8, out double value, bool? decimalComma = null)
    {
        // UTF-8 never decodes to more chars than bytes, so the stack span always fits.
        if (utf8.Length > 64 || utf8.IsEmpty) { value = 0; return false; }
        Span<char> chars = stackalloc char[utf8.Length];
        int n = Encoding.UTF8.GetChars(utf8, chars);
        return TryParse(chars[..n], out value, decimalComma);
    }
}
