/*
 * Opening a file builds a CsvSource on a worker thread and wraps it in a GridModel that the
 * virtual grid pages through. Rows are then counted in the background while a 250 ms timer copies
 * progress to the status bar. The row count, the filter scan and the find search share one
 * cancellation source, and each new start replaces it, so Esc or any new start stops the current
 * run. Transform dialogs return a Recipe that FinishAsync either saves or runs through
 * RunJobAsync, behind a progress window and a busy flag. Menu actions go through SafeAsync, which
 * turns each exception kind into status text and message boxes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Core.Updates;
using CsvForge.Engine;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;
using SOLMEVIO.Tools.LicensingUI;

namespace CsvForge.UI;

/// <summary>The main window: a virtual grid over the file, the File, Edit, Tools, Recipes and Help menus, and the Recipes, License and About tabs.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Built from Program.Version. The same object serves the update check started on Load, the
    /// notice buttons in ShowNotices and the "Show update messages" box on the About tab.
    /// </summary>
    private readonly UpdateNoticeModel _updateModel = UpdateNoticeModel.ForProduct(Program.Version);
    /// <summary>
    /// Set in BuildLicenseTab. RevalidateAsync asks it to refresh its state after a license check.
    /// </summary>
    private LicensePanel? _licensePanel;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Assigned by the Build...Tab methods the constructor calls; null! only quiets the nullable
    /// warning until then. Menu lambdas read these fields when clicked, so BuildMenu can run before
    /// the tabs exist.
    /// </summary>
    private TabPage _dataTab = null!, _recipesTab = null!, _licenseTab = null!, _aboutTab = null!;
    /// <summary>
    /// Holds one row per update notice. It stays hidden until ShowNotices adds a row, and it is
    /// hidden again when the last row is removed.
    /// </summary>
    private readonly FlowLayoutPanel _updates = new()
        { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Padding = new(8, 4, 8, 4) };
    /// <summary>
    /// Free-edition banner at the top of the Data tab. RefreshEdition shows it only when the
    /// license is not a paid edition.
    /// </summary>
    private readonly Panel _freeBar = new()
        { Dock = DockStyle.Top, Height = 32, Padding = new(8, 5, 8, 4) };
    private readonly VirtualGrid _grid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// OpenAsync replaces this text with the path plus a line of size, column count and layout.
    /// CloseFile puts this prompt back.
    /// </summary>
    private readonly Label _fileInfo = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new(8, 5, 8, 0), Text = "Open a CSV, TSV or text file (File > Open, or drop one here). Any size." };
    /// <summary>
    /// Shown only while a filter is set on the model. ClearFilterBar hides it and empties it.
    /// </summary>
    private readonly Label _filterBar = new() { Dock = DockStyle.Top, AutoSize = false, Height = 26, Padding = new(8, 5, 8, 0), Visible = false };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// OnTick rewrites this on every tick while a file is open: the counting progress, the
    /// filtering progress or the final row count.
    /// </summary>
    private readonly ToolStripStatusLabel _rowsLabel = new();
    /// <summary>
    /// Filled by Item for every entry created with needsFile true. UpdateEnabled enables these only
    /// when a file is open and no job is running.
    /// </summary>
    private readonly List<ToolStripItem> _needsFile = [];
    /// <summary>
    /// A UI-thread timer, so OnTick can touch controls directly. It polls the background index and
    /// filter counters four times a second instead of receiving callbacks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 250 };
    /// <summary>
    /// The open file's model, or null when none is open. Background tasks capture it and compare it
    /// with ReferenceEquals before touching the UI, so results for a file that was closed or
    /// replaced are dropped.
    /// </summary>
    private GridModel? _model;
    /// <summary>
    /// The options the current file was opened with. They are reused by the reopen dialog, by
    /// single-file recipes through InputFor, and by Compare.
    /// </summary>
    private OpenOptions _openOptions = OpenOptions.Auto;
    /// <summary>
    /// One token source shared by the row count, the filter scan and the find. Each of these
    /// cancels it and makes a new one before starting. Esc, OpenAsync, CloseFile and closing the
    /// window also cancel it. Jobs started by RunJobAsync use their own source and are not
    /// affected.
    /// </summary>
    private CancellationTokenSource _bg = new();
    /// <summary>
    /// The row-count task of the latest open. Its continuation hands the finished index to
    /// OnIndexDone.
    /// </summary>
    private Task? _indexTask;
    /// <summary>
    /// True only while RunJobAsync runs. It disables file menu items and also makes Item's click
    /// handler ignore clicks.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The last text searched. F3 and "Find next" reuse it, and the Find dialog opens with it
    /// filled in.
    /// </summary>
    private string _lastFind = "";
    /// <summary>
    /// The starting folder for open dialogs and the fallback for SourceFolder. It moves to the
    /// folder of each file that opens.
    /// </summary>
    private string _lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    /// <summary>
    /// Set to 1 on the UI thread when a filter scan starts, and set back to 0 by the scan thread's
    /// finally and by ClearFilter and OpenAsync. It is volatile because OnTick and the Esc handler
    /// read it across threads.
    /// </summary>
    private volatile int _filterScanning;
    /// <summary>
    /// _filterBytes is written by the scan thread with Interlocked.Exchange and read with
    /// Interlocked.Read in OnTick. _filterTotal is the byte length of the data after the header,
    /// set before the scan starts.
    /// </summary>
    private long _filterBytes, _filterTotal;
    /// <summary>
    /// Set and cleared only on the UI thread, around the awaited search in FindAsync.
    /// </summary>
    private bool _findRunning;

    // Recipes tab
    private readonly ListBox _recipeList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    /// <summary>
    /// The recipe JSON editor. AcceptsTab is false, so Tab moves focus instead of inserting a tab.
    /// </summary>
    private readonly TextBox _recipeText = new()
        { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsReturn = true, AcceptsTab = false, Font = new("Consolas", 10f) };
    /// <summary>
    /// Its text is set in BuildRecipesTab.
    /// </summary>
    private readonly Label _recipeNote = new() { Dock = DockStyle.Top, AutoSize = false, Height = 52, Padding = new(8, 6, 8, 0) };
    /// <summary>
    /// Path of the recipe shown in the editor, or null for a new, unsaved one. Save writes to it
    /// without asking, Delete removes that file, and the Task Scheduler command uses its name.
    /// </summary>
    private string? _recipePath;

    /// <summary>
    /// Null until BuildAboutTab creates it. RefreshAboutCoffee hides it in a paid edition.
    /// </summary>
    private LinkLabel? _coffee;

    /// <summary>
    /// Text the New button loads: a sample version-1 recipe. It trims values, keeps rows whose
    /// Amount is a number above 0, and drops duplicates on Account and Date with trimming and case
    /// ignored. It names the output after the input with _clean added.
    /// </summary>
    private const string RecipeTemplate =
        "{\r\n" +
        "  \"version\": 1,\r\n" +
        "  \"name\": \"My recipe\",\r\n" +
        "  \"input\": { \"delimiter\": \"auto\", \"encoding\": \"auto\", \"header\": true },\r\n" +
        "  \"steps\": [\r\n" +
        "    { \"op\": \"trim\" },\r\n" +
        "    { \"op\": \"filter\", \"match\": \"all\", \"where\": [ { \"column\": \"Amount\", \"is\": \"greaterThan\", \"value\": \"0\", \"type\": \"number\" } ] },\r\n" +
        "    { \"op\": \"dedupe\", \"keys\": [\"Account\", \"Date\"], \"keep\": \"first\", \"trim\": true, \"ignoreCase\": true }\r\n" +
        "  ],\r\n" +
        "  \"output\": { \"format\": \"csv\", \"name\": \"{input}_clean\" }\r\n" +
        "}";

    /// <summary>
    /// Builds the window in a fixed order. First the icon, screen fit, drag-and-drop and key
    /// handlers. Then the menu, built before the tabs because Item records entries in _needsFile.
    /// Then the status strip and docking, the license and timer events, and last the Load, theme
    /// and closing handlers.
    /// </summary>
    public MainForm()
    {
        Text = "CsvForge";
        try
        {
            // Takes the icon associated with the running executable, with
            // Application.ExecutablePath as fallback when ProcessPath is null. ArgumentException
            // and IOException are ignored, so the form keeps its default icon.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }

        AutoScaleMode = AutoScaleMode.Dpi;
        // Fit the screen: open on the screen under the mouse, scale for its DPI.
        SOLMEVIO.Tools.WinFormsKit.ScreenFit.Init(this, new Size(1180, 780), new Size(860, 560), SOLMEVIO.Tools.WinFormsKit.ScreenFit.CursorTarget);
        AllowDrop = true;
        // Lets the form see Esc and F3 before the focused control, such as the grid, handles them.
        KeyPreview = true;
        DragEnter += (_, e) =>
        {
            // Only file drops get the Copy effect. Anything else keeps the default effect, and the
            // drop is refused.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
        };
        DragDrop += (_, e) =>
        {
            // Only the first dropped path is opened. A dropped folder fails File.Exists and is
            // ignored.
            var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
            if (files is { Length: > 0 } && File.Exists(files[0]))
                _ = SafeAsync(() => OpenAsync(files[0], OpenOptions.Auto));
        };
        KeyDown += (_, e) =>
        {
            // Esc acts only while a filter scan or a find is running. Row counting alone does not
            // count as busy, so Esc then does nothing.
            if (e.KeyCode == Keys.Escape && BackgroundBusy)
            {
                _bg.Cancel();
                SetStatus("Stopped.");
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F3 && _model is not null)
            {
                // F3 with an empty _lastFind skips the dialog (fromNext is true), and FindAsync
                // then returns at its empty-text check. So F3 before any search does nothing.
                e.Handled = true;
                _ = SafeAsync(() => FindAsync(_lastFind, true));
            }
        };

        var menu = BuildMenu();
        BuildDataTab();
        BuildRecipesTab();
        BuildLicenseTab();
        BuildAboutTab();

        var status = new StatusStrip { SizingGrip = false };
        status.Items.Add(_status);
        status.Items.Add(_rowsLabel);
        status.Items.Add(new ToolStripStatusLabel("Your files stay on this PC.") { BorderSides = ToolStripStatusLabelBorderSides.Left });

        // WinForms docks the last added control outermost. The menu therefore takes the top edge,
        // the update strip sits under it, the status strip takes the bottom, and the tabs fill the
        // rest.
        Controls.Add(_tabs);
        Controls.Add(status);
        Controls.Add(_updates);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // The event may be raised off the UI thread, so the refresh is marshalled with
        // BeginInvoke. The IsHandleCreated check is there because BeginInvoke needs a window
        // handle.
        AppLicense.LicenseChanged += () =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(RefreshEdition));
        };

        // Started here and stopped in FormClosing. OnTick returns at once while no file is open.
        _tick.Tick += (_, _) => OnTick();
        _tick.Start();
        // The update check and the license revalidation are passed ui: false, so their failures
        // reach only the status line and the log, never a message box. A startup file passed in is
        // opened last and awaited inside SafeAsync.
        Load += async (_, _) =>
        {
            RefreshEdition();
            UpdateEnabled();
            _ = SafeAsync(CheckForUpdateAsync, ui: false);
            _ = SafeAsync(RevalidateAsync, ui: false);
            string? startup = Program.StartupFile;
            if (startup is not null) await SafeAsync(() => OpenAsync(startup, OpenOptions.Auto));
        };
        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Attach(this);
        // Cancels background work and stops the timer before disposing the model, so OnTick and
        // the scans are told to stop before the model goes away.
        FormClosing += (_, _) =>
        {
            _bg.Cancel();
            _tick.Stop();
            _model?.Dispose();
            _model = null;
        };
    }

    private static bool Paid => AppLicense.IsPaidEdition;
    /// <summary>
    /// Covers only the filter scan and the find. Row counting and RunJobAsync jobs are excluded.
    /// </summary>
    private bool BackgroundBusy => _filterScanning != 0 || _findRunning;

    // --- menu ----------------------------------------------------------------

    private ToolStripMenuItem Item(string text, Action act, Keys keys = Keys.None, bool needsFile = true)
    {
        // Builds every menu entry. The click runs act only when no job is running. Unless
        // needsFile is false, the entry is recorded so UpdateEnabled can disable it while no file
        // is open.
        var item = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        item.Click += (_, _) =>
        {
            if (!_busy) act();
        };
        if (needsFile) _needsFile.Add(item);
        return item;
    }

    /// <summary>
    /// Each action that starts work is wrapped in SafeAsync and discarded with "_ =". The click
    /// returns at once, and errors surface through SafeAsync rather than as unobserved task
    /// exceptions.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();

        var file = new ToolStripMenuItem("&File");
        // Open, the fixed-width open, Exit, Manage recipes, License and About pass needsFile:
        // false, so they stay enabled with no file open.
        file.DropDownItems.Add(Item("&Open...", () => _ = SafeAsync(PickAndOpenAsync), Keys.Control | Keys.O, needsFile: false));
        file.DropDownItems.Add(Item("Open a &fixed-width text file...", () => _ = SafeAsync(OpenFixedWidthAsync), needsFile: false));
        file.DropDownItems.Add(Item("Open with other &settings...", () => _ = SafeAsync(ReopenWithOptionsAsync)));
        file.DropDownItems.Add(Item("&Close file", CloseFile));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Close, needsFile: false));

        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Find...", () => _ = SafeAsync(() => FindAsync(null, false)), Keys.Control | Keys.F));
        edit.DropDownItems.Add(Item("Find &next", () => _ = SafeAsync(() => FindAsync(_lastFind, true)), Keys.F3));
        edit.DropDownItems.Add(Item("Go to &row...", () => _ = SafeAsync(GoToRowAsync), Keys.Control | Keys.G));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Copy cell or row", () =>
        {
            // SelectedCellText is null when nothing is selected, and then nothing is copied.
            string? t = _grid.SelectedCellText;
            if (t is not null)
            {
                try { Clipboard.SetText(t); }
                catch (ExternalException) { /* the clipboard is locked by another app; skip quietly */ }
            }
        }));

        var tools = new ToolStripMenuItem("&Tools");
        // FilterDialog decides between showing matching rows in the window and saving them to a
        // new file.
        tools.DropDownItems.Add(Item("&Filter rows...", () => _ = SafeAsync(FilterAsync), Keys.Control | Keys.L));
        tools.DropDownItems.Add(Item("Clear the f&ilter", ClearFilter));
        tools.DropDownItems.Add(new ToolStripSeparator());
        tools.DropDownItems.Add(Item("&Split into several files...", () => _ = SafeAsync(SplitAsync)));
        tools.DropDownItems.Add(Item("&Merge files...", () => _ = SafeAsync(MergeAsync)));
        tools.DropDownItems.Add(Item("Remove &duplicate rows...", () => _ = SafeAsync(DedupeAsync)));
        tools.DropDownItems.Add(Item("Choose, rename and reorder c&olumns...", () => _ = SafeAsync(ColumnsAsync)));
        tools.DropDownItems.Add(Item("&Replace text and clean up values...", () => _ = SafeAsync(ReplaceAsync)));
        tools.DropDownItems.Add(Item("Sort the ro&ws...", () => _ = SafeAsync(SortAsync)));
        tools.DropDownItems.Add(Item("Column &types, fix dates and numbers...", () => _ = SafeAsync(TidyAsync)));
        tools.DropDownItems.Add(Item("Chec&k the data...", () => _ = SafeAsync(CheckAsync)));
        tools.DropDownItems.Add(Item("Save a &copy in another format...", () => _ = SafeAsync(ConvertAsync)));
        tools.DropDownItems.Add(new ToolStripSeparator());
        tools.DropDownItems.Add(Item("Compare with &another file...", () => _ = SafeAsync(CompareAsync)));

        var recipes = new ToolStripMenuItem("&Recipes");
        recipes.DropDownItems.Add(Item("&Run a recipe on this file...", () => _ = SafeAsync(RunRecipeOnCurrentAsync)));
        recipes.DropDownItems.Add(Item("&Manage recipes", () => _tabs.SelectedTab = _recipesTab, needsFile: false));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("&License", () => _tabs.SelectedTab = _licenseTab, needsFile: false));
        help.DropDownItems.Add(Item("&About CsvForge", () => _tabs.SelectedTab = _aboutTab, needsFile: false));

        menu.Items.AddRange([file, edit, tools, recipes, help]);
        return menu;
    }

    /// <summary>
    /// Controls are added grid first and free bar last. Docking puts the last added control
    /// outermost, so from the top the tab shows the free bar, the file line, the filter line, and
    /// the grid filling the rest.
    /// </summary>
    private void BuildDataTab()
    {
        _dataTab = new TabPage("Data");
        var updatePro = new LinkLabel { Text = "Start the free trial", AutoSize = true, Dock = DockStyle.Right };
        var freeText = new Label
        {
            Text = "Free edition: view any file; operations up to 250,000 rows. " +
                   "Recipes, compare and folder watch need the free 7-day trial or a license.",
            AutoSize = true,
            Dock = DockStyle.Left
        };
        // The banner's link only switches to the License tab. Starting the trial happens there.
        updatePro.LinkClicked += (_, _) => _tabs.SelectedTab = _licenseTab;
        _freeBar.Controls.Add(freeText);
        _freeBar.Controls.Add(updatePro);
        var tip = new ToolTip();
        // The banner's tooltip shows the plan text from PlanPolicy.
        tip.SetToolTip(_freeBar, PlanPolicy.FreeNote);

        // Every selection change rewrites the status line with the selected cell.
        _grid.SelectionChanged += (_, _) => ShowSelection();
        _dataTab.Controls.Add(_grid);
        _dataTab.Controls.Add(_filterBar);
        _dataTab.Controls.Add(_fileInfo);
        _dataTab.Controls.Add(_freeBar);
        _tabs.TabPages.Add(_dataTab);
    }

    // --- state line and edition bar ------------------------------------------

    private void SetStatus(string text)
    {
        _status.Text = text;
    }

    /// <summary>
    /// Called on Load, after revalidation, and on any license change from AppLicense or the License
    /// panel. It toggles the free banner and the About link and replaces the status line.
    /// </summary>
    private void RefreshEdition()
    {
        _freeBar.Visible = !Paid;
        SetStatus(Paid ? AppLicense.StatusText() : "Free edition.");
        RefreshAboutCoffee();
    }

    private void UpdateEnabled()
    {
        bool has = _model is not null;
        // RunJobAsync calls this on entry and in its finally, so file items are off for the whole
        // job and come back afterwards.
        foreach (ToolStripItem item in _needsFile) item.Enabled = has && !_busy;
        // The title shows the open file's name followed by " - CsvForge" and the version, or just
        // the product and version with no file.
        Text = has ? Path.GetFileName(_model!.Source.Path) + " - CsvForge " + Program.Version : "CsvForge " + Program.Version;
    }

    /// <summary>
    /// Writes the selected row, column name and value to the status line. It does nothing with no
    /// file or no selected row.
    /// </summary>
    private void ShowSelection()
    {
        if (_model is null || _grid.SelectedRow < 0) return;
        string value = _grid.SelectedCellText ?? "";
        var columns = _model.Columns;
        // A column index outside the model's column list gives an empty name instead of an
        // exception.
        string col = _grid.SelectedColumn >= 0 && _grid.SelectedColumn < columns.Count ? columns[_grid.SelectedColumn] : "";
        // Long values are cut to their first 300 characters plus "..." so the status line stays
        // readable. A 1,000-character cell shows 300 characters and the dots.
        string preview = value.Length > 300 ? value[..300] + "..." : value;
        // Line breaks inside a quoted value become spaces so the status stays on one line. Rows
        // are shown 1-based, so grid row 0 reads "Row 1".
        SetStatus($"Row {_grid.SelectedRow + 1:N0}, {col}: {preview.Replace('\r', ' ').Replace('\n', ' ')}");
    }

    /// <summary>
    /// Picks one of three texts for the row label, in priority order: counting progress, then
    /// filtering progress, then the final counts. It always ends by telling the grid that the row
    /// source may have grown.
    /// </summary>
    private void OnTick()
    {
        if (_model is null) return;
        var index = _model.Index;
        if (!index.Complete && index.Error is null)
        {
            // Math.Max(1, ...) avoids dividing by zero on an empty file. The percent is capped at
            // 99 so 100 never shows before the index reports Complete. Example: 300 MB scanned of
            // 1,200 MB gives 25.
            long total = Math.Max(1, _model.Source.ReadLength);
            int pct = (int)Math.Min(99, index.BytesScanned * 100 / total);
            _rowsLabel.Text = $"Counting rows... {pct}% ({_model.FileRows:N0} so far)";
        }
        else if (_model.Filter is not null && _filterScanning != 0)
        {
            // Falls back to 0 when _filterTotal is 0, such as a file with only a header. Example:
            // 50 MB read past the data start of 200 MB of data gives 25.
            int pct = _filterTotal > 0 ? (int)Math.Min(99, Interlocked.Read(ref _filterBytes) * 100 / _filterTotal) : 0;
            _rowsLabel.Text = $"Filtering... {pct}% ({_model.Filter.Count:N0} rows match so far)";
        }
        else
        {
            // Once counting and filtering are done, shows either "matches of total" or the plain
            // row count.
            _rowsLabel.Text = _model.Filter is not null
                ? $"{_model.Filter.Count:N0} of {_model.FileRows:N0} rows"
                : $"{_model.FileRows:N0} rows";
        }
        // Called every tick, so rows added by the background count or filter show up within 250
        // ms.
        _grid.SourceChanged();
    }

    // --- opening files and closing -------------------------------------------

    private async Task PickAndOpenAsync()
    {
        // The dialog starts in the folder of the last opened file. Excel workbooks are offered
        // alongside delimited text.
        using var dlg = new OpenFileDialog
        {
            Filter = "CSV, TSV, text and Excel files|*.csv;*.tsv;*.txt;*.tab;*.psv;*.dat;*.xlsx;*.xlsm|All files|*.*",
            Title = "Open a file",
            InitialDirectory = _lastFolder
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await OpenAsync(dlg.FileName, OpenOptions.Auto);
    }

    private async Task ReopenWithOptionsAsync()
    {
        if (_model is null) return;
        // The dialog starts from the options the current file was opened with and reopens the same
        // path.
        using var dlg = new OpenOptionsDialog(_openOptions, _model.Source.Path);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await OpenAsync(_model.Source.Path, dlg.Options);
    }

    private async Task OpenFixedWidthAsync()
    {
        using var pick = new OpenFileDialog
        {
            Filter = "Text files|*.txt;*.dat;*.prn;*.fix;*.rpt|All files|*.*",
            Title = "Open a fixed-width text file",
            InitialDirectory = _lastFolder
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        // The options dialog starts with FixedWidth set to "auto", and the file opens only after
        // the user confirms it.
        using var dlg = new OpenOptionsDialog(new OpenOptions { FixedWidth = "auto" }, pick.FileName);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await OpenAsync(pick.FileName, dlg.Options);
    }

    private async Task GoToRowAsync()
    {
        if (_model is null) return;
        using var dlg = new AskTextDialog("Go to row", $"Row number (1 to {_model.RowCount:N0}):", "");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Thousands separators and spaces are removed before parsing, so "1,500" becomes 1500 and
        // grid row 1499. Values above RowCount go to the last row, and values below 1 or
        // non-numbers are ignored.
        if (long.TryParse(dlg.Value.Replace(",", "").Trim(), out long n) && n >= 1)
            _grid.ScrollToRow(Math.Min(n, Math.Max(1, _model.RowCount)) - 1);
        // Nothing here awaits real work; awaiting a completed task just completes the Task that
        // SafeAsync awaits.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Cancels any background work first. The old model stays shown until the new source opens
    /// without error, then replaces it, fills the file line and starts counting rows on the thread
    /// pool.
    /// </summary>
    private async Task OpenAsync(string path, OpenOptions options)
    {
        _bg.Cancel();
        _bg = new CancellationTokenSource();
        _filterScanning = 0;
        SetStatus("Opening " + Path.GetFileName(path) + "...");
        CsvSource src;
        try
        {
            var progress = new Progress<JobProgress>(p => SetStatus($"{p.Stage}: {p.Fraction:P0}"));
            // CsvSource.Open runs on the thread pool with no cancellation. The Progress object was
            // created on the UI thread, so its stage reports arrive there and can set the status
            // line.
            src = await Task.Run(() => CsvSource.Open(path, options, Paths.TempDir, progress, default));
        }
        catch (Exception ex) when (ex is CsvFormatException or IOException or UnauthorizedAccessException)
        {
            // Only these three failure kinds are handled here, and _model has not changed yet, so
            // the previous file stays open. Other exceptions go up to SafeAsync.
            SetStatus(ex.Message);
            MessageBox.Show(this, ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var old = _model;
        // The grid is detached before the old model is disposed, so nothing paints from a disposed
        // model.
        _grid.SetSource(null);
        old?.Dispose();
        _openOptions = options;
        _lastFolder = Path.GetDirectoryName(src.Path) ?? _lastFolder;
        var model = new GridModel(src);
        // Stored before binding, so OnTick and ShowSelection, which read _model, see the same
        // object the grid paints.
        _model = model;
        _grid.SetSource(model);
        // A new model starts without a filter, so a filter line left from the previous file is
        // cleared.
        ClearFilterBar();
        _tabs.SelectedTab = _dataTab;

        var d = src.Dialect;
        // Fixed-width and Excel sources describe their layout their own way. Delimited text lists
        // separator, encoding, byte order mark and whether the first row holds the column names.
        string layout = src.Kind switch
        {
            SourceKind.FixedWidth => $"fixed-width columns: {src.FixedWidthText}",
            SourceKind.Excel      => $"Excel sheet \"{src.SheetName}\"",
            _                     => $"separator: {CsvDialect.DelimiterName(d.Delimiter)}   |   encoding: {src.OriginalEncoding}" +
                                     $"{(d.HasBom ? " with byte order mark" : "")}   |   {(d.HasHeader ? "first row = column names" : "no column names")}"
        };
        // Size is bytes divided by 1,048,576 with one decimal: a 5,242,880-byte file shows 5.0 MB.
        _fileInfo.Text = $"{src.Path}\r\n{new FileInfo(src.Path).Length / 1048576.0:N1} MB   |   {src.Header.Length} columns   |   {layout}";
        UpdateEnabled();
        SetStatus("Ready. Counting the rows in the background; you can scroll and search now.");

        // The token is captured now. A later filter, find, open or close replaces _bg and cancels
        // this count.
        var ct = _bg.Token;
        // Progress is discarded here because OnTick reads the index counters directly.
        var progressIdx = new Progress<JobProgress>(_ => { });
        _indexTask = Task.Run(() =>
        {
            // Cancellation and ObjectDisposedException (the file was closed or replaced) end the
            // count quietly. A format error is shown through BeginInvoke from this pool thread.
            // Other IO errors are only logged.
            try { src.BuildIndex(progressIdx, ct); }
            catch (OperationCanceledException) { }
            catch (CsvFormatException ex) { BeginInvoke(new Action(() => { SetStatus(ex.Message); MessageBox.Show(this, ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information); })); }
            catch (ObjectDisposedException) { }
            catch (IOException ex) { Serilog.Log.Warning(ex, "Row count stopped"); }
        });
        // Runs on the default scheduler whether the count finished, stopped or failed, then posts
        // OnIndexDone to the UI thread.
        _indexTask.ContinueWith(_ =>
        {
            // The handle and disposal checks keep BeginInvoke off a closed form. The model check
            // skips posting when another file has replaced this one.
            if (!IsHandleCreated || IsDisposed || !ReferenceEquals(_model, model)) return;
            BeginInvoke(new Action(() => OnIndexDone(model)));
        }, TaskScheduler.Default);
    }

    private void OnIndexDone(GridModel model)
    {
        // Checked again on the UI thread, because a file may have been opened between posting and
        // running.
        if (!ReferenceEquals(_model, model)) return;
        var index = model.Index;
        // A count that stopped early, by cancel or error, gets no summary.
        if (!index.Complete) return;
        var notes = new List<string>();
        // Lists at most the first five irregular rows. Example: 12 ragged rows show the count 12
        // and the first five row numbers the index recorded.
        if (index.RaggedRows > 0) notes.Add($"{index.RaggedRows:N0} rows have a different number of fields than the header (first at row {string.Join(", ", index.FirstRaggedRows.Take(5))})");
        if (index.BlankRows > 0) notes.Add($"{index.BlankRows:N0} blank lines skipped");
        if (index.UnterminatedQuotes > 0) notes.Add("a quoted value is not closed before the end of the file");
        // Notes are joined with semicolons after one "Note:", for example "1,000 rows. Note: 3
        // blank lines skipped."
        SetStatus($"{index.RowCount:N0} rows." + (notes.Count > 0 ? " Note: " + string.Join("; ", notes) + "." : ""));
        _grid.SourceChanged();
    }

    /// <summary>
    /// Cancels background work and detaches the grid before disposing the model. It then resets the
    /// file line, row label and filter line and disables the file-only menu items.
    /// </summary>
    private void CloseFile()
    {
        _bg.Cancel();
        _grid.SetSource(null);
        _model?.Dispose();
        _model = null;
        _fileInfo.Text = "Open a CSV, TSV or text file (File > Open, or drop one here). Any size.";
        _rowsLabel.Text = "";
        ClearFilterBar();
        UpdateEnabled();
    }

    // --- filter, find --------------------------------------------------------

    private async Task FilterAsync()
    {
        if (_model is null) return;
        // The dialog gets the column names. allowBrowseOnly adds the choice of viewing matches
        // without writing a file.
        using var dlg = new FilterDialog(_model.Columns.ToArray(), allowBrowseOnly: true);
        var result = dlg.ShowDialog(this);
        if (result == DialogResult.Cancel) return;
        if (result == DialogResult.Yes)                 // browse only: no file
        {
            StartFilterScan(dlg.Conditions, dlg.Any, dlg.Description);
            return;
        }
        // Any other accepted result becomes a one-step filter recipe matching any or all
        // conditions. It is run through the output dialog with "{input}_filtered" as the default
        // name, so the original file is not changed.
        var recipe = new Recipe { Steps = { new RecipeStep { Op = "filter", Match = dlg.Any ? "any" : "all", Where = dlg.Conditions } } };
        await RunWithOutputDialogAsync("Save the matching rows", "Save", "{input}_filtered", recipe);
    }

    /// <summary>Show only the matching rows, in the window, without making a file.</summary>
    private void StartFilterScan(List<RecipeCondition> conditions, bool any, string description)
    {
        if (_model is null) return;
        var model = _model;
        // Compiled on the UI thread before anything changes, so a condition that fails to compile
        // leaves the model, bar and grid as they were.
        var pred = Predicate.Compile(conditions, model.Columns.ToArray(), any);
        // Replacing _bg cancels a running count, find or earlier filter scan. The new token stops
        // only this scan.
        _bg.Cancel();
        _bg = new CancellationTokenSource();
        var ct = _bg.Token;
        var list = new RowList();
        // The model gets the empty list at once and the grid is rebound. The view shows matches as
        // the scan adds them, and OnTick's SourceChanged calls repaint it.
        model.SetFilter(list, description);
        _filterBar.Text = "Filter: " + description + "     (Tools > Clear the filter to see all rows)";
        _filterBar.Visible = true;
        _grid.SetSource(model);

        // The flag and byte counters are set before the task starts, so the first tick already
        // reports filtering.
        _filterScanning = 1;
        _filterTotal = model.Source.ReadLength - model.Source.DataStartOffset;
        Interlocked.Exchange(ref _filterBytes, 0);
        var src = model.Source;
        _ = Task.Run(() =>
        {
            try
            {
                // The scan opens its own reader at the start of the data, so idx counts data rows
                // from 0 in file order, and those indexes are what the RowList stores.
                using var r = src.OpenReader();
                var row = new RowBuffer();
                long idx = 0;
                while (r.ReadRow(row))
                {
                    // idx & 0x1FFF is 0 once every 8,192 rows (0, 8192, 16384, ...). Cancellation
                    // and the byte position shown by OnTick are checked at that rate instead of on
                    // every row.
                    if ((idx & 0x1FFF) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        Interlocked.Exchange(ref _filterBytes, r.Position - src.DataStartOffset);
                    }
                    if (pred.Matches(row))
                    {
                        // Checked before Add, so the list never holds more than 200,000,000
                        // entries and the rest of the file is left unread.
                        if (list.Count >= 200_000_000) break;   // stop at 200 million matches
                        list.Add(idx);
                    }
                    idx++;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or CsvFormatException or ObjectDisposedException)
            {
                // IO, format and disposal errors end the scan with the matches found so far kept
                // in the list. They are logged only.
                Serilog.Log.Warning(ex, "Filter scan stopped");
            }
            finally
            {
                // Always inside the finally so an unexpected exception can't leave the "filtering" flag stuck at 1.
                _filterScanning = 0;
                // BeginInvoke needs a live handle. The posted action also checks that the model is
                // still the one scanned, so a scan for a closed or replaced file leaves the status
                // line alone.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() =>
                    {
                        if (ReferenceEquals(_model, model))
                        {
                            SetStatus($"{list.Count:N0} rows match.");
                            _grid.SourceChanged();
                        }
                    }));
            }
        });
    }

    /// <summary>
    /// Cancelling _bg stops a running scan. The model goes back to all rows, the bar is hidden, and
    /// the grid is rebound to the same model so it pages the whole file again.
    /// </summary>
    private void ClearFilter()
    {
        if (_model is null) return;
        _bg.Cancel();
        _bg = new CancellationTokenSource();
        // The old scan has been cancelled; reset the flag now so the next tick's progress text is right.
        _filterScanning = 0;
        _model.SetFilter(null, "");
        ClearFilterBar();
        _grid.SetSource(_model);
    }

    private void ClearFilterBar()
    {
        _filterBar.Visible = false;
        _filterBar.Text = "";
    }

    /// <summary>
    /// Searches forward from the row after the selection, on the thread pool, for text anywhere in
    /// a row. It scrolls to the first hit or reports that none was found.
    /// </summary>
    private async Task FindAsync(string? text, bool fromNext)
    {
        if (_model is null) return;
        // Refused while a filter is set, because Search returns row numbers of the whole file, not
        // positions in the filtered view.
        if (_model.Filter is not null) { MessageBox.Show(this, "Find searches the whole file. Clear the filter first (Tools > Clear the filter).", "Find", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The dialog appears for "Find..." (text is null) and for an empty non-repeat call. "Find
        // next" with text already known searches without asking.
        if (text is null || (!fromNext && text.Length == 0))
        {
            using var dlg = new AskTextDialog("Find", "Find this text in any column (upper and lower case do not matter):", _lastFind);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
            text = dlg.Value;
        }
        if (text.Length == 0) return;
        _lastFind = text;

        var model = _model;
        // Starting after the selected row lets F3 move past the current hit. Example: selected
        // grid row 41 starts the search at row 42; with nothing selected it starts at row 0.
        long start = _grid.SelectedRow >= 0 ? _grid.SelectedRow + 1 : 0;
        _bg.Cancel();
        // A new source replaces _bg, so this search cancels a running count or filter scan, and
        // Esc or a later action cancels the search.
        _bg = new CancellationTokenSource();
        var ct = _bg.Token;

        _findRunning = true;
        SetStatus("Searching for \"" + text + "\"... (press Esc to stop)");
        long found = -1;
        // _findRunning is cleared in finally, so the Esc handler stops treating the search as busy
        // even when it throws.
        try { found = await Task.Run(() => Search(model, text, start, ct)); }
        catch (OperationCanceledException) { SetStatus("Search stopped."); }
        finally { _findRunning = false; }
        // A different file opened during the search makes the result meaningless, so nothing is
        // shown.
        if (!ReferenceEquals(_model, model)) return;
        if (found >= 0)
        {
            _grid.ScrollToRow(found);
            SetStatus($"Found in row {found + 1:N0}. Press F3 for the next one.");
        }
        else if (!ct.IsCancellationRequested)
            SetStatus("\"" + text + "\" was not found" + (start > 0 ? " after that row." : "."));
    }

    /// <summary>
    /// Returns the 0-based file row of the first row at or after start whose bytes contain the
    /// text, or -1.
    /// </summary>
    private static long Search(GridModel model, string text, long start, CancellationToken ct)
    {
        var src = model.Source;
        var index = model.Index;
        // The search text is turned into UTF-8 bytes because rows are compared as raw bytes rather
        // than parsed fields.
        byte[] needle = System.Text.Encoding.UTF8.GetBytes(text);
        RowReader reader;
        long from;
        // With a checkpoint the reader opens at its byte offset and row number, and only the rows
        // from there up to start are skipped. Example: start 1,000,050 with a checkpoint at row
        // 1,000,000 skips 50 rows instead of a million.
        if (start > 0 && index.TryGetCheckpoint(start, out long cp, out long cpRow))
        {
            reader = src.OpenReaderAt(cp);
            from = cpRow;
        }
        else
        {
            reader = src.OpenReader();
            from = 0;
        }
        using (reader)
        {
            var row = new RowBuffer();
            // Skipped rows are read with a null buffer. If the file ends before start is reached,
            // there is nothing to search and the result is -1.
            for (; from < start; from++)
                if (!reader.ReadRow(null)) return -1;
            while (reader.ReadRow(row))
            {
                // Cancellation is checked once every 8,192 rows, when the low 13 bits of the row
                // number are zero.
                if ((from & 0x1FFF) == 0) ct.ThrowIfCancellationRequested();
                // The whole row's bytes are tested, so a hit in any column returns this row.
                if (TextMatch.Contains(row.Data.AsSpan(0, row.DataLength), needle, text, true)) return from;
                from++;
            }
        }
        return -1;
    }

    // --- the common front door for every feature -----------------------------

    private async Task SafeAsync(Func<Task> work, bool ui = true)
    {
        // Handles every error the same way for menu actions. Cancellation is silent. An edition
        // limit offers the License tab even when ui is false. Refused jobs and file errors show
        // their message. Anything else is logged as an error and shown with a generic text. With
        // ui false, only the status line changes.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (EditionLimitException ex) { SetStatus(ex.Message); ShowLimit(ex.Message); }
        catch (Exception ex) when (ex is RecipeException or CsvFormatException or FileNotFoundException or DirectoryNotFoundException)
        {
            // Only the exception type name is logged for a refused job. Its message is shown to
            // the user but not written to the log.
            Serilog.Log.Warning("A job was refused: {Message}", ex.GetType().Name);
            SetStatus(ex.Message);
            if (ui) MessageBox.Show(this, ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "File access failed");
            SetStatus(ex.Message);
            if (ui) MessageBox.Show(this, "A file could not be read or written:\r\n\r\n" + ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Catches everything not matched above, so a failed menu action never escapes to the
            // message loop.
            Serilog.Log.Error(ex, "UI action failed");
            SetStatus("Something went wrong and was reported to SOLMEVIO.");
            if (ui) MessageBox.Show(this, "Something went wrong and was reported to SOLMEVIO:\r\n\r\n" + ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows the limit text with a Yes/No question. Only Yes switches to the License tab.
    /// </summary>
    private void ShowLimit(string message)
    {
        if (MessageBox.Show(this, message + "\r\n\r\nShow the License tab now?", "CsvForge",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            _tabs.SelectedTab = _licenseTab;
    }

    /// <summary>
    /// Opens a link only when UpdateNoticeModel.IsWebLink accepts it. UseShellExecute hands the
    /// address to the system's default handler, and a Win32Exception from that is ignored.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        if (!UpdateNoticeModel.IsWebLink(url)) return;
        try { Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* no browser on this PC */ }
    }

    /// <summary>
    /// Needs an open file. It is the folder of the current file, or the last folder when the path
    /// has no directory part.
    /// </summary>
    private string SourceFolder => Path.GetDirectoryName(_model!.Source.Path) ?? _lastFolder;

    /// <summary>What OpenOptions means inside a recipe: the dialect the user chose, not sniffed again per merged file.</summary>
    private static RecipeInput InputFor(OpenOptions o) => new()
    {
        Delimiter = o.Delimiter switch { (byte)',' => "comma", (byte)';' => "semicolon", (byte)'\t' => "tab", (byte)'|' => "pipe", _ => "auto" },
        Encoding = o.Encoding switch { SourceEncoding.Utf8 => "utf-8", SourceEncoding.Utf16Le or SourceEncoding.Utf16Be => "utf-16", SourceEncoding.Windows1252 => "windows-1252", _ => "auto" },
        Header = o.HasHeader,
        SkipLines = o.SkipLines,
        FixedWidth = o.FixedWidth,
        Sheet = o.Sheet
    };

    // --- the transform dialogs: build a recipe, then run it or save it -------

    private async Task SplitAsync()
    {
        // Each transform dialog gets the header and the source folder and returns a recipe plus a
        // "save as recipe" choice. FinishAsync then saves it or runs it on the current file with
        // single: true.
        using var dlg = new SplitDialog(_model!.Source.Header, SourceFolder, "");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Split", [_model.Source.Path], single: true);
    }

    private async Task MergeAsync()
    {
        // Merge takes its input list from the dialog and passes single: false, so the recipe keeps
        // the input settings the dialog gave it rather than the current file's open options.
        using var dlg = new MergeDialog(_model!.Source.Path, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Merge", dlg.Files, single: false);
    }

    private async Task DedupeAsync()
    {
        using var dlg = new DedupeDialog(_model!.Source.Header, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Remove duplicate rows", [_model.Source.Path], single: true);
    }

    private async Task ColumnsAsync()
    {
        using var dlg = new ColumnsDialog(_model!.Source.Header, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Choose columns", [_model.Source.Path], single: true);
    }

    private async Task ReplaceAsync()
    {
        using var dlg = new ReplaceDialog(_model!.Source.Header, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Replace text", [_model.Source.Path], single: true);
    }

    private async Task SortAsync()
    {
        ColumnTypeInfo[]? guess = null;
        // The type guess is optional for sorting. A format or IO error leaves it null, and the
        // dialog opens with the header alone. Detect is given 20,000 here and 100,000 in
        // TidyAsync.
        try { guess = await Task.Run(() => TypeDetector.Detect(_model!.Source, 20_000)); }
        catch (Exception ex) when (ex is CsvFormatException or IOException) { }
        using var dlg = new SortDialog(_model!.Source.Header, SourceFolder, guess);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Sort the rows", [_model.Source.Path], single: true);
    }

    private async Task TidyAsync()
    {
        SetStatus("Looking at the columns...");
        ColumnTypeInfo[] guess;
        // Unlike Sort and Check, a failed type guess ends this action, because TidyDialog is built
        // from the guesses rather than from the header.
        try { guess = await Task.Run(() => TypeDetector.Detect(_model!.Source, 100_000)); }
        catch (Exception ex) when (ex is CsvFormatException or IOException)
        {
            SetStatus(ex.Message);
            MessageBox.Show(this, ex.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetStatus("Ready.");
        using var dlg = new TidyDialog(guess, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Fix dates and numbers", [_model!.Source.Path], single: true);
    }

    private async Task CheckAsync()
    {
        ColumnTypeInfo[]? guess = null;
        try { guess = await Task.Run(() => TypeDetector.Detect(_model!.Source, 20_000)); }
        catch (Exception ex) when (ex is CsvFormatException or IOException) { }
        using var dlg = new CheckDialog(_model!.Source.Header, guess, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Check the data", [_model.Source.Path], single: true);
    }

    private async Task ConvertAsync()
    {
        using var dlg = new ConvertDialog(SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(dlg.Result, dlg.SaveAsRecipe, "Save a copy", [_model!.Source.Path], single: true);
    }

    /// <summary>
    /// Shows the output dialog for a recipe built elsewhere, such as the filter recipe, then runs
    /// it on the current file or saves it as a recipe.
    /// </summary>
    private async Task RunWithOutputDialogAsync(string title, string runText, string defaultName, Recipe recipe)
    {
        using var output = new OutputOnlyDialog(title, runText, SourceFolder, defaultName, recipe,
            "Saves the rows that match the filter into a new file. The original file is not changed.");
        if (output.ShowDialog(this) != DialogResult.OK) return;
        await FinishAsync(output.Result, output.SaveAsRecipe, title, [_model!.Source.Path], single: true);
    }

    /// <summary>
    /// Compare is not a recipe step, so the plan is checked here and its limits go into RunOptions
    /// directly. It runs as a job of kind "compare" with no recipe name.
    /// </summary>
    private async Task CompareAsync()
    {
        var plan = PlanPolicy.Current();
        // In a plan without Compare the dialog never opens. The limit prompt offers the License
        // tab instead.
        if (!plan.Compare) { ShowLimit(PlanPolicy.NeedsLicense("Compare")); return; }
        using var dlg = new CompareDialog(_model!.Source.Path, _model.Source.Header, SourceFolder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string oldFile = _model.Source.Path, newFile = dlg.OtherFile;
        var spec = dlg.Spec;
        // The comparison reads the files with the options the current file was opened with.
        spec.Open = _openOptions;
        var recipe = dlg.Result;
        // Output is xlsx only when the dialog's recipe asked for xlsx; any other format becomes
        // csv.
        spec.Format = recipe.Output.Format == "xlsx" ? "xlsx" : "csv";
        // An empty output folder means next to the current file.
        string folder = string.IsNullOrWhiteSpace(recipe.Output.Folder) ? SourceFolder : recipe.Output.Folder!;
        // Compare does not run through a recipe, so the edition limits are passed to it directly.
        await RunJobAsync("Compare", [oldFile, newFile], "compare", "", (progress, ct) =>
        {
            var r = CompareJob.Run(oldFile, newFile, spec, new RunOptions { Limits = plan.Limits, Ct = ct, Progress = progress, OutputFolder = folder, TempFolder = Paths.TempDir });
            return new JobOutcome(r.Summary(), r.Files, r.Warnings);
        });
    }

    // --- recipes -------------------------------------------------------------

    private async Task RunRecipeOnCurrentAsync()
    {
        // Recipes need a plan that allows them; otherwise the License tab is offered before any
        // dialog.
        if (!PlanPolicy.Current().Recipes) { ShowLimit(PlanPolicy.NeedsLicense("Recipes")); return; }
        Directory.CreateDirectory(Paths.RecipesDir);
        using var pick = new OpenFileDialog
        {
            Title = "Choose a recipe",
            Filter = "CsvForge recipes|*.json|All files|*.*",
            InitialDirectory = Paths.RecipesDir
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        var recipe = Recipe.Load(pick.FileName);
        // The recipe's file name without its extension is the fallback title when the recipe has
        // no name.
        await RunRecipeAsync(recipe, Path.GetFileNameWithoutExtension(pick.FileName), [_model!.Source.Path]);
    }

    private async Task RunRecipeAsync(Recipe recipe, string name, List<string> inputs)
    {
        // The plan is read once, before the job, and its limits travel with the run.
        var plan = PlanPolicy.Current();
        // This changes the recipe object passed in, for this run; nothing is saved back to the
        // recipe's file here.
        if (inputs.Count > 1 && !recipe.Input.Merge)
            recipe.Input.Merge = true;     // a merge recipe made for one file still runs on several when picked here
        // A recipe with a blank name runs under the name passed in, which is a dialog title or a
        // file name.
        string title = string.IsNullOrWhiteSpace(recipe.Name) ? name : recipe.Name;
        await RunJobAsync(title, inputs, "run", title, (progress, ct) =>
        {
            var r = RecipeRunner.Run(recipe, inputs, new RunOptions { Limits = plan.Limits, Ct = ct, Progress = progress, TempFolder = Paths.TempDir });
            return new JobOutcome(r.Summary(), r.Files, r.Warnings);
        });
    }

    /// <summary>
    /// Single-file jobs get their input settings from _openOptions through InputFor, replacing
    /// whatever the dialog put there.
    /// </summary>
    private async Task FinishAsync(Recipe recipe, bool saveAsRecipe, string title, List<string> inputs, bool single)
    {
        // A single-file job reads its input with the settings the file was opened with.
        if (single) recipe.Input = InputFor(_openOptions);
        // Saving as a recipe skips the run entirely.
        if (saveAsRecipe) { SaveRecipeFile(recipe, title); return; }
        await RunRecipeAsync(recipe, title, inputs);
    }

    /// <summary>
    /// Gated on the Recipes plan like the other recipe actions. The default file name is the title
    /// with invalid characters replaced, plus ".cfrecipe.json".
    /// </summary>
    private void SaveRecipeFile(Recipe recipe, string title)
    {
        if (!PlanPolicy.Current().Recipes) { ShowLimit(PlanPolicy.NeedsLicense("Recipes")); return; }
        Directory.CreateDirectory(Paths.RecipesDir);
        using var save = new SaveFileDialog
        {
            Title = "Save the recipe",
            Filter = "CsvForge recipes|*.json",
            InitialDirectory = Paths.RecipesDir,
            FileName = SafeFile(title) + ".cfrecipe.json",
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // The recipe's name comes from the chosen file name without its suffixes:
        // "daily.cfrecipe.json" gives "daily", and "daily.json" also gives "daily".
        recipe.Name = Path.GetFileName(save.FileName).Replace(".cfrecipe.json", "").Replace(".json", "");
        recipe.Output.Folder = "";             // tomorrow's file is elsewhere: never keep today's folder
        recipe.Save(save.FileName);
        SetStatus("Recipe saved: " + save.FileName);
        // The list is refreshed with the new file selected, which also loads its text into the
        // editor.
        RefreshRecipeList(save.FileName);
        MessageBox.Show(this,
            "The recipe is saved. Run it on tomorrow's file from the Recipes menu, the Recipes tab or the command line:\r\n\r\n" +
            "csvforge run \"" + save.FileName + "\" <file>",
            "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Each character that Windows forbids in file names becomes an underscore: "Sort: A/B" becomes
    /// "Sort_ A_B".
    /// </summary>
    private static string SafeFile(string s) => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>One guarded road for every job: busy flag, progress window, cancel, result with "Open the result".</summary>
    private async Task RunJobAsync(string title, IReadOnlyList<string> inputs, string kind, string recipeName,
        Func<IProgress<JobProgress>, CancellationToken, JobOutcome> work)
    {
        // The busy flag and disabled items are set before the progress window opens. This job uses
        // its own token source, which the progress window cancels, so Esc on the main form does
        // not stop it.
        _busy = true;
        UpdateEnabled();
        using var cts = new CancellationTokenSource();
        using var pf = new ProgressForm(title, cts);
        pf.Show(this);
        var progress = new Progress<JobProgress>(p => pf.Report(p));
        var sw = Stopwatch.StartNew();
        JobOutcome? outcome = null;
        string? failure = null;
        string? limit = null;
        // The status numbers match the command line's exit codes: 0 done, 1 done with warnings, 2
        // failed, 3 needs a license or trial, 4 stopped. The run log records the same scale.
        int status = 0;
        try
        {
            // The work runs on the thread pool. progress was created on the UI thread, so its
            // reports reach the progress window there.
            outcome = await Task.Run(() => work(progress, cts.Token));
            status = outcome.Warnings.Count > 0 ? 1 : 0;
        }
        catch (OperationCanceledException) { failure = "cancelled"; status = 4; }
        catch (EditionLimitException ex) { failure = ex.Message; limit = ex.Message; status = 3; }
        catch (Exception ex) when (ex is RecipeException or CsvFormatException or FileNotFoundException
            or DirectoryNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // These expected failures become a message shown after the window closes. Any other
            // exception is written to the run log, logged, and rethrown to SafeAsync.
            failure = ex.Message;
            status = 2;
        }
        catch (Exception ex) { RunLog.Write(Paths.RunLogFile, Program.Version, kind, recipeName, inputs, null, "unexpected error", 2, sw.Elapsed, null); Serilog.Log.Error(ex, "Job failed: {Title}", title); throw; }
        finally
        {
            // Runs on every path, including the rethrow, so the progress window closes and the
            // menu comes back even after an unexpected error.
            pf.Close();
            _busy = false;
            UpdateEnabled();
        }
        // One log entry per finished or failed job. The summary is followed by one "wrote:" line
        // per output file.
        RunLog.Write(Paths.RunLogFile, Program.Version, kind, recipeName, inputs, null, failure, status, sw.Elapsed,
            outcome is null ? null : outcome.Summary + string.Concat(outcome.Files.Select(f => "\r\n  wrote: " + f)));

        // A limit takes priority and offers the License tab. Cancellation only updates the status
        // line, and other failures get a message box.
        if (limit is not null) { SetStatus(limit); ShowLimit(limit); return; }
        if (failure == "cancelled") { SetStatus("Cancelled. Nothing was saved."); return; }
        if (failure is not null)
        {
            SetStatus(failure);
            MessageBox.Show(this, failure, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetStatus(outcome!.Summary);
        // The result window can open an output file. That goes through OpenAsync inside SafeAsync,
        // like a menu action.
        using var result = new ResultForm(title + " - done", outcome, path => _ = SafeAsync(() => OpenAsync(path, OpenOptions.Auto)));
        result.ShowDialog(this);
    }

    // --- the Recipes tab: a list, a text box, switches ------------------------

    private void BuildRecipesTab()
    {
        // Builds the Recipes tab: a list of recipe files on the left, a JSON editor on the right,
        // and buttons below each.
        _recipesTab = new TabPage("Recipes");
        _recipeNote.Text =
            "A recipe is a saved list of steps. Run it on today's file now and on tomorrow's file with " +
            "one click, or let Windows Task Scheduler run it (csvforge run). " +
            "A recipe holds only the steps, never your data. Steps: trim, filter, replace, select, " +
            "drop, rename, dedupe.";

        // Width 1000 is set first so the minimum pane sizes of 160 and 300 and the splitter at 240
        // fit before docking resizes the container.
        var split = new SplitContainer { Dock = DockStyle.Fill, Width = 1000 };
        split.Panel1MinSize = 160;
        split.Panel2MinSize = 300;
        split.SplitterDistance = 240;

        var leftBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        leftBar.Controls.Add(Btn("New", () =>
        {
            // New clears the path, so the next Save asks where to write.
            _recipePath = null;
            _recipeText.Text = RecipeTemplate.Replace("\n", "\r\n");
            _recipeList.ClearSelected();
            SetStatus("A new recipe: edit it, then Save.");
        }));
        leftBar.Controls.Add(Btn("Delete", DeleteRecipe));
        leftBar.Controls.Add(Btn("Open folder", () =>
        {
            // The folder is created first so Explorer has a folder to open even before any recipe
            // is saved.
            Directory.CreateDirectory(Paths.RecipesDir);
            Process.Start("explorer.exe", Paths.RecipesDir);
        }));
        split.Panel1.Controls.Add(_recipeList);
        split.Panel1.Controls.Add(leftBar);
        // Any change of selection loads that recipe's text into the editor.
        _recipeList.SelectedIndexChanged += (_, _) => LoadSelectedRecipe();

        var rightBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        rightBar.Controls.Add(Btn("Save", () => SaveRecipeText()));
        rightBar.Controls.Add(Btn("Check", CheckRecipeText));
        // Running from the editor goes through SafeAsync like the menu actions, so parse and file
        // errors are reported the same way.
        rightBar.Controls.Add(Btn("Run on a file...", () => _ = SafeAsync(RunRecipeTextAsync)));
        rightBar.Controls.Add(Btn("Task Scheduler command...", ShowSchedulerCommand));
        split.Panel2.Controls.Add(_recipeText);
        split.Panel2.Controls.Add(rightBar);

        _recipesTab.Controls.Add(split);
        _recipesTab.Controls.Add(_recipeNote);
        _tabs.TabPages.Add(_recipesTab);
        RefreshRecipeList(null);
        // Every switch to this tab rereads the folder and reselects the current recipe, which
        // reloads its text from disk.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            if (_tabs.SelectedTab == _recipesTab) RefreshRecipeList(_recipePath);
        };
    }

    /// <summary>
    /// Makes an auto-sized button of at least 80 by 28 that runs click when pressed.
    /// </summary>
    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(80, 28) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Rebuilds the list from the *.json files in the recipes folder, sorted without regard to
    /// case, and reselects the given path when it is found. Read errors are logged, and the list
    /// keeps whatever state it reached.
    /// </summary>
    private void RefreshRecipeList(string? select)
    {
        try
        {
            Directory.CreateDirectory(Paths.RecipesDir);
            var files = Directory.GetFiles(Paths.RecipesDir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            _recipeList.BeginUpdate();
            _recipeList.Items.Clear();
            foreach (string f in files) _recipeList.Items.Add(new RecipeItem(f));
            _recipeList.EndUpdate();
            // Setting SelectedIndex raises SelectedIndexChanged, so reselecting also loads the
            // file into the editor.
            if (select is not null)
                for (int i = 0; i < _recipeList.Items.Count; i++)
                    if (string.Equals(((RecipeItem)_recipeList.Items[i]!).Path, select, StringComparison.OrdinalIgnoreCase))
                        _recipeList.SelectedIndex = i;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Recipe list could not be read");
        }
    }

    /// <summary>Show one recipe's JSON in the text box.</summary>
    private void LoadSelectedRecipe()
    {
        if (_recipeList.SelectedItem is not RecipeItem item) return;
        try
        {
            string text = File.ReadAllText(item.Path);
            // Line endings are first made LF and then CRLF, so mixed files don't end up with
            // doubled CR: "a\r\nb\nc" becomes "a\r\nb\r\nc".
            _recipeText.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            _recipePath = item.Path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>True if it saved; false if the recipe JSON does not parse, or no file to save to was chosen.</summary>
    private bool SaveRecipeText()
    {
        // The text is parsed before saving, so invalid JSON is reported and nothing is written.
        if (!PlanPolicy.Current().Recipes) { ShowLimit(PlanPolicy.NeedsLicense("Recipes")); return false; }
        Recipe recipe;
        try { recipe = Recipe.Parse(_recipeText.Text); }
        catch (RecipeException ex)
        {
            MessageBox.Show(this, ex.Message, "Recipe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // With a known path the file is overwritten without a dialog. A new recipe asks for a name
        // based on its own name, or "recipe".
        string? path = _recipePath;
        if (path is null)
        {
            Directory.CreateDirectory(Paths.RecipesDir);
            using var save = new SaveFileDialog
            {
                Title = "Save the recipe",
                Filter = "CsvForge recipes|*.json",
                InitialDirectory = Paths.RecipesDir,
                FileName = SafeFile(string.IsNullOrWhiteSpace(recipe.Name) ? "recipe" : recipe.Name) + ".cfrecipe.json"
            };
            if (save.ShowDialog(this) != DialogResult.OK) return false;
            path = save.FileName;
        }
        // The parsed recipe is written, not the raw text, and the editor is then reloaded from the
        // file so it shows the form actually saved.
        recipe.Save(path);
        _recipePath = path;
        _recipeText.Text = File.ReadAllText(path).Replace("\r\n", "\n").Replace("\n", "\r\n");
        RefreshRecipeList(path);
        SetStatus("Recipe saved.");
        return true;
    }

    /// <summary>
    /// Parses the editor text and reports the step count. With a file open it also compiles the
    /// steps against that file's header and shows the resulting columns and any warnings.
    /// </summary>
    private void CheckRecipeText()
    {
        try
        {
            var recipe = Recipe.Parse(_recipeText.Text);
            if (_model is null)
            {
                MessageBox.Show(this, $"The recipe is valid: {recipe.Steps.Count} step(s). Open a file to also check the column names against it.",
                    "Recipe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var pipe = PipelineCompiler.Compile(recipe.Steps, _model.Source.Header);
            // Up to 25 output column names are listed, with ", ..." added when there are more.
            MessageBox.Show(this, $"The recipe is valid for \"{Path.GetFileName(_model.Source.Path)}\".\r\n\r\n" +
                $"Result columns ({pipe.OutputHeader.Length}): {string.Join(", ", pipe.OutputHeader.Take(25))}{(pipe.OutputHeader.Length > 25 ? ", ..." : "")}" +
                (pipe.Warnings.Count > 0 ? "\r\n\r\n" + string.Join("\r\n", pipe.Warnings) : ""),
                "Recipe", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (RecipeException ex)
        {
            MessageBox.Show(this, ex.Message, "Recipe", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>Run the recipe in the text box on files the user picks.</summary>
    private async Task RunRecipeTextAsync()
    {
        // Gated and parsed like Save, but the recipe runs on files the user picks, without being
        // saved.
        if (!PlanPolicy.Current().Recipes) { ShowLimit(PlanPolicy.NeedsLicense("Recipes")); return; }
        Recipe recipe;
        try { recipe = Recipe.Parse(_recipeText.Text); }
        catch (RecipeException ex)
        {
            MessageBox.Show(this, ex.Message, "Recipe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Several files can be picked only when the recipe merges its inputs.
        using var pick = new OpenFileDialog
        {
            Title = recipe.Input.Merge ? "Choose the files to merge and clean" : "Choose the file to run the recipe on",
            Multiselect = recipe.Input.Merge,
            InitialDirectory = _lastFolder,
            Filter = "CSV, TSV, text and Excel files|*.csv;*.tsv;*.txt;*.tab;*.xlsx;*.xlsm|All files|*.*"
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        await RunRecipeAsync(recipe, string.IsNullOrWhiteSpace(recipe.Name) ? "Recipe" : recipe.Name, pick.FileNames.ToList());
    }

    private void DeleteRecipe()
    {
        // Does nothing for an unsaved recipe or one whose file is already gone. Only the recipe
        // file is deleted, after a Yes.
        if (_recipePath is null || !File.Exists(_recipePath)) return;
        if (MessageBox.Show(this, "Delete the recipe \"" + Path.GetFileNameWithoutExtension(_recipePath) + "\"? Your data files are not affected.",
            "Delete recipe", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { File.Delete(_recipePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message);
            return;
        }
        _recipePath = null;
        _recipeText.Clear();
        RefreshRecipeList(null);
    }

    /// <summary>The command to make Windows run the named recipe every day: a paste box with Copy, and csvforge.exe's real path.</summary>
    private void ShowSchedulerCommand()
    {
        // Without a saved recipe, a placeholder path is put into the command.
        string recipePath = _recipePath ?? @"C:\path\to\recipe.json";
        // The command-line tool is expected in a "cli" folder under the application's base
        // directory.
        string cli = Path.Combine(AppContext.BaseDirectory, "cli", "csvforge.exe");
        // The task name is the recipe file name without ".json" and ".cfrecipe":
        // "daily.cfrecipe.json" gives "CsvForge - daily". Inner quotes are written as \" so the
        // whole /TR value stays one argument.
        string text =
            "Run this recipe every day at 6:00 on a file, with Windows Task Scheduler. " +
            "Copy the line below into a Command Prompt or PowerShell window, after replacing the file name:\r\n\r\n" +
            $"schtasks /Create /TN \"CsvForge - {Path.GetFileNameWithoutExtension(recipePath).Replace(".cfrecipe", "")}\" " +
            $"/SC DAILY /ST 06:00 /TR \"\\\"{cli}\\\" run \\\"{recipePath}\\\" \\\"C:\\path\\to\\todays-file.csv\\\" --quiet\"\r\n\r\n" +
            "The result is a new file next to the input file. Every run is added to the run log:\r\n" +
            Paths.RunLogFile +
            "\r\n\r\nExit codes: 0 = done, 1 = done with warnings, 2 = failed, 3 = needs a license or the trial, " +
            "4 = bad arguments or stopped. Task Scheduler shows the exit code as the \"Last Run Result\".";
        // A small fixed dialog built in code, holding the command text and Copy and Close buttons.
        using var dlg = new Form
        {
            Text = "Task Scheduler command",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(780, 380),
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = text,
            ScrollBars = ScrollBars.Vertical, TabStop = false
        };
        var copy = Btn("Copy", () => { try { Clipboard.SetText(text); } catch (ExternalException) { } });
        // Close carries DialogResult.OK and is also the CancelButton, so Esc closes the dialog
        // too.
        var close = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(80, 28), DialogResult = DialogResult.OK };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // With right-to-left flow, Close, added first, ends up at the right edge and Copy sits to
        // its left.
        bar.Controls.AddRange(new Control[] { close, copy });
        dlg.Controls.Add(box);
        dlg.Controls.Add(bar);
        dlg.CancelButton = close;
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// One list entry per recipe file. The ListBox shows ToString, and selection code reads Path.
    /// </summary>
    private sealed class RecipeItem
    {
        public RecipeItem(string path) { Path = path; }
        public string Path { get; }
        /// <summary>
        /// System.IO.Path is written in full because the Path property hides the class name here.
        /// "weekly.cfrecipe.json" is shown as "weekly".
        /// </summary>
        public override string ToString() => System.IO.Path.GetFileName(Path).Replace(".cfrecipe.json", "").Replace(".json", "");
    }

    // --- License tab (SOLMEVIO.Tools.LicensingUI hosts it) ----------------------------

    private void BuildLicenseTab()
    {
        _licenseTab = new TabPage("License");
        // The panel works on AppLicense.Core through an adapter. The options supply the
        // per-machine note and the data disclosure shown on the tab.
        _licensePanel = new LicensePanel(new SOLMEVIO.Tools.LicensingUI.AppLicenseCoreAdapter(
            AppLicense.Core,
            new SOLMEVIO.Tools.LicensingUI.LicenseScreenOptions
            {
                MachineNote = "One purchase includes two keys, for two of your PCs. A key is bound to the first " +
                              "computer that activates it. Starting the free trial needs your email address (one " +
                              "trial per email).",
                Disclosure = "CsvForge reads and writes your files only on this PC; they are never uploaded. It sends " +
                             "only: license check data (license key, email, a hashed machine id, product name and version), " +
                             "the version number for the update check, and, when CsvForge itself fails, the error text " +
                             "(with e-mail addresses and your Windows user name masked) to SOLMEVIO for support.\r\n\r\n" +
                             "An error text can contain the name of the file CsvForge was working on, never its contents. " +
                             "Error reports to SOLMEVIO are always on and cannot be switched off; the update check can be " +
                             "turned off in the settings (\"Show update messages\")."
            }))
        {
            Dock = DockStyle.Fill
        };
        // A key entered or a trial started in the panel refreshes the banner, status line and
        // About link at once.
        _licensePanel.LicenseChanged += (_, _) => RefreshEdition();
        _licenseTab.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(_licenseTab);
    }

    // --- About tab -----------------------------------------------------------

    private void BuildAboutTab()
    {
        _aboutTab = new TabPage("About");
        // A read-only, borderless text box that holds the version, description, data note and run
        // log path.
        var info = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            TabStop = false,
            Text = "CsvForge " + Program.Version + "\r\n\r\n" +
                   "CsvForge opens, searches, filters, splits, merges, de-duplicates and compares CSV, TSV and text files " +
                   "with millions of rows (far past Excel's limit of 1,048,576), and saves your steps as recipes you can " +
                   "re-run on tomorrow's file. It never changes the original file: every result is a new file.\r\n\r\n" +
                   "CsvForge reads and writes your files only on this PC; they are never uploaded. It sends only: license " +
                   "check data (license key, email, a hashed machine id, product name and version), the version number for " +
                   "the update check, and, when CsvForge itself fails, the error text (with e-mail addresses and your " +
                   "Windows user name masked) to SOLMEVIO for support.\r\n\r\n" +
                   "An error text can contain the name of the file CsvForge was working on, never its contents. Error " +
                   "reports to SOLMEVIO are always on and cannot be switched off; the update check can be turned off in the " +
                   "settings (\"Show update messages\").\r\n\r\n" +
                   "Privacy: https://www.torvovio.com/privacy\r\n" +
                   "Support: https://galrorex.com/d/solmevio\r\n" +
                   "Command line and Task Scheduler: csvforge help\r\n" +
                   "Run log: " + Paths.RunLogFile +
                   "\r\n\r\n(c) Example Software, LLC"
        };
        // The box starts checked unless update messages were turned off. Each change is stored
        // through the update model.
        var messages = new CheckBox
        {
            Text = "Show update messages",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Checked = !_updateModel.MessagesOff,
            Padding = new Padding(8)
        };
        messages.CheckedChanged += (_, _) => _updateModel.SetMessages(messages.Checked);
        _coffee = new LinkLabel
        {
            Text = "Free to use. If this saves you time, you can buy us a coffee.",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(8, 6, 8, 6)
        };
        // The link covers only the words "buy us a coffee", located by IndexOf in the label's own
        // text, so the rest of the sentence is plain text.
        _coffee.Links.Add(_coffee.Text.IndexOf("buy us a coffee", StringComparison.Ordinal), "buy us a coffee".Length,
            "https://www.buymeacoffee.com/teltefen");
        _coffee.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
        _aboutTab.Controls.Add(info);
        _aboutTab.Controls.Add(_coffee);
        _aboutTab.Controls.Add(messages);
        _tabs.TabPages.Add(_aboutTab);
    }

    /// <summary>
    /// The About tab's link is shown only in the free edition.
    /// </summary>
    private void RefreshAboutCoffee()
    {
        if (_coffee is not null) _coffee.Visible = !Paid;
    }

    /// <summary>
    /// Started on Load without user interface. After a due check the banner and the License panel
    /// are refreshed, and any failure is only logged.
    /// </summary>
    private async Task RevalidateAsync()
    {
        try
        {
            await AppLicense.RevalidateIfDueAsync();
            RefreshEdition();
            _licensePanel?.RefreshState();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "License revalidation failed");
        }
    }

    // --- update notices -------------------------------------------------------

    private async Task CheckForUpdateAsync()
    {
        // The notices for the check's result are shown in the strip under the menu. Errors reach
        // SafeAsync, which was called with ui false.
        var result = await _updateModel.CheckAsync();
        ShowNotices(_updateModel.NoticesFor(result));
    }

    /// <summary>
    /// Rebuilds the notice strip from scratch: one row per notice with its linked text and its
    /// buttons. The strip is visible only while it holds rows.
    /// </summary>
    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        _updates.Controls.Clear();
        foreach (var n in notices)
        {
            // Rows and their text are limited to the window width minus a margin, but never
            // narrower than 300, so long notices wrap.
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0)
            };
            var text = new LinkLabel { Text = n.Text, AutoSize = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0) };
            text.Links.Clear();
            // The default link over the whole text is removed, and only the ranges found by
            // LinksIn become clickable.
            foreach (var (start, length, url) in UpdateNoticeModel.LinksIn(n.Text)) text.Links.Add(start, length, url);
            text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(text);

            // Each button runs its action, then removes its own row and hides the strip when no
            // rows remain.
            void AddButton(string label, Action a)
            {
                var b = new Button { Text = label, AutoSize = true };
                b.Click += (_, _) =>
                {
                    a();
                    // Disposing the row takes it out of _updates, so the count checked next no
                    // longer includes it.
                    row.Dispose();
                    _updates.Visible = _updates.Controls.Count > 0;
                };
                row.Controls.Add(b);
            }

            // A new-version notice offers release notes (when a URL exists), skipping that
            // version, or turning all update messages off.
            if (n.Kind == UpdateNoticeKind.NewVersion)
            {
                if (n.ReleaseNotesUrl is not null) AddButton("Release notes", () => OpenUrl(n.ReleaseNotesUrl));
                AddButton("Skip this version", () => _updateModel.SkipVersion(n));
                AddButton("Don't show update messages", () => _updateModel.SetMessages(false));
            }
            else
            {
                // The add button is disabled during its call. It removes the row when the call
                // succeeds and is enabled again when it fails, and the returned message goes to
                // the status line either way.
                if (n.OfferAddToRatchet)
                {
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        var (ok, message) = await _updateModel.AddToRatchetAsync();
                        SetStatus(message);
                        if (ok) row.Dispose();
                        else add.Enabled = true;
                    };
                    row.Controls.Add(add);
                }
                AddButton("Remind me later", () => _updateModel.ReminderShown());
                AddButton("Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);
        }
        // With no notices the strip stays hidden.
        _updates.Visible = _updates.Controls.Count > 0;
    }
}
