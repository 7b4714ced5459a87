/*
 * Build makes one counting pass through RowReader's skip path, publishing the stream position
 * before every Step-th row and gathering counts of rows, field widths, ragged rows, blank lines
 * and unterminated quotes. TryGetCheckpoint turns a row number into the offset of the nearest
 * earlier checkpoint, and the lock on it allows calls while Build is still publishing. The offsets
 * array and the ragged-row list are guarded by _gate, while the counters are plain properties
 * updated during the pass. RowCount advances in Step-sized jumps until Complete is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CsvForge.Engine.Csv;

/// <summary>
/// A sparse index over a CSV: the exact byte offset at which rows 0, 1024, 2048… begin, and
/// once the background pass has finished, the exact total row count. With it, row n is
/// reachable with at most 1023 rows read, no matter where in the file it is.
///
/// Built by a single streaming pass through the reader's skip path, so no field is copied.
/// </summary>
public sealed class RowIndex
{
    public const int Step = 1024;

    private readonly CsvSource _source;
    private int _count;
    /// <summary>
    /// Slot k holds the byte offset at which row k * Step begins; the first _count slots are
    /// filled.
    /// </summary>
    private long[] _offsets = new long[1024];
    private readonly object _gate = new();
    private readonly List<long> _firstRaggedRows = new();

    public RowIndex(CsvSource source)
    {
        _source = source;
    }

    public long RowCount { get; private set; }
    public bool Complete { get; private set; }
    public int MaxFields { get; private set; }
    public long RaggedRows { get; private set; }
    public long BlankRows { get; private set; }
    public long UnterminatedQuotes { get; private set; }
    public Exception Error { get; private set; }
    public long BytesScanned { get; private set; }

    public IReadOnlyList<long> FirstRaggedRows
    {
        get
        {
            lock (_gate)
                return _firstRaggedRows.ToArray();
        }
    }

    public void Build(IProgress<JobProgress> progress, CancellationToken ct)
    {
        try
        {
            using RowReader reader = _source.OpenReader();
            long rows = 0;
            int headerFields = _source.Header.Length;
            long lastReport = Environment.TickCount64;

            while (true)
            {
                // Runs before each row whose zero-based number is a multiple of Step, row 0
                // included, so the published offset is where that row's read begins; blank lines
                // in between are skipped by the reader.
                if ((rows & (Step - 1)) == 0)
                {
                    long position = reader.Position;
                    Publish(position);
                    ct.ThrowIfCancellationRequested();
                    BytesScanned = position;
                    RowCount = rows;
                    // Progress is reported at most about once every 150 ms.
                    if (Environment.TickCount64 - lastReport > 150)
                    {
                        progress?.Report(new JobProgress("Counting rows", position, _source.ReadLength, rows));
                        lastReport = Environment.TickCount64;
                    }
                }

                if (!reader.ReadRow(null))
                    break;

                rows++;
                int fields = reader.LastFieldCount;
                if (fields > MaxFields)
                    MaxFields = fields;
                // A row whose width differs from the header is ragged; the first 20 of their
                // one-based row numbers are kept.
                if (fields != headerFields)
                {
                    RaggedRows++;
                    if (_firstRaggedRows.Count < 20)
                    {
                        lock (_gate)
                            _firstRaggedRows.Add(rows);
                    }
                }
            }

            BlankRows = reader.BlankRows;
            UnterminatedQuotes = reader.UnterminatedQuotes;
            BytesScanned = _source.ReadLength;
            RowCount = rows;
            // MaxFields never ends below the header width, even if every row is shorter.
            if (MaxFields < headerFields)
                MaxFields = headerFields;
            Complete = true;
            progress?.Report(new JobProgress("Counting rows", _source.ReadLength, _source.ReadLength, rows));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are stored in Error before being rethrown; a
            // cancelled pass leaves Error null and Complete false.
            Error = ex;
            throw;
        }
    }

    private void Publish(long offset)
    {
        lock (_gate)
        {
            if (_count == _offsets.Length)
                Array.Resize(ref _offsets, _offsets.Length * 2);
            _offsets[_count++] = offset;
        }
    }

    public bool TryGetCheckpoint(long row, out long offset, out long firstRow)
    {
        // Example: row 2500 gives slot 2, so the offset is that of row 2048 and the caller must
        // still read past 452 rows. Returns false until that slot is published.
        int slot = (int)(row / Step);
        lock (_gate)
        {
            if (slot < _count)
            {
                offset = _offsets[slot];
                firstRow = slot * (long)Step;
                return true;
            }
        }
        offset = 0;
        firstRow = 0;
        return false;
    }

    /// <summary>
    /// Same as RowCount, which before Complete is the count at the last Step boundary.
    /// </summary>
    public long ReachableRows => RowCount;
}
