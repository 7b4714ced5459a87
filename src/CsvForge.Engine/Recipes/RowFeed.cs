using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// Reads rows from one or several files, in order, as a single stream, applying a
/// per-file column mapping when columns need reordering. When the operation needs
/// a source column it is appended to every row. The first error on any row stops
/// the whole operation, because a half-converted file is not an answer.
/// </summary>
public sealed class RowFeed : IDisposable
{
    private readonly IReadOnlyList<CsvSource> _sources;
    private readonly int[][]? _maps;
    private readonly bool _sourceColumn;
    private readonly OperationLimits _limits;
    private readonly CancellationToken _ct;
    private readonly IProgress<JobProgress>? _progress;
    private readonly string _stage;
    private RowReader? _reader;
    private int _index = -1;
    private long _finishedBytes;
    private long _lastReport;
    private int[]? _scratchStarts, _scratchLengths;

    public long RowsRead { get; private set; }
    public long BytesTotal { get; }
    /// <summary>
    /// False unless a threaded read was requested: <see cref="Next"/> then reads
    /// synchronously and no thread is created.
    /// </summary>
    public bool IsThreaded => _threaded;
    /// <summary>
    /// On the direct path only the open reader's position counts, less its header offset; on the
    /// threaded path it is the last handed-over batch's byte count, which resets to zero when a
    /// source ends.
    /// </summary>
    public long BytesDone =>
        !_threaded
            ? _finishedBytes + (_reader is null ? 0 : Math.Max(0, _reader.Position - _sources[_index].DataStartOffset))
            : _finishedBytes + _batchBytes;
    // Blank lines, unterminated quotes and ragged rows from every source combined.
    public long BlankRows { get; private set; }
    public long RaggedRows { get; private set; }
    public long UnterminatedQuotes { get; private set; }

    public RowFeed(IReadOnlyList<CsvSource> sources, int[][]? maps, bool sourceColumn,
        OperationLimits limits, string stage, IProgress<JobProgress>? progress, CancellationToken ct,
        bool? threaded = null)
    {
        _sources = sources;
        _maps = maps;
        _sourceColumn = sourceColumn;
        _limits = limits;
        _stage = stage;
        _progress = progress;
        _ct = ct;
        // Sums data bytes after each header; a source whose data start lies past its read length
        // adds zero, never a negative.
        BytesTotal = sources.Sum(s => Math.Max(0, s.ReadLength - s.DataStartOffset));
        _threaded = threaded ?? false;
    }

    public bool Next(RowBuffer row)
    {
        if (_threaded ? !NextThreaded(row) : !NextDirect(row)) return false;
        Post(row);
        return true;
    }

    // The mapping, the appended source column and the counters, applied once per row.
    private void Post(RowBuffer row)
    {
        RowsRead++;
        // Ragged is judged against the source header before any remap, so a reordered row is still
        // compared to its own file's width.
        if (row.Count != _sources[_index].Header.Length) RaggedRows++;

        // Every 4096 rows the token is checked and progress may be reported, at most once per 150
        // ms, keeping the per-row cost low.
        if ((RowsRead & 0xFFF) == 0)
        {
            _ct.ThrowIfCancellationRequested();
            var now = Environment.TickCount64;
            if (_progress != null && now - _lastReport > 150)
            {
                _lastReport = now;
                _progress.Report(new JobProgress(_stage, BytesDone, BytesTotal, RowsRead));
            }
        }
        // RowsRead is already counted, so the limit fires on the first row past the cap, blamed on
        // the file that row came from.
        if (_limits.MaxInputRows is { } cap && RowsRead > cap)
            throw new EditionLimitException(cap, _sources[_index].DisplayName);

        int width = _sources[_index].Header.Length;
        if (_maps is not null)
        {
            var map = _maps[_index];
            int needed = width;
            // The mapping may name fewer columns than the header; needed is the header's width or
            // one past the highest index it reads, whichever is more, e.g. map {2,0,1} gives 3.
            foreach (var m in map) if (m + 1 > needed) needed = m + 1;
            // A row longer than the header (a trailing comma is a column, not nothing) has
            // fields the mapping never names. They are re-added after the remap, or Remap
            // would drop them and their values would be lost. Rows that fit the header
            // keep the plain swap, so this changes nothing for well-formed input.
            int extra = Math.Max(0, row.Count - needed);
            if (extra == 0)
            {
                // _scratchStarts and _scratchLengths are kept across rows so the remap does not
                // allocate per row.
                row.Remap(map, ref _scratchStarts, ref _scratchLengths);
            }
            else
            {
                // The extra fields' offsets are saved before the remap, which rewrites Starts and
                // Lengths.
                var tail = new (int s, int l)[extra];
                for (int i = 0; i < extra; i++) tail[i] = (row.Starts[needed + i], row.Lengths[needed + i]);
                row.Remap(map, ref _scratchStarts, ref _scratchLengths);
                foreach (var (s, l) in tail) row.AddFieldRef(s, l);
            }
            // After a remap the row is as wide as the mapping, not the source header.
            width = map.Length;
        }
        if (_sourceColumn)
        {
            while (row.Count < width) row.AddField(ReadOnlySpan<byte>.Empty);
            var src = Encoding.UTF8.GetBytes(_sources[_index].DisplayName);
            // Rows with extra fields get the name inserted at the mapped width so it lines up
            // across rows; the extras follow it.
            if (row.Count > width) row.InsertField(width, src); else row.AddField(src);
        }
    }

