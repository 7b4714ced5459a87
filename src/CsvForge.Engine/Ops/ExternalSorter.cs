using System.Text;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Sorts rows larger than memory. Rows are collected into sorted chunks under a memory ceiling,
/// each chunk written to disk, then merged with a priority queue whose footprint is one buffer per
/// chunk — so a sort's working set stays flat no matter how large the input is. A stable order
/// falls out for free by breaking key ties on insertion order.
/// </summary>
public sealed class ExternalSorter : IDisposable
{
    private readonly SortKeySpec[] _keys;
    private readonly long _chunkBytes;
    private readonly string _tempRoot;
    private readonly System.Threading.CancellationToken _ct;
    private readonly IProgress<JobProgress>? _progress;
    private readonly DateReader?[] _dates;

    // Rows are packed into one append-only byte arena. Each record is described by its offset,
    // and each key by an offset and length into the arena plus a double for numeric kinds.
    //
    // When a chunk spills it is ordered by sorting record indices rather than by physically
    // permuting the arena: only the small offset arrays move, and the arena is written once in
    // its final order.
    //
    // Add() copies each field of the caller's row into the arena and records only offsets into
    // it, so nothing from the caller is held across calls.
    private string? _jobFolder;
    private readonly List<string> _runFiles = new();
    private byte[] _arena = new byte[1 << 20];
    private int _arenaLen;
    private int[] _recOff = new int[1 << 10];
    private double[] _nums;
    private int[] _keyOff;
    private int[] _keyLen;
    private int _count;

    private long _totalRows;
    private bool _completed;
    private MemoryState? _mem;
    private MergeState? _merge;
    private long _emitted;
    private long _lastReport;

    public ExternalSorter(SortKeySpec[] keys, long chunkBytes, string tempRoot,
        IProgress<JobProgress>? progress = null, System.Threading.CancellationToken ct = default)
    {
        if (keys.Length == 0)
        {
            throw new ArgumentException("A sort needs at least one column.");
        }
        _keys = keys;
        // The chunk size is held between 64 KB and 1.5 GB. Offsets into the arena are ints, so one
        // chunk has to stay under 2 GB.
        _chunkBytes = Math.Clamp(chunkBytes, 64 << 10, 1_500_000_000L);
        _tempRoot = tempRoot;
        _progress = progress;
        _ct = ct;
        // A DateReader is deliberately single-threaded, and the sort is a single worker.
        _dates = keys.Select(k => k.Kind == SortKind.Date ? new DateReader(k.DateFrom, "sort") : null).ToArray();
        // These arrays are laid out flat by record then key: key j of record r sits at r *
        // keys.Length + j, and they grow in step with _recOff.
        _nums = new double[_recOff.Length * keys.Length];
        _keyOff = new int[_recOff.Length * keys.Length];
        _keyLen = new int[_recOff.Length * keys.Length];
    }

    public long RowCount => _totalRows;
    public bool UsedDisk => _runFiles.Count > 0;
    public int Runs => _runFiles.Count;

