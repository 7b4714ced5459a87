// Back-port for the net48 build only: the span overloads of Encoding (.NET Core 2.1) that the engine calls. They hand
// on to the pointer overloads .NET Framework has, so nothing is copied. The namespace is System, which every file
// imports, because some callers name System.Text.Encoding in full without importing System.Text.
namespace System;

using System.Text;

internal static class EncodingSpans
{
    public static unsafe string GetString(this Encoding encoding, ReadOnlySpan<byte> bytes)
    {
        // An empty span pins to a null pointer, which the pointer overloads refuse.
        if (bytes.IsEmpty) return string.Empty;
        fixed (byte* b = bytes) return encoding.GetString(b, bytes.Length);
    }

    public static unsafe int GetChars(this Encoding encoding, ReadOnlySpan<byte> bytes, Span<char> chars)
    {
        if (bytes.IsEmpty) return 0;
        fixed (byte* b = bytes)
        fixed (char* c = chars)
            return encoding.GetChars(b, bytes.Length, c, chars.Length);
    }

    public static unsafe int GetBytes(this Encoding encoding, ReadOnlySpan<char> chars, Span<byte> bytes)
    {
        if (chars.IsEmpty) return 0;
        fixed (char* c = chars)
        fixed (byte* b = bytes)
            return encoding.GetBytes(c, chars.Length, b, bytes.Length);
    }
}
