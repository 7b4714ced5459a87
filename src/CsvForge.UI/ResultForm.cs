/*
 * Shows a finished job's files and warnings, and backs the data grid with a CSV view that can be
 * narrowed to a filtered subset. ResultForm lists the produced paths and can pass a selected .csv
 * or .tsv path to a caller-supplied callback. GridModel maps each grid row through an optional
 * RowList to a file row. That file row is served from up to 300 eagerly parsed preview rows, or
 * otherwise from a RowFetcher. RowList stores row numbers in fixed-size chunks behind a lock, so
 * appends and reads do not overlap.
 */
namespace CsvForge.UI;

using CsvForge.Engine;
using CsvForge.Engine.Csv;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>What a finished job produced — shown to the user.</summary>
internal sealed record JobOutcome(string Summary, IReadOnlyList<string> Files, IReadOnlyList<string> Warnings);

/// <summary>Shows a finished job and lets the user open the result in the data grid.</summary>
internal sealed class ResultForm : Form
{
    public ResultForm(string title, JobOutcome outcome, Action<string>? openInGrid)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(14);
        MinimumSize = new Size(560, 0);
        var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill, WrapContents = false };
        flow.Controls.Add(new Label
        {
            Text = outcome.Summary, AutoSize = true, MaximumSize = new Size(560, 0),
            Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding(0, 0, 0, 8)
        });
        if (outcome.Warnings.Count > 0)
        {
            flow.Controls.Add(new Label
            {
                Text = "Please note:\r\n" + string.Join("\r\n", outcome.Warnings.Select(w => "- " + w)),
                AutoSize = true, MaximumSize = new Size(560, 0),
                Padding = new Padding(0, 0, 0, 8)
            });
        }
        // Height is 17 pixels per file plus 10, clamped to 40..170. One file gives 27, raised to
        // 40; twenty files give 350, cut to 170.
        var list = new ListBox { Width = 560, Height = Math.Clamp(outcome.Files.Count * 17 + 10, 40, 170), HorizontalScrollbar = true, IntegralHeight = false };
        foreach (var f in outcome.Files)
        {
            list.Items.Add(f);
        }

        if (outcome.Files.Count > 0)
        {
            flow.Controls.Add(new Label { Text = outcome.Files.Count == 1 ? "New file:" : $"{outcome.Files.Count} new files:", AutoSize = true });
            flow.Controls.Add(list);
            // Preselecting the first file lets both buttons act without a click in the list first.
            list.SelectedIndex = 0;
        }
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 10, 0, 0)
        };
        var show = new Button { Text = "Show in folder", AutoSize = true, MinimumSize = new Size(100, 28), Enabled = outcome.Files.Count > 0 };
        // Explorer's /select, switch opens the folder with that file highlighted; the quotes keep
        // paths containing spaces in one argument.
        show.Click += (_, _) => { if (list.SelectedItem is string f) { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + f + "\""); } };
        buttons.Controls.Add(show);
        if (openInGrid is not null && outcome.Files.Count > 0)
        {
            var open = new Button { Text = "Open it in CsvForge", AutoSize = true, MinimumSize = new Size(100, 28) };
            open.Click += (_, _) =>
            {
                // Only .csv and .tsv paths are handed to the grid, and the form closes only after
                // that hand-off.
                if (list.SelectedItem is string f && (f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase)))
                {
                    openInGrid(f);
                    Close();
                }
                else
                {
                    MessageBox.Show(this, "Select a .csv or .tsv file in the list first.", Text);
                }
            };
            buttons.Controls.Add(open);
        }
        var close = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(90, 28), DialogResult = DialogResult.OK };
        buttons.Controls.Add(close);
        flow.Controls.Add(buttons);
        Controls.Add(flow);
        // Close serves as both Accept and Cancel, so Enter and Escape each dismiss the form with
        // OK.
        AcceptButton = close;
        CancelButton = close;
    }
}

/// <summary>
/// Row numbers of a filtered subset, kept at 8 bytes per row in chunks so that
/// very large subsets need no single huge array.
/// </summary>
internal sealed class RowList
{
    /// <summary>
    /// Each chunk holds 2^20 = 1,048,576 row numbers, or 8 MiB.
    /// </summary>
    private const int ChunkBits = 20;
    private long _count;
    public long Count => Volatile.Read(in _count);
    private readonly List<long[]> _chunks = [];
    private readonly object _gate = new();

