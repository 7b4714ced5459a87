using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Moves output off the calling thread. The rows are copied into a small set of
/// reusable batches and the writing thread is handed them. The first error stops
/// the writing and is reported on the next call.
/// </summary>
public sealed class AsyncSink : IRowSink
{
    const int BatchRows = 512;
    const int BatchesInFlight = 4;

    private readonly IRowSink _inner;
    private readonly BlockingCollection<Batch> _full = new(BatchesInFlight);
    private readonly BlockingCollection<Batch> _free = new();
    private readonly CancellationTokenSource _stop = new();
    private System.Threading.Thread? _thread;
    private Batch? _cur;
    private ExceptionDispatchInfo? _error;
    private long _written;
    private bool _finished;

    private sealed class Batch
    {
        public readonly RowBuffer[] Rows = Enumerable.Range(0, BatchRows).Select(_ => new RowBuffer()).ToArray();
        public int Count;
    }

    public AsyncSink(IRowSink inner)
    {
        _inner = inner;
        for (int i = 0; i < BatchesInFlight + 2; i++) _free.Add(new Batch());
    }

    public long RowsWritten => _written;
    public IEnumerable<string> Warnings => _inner.Warnings;

    public void Begin(string[] header)
    {
        _inner.Begin(header);
        _thread = new System.Threading.Thread(WriteLoop) { IsBackground = true, Name = "CsvForge writer" };
        _thread.Start();
    }

    public void Write(RowBuffer row)
    {
        _error?.Throw();
        // Blocks while every batch is queued or being written, which limits memory to the fixed
        // pool.
        _cur ??= _free.Take(_stop.Token);
        // Rows are copied because the caller reuses its buffer after Write returns.
        _cur.Rows[_cur.Count++].CopyFrom(row);
        _written++;
        if (_cur.Count == BatchRows)
        {
            _full.Add(_cur, _stop.Token);
            _cur = null;
        }
    }

    // The only code that touches the inner sink until Commit returns. Errors stop
    // the stream and are stored for the calling thread to report.
    private void WriteLoop()
    {
        try
        {
            foreach (var b in _full.GetConsumingEnumerable(_stop.Token))
            {
                // After the first error the remaining batches are still drained and recycled so
                // Write never blocks forever on the free pool.
                if (_error is null)
                {
                    try
                    {
                        for (int i = 0; i < b.Count; i++) _inner.Write(b.Rows[i]);
                    }
                    catch (Exception ex) { _error = ExceptionDispatchInfo.Capture(ex); }
                }
                b.Count = 0;
                _free.Add(b);
            }
        }
        catch (OperationCanceledException) { }
    }

    // Stops the writer and closes the inner sink. Safe to call more than once, and
    // runs the same way on the success and the failure path.
    private void Drain()
    {
        if (_finished) return;
        _finished = true;
        var tail = _cur;
        // A partly filled last batch is queued before completion, or its rows would be lost.
        if (tail is { Count: > 0 }) _full.Add(tail);
        _cur = null;
        _full.CompleteAdding();
        // Join makes the writer's final writes and any stored error visible before Commit reads
        // _error.
        _thread?.Join();
    }

    public IReadOnlyList<string> Commit()
    {
        Drain();
        // An error from the writer is raised here before the inner Commit, so a failed write is
        // never committed.
        _error?.Throw();
        return _inner.Commit();
    }

    public void Abort()
    {
        // Cancelling drops queued batches unwritten; Abort never flushes, unlike Drain.
        if (!_finished)
        {
            _finished = true;
            _stop.Cancel();
            _thread?.Join();
        }
        _inner.Abort();
    }

    public void Dispose()
    {
        Abort();
        _inner.Dispose();
        _stop.Dispose();
        _full.Dispose();
        _free.Dispose();
    }
}

/// <summary>
/// Sniffs a sample of the rows in memory, decides a Parquet type for each column,
/// then streams the rest. Coordinates the per-column Parquet kind before anything
/// is written.
/// </summary>
public sealed class AutoParquetSink : IRowSink
{
    public const int SampleRows = 100_000;

