// Back-port for the net48 build only: the MemoryExtensions members (.NET 5 and 8) the engine calls that
// System.Memory and FrameworkExtensions.Backports lack, for the element types the engine uses.
namespace System;

internal static class SpanSearch
{
    public static int IndexOfAnyExceptInRange(this ReadOnlySpan<byte> span, byte lowInclusive, byte highInclusive)
    {
        for (var i = 0; i < span.Length; i++)
            if (span[i] < lowInclusive || span[i] > highInclusive) return i;
        return -1;
    }

    public static int IndexOfAnyExceptInRange(this ReadOnlySpan<char> span, char lowInclusive, char highInclusive)
    {
        for (var i = 0; i < span.Length; i++)
            if (span[i] < lowInclusive || span[i] > highInclusive) return i;
        return -1;
    }

    public static ReadOnlySpan<T> Trim<T>(this ReadOnlySpan<T> span, T trimElement) where T : IEquatable<T>
    {
        var start = 0;
        var end = span.Length;
        while (start < end && span[start].Equals(trimElement)) start++;
        while (end > start && span[end - 1].Equals(trimElement)) end--;
        return span.Slice(start, end - start);
    }
}
