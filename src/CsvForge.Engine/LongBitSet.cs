namespace CsvForge.Engine;

using System.Collections.Generic;

/// <summary>A growable set of row numbers, for marking duplicates. Rows live in blocks of
/// about 67 million, allocated only when a row inside them is met — so memory follows the
/// rows present, with no fixed cap.</summary>
public sealed class LongBitSet
{
    private const int BlockBits = 26;             // 67 million rows per block
    private const long BlockSize = 1L << BlockBits;
    private readonly List<ulong[]?> _blocks = new();

    public long Count { get; private set; }

    public void Set(long index)
    {
        // The high bits give the block number. Row 100,000,000 falls in block 1, at offset
        // 32,891,136 inside it.
        int b = (int)(index >> BlockBits);
        while (_blocks.Count <= b)
            _blocks.Add(null);
        // Each block is 2^20 ulongs (8 MiB), allocated on first Set. Get reads a block that was
        // never allocated as all clear.
        ulong[] block = _blocks[b] ??= new ulong[BlockSize / 64];
        int i = (int)(index & (BlockSize - 1));
        ref ulong word = ref block[i >> 6];
        ulong bit = 1UL << (i & 63);
        // Count rises only when the bit was clear, so setting the same row twice counts once.
        if ((word & bit) == 0)
        {
            word |= bit;
            Count++;
        }
    }

    public bool Get(long index)
    {
        int b = (int)(index >> BlockBits);
        if (b >= _blocks.Count || _blocks[b] is not { } block)
            return false;
        int i = (int)(index & (BlockSize - 1));
        return ((block[i >> 6] >> (i & 63)) & 1) != 0;
    }
}
