// Back-port for the net48 build only: XxHash128.GetCurrentHashAsUInt128 (.NET 8), which the XxHash128 of
// FrameworkExtensions.Backports lacks. That GetCurrentHash gives the low half first, each half little-endian (where
// System.IO.Hashing gives the canonical big-endian form), so the value is read back in that order.
namespace System.IO.Hashing;

using System.Buffers.Binary;

internal static class XxHash128Hash
{
    public static UInt128 GetCurrentHashAsUInt128(this XxHash128 hash)
    {
        var bytes = hash.GetCurrentHash();
        return new UInt128(BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8)), BinaryPrimitives.ReadUInt64LittleEndian(bytes));
    }
}
