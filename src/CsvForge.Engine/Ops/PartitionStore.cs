using System.Buffers.Binary;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Fixed-width (lo, hi, value) records spread over partition files by key hash, so that at most
/// one partition's worth of keys needs to live in memory at a time. Each partition has its own
/// write buffer, which is written out whenever it fills up.
/// </summary>
public sealed class PartitionStore : IDisposable
{
    /// <summary>
    /// Each record is three little-endian 8-byte values: lo at offset 0, hi at 8, value at 16.
    /// </summary>
    public const int RecordSize = 24;
    private readonly string _dir;
    private readonly FileStream[] _files;
    private readonly byte[][] _buffers;
    private readonly int[] _used;

    public int Count { get; }

    public PartitionStore(string tempRoot, int partitions)
    {
        Count = partitions;
        _dir = Path.Combine(tempRoot, "job_" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(_dir);
        _files = new FileStream[partitions];
        _buffers = new byte[partitions][];
        _used = new int[partitions];
        for (int i = 0; i < partitions; i++)
        {
            // CreateNew fails rather than reuse a stale file. DeleteOnClose removes each file when
            // its stream is disposed, even if the directory delete fails. The buffer size of 1
            // disables the stream's own buffering because _buffers already batches writes.
            _files[i] = new FileStream(Path.Combine(_dir, $"p{i:D3}.bin"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan);
            // 2730 records of 24 bytes is 65,520 bytes, a whole number of records just under 64
            // KB, so a flush never splits a record.
            _buffers[i] = new byte[RecordSize * 2730]; // ~64 KB
        }
    }

    /// <summary>
    /// Enough partitions that a typical one holds about half of what one in-memory table may hold,
    /// rounded up to a power of two and kept between 2 and 512.
    /// </summary>
    public static int PartitionsFor(long estimatedRows, long maxKeysPerTable)
    {
        // The +1 rounds up. For example, 10,000,000 rows with 1,000,000 keys per table gives
        // 10,000,000 / 500,000 + 1 = 21, and the loop below raises that to 32.
        int want = (int)Math.Min(512, Math.Max(2, estimatedRows / Math.Max(1, maxKeysPerTable / 2) + 1));
        int p = 2;
        while (p < want)
        {
            p <<= 1;
        }
        return p;
    }

    /// <summary>
    /// Routes a record to a partition by the upper 32 bits of the hash's high half.
    /// </summary>
    public void Add(ulong lo, ulong hi, long ordinal)
    {
        // Taking the remainder of the top 32 bits keeps the index in [0, Count). Because Count is
        // a power of two, only the low bits of that value decide the partition.
        int p = (int)((hi >> 32) % (uint)Count);
        byte[] buf = _buffers[p];
        int pos = _used[p];
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos), lo);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(pos + 8), hi);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(pos + 16), ordinal);
        pos += RecordSize;
        // The buffer is written out as soon as another record would not fit, so a buffer never
        // sits completely full between calls.
        if (pos + RecordSize > buf.Length)
        {
            _files[p].Write(buf, 0, pos);
            pos = 0;
        }
        _used[p] = pos;
    }

    /// <summary>
    /// Visits each partition's records in order: flushes this one, loads it, hands (count, records)
    /// to <paramref name="process"/>, and releases what this partition alone needed. Exactly one
    /// key table exists at a time, which is the point of partitioning.
    /// </summary>
    public void ForEachPartition(Action<long, IEnumerable<(ulong Lo, ulong Hi, long Value)>> process,
        CancellationToken ct)
    {
        for (int p = 0; p < Count; p++)
        {
            ct.ThrowIfCancellationRequested();
            if (_used[p] > 0)
            {
                // The tail of this partition is still only in memory, and it must reach the file
                // before Length is read.
                _files[p].Write(_buffers[p], 0, _used[p]);
                _used[p] = 0;
            }
            _files[p].Flush();
            // A file length that is not a multiple of 24 drops its partial tail here.
            long n = _files[p].Length / RecordSize;
            if (n == 0)
            {
                continue;
            }
            _files[p].Position = 0;
            // Read is lazy, so process must enumerate the records before it returns. The file is
            // truncated right after, and anything left unread is lost.
            process(n, Read(_files[p], n));
            // Truncate as we go, so the disk peak is the largest partition rather than all of
            // them. The FileStream stays open on the empty file.
            _files[p].SetLength(0);
            MemoryHelper.ReleaseTables();
        }
    }

    private static IEnumerable<(ulong Lo, ulong Hi, long Value)> Read(FileStream fs, long records)
    {
        var buf = new byte[RecordSize * 8192]; // 192 KB reads
        for (long done = 0; done < records;)
        {
            int take = (int)Math.Min(8192, records - done);
            // ReadExactly throws if the file holds fewer bytes than n records.
            fs.ReadExactly(buf, 0, take * RecordSize);
            for (int i = 0; i < take; i++)
            {
                int o = i * RecordSize;
                yield return (
                    BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(o)),
                    BinaryPrimitives.ReadUInt64LittleEndian(buf.AsSpan(o + 8)),
                    BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(o + 16)));
            }
            done += take;
        }
    }

    public void Dispose()
    {
        foreach (FileStream fs in _files)
        {
            // Disposing each stream also deletes its file through DeleteOnClose. A failed dispose
            // is ignored so the other files and the directory still get cleaned up.
            try { fs?.Dispose(); } catch { }
        }
        try { Directory.Delete(_dir, true); } catch { }
    }
}

/// <summary>Encapsulates the GC calls for releasing memory between partitions.</summary>
internal static class MemoryHelper
{
    /// <summary>Returns memory held by large tables to the operating system between phases.</summary>
    public static void ReleaseTables()
    {
        // Only after the work of a whole partition or phase, never per row: a full compacting
        // collection is costly.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        // The LOH compaction mode resets itself after this collection, so each call has to set it
        // again.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }
}
