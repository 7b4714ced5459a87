/*
 * A virtual, owner-drawn table control that pulls rows from an IGridSource one at a time and
 * paints only the rows that fit the window. SetSource sizes the columns from a sample of the first
 * rows and resets position and selection, while SourceChanged keeps both and only adapts widths to
 * a new column count. UpdateScrollBars is the common step after any change of source, size, width
 * or position: it recomputes the gutter, shows or hides the horizontal bar and clamps _top.
 * Painting, hit testing and border resizing share one layout: a fixed gutter, then column widths
 * summed from zero and shifted by the horizontal scroll value.
 */
using System.Drawing.Drawing2D;

namespace CsvForge.UI;

/// <summary>Data source contract. Rows are read on demand—file is never fully loaded. Throttling is the source's concern.</summary>
internal interface IGridSource
{
    long RowCount { get; }
    IReadOnlyList<string> Columns { get; }
    /// <summary>
    /// The grid accepts a null result: SetSource stops sampling at it, OnPaint draws that row blank
    /// and SelectedCellText returns null.
    /// </summary>
    string[] GetRow(long row);
}

/// <summary>Owner-drawn grid that renders only visible rows: smooth at millions of rows, minimal memory. Keyboard: Arrows/Page/Home/End/Ctrl+Home/End, Ctrl+C copies the selected cell.</summary>
internal sealed class VirtualGrid : Control
{
    private IGridSource? _src;
    private readonly VScrollBar _v;
    private readonly HScrollBar _h;
    public event EventHandler? SelectionChanged;
    /// <summary>
    /// Kept at the same length as Columns by SetSource and SourceChanged; painting loops over this
    /// array, not over the column names.
    /// </summary>
    private int[] _widths;           // per column width (px)
    private long _top;               // first visible row (real position, no virtualization hack)
    /// <summary>
    /// With RowH 22 and HeaderH 26, a client 300 px tall with no horizontal bar shows (300 - 26) /
    /// 22 = 12 whole rows.
    /// </summary>
    private const int RowH = 22, HeaderH = 26, MinCol = 40, MaxDrawChars = 600;
    private int _gutter = 60;        // "#" column width; sized to the row count
    private long _selRow = -1;
    private int _selCol = -1;
    private bool _wholeRow;          // true: whole row selected by click on gutter ("#")
    /// <summary>
    /// _resizeCol is -1 when no drag is under way; during a drag, the new width is computed from
    /// the mouse X and column width recorded at the press.
    /// </summary>
    private int _resizeCol = -1, _resizeStartX, _resizeStartW;
    /// <summary>
    /// True only while UpdateScrollBars runs; the vertical Scroll handler ignores events while it
    /// is set.
    /// </summary>
    private bool _updating;

    public VirtualGrid()
    {
        _v = new VScrollBar { Dock = DockStyle.Right, SmallChange = 1 };
        _h = new HScrollBar { Dock = DockStyle.Bottom, SmallChange = 24 };
        _widths = Array.Empty<int>();
        // Double buffering with AllPaintingInWmPaint gives flicker-free repaints, and Selectable
        // with TabStop lets the grid take focus for keyboard input.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        Controls.Add(_v); Controls.Add(_h);
        // The vertical bar's value is the first visible row itself, one row per SmallChange.
        _v.Scroll += (_, e) => { if (!_updating) { _top = e.NewValue; Invalidate(); } };
        _h.Scroll += (_, _) => Invalidate();
        Font = new Font("Segoe UI", 9f);
    }

    /// <summary>Selected row (-1 none) and column (-1 none).</summary>
    public long SelectedRow => _selRow;
    public int SelectedColumn => _selCol;
    public string? SelectedCellText
    {
        get
        {
            // The row is fetched again from the source on each read, so the text always reflects
            // the current data.
            if (_src == null || _selRow < 0) return null;
            var row = _src.GetRow(_selRow);
            if (row == null) return null;
            if (_wholeRow) return string.Join("\t", row);
            // A whole-row selection returns the cells joined by tabs; a column past the row's end
            // gives "".
            return _selCol >= 0 && _selCol < row.Length ? row[_selCol] : "";
        }
    }