    private readonly string _path;
    private readonly IEnumerable<string>? _protected;
    private readonly List<string> _notes = new();
    private ParquetFileSink? _inner;
    private TypeDetector.TypeProfile? _profile;
    private List<RowBuffer> _held = new();
    private long _rows;
    private string[] _header = Array.Empty<string>();

    public AutoParquetSink(string path, IEnumerable<string>? protectedPaths = null)
    {
        _path = path;
        _protected = protectedPaths?.ToList();
    }

    public long RowsWritten => _inner?.RowsWritten ?? _rows;
    public IEnumerable<string> Warnings => _notes.Concat(_inner?.Warnings ?? Array.Empty<string>());

    public void Begin(string[] header)
    {
        _header = header;
        _profile = new TypeDetector.TypeProfile(header);
    }

    public void Write(RowBuffer row)
    {
        if (_inner is not null) { _inner.Write(row); return; }
        var copy = new RowBuffer();
        copy.CopyFrom(row);
        _held.Add(copy);
        // Held rows are both kept for later writing and fed to type detection; row numbers let
        // detection report where values misfit.
        _profile!.Add(row, row.RowNumber);
        _rows++;
        // Detection decides column types from the first SampleRows rows only; all later rows
        // stream straight to the Parquet sink.
        if (_held.Count >= SampleRows) Start();
    }

    private void Start()
    {
        var detected = _profile!.Result();
        var kinds = new ParquetKind[detected.Length];
        var dateColumnsKeptAsText = new List<string>();
        for (int i = 0; i < detected.Length; i++)
        {
            var d = detected[i];
            // Dates become typed only when their order is consistent, not day-first and not
            // guessed; anything else stays text.
            kinds[i] = d.Kind switch
            {
                ColumnKind.Integer => ParquetKind.Int64,
                ColumnKind.Decimal => ParquetKind.Double,
                ColumnKind.Boolean => ParquetKind.Boolean,
                // A column with mixed or both-ways-possible date shapes cannot be written as a
                // date, and is kept as text. That is an answer the other way is not, so say so,
                // or the output reads as if date typing failed.
                ColumnKind.Date when !d.DateOrderMixed && d.DateOrder != DateOrder.Dmy && !d.DateOrderGuessed
                    => ParquetKind.Date,
                ColumnKind.DateTime when !d.DateOrderMixed && d.DateOrder != DateOrder.Dmy && !d.DateOrderGuessed
                    => ParquetKind.Timestamp,
                _ => ParquetKind.Text,
            };
            if ((d.Kind is ColumnKind.Date or ColumnKind.DateTime) && kinds[i] == ParquetKind.Text)
                dateColumnsKeptAsText.Add(d.Name);
            // Held rows report the values they were converted for; rows written after
            // this point may not convert, so a column with misfits stays as text.
            if (d.Misfits > 0 && kinds[i] != ParquetKind.Text) kinds[i] = ParquetKind.Text;
        }
        if (dateColumnsKeptAsText.Count > 0)
            _notes.Add("Parquet: the date column(s) " + string.Join(", ", dateColumnsKeptAsText.Select(n => "\"" + n + "\""))
                + " were kept as text because the dates are day-first, mixed or could be read two ways. Use "
                + "\"Fix dates\" first (it writes yyyy-MM-dd) and export again to get date columns.");
        _inner = new ParquetFileSink(_path, kinds, _protected, SampleRows);
        _inner.Begin(_header);
        // The held rows are replayed in arrival order before any later row, so output order
        // matches input order.
        foreach (var r in _held) _inner.Write(r);
        // Released so the sample's memory can be reclaimed once it is written.
        _held = null!;
        _profile = null;
    }

    public IReadOnlyList<string> Commit()
    {
        // Inputs shorter than the sample start the inner sink here.
        if (_inner is null) Start();
        // An empty input still starts the sink here with types from an empty profile, so a file
        // with a header is written.
        return _inner!.Commit();
    }

    public void Abort() => _inner?.Abort();
    public void Dispose() => _inner?.Dispose();
}
