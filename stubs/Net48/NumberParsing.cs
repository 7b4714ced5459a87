// Back-port for the net48 build only: the number-parsing overloads the engine calls that neither .NET Framework nor
// FrameworkExtensions.Backports has: int.Parse over chars with a culture (.NET Core 2.1) and long.TryParse over UTF-8
// bytes (.NET 8). They parse the same text through the overloads that exist.
namespace System;

using System.Globalization;
using System.Text;

internal static class NumberParsing
{
    extension(int)
    {
        public static int Parse(ReadOnlySpan<char> s, IFormatProvider? provider) => int.Parse(s, NumberStyles.Integer, provider);
    }

    extension(long)
    {
        // Bytes that are not UTF-8 decode to U+FFFD, which no number style accepts, so such input fails as it does on .NET 8.
        public static bool TryParse(ReadOnlySpan<byte> utf8Text, NumberStyles style, IFormatProvider? provider, out long result) =>
            long.TryParse(Encoding.UTF8.GetString(utf8Text), style, provider, out result);
    }
}
