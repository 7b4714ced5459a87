/*
 * Provides the smaller dialogs around the CSV engine: building row-filter conditions, choosing a
 * second file and key columns to compare with, setting how a file is opened, asking for one line
 * of text, confirming a fixed recipe and showing job progress. FilterDialog and OpenOptionsDialog
 * are plain forms that store their result in public properties as they close. CompareDialog and
 * OutputOnlyDialog plug into OpDialog by overriding BuildRecipe. FilterDialog checks its
 * conditions by compiling them with Predicate against the header before it accepts them.
 * ProgressForm is fed JobProgress values through Report and cancels the job through the
 * CancellationTokenSource it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CsvForge.UI;

/// <summary>
/// Collects one or more column conditions joined by AND or OR. It closes with Yes to show the
/// matches in place or OK to save them, and Conditions and Description are set only on those two
/// paths.
/// </summary>
internal sealed class FilterDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Empty until Finish accepts the conditions; each entry's Is holds an op keyword from Ops, not
    /// the display text.
    /// </summary>
    public List<CsvForge.Engine.Recipes.RecipeCondition> Conditions { get; private set; } = new();
    /// <summary>
    /// Read live from the match box, so it reflects the choice at the moment it is read, not only
    /// at close.
    /// </summary>
    public bool Any => _match.SelectedIndex == 1;
    public string Description { get; private set; } = "";

    /// <summary>
    /// Pairs each displayed operator text with the keyword stored in RecipeCondition.Is. The Op
    /// combo box lists these texts in this order, so its SelectedIndex indexes straight into this
    /// array in Finish and in the Op change handler.
    /// </summary>
    private static readonly (string Text, string Op)[] Ops =
    {
        ("contains", "contains"),
        ("does not contain", "notContains"),
        ("is equal to", "equals"),
        ("is not equal to", "notEquals"),
        ("starts with", "startsWith"),
        ("ends with", "endsWith"),
        ("is empty", "isEmpty"),
        ("is not empty", "isNotEmpty"),
        ("is greater than", "greaterThan"),
        ("is at least", "greaterOrEqual"),
        ("is less than", "lessThan"),
        ("is at most", "lessOrEqual"),
        ("matches pattern (regex)", "matches")
    };

    /// <summary>
    /// Controls of one condition line; all the null! fields are assigned in AddRow right after the
    /// instance is created.
    /// </summary>
    private sealed class CondRow
    {
        public System.Windows.Forms.ComboBox Column = null!;
        public System.Windows.Forms.ComboBox Op = null!;
        public System.Windows.Forms.TextBox Value = null!;
        public System.Windows.Forms.ComboBox Type = null!;
        public System.Windows.Forms.Panel Panel = null!;
    }

    private readonly string[] _header;
    /// <summary>
    /// Kept in step with the panels in _host: a row and its panel are added and removed together,
    /// and at least one row always remains.
    /// </summary>
    private readonly List<CondRow> _rows = new();
    private readonly System.Windows.Forms.FlowLayoutPanel _host;
    private readonly System.Windows.Forms.ComboBox _match;

    public FilterDialog(string[] header, bool allowBrowseOnly)
    {
        _header = header;
        Text = "Filter rows";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new System.Windows.Forms.Padding(12);
        // The order of the two entries is what Any reads: index 1 is OR.
        _match = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 360 };
        _match.Items.AddRange(new object[] { "Rows that meet all of these conditions", "Rows that meet any of these conditions" });
        _match.SelectedIndex = 0;
        _host = new System.Windows.Forms.FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Width = 750, Height = 180 };
        AddRow();
        var add = new System.Windows.Forms.Button { Text = "Add a condition", AutoSize = true };
        add.Click += OnAddRowClick;
        var buttons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 10, 0, 0) };
        // Offered only when the caller allows browsing the matches in place; otherwise the only
        // ways out are saving or Cancel.
        var show = new System.Windows.Forms.Button { Text = "Show the matching rows here", AutoSize = true, Visible = allowBrowseOnly };
        show.Click += OnYesClick;
        // The show and save buttons carry no DialogResult, so clicking them does not close the
        // form; Finish sets DialogResult and closes only once the conditions pass its checks.
        var save = new System.Windows.Forms.Button { Text = "Save them to a file...", AutoSize = true };
        save.Click += OnOkClick;
        var cancel = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { show, save, cancel });
        var panel = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, Dock = System.Windows.Forms.DockStyle.Fill };
        panel.Controls.AddRange(new System.Windows.Forms.Control[] { _match, _host, add, buttons });
        Controls.Add(panel);
        CancelButton = cancel;
    }

    private void AddRow()
    {
        var row = new CondRow
        {
            Panel = new System.Windows.Forms.Panel { Width = 730, Height = 32 }
        };
        row.Column = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Left = 0,
            Top = 3,
            Width = 170
        };
        row.Column.Items.AddRange(_header.Cast<object>().ToArray());
        // With an empty header the column box stays unselected, and Finish then skips this row.
        if (row.Column.Items.Count > 0) row.Column.SelectedIndex = 0;
        row.Op = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Left = 178,
            Top = 3,
            Width = 180
        };
        row.Op.Items.AddRange(Ops.Select(o => (object)o.Text).ToArray());
        // Index 0 is set before the SelectedIndexChanged handler below is attached, so that
        // handler does not run for it; the Value box starts enabled, which fits "contains".
        row.Op.SelectedIndex = 0;
        row.Value = new System.Windows.Forms.TextBox { Left = 366, Top = 3, Width = 170 };
        row.Type = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
            Left = 544,
            Top = 3,
            Width = 110
        };
        row.Type.Items.AddRange(new object[] { "as text", "as number", "as date" });
        row.Type.SelectedIndex = 0;
        var remove = new System.Windows.Forms.Button { Text = "X", Left = 662, Top = 2, Width = 32, Height = 26 };
        remove.Click += (_, _) =>
        {
            // Removing is refused for the last remaining row, so the dialog always has one line to
            // fill in.
            if (_rows.Count > 1)
            {
                _rows.Remove(row);
                _host.Controls.Remove(row.Panel);
                row.Panel.Dispose();
            }
        };
        row.Op.SelectedIndexChanged += (_, _) =>
        {
            string op = Ops[row.Op.SelectedIndex].Op;
            // The two emptiness tests take no value, so the box is disabled for them; Finish also
            // leaves their value out of Description.
            row.Value.Enabled = op != "isEmpty" && op != "isNotEmpty";
        };
        row.Panel.Controls.AddRange(new System.Windows.Forms.Control[]
            { row.Column, row.Op, row.Value, row.Type, remove });
        _rows.Add(row);
        _host.Controls.Add(row.Panel);
    }

    /// <summary>
    /// Turns the rows into conditions, checks them, and closes with the given result only if every
    /// check passes; on a problem it shows a message and returns with the dialog still open.
    /// </summary>
    private void Finish(System.Windows.Forms.DialogResult result)
    {
        var conds = new List<CsvForge.Engine.Recipes.RecipeCondition>();
        foreach (var row in _rows)
        {
            string op = Ops[row.Op.SelectedIndex].Op;
            string? column = row.Column.SelectedItem as string;
            // Rows without a chosen column are dropped rather than reported.
            if (column == null) continue;
            string value = row.Value.Text;
            // An empty value is refused only for number and date comparisons; with "as text" it is
            // passed on unchanged.
            if (op != "isEmpty" && op != "isNotEmpty" && value.Length == 0 && row.Type.SelectedIndex != 0)
            {
                System.Windows.Forms.MessageBox.Show(this, "Type the value to compare with.", Text,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // Type maps the third box's index: 1 gives number, 2 gives date, anything else gives
            // text.
            conds.Add(new CsvForge.Engine.Recipes.RecipeCondition
            {
                Column = column,
                Is = op,
                Value = value,
                Type = row.Type.SelectedIndex switch { 1 => "number", 2 => "date", _ => "text" }
            });
        }
        // If every row was skipped, nothing is stored and the dialog simply stays open.
        if (conds.Count == 0) return;
        try
        {
            // Compiled only to check the conditions against the header and the AND/OR choice; the
            // compiled result is discarded, and a RecipeException message is shown instead of
            // closing.
            CsvForge.Engine.Recipes.Predicate.Compile(conds, _header, Any);
        }
        catch (CsvForge.Engine.Recipes.RecipeException ex)
        {
            System.Windows.Forms.MessageBox.Show(this, ex.Message, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        Conditions = conds;
        // Example: rows Price "is greater than" 10 and Name "is empty" under the all-conditions
        // choice give: Price is greater than "10" AND Name is empty.
        Description = string.Join(Any ? " OR " : " AND ", conds.Select(c =>
            c.Column + " " + Ops.First(o => o.Op == c.Is).Text +
            (c.Is is "isEmpty" or "isNotEmpty" ? "" : " \"" + c.Value + "\"")));
        DialogResult = result;
        Close();
    }

    private void OnYesClick(object? sender, EventArgs e)
    {
        // Yes tells the caller to show the matches in place rather than save them.
        Finish(System.Windows.Forms.DialogResult.Yes);
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        Finish(System.Windows.Forms.DialogResult.OK);
    }

    private void OnAddRowClick(object? sender, EventArgs e)
    {
        AddRow();
    }
}

/// <summary>
/// Gathers the NEW file and the key columns for comparing it with the file open now. The comparison
/// settings travel in Spec, while BuildRecipe returns an empty recipe.
/// </summary>
internal sealed class CompareDialog : OpDialog
{
    /// <summary>
    /// Trimmed so spaces typed or pasted around the path do not make the File.Exists check in
    /// BuildRecipe fail.
    /// </summary>
    public string OtherFile => _other.Text.Trim();

    private readonly System.Windows.Forms.TextBox _other = new System.Windows.Forms.TextBox { Width = 360 };

    /// <summary>
    /// Lists the current header's column names; the checked names become Spec.Keys.
    /// </summary>
    private readonly System.Windows.Forms.CheckedListBox _keys = new System.Windows.Forms.CheckedListBox
    {
        Height = 140,
        Width = 520,
        CheckOnClick = true
    };

    private readonly System.Windows.Forms.CheckBox _case = new System.Windows.Forms.CheckBox
    {
        Text = "Ignore upper and lower case",
        AutoSize = true
    };

    /// <summary>
    /// Checked by default, so trimming starts on while case is compared unless the user ticks
    /// _case.
    /// </summary>
    private readonly System.Windows.Forms.CheckBox _trim = new System.Windows.Forms.CheckBox
    {
        Text = "Ignore spaces around the values",
        Checked = true,
        AutoSize = true
    };

    /// <summary>
    /// Replaced in BuildRecipe once the input passes its checks; until then it holds a default
    /// CompareSpec.
    /// </summary>
    public CsvForge.Engine.Ops.CompareSpec Spec { get; private set; } = new();

    public CompareDialog(string currentFile, string[] header, string folder)
        : base("Compare two files", "Compare", folder, "", true, false)
    {
        foreach (string h in header) _keys.Items.Add(h);
        AddNote("Compares the OLD file (" + System.IO.Path.GetFileName(currentFile) +
                ", open now) with a NEW file, row by row, using the columns that identify a row " +
                "(for example an ID). Result: a file that lists the rows that were added, removed or changed.");
        var pick = new System.Windows.Forms.Button { Text = "Choose the new file...", AutoSize = true };
        pick.Click += (_, _) =>
        {
            using var d = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "CSV and text files|*.csv;*.tsv;*.txt;*.tab|All files|*.*",
                Title = "The NEW file to compare with"
            };
            // Only a confirmed choice overwrites the path box; cancelling the picker keeps what
            // was typed.
            if (d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) _other.Text = d.FileName;
        };
        var row = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(new System.Windows.Forms.Control[] { _other, pick });
        Body.Controls.Add(row);
        Body.Controls.Add(new System.Windows.Forms.Label { Text = "Tick the column(s) that identify a row (the key):", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 6, 0, 2) });
        Body.Controls.Add(_keys);
        var checks = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown };
        checks.Controls.AddRange(new System.Windows.Forms.Control[] { _trim, _case });
        Body.Controls.Add(checks);
    }

    /// <summary>
    /// Checks the input, fills Spec and returns an empty recipe; a problem is raised as
    /// InputProblem with a message meant for the user.
    /// </summary>
    protected override CsvForge.Engine.Recipes.Recipe BuildRecipe()
    {
        if (!System.IO.File.Exists(OtherFile))
            throw new InputProblem("Choose the NEW file to compare with.");
        // With no key ticked the user must confirm. Answering No throws; answering Yes goes on
        // with an empty Keys list, which the warning describes as comparing whole rows.
        if (_keys.CheckedItems.Count == 0 && System.Windows.Forms.MessageBox.Show(this,
                "No key column is ticked, so whole rows are compared: a changed value will show as one removed and one added row.\r\n\r\nContinue?",
                Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            throw new InputProblem("Tick the column(s) that identify a row, for example an ID.");
        Spec = new CsvForge.Engine.Ops.CompareSpec
        {
            Keys = _keys.CheckedItems.Cast<string>().ToList(),
            Trim = _trim.Checked,
            IgnoreCase = _case.Checked
        };
        return new CsvForge.Engine.Recipes.Recipe();
    }
}

/// <summary>
/// Edits the OpenOptions used to read a file: separator, encoding, header row, lines to skip,
/// fixed-width layout, or the sheet of an Excel workbook. The controls are seeded from the current
/// options, and Options is rebuilt from them whenever the form closes.
/// </summary>
internal sealed class OpenOptionsDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Starts as the options passed in and is replaced on every close, Cancel included, so it
    /// should be read only after an OK result.
    /// </summary>
    public CsvForge.Engine.Csv.OpenOptions Options { get; private set; }
    private readonly System.Windows.Forms.ComboBox _delim;
    private readonly System.Windows.Forms.ComboBox _enc;
    private readonly System.Windows.Forms.ComboBox _header;
    private readonly System.Windows.Forms.NumericUpDown _skip;
    private readonly System.Windows.Forms.CheckBox _fixed;
    private readonly System.Windows.Forms.TextBox _layout;
    private readonly System.Windows.Forms.Button _guess;
    private readonly System.Windows.Forms.ComboBox _sheet;
    /// <summary>
    /// Real sheet names, parallel to the _sheet entries but without the " (hidden)" suffix shown in
    /// the list; index 0 is the first-sheet entry.
    /// </summary>
    private readonly List<string> _sheetNames;
    /// <summary>
    /// True when XlsxReader recognises the path as a workbook; decides which rows the form shows
    /// and whether FixedWidth and Sheet are stored.
    /// </summary>
    private readonly bool _excel;

    public OpenOptionsDialog(CsvForge.Engine.Csv.OpenOptions current, string path)
    {
        Options = current;
        Text = "Open " + System.IO.Path.GetFileName(path);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new System.Windows.Forms.Padding(12);
        // Each box's entries are in the order OnClosingStoreOptions maps its SelectedIndex.
        _delim = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 220 };
        _delim.Items.AddRange(new object[] { "Detect", "Comma ,", "Semicolon ;", "Tab", "Pipe |" });
        // A delimiter not in the list, or none, shows as Detect.
        _delim.SelectedIndex = current.Delimiter switch { (byte)',' => 1, (byte)';' => 2, (byte)'\t' => 3, (byte)'|' => 4, _ => 0 };
        _enc = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 220 };
        _enc.Items.AddRange(new object[] { "Detect", "UTF-8", "Windows-1252 (ANSI)", "UTF-16" });
        // Encodings other than Utf8, Windows1252 and null are shown as UTF-16, and index 3 maps
        // back to Utf16Le on close.
        _enc.SelectedIndex = current.Encoding switch { CsvForge.Engine.Csv.SourceEncoding.Utf8 => 1, CsvForge.Engine.Csv.SourceEncoding.Windows1252 => 2, null => 0, _ => 3 };
        _header = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 220 };
        _header.Items.AddRange(new object[] { "Detect", "Column names", "Data" });
        // HasHeader is a nullable bool; null shows as Detect.
        _header.SelectedIndex = current.HasHeader switch { true => 1, false => 2, _ => 0 };
        _skip = new System.Windows.Forms.NumericUpDown { Maximum = 1_000_000, Value = current.SkipLines, Width = 90 };
        _fixed = new System.Windows.Forms.CheckBox { Text = "Columns of fixed width (no separator)", AutoSize = true, Checked = current.FixedWidth != null };
        // "auto" shows as an empty layout, which OnClosingStoreOptions turns back into "auto".
        _layout = new System.Windows.Forms.TextBox { Width = 360, Text = current.FixedWidth is null or "auto" ? "" : current.FixedWidth };
        _guess = new System.Windows.Forms.Button { Text = "Guess the columns", AutoSize = true };
        _excel = CsvForge.Engine.Xlsx.XlsxReader.LooksLikeXlsx(path);
        // The empty name stands for the first sheet, which OnClosingStoreOptions stores as null.
        _sheetNames = new List<string> { "" };
        _sheet = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 220 };
        _sheet.Items.Add("The first sheet");
        // ListSheets is called only for workbooks; other files get an empty sequence, leaving just
        // the first-sheet entry.
        foreach (var sheet in _excel ? CsvForge.Engine.Xlsx.XlsxReader.ListSheets(path) : [])
        {
            _sheetNames.Add(sheet.Name);
            _sheet.Items.Add(sheet.Hidden ? sheet.Name + " (hidden)" : sheet.Name);
        }
        // A stored sheet name that is not in the workbook gives IndexOf -1, which Math.Max turns
        // into the first-sheet entry.
        _sheet.SelectedIndex = Math.Max(0, _sheetNames.IndexOf(current.Sheet ?? ""));
        var table = new System.Windows.Forms.TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = System.Windows.Forms.DockStyle.Fill };
        // A workbook has neither separator, encoding nor fixed-width layout; a text file has no sheets.
        if (_excel) AddRow("Sheet", _sheet, table);
        else { AddRow("Separator", _delim, table); AddRow("Encoding", _enc, table); }
        AddRow("First row", _header, table);
        AddRow("Lines to skip at the top", _skip, table);
        if (!_excel) { AddRow("", _fixed, table); AddRow("Column layout", _layout, table); AddRow("", _guess, table); }
        var ok = new System.Windows.Forms.Button { Text = "Open", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.OK };
        var cancel = new System.Windows.Forms.Button { Text = "Cancel", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        var buttons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { ok, cancel });
        AddRow("", buttons, table);
        Controls.Add(table);
        AcceptButton = ok;
        CancelButton = cancel;
        _fixed.CheckedChanged += OnFixedChanged;
        // Called once directly so the enabled state matches the initial tick before the user
        // changes anything.
        OnFixedChanged(null, EventArgs.Empty);
        _guess.Click += (_, _) => GuessLayout(path);
        // Options is captured on FormClosing, while the controls still hold their values.
        FormClosing += OnClosingStoreOptions;
    }

    private static void AddRow(string label, System.Windows.Forms.Control control, System.Windows.Forms.TableLayoutPanel table)
    {
        table.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 5, 10, 0) });
        table.Controls.Add(control);
    }

    /// <summary>
    /// Fixed width and separator or encoding exclude each other: the layout box and guess button
    /// work only when ticked, the separator and encoding boxes only when not.
    /// </summary>
    private void OnFixedChanged(object? sender, EventArgs e)
    {
        _layout.Enabled = _guess.Enabled = _fixed.Checked;
        _delim.Enabled = _enc.Enabled = !_fixed.Checked;
    }

    /// <summary>
    /// Fills the layout box from FixedWidthSpec.Detect, using the current skip count and header
    /// choice. If the header box is on Detect and the guess found a header line, it switches to
    /// Column names. Only FixedWidthException and IOException are shown as a message; other
    /// exceptions pass through.
    /// </summary>
    private void GuessLayout(string path)
    {
        try
        {
            bool? hasHeader = _header.SelectedIndex switch { 1 => true, 2 => false, _ => null };
            var spec = CsvForge.Engine.Csv.FixedWidthSpec.Detect(path, (int)_skip.Value, hasHeader);
            _layout.Text = spec.ToText();
            if (_header.SelectedIndex == 0 && spec.HasHeaderLine) _header.SelectedIndex = 1;
        }
        catch (Exception ex) when (ex is CsvForge.Engine.Csv.FixedWidthException or System.IO.IOException)
        {
            System.Windows.Forms.MessageBox.Show(this, ex.Message, Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Maps each box index back to the values the constructor read from. Example: a workbook with
    /// _sheet index 2 stores _sheetNames[2], the second sheet listed, while index 0 stores null.
    /// The separator and encoding boxes are read even for workbooks, where they are not shown and
    /// keep their seeded values.
    /// </summary>
    private void OnClosingStoreOptions(object? sender, System.Windows.Forms.FormClosingEventArgs e)
    {
        Options = new CsvForge.Engine.Csv.OpenOptions
        {
            Delimiter = _delim.SelectedIndex switch
            {
                1 => (byte)',',
                2 => (byte)';',
                3 => (byte)'\t',
                4 => (byte)'|',
                _ => null
            },
            Encoding = _enc.SelectedIndex switch
            {
                1 => CsvForge.Engine.Csv.SourceEncoding.Utf8,
                2 => CsvForge.Engine.Csv.SourceEncoding.Windows1252,
                3 => CsvForge.Engine.Csv.SourceEncoding.Utf16Le,
                _ => null
            },
            HasHeader = _header.SelectedIndex switch { 1 => true, 2 => false, _ => null },
            SkipLines = (int)_skip.Value,
            FixedWidth = !_excel && _fixed.Checked
                ? string.IsNullOrWhiteSpace(_layout.Text) ? "auto" : _layout.Text.Trim()
                : null,
            Sheet = _excel && _sheet.SelectedIndex >= 0 && _sheetNames[_sheet.SelectedIndex].Length > 0
                ? _sheetNames[_sheet.SelectedIndex]
                : null
        };
    }
}

/// <summary>
/// Asks for one line of text with OK and Cancel; Value reads the box at the moment it is called.
/// </summary>
internal sealed class AskTextDialog : System.Windows.Forms.Form
{
    public string Value => _text.Text;

    private readonly System.Windows.Forms.TextBox _text =
        new System.Windows.Forms.TextBox { Width = 360 };

    public AskTextDialog(string title, string prompt, string initial = "")
    {
        Text = title;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new System.Windows.Forms.Padding(12);
        _text.Text = initial;
        var ok = new System.Windows.Forms.Button
        {
            Text = "OK",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.OK,
            MinimumSize = new System.Drawing.Size(80, 28)
        };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "Cancel",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.Cancel,
            MinimumSize = new System.Drawing.Size(80, 28)
        };
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Padding = new System.Windows.Forms.Padding(0, 10, 0, 0)
        };
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { cancel, ok });
        var panel = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            Dock = System.Windows.Forms.DockStyle.Fill
        };
        panel.Controls.AddRange(new System.Windows.Forms.Control[]
        {
            new System.Windows.Forms.Label { Text = prompt, AutoSize = true, MaximumSize = new System.Drawing.Size(380, 0) },
            _text,
            buttons
        });
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
        // Focus and select all once the form is visible, so typing replaces the initial text.
        Shown += (_, _) =>
        {
            _text.Focus();
            _text.SelectAll();
        };
    }
}

/// <summary>
/// OpDialog that asks only for the output: BuildRecipe hands back the recipe given to the
/// constructor, the same instance on every call.
/// </summary>
internal sealed class OutputOnlyDialog : OpDialog
{
    private readonly CsvForge.Engine.Recipes.Recipe _recipe;

    public OutputOnlyDialog(string title, string runText, string folder, string defaultName,
        CsvForge.Engine.Recipes.Recipe recipe, string note)
        : base(title, runText, folder, defaultName, true, true)
    {
        _recipe = recipe;
        AddNote(note);
    }

    protected override CsvForge.Engine.Recipes.Recipe BuildRecipe() => _recipe;
}

/// <summary>
/// Status window for a running job: Report shows each JobProgress, and Cancel signals the
/// CancellationTokenSource supplied by the caller.
/// </summary>
internal sealed class ProgressForm : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.Label _stage = new System.Windows.Forms.Label
    {
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(420, 0),
        Text = "Starting..."
    };

    /// <summary>
    /// Maximum 1000 gives steps of a tenth of a percent for Fraction values from 0 to 1.
    /// </summary>
    private readonly System.Windows.Forms.ProgressBar _bar = new System.Windows.Forms.ProgressBar
    {
        Width = 420,
        Height = 20,
        Maximum = 1000
    };

    private readonly System.Windows.Forms.Label _rows = new System.Windows.Forms.Label { AutoSize = true, Text = "" };

    public ProgressForm(string title, System.Threading.CancellationTokenSource cts)
    {
        Text = title;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        // With no control box the window has no close button; Cancel is the only way to act on it,
        // and closing it is left to the caller.
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new System.Windows.Forms.Padding(14);
        var cancel = new System.Windows.Forms.Button
        {
            Text = "Cancel",
            AutoSize = true,
            MinimumSize = new System.Drawing.Size(90, 28)
        };
        cancel.Click += (_, _) =>
        {
            // Cancel requests the stop, is disabled so it is pressed only once, and the stage
            // label says nothing will be saved; a later Report call overwrites that text.
            cts.Cancel();
            cancel.Enabled = false;
            _stage.Text = "Stopping... nothing will be saved.";
        };
        var panel = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            Dock = System.Windows.Forms.DockStyle.Fill
        };
        panel.Controls.AddRange(new System.Windows.Forms.Control[] { _stage, _bar, _rows, cancel });
        Controls.Add(panel);
    }

    /// <summary>
    /// The window appears without taking focus from the window that is active.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Sets control properties, so it must run on the UI thread; calls after the form is disposed
    /// are ignored.
    /// </summary>
    public void Report(CsvForge.Engine.Csv.JobProgress p)
    {
        if (IsDisposed) return;
        _stage.Text = p.Stage + "...";
        // Example: Fraction 0.4567 becomes 456.7, which the int cast truncates to 456; values
        // outside 0 to 1 are clamped to the bar's range first.
        _bar.Value = (int)Math.Clamp(p.Fraction * 1000, 0, 1000);
        // Rows of 0 clears the label; 12345 is shown with group separators, as "12,345 rows" in an
        // English culture.
        _rows.Text = p.Rows > 0 ? $"{p.Rows:N0} rows" : "";
    }
}
