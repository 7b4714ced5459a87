using System.Buffers.Binary;
using System.IO.Hashing;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Reduces the key columns of a row to one 128-bit value. Each key column is length-prefixed
/// before hashing, so ("ab","c") and ("a","bc") do not collide. When asked, surrounding spaces
/// are trimmed and case is folded per field first, so only the key columns are affected.
/// </summary>
public sealed class KeyHasher
{
    private readonly int[] _cols;
    private readonly bool _trim;
    private readonly bool _ignoreCase;
    private readonly XxHash128 _h = new();
    private byte[] _scratch = new byte[256];
    private readonly byte[] _len = new byte[4];

    public KeyHasher(int[] columns, bool trim, bool ignoreCase)
    {
        _cols = columns;
        _trim = trim;
        _ignoreCase = ignoreCase;
    }

    /// <summary>
    /// Hashes the key columns of <paramref name="row"/> in the order they were given.
    /// </summary>
    public (ulong Lo, ulong Hi) Hash(RowBuffer row)
    {
        _h.Reset();
        foreach (int c in _cols)
        {
            ReadOnlySpan<byte> f = row.Field(c);
            if (_trim)
            {
                f = TrimBytes(f);
            }
            // Case is folded after trimming, so " A" and "a" hash alike only when both options are
            // set.
            if (_ignoreCase && !f.IsEmpty)
            {
                if (System.Text.Ascii.IsValid(f))
                {
                    if (_scratch.Length < f.Length)
                    {
                        _scratch = new byte[Math.Max(f.Length, _scratch.Length * 2)];
                    }
                    System.Text.Ascii.ToLower(f, _scratch, out _);
                    f = _scratch.AsSpan(0, f.Length);
                }
                else
                {
                    // Non-ASCII text is lowered with culture-invariant rules over the whole
                    // decoded string, so its byte length can change. The length prefix is written
                    // after folding.
                    var str = System.Text.Encoding.UTF8.GetString(f).ToLowerInvariant();
                    Add(System.Text.Encoding.UTF8.GetBytes(str));
                    continue;
                }
            }
            Add(f);
        }
        UInt128 v = _h.GetCurrentHashAsUInt128();
        // The low 64 bits come first, then the high 64. PartitionStore routes on the high half.
        return ((ulong)v, (ulong)(v >> 64));
    }

    private void Add(ReadOnlySpan<byte> f)
    {
        // The 4-byte length before each field keeps field boundaries in the hash.
        BinaryPrimitives.WriteInt32LittleEndian(_len, f.Length);
        _h.Append(_len);
        _h.Append(f);
    }

    private static bool IsAsciiSpace(byte b) => b is 0x20 or 0x09 or 0x0D or 0x0A;

    /// <summary>Field text with surrounding ASCII spaces and non-breaking spaces (C2 A0) removed.</summary>
    public static ReadOnlySpan<byte> TrimBytes(ReadOnlySpan<byte> f)
    {
        int a = 0, b = f.Length;
        while (a < b)
        {
            if (IsAsciiSpace(f[a]))
            {
                a++;
                continue;
            }
            // The length check keeps a lone trailing 0xC2 byte from reading past the end.
            if (b - a >= 2 && f[a] == 0xC2 && f[a + 1] == 0xA0)
            {
                a += 2;
                continue;
            }
            break;
        }
        while (b > a)
        {
            if (IsAsciiSpace(f[b - 1]))
            {
                b--;
                continue;
            }
            if (b - a >= 2 && f[b - 2] == 0xC2 && f[b - 1] == 0xA0)
            {
                b -= 2;
                continue;
            }
            break;
        }
        return f.Slice(a, b - a);
    }
}