    public void SetSource(IGridSource? source)
    {
        // Horizontal scroll is reset before widths are rebuilt so an old offset cannot outlive the
        // new layout.
        _src = source; _top = 0; _selRow = -1; _selCol = -1; _wholeRow = false; _h.Value = 0;
        if (source == null) { _widths = Array.Empty<int>(); UpdateScrollBars(); Invalidate(); return; }
        var cols = source.Columns;
        _widths = new int[cols.Count];
        var sample = new List<string[]>();
        // Only the first 60 rows are read, stopping early at a null row, so opening a large source
        // stays cheap.
        for (long r = 0; r < 60; r++) { var x = source.GetRow(r); if (x == null) break; sample.Add(x); }
        for (int c = 0; c < cols.Count; c++)
        {
            int w = TextRenderer.MeasureText(cols[c], Font).Width + 24;
            foreach (var row in sample)
                if (c < row.Length) { string s = row[c]; if (s.Length > 0) w = Math.Max(w, TextRenderer.MeasureText(s.Length > 60 ? s[..60] : s, Font).Width + 16); }
            // A header measuring 30 px starts at 54; a sample cell measuring 400 px gives 416,
            // which clamps to 320.
            _widths[c] = Math.Clamp(w, 60, 320);
        }
        UpdateScrollBars(); Invalidate();
    }

    /// <summary>Source changed underneath (editing, back/forward). Keeps position and selection.</summary>
    public void SourceChanged()
    {
        // source schema may change (delete column) — sync widths before paint
        if (_src != null && _widths.Length != _src.Columns.Count)
        {
            // New columns get 100 px; after columns are removed the surplus widths go, and a
            // selection past the last column moves onto it.
            int old = _widths.Length;
            Array.Resize(ref _widths, _src.Columns.Count);
            for (int i = old; i < _widths.Length; i++) _widths[i] = 100;
            // If every column is gone, the length is 0 and _selCol becomes -1, meaning no column.
            _selCol = Math.Min(_selCol, _widths.Length - 1);
        }
        UpdateScrollBars(); Invalidate();
    }

    /// <summary>
    /// Never below 1, even in a tiny window; the partly visible bottom row is not counted.
    /// </summary>
    private int VisibleRows => Math.Max(1, (ClientSize.Height - HeaderH - (_h.Visible ? _h.Height : 0)) / RowH);
    private long RowCount => _src?.RowCount ?? 0;