    /// <summary>
    /// Adds a row by copying its fields into the arena. The row layout written for each record:
    ///   varint low 30 bits of rowNumber, varint rest of rowNumber, varint fieldCount,
    ///   then for each field: varint length, bytes.
    /// </summary>
    public void Add(RowBuffer row)
    {
        if (_completed)
        {
            throw new InvalidOperationException("The sort is already complete.");
        }
        // 16 bytes covers three header varints of at most 5 bytes each. Each field then takes up
        // to 5 length bytes plus its data.
        int need = 16; // worst case header
        for (int i = 0; i < row.Count; i++)
        {
            need += row.Lengths[i] + 5;
        }
        // The limit keeps need and every arena offset inside int range.
        if (need > 0x3FFFFFFF)
        {
            throw new CsvFormatException("A row is too large to sort.");
        }
        if ((long)_arenaLen + need > _arena.Length)
        {
            GrowArena(need);
        }
        if (_count == _recOff.Length)
        {
            GrowRecords();
        }
        int start = _arenaLen;
        _recOff[_count] = start;
        int p = start;
        // The row number is split at 30 bits so each part fits a non-negative int varint.
        // ReadRecord and Run.Advance join the parts again with a shift of 30.
        p += PutVarint(_arena, p, (int)(row.RowNumber & 0x3FFFFFFF));
        // The upper part is capped at int.MaxValue, so very large row numbers lose their top bits.
        p += PutVarint(_arena, p, (int)Math.Min(row.RowNumber >> 30, int.MaxValue));
        p += PutVarint(_arena, p, row.Count);
        int kbase = _count * _keys.Length;
        for (int i = 0; i < row.Count; i++)
        {
            int len = row.Lengths[i];
            p += PutVarint(_arena, p, len);
            if (len > 0)
            {
                row.Data.AsSpan(row.Starts[i], len).CopyTo(_arena.AsSpan(p));
            }
            // Each key that names this column records where the field's bytes sit in the arena, so
            // comparisons need no reparse.
            for (int j = 0; j < _keys.Length; j++)
            {
                if (_keys[j].Column == i)
                {
                    _keyOff[kbase + j] = p;
                    _keyLen[kbase + j] = len;
                }
            }
            p += len;
        }
        for (int j = 0; j < _keys.Length; j++)
        {
            if (_keys[j].Column >= row.Count)
            {
                // A row too short to have the key column gets an empty key, which sorts as empty
                // text or as NaN.
                _keyOff[kbase + j] = 0;
                _keyLen[kbase + j] = 0;
            }
            _nums[kbase + j] = KeyNumber(j, row.Field(_keys[j].Column));
        }
        _arenaLen = p;
        _count++;
        _totalRows++;
        // This estimates the chunk's footprint: arena bytes plus a 4-byte record offset and, per
        // key, an 8-byte double and two 4-byte ints.
        if (_arenaLen + (long)_count * (4 + _keys.Length * 16) >= _chunkBytes)
        {
            SpillChunk();
        }
        // Cancellation is checked once every 4096 rows, to keep the check off the per-row path.
        if ((_totalRows & 0xFFF) == 0)
        {
            _ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// The numeric value of key <paramref name="k"/>: 0 for text keys, NaN for empty or unreadable
    /// values, the number for numeric keys and milliseconds for dates.
    /// </summary>
    private double KeyNumber(int k, ReadOnlySpan<byte> field)
    {
        SortKeySpec key = _keys[k];
        if (key.Kind == SortKind.Text)
        {
            return 0;
        }
        if (field.IsEmpty)
        {
            return double.NaN;
        }
        if (key.Kind == SortKind.Number)
        {
            return NumberParser.TryParse(field, out double v) ? v : double.NaN;
        }
        if (!_dates[k]!.TryRead(field, out DateTime when, out _, out _))
        {
            return double.NaN;
        }
        // Milliseconds as a double stay exact for any DateTime, since the largest value is well
        // under 2^53.
        return when.Ticks / (double)TimeSpan.TicksPerMillisecond;
    }

    private void GrowArena(int need)
    {
        // The arena doubles in size but is capped just under the CLR's largest byte array.
        long target = Math.Max((long)_arena.Length * 2, (long)_arenaLen + need);
        if (target > 2_147_483_583)
        {
            target = 2_147_483_583;
        }
        if ((long)_arenaLen + need > target)
        {
            throw new CsvFormatException("A row is too large to sort.");
        }
        Array.Resize(ref _arena, (int)target);
    }

    private void GrowRecords()
    {
        int n = _recOff.Length * 2;
        Array.Resize(ref _recOff, n);
        Array.Resize(ref _nums, n * _keys.Length);
        Array.Resize(ref _keyOff, n * _keys.Length);
        Array.Resize(ref _keyLen, n * _keys.Length);
    }

    private static int PutVarint(byte[] buf, int pos, int value)
    {
        int n = 0;
        uint v = (uint)value;
        while (v >= 0x80)
        {
            buf[pos + n++] = (byte)(v | 0x80);
            v >>= 7;
        }
        buf[pos + n++] = (byte)v;
        return n;
    }

    /// <summary>Which full order applies: by each key, then original row order.</summary>
    private int[] SortedOrder()
    {
        var order = new int[_count];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }
        SortKeySpec[] keys = _keys;
        int kk = keys.Length;
        Array.Sort(order, (x, y) =>
        {
            for (int k = 0; k < kk; k++)
            {
                int c = CompareKey(keys[k], _arena.AsSpan(_keyOff[x * kk + k], _keyLen[x * kk + k]), _nums[x * kk + k],
                                            _arena.AsSpan(_keyOff[y * kk + k], _keyLen[y * kk + k]), _nums[y * kk + k]);
                if (c != 0)
                {
                    return c;
                }
            }
            // Insertion order is the index, so equal keys keep arrival order in ascending and
            // descending sorts alike.
            return x.CompareTo(y); // ties keep insertion order
        });
        return order;
    }

    /// <summary>
    /// One key, raw bytes against raw bytes. An empty or unreadable number or date sorts after
    /// every value in both directions. Descending reverses only the comparison, not the tie-break.
    /// </summary>
    internal static int CompareKey(SortKeySpec key, ReadOnlySpan<byte> aText, double aNum,
        ReadOnlySpan<byte> bText, double bNum)
    {
        int c;
        if (key.Kind == SortKind.Text)
        {
            c = CompareText(aText, bText, key.IgnoreCase);
        }
        else
        {
            bool an = double.IsNaN(aNum), bn = double.IsNaN(bNum);
            if (an || bn)
            {
                // NaN is handled before the Descending flip, so empty or unreadable values sort
                // last in both directions.
                return an && bn ? 0 : (an ? 1 : -1);
            }
            c = aNum.CompareTo(bNum);
        }
        return key.Descending ? -c : c;
    }

    private static int CompareText(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, bool ignoreCase)
    {
        if (!ignoreCase)
        {
            return a.SequenceCompareTo(b);
        }
        // ASCII letters are folded byte by byte; anything else falls back to an ordinal
        // case-insensitive comparison of the decoded text.
        if (Ascii.IsValid(a) && Ascii.IsValid(b))
        {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                byte x = a[i], y = b[i];
                if (x != y)
                {
                    // The unsigned compare tests for 'a' to 'z' in one check, and subtracting 32
                    // upper-cases the letter.
                    if ((uint)(x - 'a') <= 'z' - 'a')
                    {
                        x = (byte)(x - 32);
                    }
                    if ((uint)(y - 'a') <= 'z' - 'a')
                    {
                        y = (byte)(y - 32);
                    }
                    if (x != y)
                    {
                        return x < y ? -1 : 1;
                    }
                }
            }
            // When one value is a prefix of the other, the shorter one sorts first.
            return a.Length.CompareTo(b.Length);
        }
        return string.Compare(Encoding.UTF8.GetString(a), Encoding.UTF8.GetString(b),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the current arena plus order array as a sorted run file and resets the arena.
    /// After sorting, records in run files are written in final order: record i, then i+1, etc.
    /// </summary>
    private void SpillChunk()
    {
        if (_count == 0)
        {
            return;
        }
        _jobFolder ??= CreateJobFolder();
        int[] order = SortedOrder();
        string path = Path.Combine(_jobFolder, $"run{_runFiles.Count + 1:D5}.bin");
        using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20,
            FileOptions.SequentialScan))
        {
            for (int ii = 0; ii < order.Length; ii++)
            {
                int rec = order[ii];
                int from = _recOff[rec];
                // Records are packed back to back, so a record ends where the next offset begins,
                // and the last one ends at _arenaLen.
                int to = rec + 1 < _count ? _recOff[rec + 1] : _arenaLen;
                fs.Write(_arena, from, to - from);
                if ((ii & 0x1FFF) == 0)
                {
                    _ct.ThrowIfCancellationRequested();
                }
            }
        }
        _runFiles.Add(path);
        _progress?.Report(new JobProgress("Sorting: saving a sorted part to disk", _totalRows, 0, _totalRows));
        _arenaLen = 0;
        _count = 0;
        // An arena grown past 256 MB is swapped for a fresh 1 MB one, so a single huge chunk does
        // not keep its memory afterwards.
        if (_arena.Length > 256 << 20)
        {
            _arena = new byte[1 << 20];
        }
        // The record-offset and key arrays are kept for the next chunk.
    }