    public void Add(long row)
    {
        lock (_gate)
        {
            var c = _count;
            // The bits above the low 20 choose the chunk, and the low 20 bits choose the slot. A
            // count of 1,048,577 gives chunk 1, slot 1.
            var b = (int)(c >> ChunkBits);
            // A new chunk is allocated exactly when the count reaches a multiple of 2^20, the
            // first slot past every existing chunk.
            if (b == _chunks.Count)
            {
                _chunks.Add(new long[1 << ChunkBits]);
            }

            _chunks[b][c & ((1 << ChunkBits) - 1)] = row;
            // The count is raised only after the value is stored. Count reads it without taking
            // the lock.
            Volatile.Write(ref _count, c + 1);
        }
    }

    public long this[long index]
    {
        get
        {
            lock (_gate)
            {
                // There is no check against Count here; GetRow compares with Count before
                // indexing.
                return _chunks[(int)(index >> ChunkBits)][index & ((1 << ChunkBits) - 1)];
            }
        }
    }
}

/// <summary>
/// The CSV behind the data grid — the original, or a filtered subset of it.
/// </summary>
internal sealed class GridModel : IGridSource, IDisposable
{
    /// <summary>The file being shown.</summary>
    public CsvSource Source { get; }
    public RowIndex Index { get; }
    public RowList? Filter { get; private set; }
    public string FilterText { get; private set; } = "";
    private readonly List<string[]> _preview = [];
    private readonly RowFetcher _fetcher;
    private string[] _columns;

    public GridModel(CsvSource source)
    {
        Source = source;
        Index = source.StartIndex();
        _fetcher = new RowFetcher(source, Index, 48);
        using (var it = source.OpenReader())
        {
            var r = new RowBuffer();
            // Rows below the preview size are later served from this list instead of the fetcher.
            while (_preview.Count < 300 && it.ReadRow(r))
            {
                _preview.Add(r.ToStrings());
            }
        }
        _columns = source.Header;
        RefreshColumns();
    }

    private void RefreshColumns()
    {
        // The width is the largest of the header length, the index's widest row and the widest
        // preview row. With 3 header names and a 5-field row, the extras are named "Column 4" and
        // "Column 5".
        var need = Math.Max(Source.Header.Length, Math.Max(Index.MaxFields, _preview.Count == 0 ? 0 : _preview.Max(r => r.Length)));
        // When the width is unchanged, the same array instance is kept.
        if (need == _columns.Length)
        {
            return;
        }

        _columns = [.. Enumerable.Range(0, need).Select(i => i < Source.Header.Length ? Source.Header[i] : $"Column {i + 1}")];
    }

    public IReadOnlyList<string> Columns
    {
        get
        {
            // The width is re-evaluated on each read, so later values of Index.MaxFields are
            // picked up.
            RefreshColumns();
            return _columns;
        }
    }
    // The file's own row count, independent of any filter. Grows until the index covers
    // the whole file.
    public long FileRows => Math.Max(Index.Complete ? Index.RowCount : Index.ReachableRows, _preview.Count);
    // Rows the grid shows: the filtered subset's count, or the file's.
    public long RowCount => Filter?.Count ?? FileRows;

    public string[]? GetRow(long row)
    {
        // With a filter, the grid row indexes the RowList and the stored value is the file row.
        // With filter [7, 42], grid row 1 reads file row 42, and grid row 2 maps to -1, giving
        // null.
        var r = Filter is not null ? (row < Filter.Count ? Filter[row] : -1L) : row;
        if (r < 0)
        {
            return null;
        }

        // File rows inside the preview come from memory; the rest go through the fetcher.
        return r < _preview.Count ? _preview[(int)r] : _fetcher.GetRow(r);
    }

    public void SetFilter(RowList? list, string text)
    {
        // Passing null clears the filter, so RowCount falls back to FileRows.
        Filter = list;
        FilterText = text;
    }

    public void Dispose()
    {
        // The fetcher is disposed before the source it was built on.
        _fetcher.Dispose();
        Source.Dispose();
    }
}