    // Normal path: synchronous reads on the calling thread. No thread is created
    // and none of the queue, the sentinels or the exception hand-off run.
    private bool NextDirect(RowBuffer row)
    {
        while (true)
        {
            if (_reader is null && !OpenNext()) return false;
            // A source that returns no rows is closed at once and the loop moves to the next, so
            // empty files are skipped.
            if (_reader!.ReadRow(row)) return true;
            CloseCurrent();
        }
    }

    // ---- threaded path (off by default) ----------------------------------------
    // A background thread reads the files and hands rows over in batches;
    // BlockingCollection.Take waits without spinning.

    public const long ThreadedMinBytes = 8 * 1024 * 1024;

    private const int BatchRows = 512;
    /// <summary>
    /// The full queue is bounded at this many batches, so the reader blocks rather than running
    /// ahead of the consumer.
    /// </summary>
    private const int BatchesInFlight = 4;   // batches queued at a time
    private readonly bool _threaded;
    private BlockingCollection<RowBatch>? _full, _free;
    private CancellationTokenSource? _stop;
    private System.Threading.Thread? _thread;
    private RowBatch? _cur;
    private int _curIdx;
    private long _batchBytes;
    private bool _finished;

    private sealed class RowBatch
    {
        /// <summary>
        /// Row buffers are allocated once per batch and reused; rows are handed over by swapping,
        /// not copying.
        /// </summary>
        public readonly RowBuffer[] Rows = Enumerable.Range(0, BatchRows).Select(_ => new RowBuffer()).ToArray();
        public int Count;
        public int SourceIndex;
        public long Bytes;               // bytes of this source consumed, for progress
        public bool EndOfSource;
        public long BlankRows;
        public long UnterminatedQuotes;
        public ExceptionDispatchInfo? Error;
        public bool EndOfAll;
    }

    private bool NextThreaded(RowBuffer row)
    {
        if (_thread is null) StartReader();

        while (true)
        {
            if (_cur is { } cur && _curIdx < cur.Count)
            {
                // Source index follows the batch, so mapping and header lookups in Post use the
                // file the row came from.
                if (_index != cur.SourceIndex) _index = cur.SourceIndex;
                row.SwapWith(cur.Rows[_curIdx++]);
                return true;
            }
            if (_cur is not null)
            {
                var done = _cur;
                _cur = null;
                if (done.EndOfSource)
                {
                    // The reader is past this file, so its counters and its byte count,
                    // which the progress reports add to, are final only now.
                    BlankRows += done.BlankRows;
                    UnterminatedQuotes += done.UnterminatedQuotes;
                    _finishedBytes += Math.Max(0, _sources[done.SourceIndex].ReadLength
                                                  - _sources[done.SourceIndex].DataStartOffset);
                    _batchBytes = 0;
                }
                var error = done.Error;
                bool allDone = done.EndOfAll;
                // The batch goes back to the free pool before any error is thrown, so the reader
                // is never left waiting on it.
                _free!.Add(done);
                // A parse error is data from the reader about a row it announced, so it
                // is reported before the loop looks for more. The final batch still
                // comes through, as an empty one.
                error?.Throw();
                // Only the batch flagged EndOfAll ends the stream; the last source, a read error
                // and an empty source list all set it.
                if (allDone) { _finished = true; return false; }
            }
            if (_finished) return false;
            RowBatch next;
            try { next = _full!.Take(_ct); }
            catch (OperationCanceledException) { throw; }
            _cur = next; _curIdx = 0; _batchBytes = next.Bytes;
            // Max keeps the index from moving backwards on a batch for an earlier source.
            _index = Math.Max(_index, next.SourceIndex);
        }
    }