    private string CreateJobFolder()
    {
        string folder = Path.Combine(_tempRoot, "sort_" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    private sealed class MemoryState(int[] order)
    {
        public readonly int[] Order = order;
        public int Next;
    }

    public void Complete()
    {
        if (_completed)
        {
            return;
        }
        _completed = true;
        if (_runFiles.Count == 0)
        {
            // With no spill, rows are read straight from the arena in sorted order and never touch
            // the disk.
            _mem = new MemoryState(SortedOrder());
            return;
        }
        // The last chunk is spilled so every row goes through the merge.
        SpillChunk();
        _merge = new MergeState(this);
    }

    /// <summary>Reads rows out in order; <paramref name="row"/> is refilled for each one.</summary>
    public bool Next(RowBuffer row)
    {
        if (!_completed)
        {
            throw new InvalidOperationException("Call Complete() first.");
        }
        bool found;
        if (_mem is not null)
        {
            if (_mem.Next >= _mem.Order.Length)
            {
                return false;
            }
            ReadRecord(_arena, _recOff[_mem.Order[_mem.Next++]], row);
            found = true;
        }
        else
        {
            found = _merge!.Next(row);
        }
        if (found && (++_emitted & 0xFFF) == 0)
        {
            _ct.ThrowIfCancellationRequested();
            long now = Environment.TickCount64;
            if (_progress is not null && now - _lastReport > 150)
            {
                _lastReport = now;
                _progress.Report(new JobProgress("Writing sorted rows", _emitted, _totalRows, _emitted));
            }
        }
        return found;
    }

    private static void ReadRecord(byte[] arena, int pos, RowBuffer row)
    {
        row.Clear();
        var span = arena.AsSpan();
        long rowLo = GetVarint(span, ref pos);
        long rowHi = GetVarint(span, ref pos);
        // The 30-bit split written by Add is reversed here.
        row.RowNumber = (rowHi << 30) | rowLo;
        int n = (int)GetVarint(span, ref pos);
        for (int i = 0; i < n; i++)
        {
            int len = (int)GetVarint(span, ref pos);
            row.AddField(span.Slice(pos, len));
            pos += len;
        }
    }

    private static uint GetVarint(ReadOnlySpan<byte> s, ref int pos)
    {
        uint r = 0;
        int shift = 0;
        while (true)
        {
            // This reads without bounds or length checks, because records are only ever written by
            // Add.
            byte b = s[pos++];
            r |= (uint)(b & 0x7F) << shift;
            if (b < 0x80)
            {
                return r;
            }
            shift += 7;
        }
    }

    public void Dispose()
    {
        _merge?.Dispose();
        _merge = null;
        if (_jobFolder is not null)
        {
            try { Directory.Delete(_jobFolder, true); } catch { }
            _jobFolder = null;
        }
    }

    /// <summary>One run file open for reading, holding its head record decoded.</summary>
    private sealed class Run : IDisposable
    {
        private readonly FileStream _fs;
        private readonly byte[] _buf;
        private int _bufPos;
        private int _bufLen;
        public readonly double[] Nums;
        public readonly int Index;
        public readonly RowBuffer Row = new();

        public Run(string path, int bufferSize, int index, int keyCount)
        {
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
            _buf = new byte[bufferSize];
            Nums = new double[keyCount];
            Index = index;
        }

        private int ReadByte()
        {
            if (_bufPos >= _bufLen)
            {
                _bufLen = _fs.Read(_buf, 0, _buf.Length);
                _bufPos = 0;
                if (_bufLen <= 0)
                {
                    return -1;
                }
            }
            return _buf[_bufPos++];
        }

        private int ReadVarint()
        {
            uint r = 0;
            int shift = 0;
            while (true)
            {
                int b = ReadByte();
                if (b < 0)
                {
                    return -1;
                }
                r |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return (int)r;
                }
                shift += 7;
            }
        }

        /// <summary>Loads the next record on disk into <see cref="Row"/>. False at end of file.</summary>
        public bool Advance()
        {
            int rowLo = ReadVarint();
            // End of file is only accepted at a record boundary. A file that ends inside a record
            // throws.
            if (rowLo < 0)
            {
                return false;
            }
            int rowHi = ReadVarint(), n = ReadVarint();
            if (rowHi < 0 || n < 0)
            {
                throw new IOException("A temporary sort file is damaged.");
            }
            Row.Clear();
            // rowLo is cast through uint so its bits are not sign-extended into the high part.
            Row.RowNumber = ((long)rowHi << 30) | (uint)rowLo;
            for (int i = 0; i < n; i++)
            {
                int fl = ReadVarint();
                if (fl < 0)
                {
                    throw new IOException("A temporary sort file is damaged.");
                }
                Row.BeginField();
                // Copied straight from the read buffer into the row's own storage.
                Span<byte> dest = Row.Reserve(fl);
                for (int got = 0; got < fl;)
                {
                    if (_bufPos >= _bufLen)
                    {
                        _bufLen = _fs.Read(_buf, 0, _buf.Length);
                        _bufPos = 0;
                        if (_bufLen <= 0)
                        {
                            throw new IOException("A temporary sort file is damaged.");
                        }
                    }
                    int take = Math.Min(fl - got, _bufLen - _bufPos);
                    _buf.AsSpan(_bufPos, take).CopyTo(dest.Slice(got));
                    _bufPos += take;
                    got += take;
                }
                Row.Advance(fl);
                Row.EndField();
            }
            return true;
        }

        public void Dispose() => _fs.Dispose();
    }

    /// <summary>K-way merge over the sorted runs.</summary>
    private sealed class MergeState
    {
        private readonly ExternalSorter _sorter;
        private readonly Run[] _runs;
        private readonly PriorityQueue<int, int> _heap;
        private int _last = -1;

        public MergeState(ExternalSorter s)
        {
            _sorter = s;
            // About half the chunk budget is shared among the run buffers, with 64 KB to 4 MB for
            // each run.
            int cap = (int)Math.Clamp(s._chunkBytes / 2 / Math.Max(1, s._runFiles.Count), 64 << 10, 4 << 20);
            _runs = new Run[s._runFiles.Count];
            // Ties (identical keys) take the run with the lower index: runs hold consecutive input
            // rows, so this comparator alone yields the stable order.
            _heap = new PriorityQueue<int, int>(Comparer<int>.Create(CompareRuns));
            for (int i = 0; i < _runs.Length; i++)
            {
                _runs[i] = new Run(s._runFiles[i], cap, i, s._keys.Length);
                if (_runs[i].Advance())
                {
                    SetKeyNumbers(_runs[i]);
                    _heap.Enqueue(i, i);
                }
            }
        }

        private void SetKeyNumbers(Run r)
        {
            for (int k = 0; k < _sorter._keys.Length; k++)
            {
                r.Nums[k] = _sorter.KeyNumber(k, r.Row.Field(_sorter._keys[k].Column));
            }
        }

        private int CompareRuns(int a, int b)
        {
            Run x = _runs[a], y = _runs[b];
            for (int k = 0; k < _sorter._keys.Length; k++)
            {
                int col = _sorter._keys[k].Column;
                int c = CompareKey(_sorter._keys[k], x.Row.Field(col), x.Nums[k], y.Row.Field(col), y.Nums[k]);
                if (c != 0)
                {
                    return c;
                }
            }
            // Run files are numbered in input order, so the lower index means earlier rows.
            return a.CompareTo(b);
        }

        public bool Next(RowBuffer row)
        {
            // The run whose row was handed out last time is advanced only now, because Row had to
            // stay valid until the caller copied it.
            if (_last >= 0)
            {
                Run r = _runs[_last];
                if (r.Advance())
                {
                    SetKeyNumbers(r);
                    _heap.Enqueue(_last, _last);
                }
                _last = -1;
            }
            if (!_heap.TryDequeue(out int i, out _))
            {
                return false;
            }
            row.CopyFrom(_runs[i].Row);
            _last = i;
            return true;
        }

        public void Dispose()
        {
            foreach (Run r in _runs)
            {
                r.Dispose();
            }
        }
    }
}
