// Back-port for the net48 build only: the members of System.Text.Ascii (.NET 8) that the engine calls, with the same
// results for ASCII bytes. .NET Framework has no such class.
namespace System.Text;

using System.Buffers;

internal static class Ascii
{
    public static bool IsValid(ReadOnlySpan<byte> value) => value.IndexOfAnyExceptInRange((byte)0, (byte)0x7F) < 0;

    /// <summary>True when both hold the same ASCII text apart from letter case; a non-ASCII byte never matches.</summary>
    public static bool EqualsIgnoreCase(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length) return false;
        for (var i = 0; i < left.Length; i++)
            if (left[i] > 0x7F || right[i] > 0x7F || Lower(left[i]) != Lower(right[i])) return false;
        return true;
    }

    /// <summary>Copies the text with A-Z lowered; stops at the first non-ASCII byte, as .NET's does.</summary>
    public static OperationStatus ToLower(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        var count = Math.Min(source.Length, destination.Length);
        for (bytesWritten = 0; bytesWritten < count; bytesWritten++)
        {
            if (source[bytesWritten] > 0x7F) return OperationStatus.InvalidData;
            destination[bytesWritten] = Lower(source[bytesWritten]);
        }
        return count == source.Length ? OperationStatus.Done : OperationStatus.DestinationTooSmall;
    }

    private static byte Lower(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b | 0x20) : b;
}
