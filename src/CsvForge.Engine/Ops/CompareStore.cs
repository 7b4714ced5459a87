using System.Buffers.Binary;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Holds the keys of one compared file on disk, in one of a number of partition files, so that
/// comparing two files holds only one pair of partitions in memory at a time. Each record is a
/// 16-byte key hash, the row's whole-row content hash, and the file order of the row.
/// </summary>
internal sealed class CompareStore : IDisposable
{
    /// <summary>
    /// One record is 32 bytes: key low half, key high half, whole-row hash, and ordinal, each 8
    /// bytes, little-endian.
    /// </summary>
    private const int RecordSize = 32;
    public int Count { get; }
    private readonly string _dir;
    private readonly FileStream[] _files;
    private readonly byte[][] _buffers;
    private readonly int[] _used;

    public CompareStore(string tempRoot, int partitions)
    {
        Count = partitions;
        _dir = Path.Combine(tempRoot, "cmp_" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(_dir);
        _files = new FileStream[partitions];
        _buffers = new byte[partitions][];
        _used = new int[partitions];
        for (int p = 0; p < partitions; p++)
        {
            _files[p] = new FileStream(Path.Combine(_dir, $"c{p:D3}.bin"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            _buffers[p] = new byte[1 << 16];
        }
    }

    public void Add(ulong lo, ulong hi, ulong row, long ord)
    {
        // The partition is chosen from the top 32 bits of the key's high half, so equal keys from
        // either file always go to the same partition.
        int p = (int)((hi >> 32) % (uint)Count);
        var buf = _buffers[p];
        int at = _used[p];
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(at), lo);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(at + 8), hi);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(at + 16), row);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(at + 24), ord);
        at += RecordSize;
        // The buffer is written out as soon as it could not take another record, so a write is
        // never split across two flushes and the file length stays a multiple of RecordSize.
        if (at + RecordSize > buf.Length)
        {
            _files[p].Write(buf, 0, at);
            at = 0;
        }
        _used[p] = at;
    }

    public long RecordCount(int p)
    {
        Flush(p);
        return _files[p].Length / RecordSize;
    }

    private void Flush(int p)
    {
        if (_used[p] > 0)
        {
            _files[p].Write(_buffers[p], 0, _used[p]);
            _used[p] = 0;
        }
        _files[p].Flush();
    }

    /// <summary>The records of a partition in the order they were written, which is file order.</summary>
    public IEnumerable<(ulong lo, ulong hi, ulong row, long ord)> Read(int p)
    {
        Flush(p);
        var fs = _files[p];
        fs.Position = 0;
        long left = fs.Length / RecordSize;
        var buf = new byte[128 * 1024];
        while (left > 0)
        {
            // Reads at most 4096 records at a time, which fills the 128 KiB buffer exactly at 32
            // bytes each.
            int take = (int)Math.Min(4096, left);
            fs.ReadExactly(buf, 0, take * RecordSize);
            for (int i = 0; i < take; i++)
            {
                int off = i * RecordSize;
                yield return (
                    BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(off)),
                    BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(off + 8)),
                    BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(off + 16)),
                    BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(off + 24)));
            }
            left -= take;
        }
    }

    public void Clear(int p)
    {
        _files[p].SetLength(0);
        _used[p] = 0;
    }

    public void Dispose()
    {
        foreach (var f in _files)
            try { f?.Dispose(); } catch { }
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }
}