    private void StartReader()
    {
        _full = new BlockingCollection<RowBatch>(BatchesInFlight);
        _free = new BlockingCollection<RowBatch>();
        // Two more batches than the queue holds: one may be filling on the reader side and one
        // being read by the consumer.
        for (int i = 0; i < BatchesInFlight + 2; i++) _free.Add(new RowBatch());
        _stop = new CancellationTokenSource();
        // Set before the thread starts so BytesDone can index a source before the first batch
        // arrives.
        _index = 0;
        _thread = new System.Threading.Thread(ReadLoop) { IsBackground = true, Name = "CsvForge reader" };
        _thread.Start();
    }

    // Reads on its own thread and hands over batches. Reader, header and a parse
    // failure are the whole of what it shares with the caller. This thread does no
    // writing and touches no file it was not given.
    private void ReadLoop()
    {
        var token = _stop!.Token;
        try
        {
            for (int s = 0; s < _sources.Count; s++)
            {
                var source = _sources[s];
                using var reader = source.OpenReader();
                bool sourceDone = false;
                while (!sourceDone)
                {
                    // Blocks until the consumer returns a batch; the stop token lets Dispose end
                    // this wait.
                    var batch = _free!.Take(token);
                    // Every field is reset because the batch is reused and may carry flags from an
                    // earlier source.
                    batch.Count = 0;
                    batch.SourceIndex = s;
                    batch.EndOfSource = false;
                    batch.EndOfAll = false;
                    batch.Error = null;
                    try
                    {
                        while (batch.Count < BatchRows)
                        {
                            if (!reader.ReadRow(batch.Rows[batch.Count])) { sourceDone = true; break; }
                            batch.Count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        batch.Error = ExceptionDispatchInfo.Capture(ex);
                        // A read error ends all sources; the rows read before it in this batch are
                        // still delivered first.
                        batch.EndOfAll = true;
                        batch.Bytes = Math.Max(0, reader.Position - source.DataStartOffset);
                        _full!.Add(batch, token);
                        return;
                    }
                    batch.Bytes = Math.Max(0, reader.Position - source.DataStartOffset);
                    if (sourceDone)
                    {
                        batch.EndOfSource = true;
                        batch.BlankRows = reader.BlankRows;
                        batch.UnterminatedQuotes = reader.UnterminatedQuotes;
                        // The last source's final batch also closes the stream, so no separate end
                        // batch is sent.
                        batch.EndOfAll = s == _sources.Count - 1;
                    }
                    _full!.Add(batch, token);
                }
            }
            // No sources at all still ends the stream, so the consuming side returns.
            if (_sources.Count == 0)
            {
                var b = _free!.Take(token);
                b.Count = 0; b.EndOfAll = true; b.EndOfSource = false; b.Error = null;
                _full!.Add(b, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Opening a source failed. Carried to the consuming side, which throws it there.
            try
            {
                // A fresh batch is used because the failure may have happened with no batch taken
                // from the free pool.
                var b = new RowBatch { Error = ExceptionDispatchInfo.Capture(ex), EndOfAll = true };
                _full!.Add(b, token);
            }
            catch (OperationCanceledException) { }
        }
    }
    // ---- end of the threaded path ---------------------------------------------

    private bool OpenNext()
    {
        if (_index + 1 >= _sources.Count) return false;
        _index++;
        _reader = _sources[_index].OpenReader();
        return true;
    }

    private void CloseCurrent()
    {
        if (_reader is null) return;
        BlankRows += _reader.BlankRows;
        UnterminatedQuotes += _reader.UnterminatedQuotes;
        _finishedBytes += Math.Max(0, _sources[_index].ReadLength - _sources[_index].DataStartOffset);
        _reader.Dispose();
        _reader = null;
    }

    public void Dispose()
    {
        _reader?.Dispose();
        if (_thread is not null)
        {
            // The stop token ends the reader's blocking waits so Join cannot hang on a full or
            // empty queue.
            _stop!.Cancel();
            _thread.Join();
            _thread = null;
            _stop.Dispose();
            _full?.Dispose();
            _free?.Dispose();
        }
    }
}
