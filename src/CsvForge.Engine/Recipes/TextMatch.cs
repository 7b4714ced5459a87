using System;
using System.Text;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// Text comparisons that work on raw bytes and never allocate per field: ordinal ones go straight to
/// <c>SequenceEqual</c>/<c>StartsWith</c>/<c>EndsWith</c>, and ignore-case ones use the framework's ASCII
/// comparison when the field isn't accented — which is almost always. Only a field that actually contains
/// non-ASCII bytes pays for decoding.
/// </summary>
public static class TextMatch
{
    /// <summary>
    /// The value is passed twice, as bytes v and as string vs, so the non-ASCII fallback needs no
    /// re-encoding.
    /// </summary>
    public static bool Equal(System.ReadOnlySpan<byte> f, byte[] v, string vs, bool ignoreCase)
    {
        if (!ignoreCase) return f.SequenceEqual(v);
        // Only when both sides are ASCII is the byte-level case fold correct; otherwise the field
        // is decoded and compared.
        if (Ascii.IsValid(f) && Ascii.IsValid(v)) return Ascii.EqualsIgnoreCase(f, v);
        return string.Equals(Encoding.UTF8.GetString(f), vs, StringComparison.OrdinalIgnoreCase);
    }

    public static bool StartsWith(System.ReadOnlySpan<byte> f, byte[] v, string vs, bool ignoreCase)
    {
        if (!ignoreCase) return f.StartsWith(v);
        if (Ascii.IsValid(f) && Ascii.IsValid(v))
            return f.Length >= v.Length && Ascii.EqualsIgnoreCase(f[..v.Length], v);
        return Encoding.UTF8.GetString(f).StartsWith(vs, StringComparison.OrdinalIgnoreCase);
    }

    public static bool EndsWith(System.ReadOnlySpan<byte> f, byte[] v, string vs, bool ignoreCase)
    {
        if (!ignoreCase) return f.EndsWith(v);
        if (Ascii.IsValid(f) && Ascii.IsValid(v))
            return f.Length >= v.Length && Ascii.EqualsIgnoreCase(f[(f.Length - v.Length)..], v);
        return Encoding.UTF8.GetString(f).EndsWith(vs, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Contains(System.ReadOnlySpan<byte> f, byte[] v, string vs, bool ignoreCase)
    {
        if (!ignoreCase) return f.IndexOf(v) >= 0;
        if (Ascii.IsValid(f) && Ascii.IsValid(v))
        {
            for (int i = 0; i + v.Length <= f.Length; i++)
                if (Ascii.EqualsIgnoreCase(f.Slice(i, v.Length), v)) return true;
            return false;
        }
        return Encoding.UTF8.GetString(f).IndexOf(vs, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