    private void UpdateScrollBars()
    {
        _updating = true;
        try
        {
            var rc = RowCount;
            _gutter = Math.Max(60, TextRenderer.MeasureText(rc.ToString("N0"), Font).Width + 18); // gutter adapts to largest number
            int vis = VisibleRows;
            int contentW = _widths.Sum();
            int hArea = ClientSize.Width - _v.Width - _gutter;
            // The bar appears only when the summed widths exceed the space between the gutter and
            // the vertical bar.
            _h.Visible = contentW > hArea;
            // With contentW 1000 and hArea 600, Value is capped at 400, the last offset that still
            // fills the view.
            if (_h.Visible) { _h.Minimum = 0; _h.LargeChange = Math.Max(1, hArea); _h.Maximum = contentW; _h.Value = Math.Min(_h.Value, Math.Max(0, contentW - hArea)); }
            else _h.Value = 0;
            long maxTop = Math.Max(0, rc - vis);
            // Example: 1000 rows and 12 visible give Maximum 999, LargeChange 12, and both _top
            // and Value capped at 988.
            if (rc > vis)
            {
                _v.Enabled = true;
                _v.Minimum = 0;
                _v.LargeChange = vis;
                // ScrollBar limits Maximum to int: the thumb tracks the real position up to that limit.
                long span = Math.Min(rc - 1, int.MaxValue - 1);
                _v.Maximum = (int)span;
                _top = Math.Clamp(_top, 0, maxTop);
                // LargeChange changes with window height. Maximum is span → maximum Value = span-LargeChange+1
                _v.Value = (int)Math.Min(_top, Math.Max(0, _v.Maximum - _v.LargeChange + 1));
            }
            else { _v.Enabled = false; _top = 0; _v.Value = 0; }
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// A resize changes VisibleRows and the horizontal area, so both bars must be recomputed.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScrollBars(); }

    public void ScrollToRow(long row, bool select = true)
    {
        if (_src == null) return;
        row = Math.Clamp(row, 0, Math.Max(0, RowCount - 1));
        int vis = VisibleRows;
        // A row outside the view is placed about a third of the way down: with 12 visible rows,
        // row 100 gives _top 96.
        if (row < _top || row >= _top + vis) _top = Math.Max(0, row - vis / 3);
        // Keeps the current column, using 0 if none was selected; the event fires even when the
        // row is unchanged.
        if (select) { _selRow = row; if (_selCol < 0) _selCol = 0; _wholeRow = false; SelectionChanged?.Invoke(this, EventArgs.Empty); }
        UpdateScrollBars(); Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_src == null) return;
        var fmtL = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        var fmtR = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        var cols = _src.Columns;
        int hx = _h.Visible ? _h.Value : 0;
        var altBand = Blend(BackColor, ForeColor, 0.035f);
        var hdrBack = Blend(BackColor, ForeColor, 0.10f);
        var grid = Blend(BackColor, ForeColor, 0.18f);
        var selBack = SystemColors.Highlight;
        var selFore = SystemColors.HighlightText;
        var gutterBack = Blend(BackColor, ForeColor, 0.07f);
        // One extra row is painted so the partly visible bottom row is not left blank.
        int vis = VisibleRows + 1;
        int y = HeaderH;
        using var pen = new Pen(grid);
        for (int i = 0; i < vis; i++)
        {
            long row = _top + i;
            if (row >= RowCount) break;
            var cells = _src.GetRow(row);
            var rowRect = new Rectangle(0, y, ClientSize.Width, RowH);
            if (row % 2 == 1) using (var b = new SolidBrush(altBand)) g.FillRectangle(b, rowRect);
            bool wholeRowSel = row == _selRow && _wholeRow;
            if (wholeRowSel) using (var b = new SolidBrush(selBack)) g.FillRectangle(b, rowRect);
            int x = _gutter - hx;
            for (int c = 0; c < _widths.Length; c++)
            {
                int w = _widths[c];
                // Columns entirely behind the gutter are skipped; a column only partly behind it
                // is drawn, and the gutter fill painted later covers the overlap.
                if (x + w <= _gutter) { x += w; continue; }
                if (x >= ClientSize.Width) break;
                var cell = new Rectangle(x, y, w, RowH);
                bool sel = row == _selRow && c == _selCol && !_wholeRow;
                if (sel) using (var b = new SolidBrush(selBack)) g.FillRectangle(b, cell);
                if (cells != null && c < cells.Length && cells[c].Length > 0)
                {
                    var raw = cells[c];
                    // Text is cut before the newline replacements, so very long values cost at
                    // most MaxDrawChars of work.
                    if (raw.Length > MaxDrawChars) raw = raw[..MaxDrawChars];
                    // display in cell as single line: actual value shows in Edit Cell window
                    var shown = raw.Replace("\r\n", " ↵ ").Replace('\n', '↵').Replace('\r', '↵').Replace('\t', ' ');
                    TextRenderer.DrawText(g, shown, Font,
                        new Rectangle(cell.X + 6, cell.Y, cell.Width - 8, cell.Height),
                        sel || wholeRowSel ? selFore : ForeColor, fmtL);
                }
                g.DrawLine(pen, x + w - 1, y, x + w - 1, y + RowH);
                x += w;
                if (x > ClientSize.Width) break;
            }
            g.DrawLine(pen, 0, y + RowH - 1, ClientSize.Width, y + RowH - 1);
            // Gutter is part of grid: stays fixed while scrolling horizontally (header "#" too).
            using (var b = new SolidBrush(wholeRowSel ? selBack : gutterBack))
                g.FillRectangle(b, 0, y, _gutter, RowH);
            // Row numbers are shown from 1 and formatted with group separators, matching the
            // gutter width measured in UpdateScrollBars.
            TextRenderer.DrawText(g, (row + 1).ToString("N0"), Font,
                new Rectangle(0, y, _gutter - 6, RowH), wholeRowSel ? selFore : Blend(ForeColor, BackColor, 0.35f),
                fmtR);
            g.DrawLine(pen, _gutter - 1, y, _gutter - 1, y + RowH);
            y += RowH;
        }
        // Header last: its background COVERS row contents scrolled horizontally (no gap above rows).
        using (var hb = new SolidBrush(hdrBack)) g.FillRectangle(hb, 0, 0, ClientSize.Width, HeaderH);
        int hxd = _gutter - hx;
        using var fb = new Font(Font, FontStyle.Bold);
        for (int c = 0; c < _widths.Length; c++)
        {
            int w = _widths[c];
            if (hxd + w <= _gutter) { hxd += w; continue; }
            if (hxd >= ClientSize.Width) break;
            TextRenderer.DrawText(g, c < cols.Count ? cols[c] : "", fb,
                new Rectangle(hxd + 6, 0, w - 8, HeaderH), ForeColor, fmtL);
            g.DrawLine(pen, hxd + w - 1, 0, hxd + w - 1, HeaderH);
            hxd += w;
            if (hxd > ClientSize.Width) break;
        }
        // The "#" cell is filled last so header text scrolled left under the gutter is hidden.
        using (var hb = new SolidBrush(hdrBack)) g.FillRectangle(hb, 0, 0, _gutter, HeaderH);
        TextRenderer.DrawText(g, "#", fb, new Rectangle(0, 0, _gutter - 6, HeaderH), ForeColor,
            fmtR);
        g.DrawLine(pen, 0, HeaderH - 1, ClientSize.Width, HeaderH - 1);
        g.DrawLine(pen, _gutter - 1, 0, _gutter - 1, HeaderH);
    }

    /// <summary>
    /// Moves each channel of a toward b by fraction t and keeps a's alpha: 255 toward 0 at t 0.10
    /// gives 229.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        a.A, (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    private (long row, int col) HitTest(Point p)
    {
        if (_src == null) return (-1, -1);
        // Rows below the header map straight from pixels: 48 px past the header with RowH 22 is
        // _top + 2.
        long row = p.Y < HeaderH ? -1 : _top + (p.Y - HeaderH) / RowH;
        if (row >= RowCount) row = -1;
        int gx = p.X - _gutter + (_h.Visible ? _h.Value : 0);
        // Returns col -2 for the gutter and -1 past the last column; row is -1 on the header or
        // below the last row.
        if (p.X < _gutter) return (row, -2); // -2: row-number column
        int x = 0;
        // Gutter 60, no scroll, widths [100, 80]: a click at x 170 is content x 110, which falls
        // in column 1.
        for (int c = 0; c < _widths.Length; c++) { x += _widths[c]; if (gx < x) return (row, c); }
        return (row, -1);
    }

    private int BorderAt(Point p)
    {
        if (p.Y >= HeaderH || p.X < _gutter) return -1;
        int gx = p.X - _gutter + (_h.Visible ? _h.Value : 0);
        int x = 0;
        // Only header clicks within 3 px of a column's right edge count; the first column that
        // matches wins.
        for (int c = 0; c < _widths.Length; c++) { x += _widths[c]; if (Math.Abs(gx - x) <= 3) return c; }
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken first so the keys that follow reach OnKeyDown.
        Focus();
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _src == null) return;
        int bc = BorderAt(e.Location);
        // A border hit starts a resize and skips selection; capture keeps mouse moves coming even
        // outside the control.
        if (bc >= 0) { _resizeCol = bc; _resizeStartX = e.X; _resizeStartW = _widths[bc]; Capture = true; return; }
        var (row, col) = HitTest(e.Location);
        if (row < 0) return;
        _selRow = row;
        _wholeRow = col == -2;
        // A gutter click (-2) or a click past the last column (-1) both store column 0.
        _selCol = col >= 0 ? col : 0; // gutter click: whole row
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Width equals the start width plus mouse travel, clamped between 40 and 2000 px.
        if (_resizeCol >= 0) { _widths[_resizeCol] = Math.Clamp(_resizeStartW + e.X - _resizeStartX, MinCol, 2000); UpdateScrollBars(); Invalidate(); return; }
        Cursor = BorderAt(e.Location) >= 0 ? Cursors.VSplit : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_resizeCol >= 0) { _resizeCol = -1; Capture = false; }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_src == null) return;
        // Each 120 units of wheel delta scroll 3 rows; Delta -240 gives steps -6, moving the view
        // 6 rows down.
        int steps = e.Delta / 120 * 3;
        if ((ModifierKeys & Keys.Shift) != 0 && _h.Visible)
        {
            // With Shift held the wheel scrolls sideways by 40 px per step, within the same cap
            // UpdateScrollBars uses.
            _h.Value = Math.Clamp(_h.Value - steps * MinCol, 0, Math.Max(0, _h.Maximum - _h.LargeChange + 1));
            Invalidate(); return;
        }
        _top = Math.Clamp(_top - steps, 0, Math.Max(0L, RowCount - VisibleRows));
        UpdateScrollBars(); Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        bool nav = keyData is Keys.Up or Keys.Down or Keys.Left or Keys.Right
            or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End;
        // Returning true for these plain keys makes them reach OnKeyDown instead of being used for
        // focus movement.
        return nav || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_src == null || RowCount == 0) return;
        if (e.Control && e.KeyCode == Keys.C)
        {
            var t = SelectedCellText;
            // If setting the clipboard fails, the clipboard is left as it was and the key still
            // counts as handled.
            if (t != null) { try { Clipboard.SetText(t); } catch (System.Runtime.InteropServices.ExternalException) { } }
            e.Handled = true;
            return;
        }
        // Movement starts from the selection, or from the top visible row when nothing is
        // selected.
        long row = _selRow < 0 ? _top : _selRow;
        int col = Math.Max(0, _selCol);
        switch (e.KeyCode)
        {
            case Keys.Down: row++; break;
            case Keys.Up: row--; break;
            // A page moves one row less than the visible count, so one row from the old view stays
            // on screen.
            case Keys.PageDown: row += VisibleRows - 1; break;
            case Keys.PageUp: row -= VisibleRows - 1; break;
            case Keys.Home: if (e.Control) row = 0; else col = 0; break;
            case Keys.End: if (e.Control) row = RowCount - 1; else col = _widths.Length - 1; break;
            case Keys.Right: col++; break;
            case Keys.Left: col--; break;
            default: return;
        }
        e.Handled = true;
        // Moves are clamped to the data: PageUp from row 5 with 12 visible rows gives -6, which
        // becomes 0.
        row = Math.Clamp(row, 0, RowCount - 1);
        col = Math.Clamp(col, 0, Math.Max(0, _widths.Length - 1));
        _selCol = col; _wholeRow = false;
        if (_h.Visible)
        {
            // Widths [100, 80, 120], view 150, offset 0, column 2: start 180, end 300, so Value
            // becomes 150 to reveal its right edge.
            int start = _widths.Take(col).Sum(), end = start + _widths[col];
            int view = ClientSize.Width - _v.Width - _gutter;
            if (start < _h.Value) _h.Value = start;
            else if (end > _h.Value + view) _h.Value = Math.Min(Math.Max(0, _h.Maximum - _h.LargeChange + 1), end - view);
        }
        // ScrollToRow handles vertical scrolling, stores the row and raises SelectionChanged.
        ScrollToRow(row);
    }
}
