/*
 * Tests the desktop dialogs by filling in their controls, pressing their buttons and checking the
 * files or grid state that result. A dialog's recipe is run through RecipeRunner with the free
 * plan's limits, or through CompareJob for a comparison. MainForm's jobs are reached by reflection
 * and awaited while the message loop is pumped. xUnit builds a new instance for each test, so each
 * test gets its own temp folder. The constructor must run before any dialog, because it points
 * Paths at that folder.
 */
using System.Reflection;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;
using CsvForge.Engine.Xlsx;

namespace CsvForge.UI.Tests;

/// <summary>
/// Each desktop job: its dialog is filled in through its own controls, its run button is pressed,
/// and the recipe it gives is run the way MainForm runs it.
/// </summary>
public sealed class DialogTests : IDisposable
{
    /// <summary>
    /// Matches the header of people.csv; dialogs that list columns are built from it.
    /// </summary>
    private static readonly string[] Header = ["Id", "Name", "City", "Amount"];
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so instances running at the same time
    /// never share a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "csvforge-ui-" + Guid.NewGuid().ToString("N"));
    private readonly string _people;

    public DialogTests()
    {
        // The folder must exist before Write puts the sample files in it.
        Directory.CreateDirectory(_dir);
        // Every path of Paths (settings, logs, recipes, temp) then lies in this test's own folder.
        Environment.SetEnvironmentVariable(Paths.DataEnvironmentVariable, Path.Combine(_dir, "data"));
        // Row 3, "ann ", differs from row 1 only in case and a trailing space; the dedupe, find
        // and filter tests depend on that.
        _people = Write("people.csv", "Id,Name,City,Amount\r\n1,Ann,Oslo,10\r\n2,Bob,Rome,5\r\n3,ann ,Oslo,7\r\n4,Cid,Rome,20\r\n");
    }

    /// <summary>
    /// The recursive delete also removes every output and the data folder created under the test
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Walks depth first, each control before its children, so First on the result picks the
    /// earliest match in Controls order.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// First throws if no control matches; with no text it returns the first control of the type.
    /// </summary>
    private static T Find<T>(Control root, string? text = null) where T : Control => All(root).OfType<T>().First(c => text == null || c.Text == text);

    /// <summary>The control of a row that OpDialog.AddRow made: its label and the control share one panel.</summary>
    private static T Beside<T>(Control root, string label) where T : Control => All(Find<Label>(root, label).Parent!).OfType<T>().First();

    /// <summary>A button is clicked only on a shown form, as a user would click it.</summary>
    private static void Press(Form dlg, string button)
    {
        dlg.Show();
        Find<Button>(dlg, button).PerformClick();
    }

    /// <summary>
    /// Presses the run button and runs the result as MainForm's FinishAsync and RunRecipeAsync do. A file
    /// opened with the automatic settings gives the recipe the default input MainForm's InputFor makes.
    /// </summary>
    private static RunResult Run(OpDialog dlg, params string[] inputs)
    {
        dlg.Show();
        dlg.AcceptButton!.PerformClick();
        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        // The dialog's run button has already validated the settings, so Result is complete here;
        // temp files go under the test folder through Paths.
        return RecipeRunner.Run(dlg.Result, inputs, new RunOptions { Limits = Plan.Free.Limits, TempFolder = Paths.TempDir });
    }

    /// <summary>
    /// ReadAllLines drops the line endings, so these assertions hold for CRLF and LF output alike.
    /// </summary>
    private static string[] Lines(string file) => File.ReadAllLines(file);

    // MainForm's own jobs have no public door, so the tests reach its members by name.
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// A renamed field makes GetField return null and the null-forgiving access then throws, so the
    /// test fails rather than passing silently.
    /// </summary>
    private static T Field<T>(MainForm main, string name) => (T)typeof(MainForm).GetField(name, Private)!.GetValue(main)!;

    private static Task Call(MainForm main, string method, params object[] args) => (Task)typeof(MainForm).GetMethod(method, Private)!.Invoke(main, args)!;

    /// <summary>Waits for one of MainForm's jobs, handling the window's messages as its message loop would.</summary>
    private static void Wait(Task task)
    {
        while (!task.IsCompleted) Application.DoEvents();
        // GetResult rethrows the task's own exception rather than an AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>Opens a file the way File > Open does, then waits for the row count OpenAsync starts.</summary>
    private static GridModel Open(MainForm main, string path)
    {
        Wait(Call(main, "OpenAsync", path, OpenOptions.Auto));
        // The row count runs on in the background after OpenAsync finishes, so RowCount is only
        // final once _indexTask completes.
        Wait(Field<Task>(main, "_indexTask"));
        return Field<GridModel>(main, "_model");
    }

    /// <summary>Fills one condition row of the filter dialog.</summary>
    private static void Condition(FilterDialog dlg, int row, string column, string op, string value, int type = 0)
    {
        // Subclasses of Panel such as TableLayoutPanel and FlowLayoutPanel are skipped by the
        // exact type check, so only condition rows are counted, in the order All walks them.
        Panel panel = All(dlg).OfType<Panel>().Where(p => p.GetType() == typeof(Panel)).ElementAt(row);
        // The boxes come in order: column, operator, then the type box that the type argument
        // indexes.
        ComboBox[] boxes = panel.Controls.OfType<ComboBox>().ToArray();
        boxes[0].SelectedItem = column;
        boxes[1].SelectedItem = op;
        boxes[2].SelectedIndex = type;
        // Single throws unless the row holds exactly one text box.
        panel.Controls.OfType<TextBox>().Single().Text = value;
    }

    [Fact]
    public void Split_by_a_column_makes_one_file_per_value()
    {
        using var dlg = new SplitDialog(Header, _dir, "");
        Find<RadioButton>(dlg, "One file for each value of").Checked = true;
        Find<ComboBox>(dlg).SelectedItem = "City";
        RunResult r = Run(dlg, _people);
        // Each file is named from the input's base name and one value of City.
        Assert.Equal(["people_Oslo.csv", "people_Rome.csv"], r.Files.Select(Path.GetFileName).OrderBy(f => f));
        // Rows keep their input order, and "ann " goes with Oslo because only the split column
        // decides the file.
        Assert.Equal(["Id,Name,City,Amount", "1,Ann,Oslo,10", "3,ann ,Oslo,7"], Lines(r.Files.First(f => f.EndsWith("Oslo.csv"))));
    }

    [Fact]
    public void Merge_matches_columns_by_name_and_names_each_row_s_file()
    {
        // Its columns come in a different order, plus one that people.csv lacks.
        string more = Write("more.csv", "Name,Id,Extra\r\nDan,5,x\r\n");
        using var dlg = new MergeDialog(_people, _dir);
        // The Add button asks for the files in a file picker, which a test cannot answer; the list behind it is Files.
        dlg.Files.Add(more);
        Find<CheckBox>(dlg, "Add a column with the name of the file each row came from").Checked = true;
        // The inputs are passed in list order, people.csv first, which decides the output name.
        RunResult r = Run(dlg, [.. dlg.Files]);
        string[] lines = Lines(r.Files[0]);
        Assert.Equal("people_merged.csv", Path.GetFileName(r.Files[0]));
        Assert.Equal("Id,Name,City,Amount,Extra,_source_file", lines[0]);
        // Index 5 follows the header and four people rows; City and Amount are empty because
        // more.csv lacks them.
        Assert.Equal("5,Dan,,,x,more.csv", lines[5]);
    }

    [Fact]
    public void Dedupe_on_a_key_column_ignoring_case_and_spaces_saves_the_removed_rows()
    {
        using var dlg = new DedupeDialog(Header, _dir);
        // Item 1 is Name, the only key column ticked.
        Find<CheckedListBox>(dlg).SetItemChecked(1, true);
        Find<CheckBox>(dlg, "Ignore spaces around the values").Checked = true;
        Find<CheckBox>(dlg, "Ignore upper and lower case").Checked = true;
        Find<CheckBox>(dlg, "Also save the removed rows in a separate file (\"..._duplicates\")").Checked = true;
        RunResult r = Run(dlg, _people);
        // "ann " trimmed and lowercased equals "Ann", so row 3 is removed and the first occurrence
        // is kept.
        Assert.Equal(1, r.DuplicatesRemoved);
        Assert.Equal(["Id,Name,City,Amount", "1,Ann,Oslo,10", "2,Bob,Rome,5", "4,Cid,Rome,20"], Lines(r.Files.Single(f => f.EndsWith("_deduped.csv"))));
        Assert.Equal(["Id,Name,City,Amount", "3,ann ,Oslo,7"], Lines(r.Files.Single(f => f.EndsWith("_duplicates.csv"))));
    }

    [Fact]
    public void Columns_are_left_out_and_renamed()
    {
        using var dlg = new ColumnsDialog(Header, _dir);
        ListView list = Find<ListView>(dlg);
        // Unticking item 2 drops City; editing item 1's text renames Name to Who.
        list.Items[2].Checked = false;
        list.Items[1].Text = "Who";
        RunResult r = Run(dlg, _people);
        Assert.Equal(["Id,Who,Amount", "1,Ann,10"], Lines(r.Files[0]).Take(2));
    }

    [Fact]
    public void Replace_changes_the_text_in_one_column()
    {
        using var dlg = new ReplaceDialog(Header, _dir);
        Beside<TextBox>(dlg, "Find").Text = "Oslo";
        Beside<TextBox>(dlg, "Replace with").Text = "Bergen";
        Beside<ComboBox>(dlg, "In").SelectedItem = "City";
        RunResult r = Run(dlg, _people);
        Assert.Equal("1,Ann,Bergen,10", Lines(r.Files[0])[1]);
    }

    [Fact]
    public void Sort_orders_the_rows_by_number_largest_first()
    {
        using var dlg = new SortDialog(Header, _dir, null);
        // The "Sort by" row holds three boxes: column, direction and how the values compare.
        ComboBox[] key = All(Find<Label>(dlg, "Sort by").Parent!).OfType<ComboBox>().ToArray();
        key[0].SelectedItem = "Amount";
        key[1].SelectedIndex = 1;
        key[2].SelectedItem = "Numbers";
        RunResult r = Run(dlg, _people);
        // Amounts 20, 10, 7 and 5 give ids 4, 1, 3 and 2; compared as text, "5" would come before
        // "20".
        Assert.Equal(["4", "1", "3", "2"], Lines(r.Files[0]).Skip(1).Select(l => l.Split(',')[0]));
    }

    [Fact]
    public void Tidy_makes_the_ticked_numbers_plain()
    {
        // The quoted price holds a currency sign and a thousands separator.
        string prices = Write("prices.csv", "Id,Price\r\n1,\"$1,200.50\"\r\n2,30\r\n");
        ColumnTypeInfo[] guess;
        using (CsvSource source = CsvSource.Open(prices))
        {
            // The dialog lists the columns with the types detected in the file.
            guess = TypeDetector.Detect(source, 100_000);
        }
        using var dlg = new TidyDialog(guess, _dir);
        Find<ListView>(dlg).Items[1].Checked = true;
        RunResult r = Run(dlg, prices);
        // "$1,200.50" loses its sign and separator but keeps its decimals; the untouched Id column
        // stays as it was.
        Assert.Equal(["Id,Price", "1,1200.50", "2,30"], Lines(r.Files[0]));
    }

    [Fact]
    public void Check_moves_the_rows_that_break_a_rule_to_their_own_file()
    {
        string amounts = Write("amounts.csv", "Id,Amount\r\n1,10\r\n2,abc\r\n");
        using var dlg = new CheckDialog(["Id", "Amount"], null, _dir);
        ((ComboBox)Find<TableLayoutPanel>(dlg).GetControlFromPosition(1, 1)).SelectedItem = "Whole number";
        Find<RadioButton>(dlg, "Move rows with problems to a separate file (\"..._invalid\"), with the row number and the reason").Checked = true;
        RunResult r = Run(dlg, amounts);
        Assert.Equal(1, r.RowsRejected);
        Assert.Equal(["Id,Amount", "1,10"], Lines(r.Files.Single(f => f.EndsWith("_checked.csv"))));
        // The rejected row keeps its fields, and the row number and reason follow them, so only
        // the start is compared.
        Assert.StartsWith("2,abc,", Lines(r.Files.Single(f => f.EndsWith("_invalid.csv")))[1]);
    }

    [Fact]
    public void Convert_writes_the_chosen_format_name_folder_and_line_ending()
    {
        using var dlg = new ConvertDialog(_dir);
        // The out folder does not exist beforehand; the asserted path shows the run writes the
        // file there.
        Beside<TextBox>(dlg, "Folder").Text = Path.Combine(_dir, "out");
        Beside<TextBox>(dlg, "File name").Text = "copy";
        Beside<ComboBox>(dlg, "Format").SelectedItem = "tsv";
        Beside<ComboBox>(dlg, "Line ending").SelectedItem = "Linux and Mac (LF)";
        RunResult r = Run(dlg, _people);
        Assert.Equal(Path.Combine(_dir, "out", "copy.tsv"), r.Files[0]);
        // A tab separates the fields and a bare LF ends each line.
        Assert.StartsWith("Id\tName\tCity\tAmount\n1\tAnn\tOslo\t10\n", File.ReadAllText(r.Files[0]));
    }

    [Fact]
    public void The_filtered_rows_are_saved_to_a_file()
    {
        using var filter = new FilterDialog(Header, allowBrowseOnly: true);
        filter.Show();
        // The dialog opens with one empty condition row, which is row 0.
        Condition(filter, 0, "City", "is equal to", "Oslo");
        Press(filter, "Save them to a file...");
        Assert.Equal(DialogResult.OK, filter.DialogResult);
        // MainForm's FilterAsync makes this recipe and asks for the new file with OutputOnlyDialog.
        var recipe = new Recipe { Steps = { new RecipeStep { Op = "filter", Match = filter.Any ? "any" : "all", Where = filter.Conditions } } };
        // The "{input}_filtered" name becomes people_filtered.csv for people.csv in _dir.
        using var dlg = new OutputOnlyDialog("Save the matching rows", "Save", _dir, "{input}_filtered", recipe, "");
        RunResult r = Run(dlg, _people);
        Assert.Equal(["Id,Name,City,Amount", "1,Ann,Oslo,10", "3,ann ,Oslo,7"], Lines(Path.Combine(_dir, "people_filtered.csv")));
        Assert.Equal(2, r.RowsWritten);
    }

    [Fact]
    public void The_filter_shows_the_rows_meeting_any_condition_in_the_window()
    {
        using var filter = new FilterDialog(Header, allowBrowseOnly: true);
        // This adds the second condition row that row index 1 below needs.
        Press(filter, "Add a condition");
        Condition(filter, 0, "City", "is equal to", "Rome");
        Condition(filter, 1, "Amount", "is greater than", "9", type: 1);
        // The first combo box in the dialog is the any/all choice; index 1 joins the conditions
        // with OR, as the description shows.
        Find<ComboBox>(filter).SelectedIndex = 1;
        Press(filter, "Show the matching rows here");
        // Yes marks "show here", which keeps it apart from OK for saving to a file.
        Assert.Equal(DialogResult.Yes, filter.DialogResult);
        Assert.Equal("City is equal to \"Rome\" OR Amount is greater than \"9\"", filter.Description);

        // The scan MainForm runs for the open file; it has no public door, so the test reaches its members by name.
        using var main = new MainForm();
        using var model = new GridModel(CsvSource.Open(_people));
        // The model is set directly rather than opened, so no row count task runs.
        typeof(MainForm).GetField("_model", Private)!.SetValue(main, model);
        typeof(MainForm).GetMethod("StartFilterScan", Private)!.Invoke(main, [filter.Conditions, filter.Any, filter.Description]);
        FieldInfo scanning = typeof(MainForm).GetField("_filterScanning", Private)!;
        // Polls every 20 ms for up to about 10 seconds until _filterScanning drops to 0.
        for (int i = 0; i < 500 && (int)scanning.GetValue(main)! != 0; i++) Thread.Sleep(20);
        Assert.Equal(3, model.RowCount);
        // The Rome rows are 2 and 4, and the amounts above 9 are in rows 1 and 4, which leaves
        // Ann, Bob and Cid; "ann " with 7 in Oslo is left out.
        Assert.Equal(["Ann", "Bob", "Cid"], Enumerable.Range(0, 3).Select(i => model.GetRow(i)![1]));
    }

    [Fact]
    public void Opening_a_file_shows_its_rows_and_a_workbook_s_sheet()
    {
        string book = Path.Combine(_dir, "staff.xlsx");
        // A one-row workbook is written with the library's own writer so the open path can read it
        // back.
        using (FileStream fs = File.Create(book))
        using (XlsxWriter writer = new(fs, ["Id", "Name"]))
        {
            RowBuffer row = new();
            row.AddField("7");
            row.AddField("Eve");
            writer.WriteRow(row);
            // Close finishes the workbook before the stream is disposed.
            writer.Close();
        }
        using var main = new MainForm();

        GridModel csv = Open(main, _people);
        // The header is not counted, so four data rows give 4.
        Assert.Equal(4, csv.RowCount);
        Assert.Equal(["4", "Cid", "Rome", "20"], csv.GetRow(3));

        // Opening the next file disposes the model of the one before.
        using GridModel xlsx = Open(main, book);
        Assert.Equal(["Id", "Name"], xlsx.Columns);
        Assert.Equal(["7", "Eve"], xlsx.GetRow(0));
        // For a workbook, the info label names the sheet that was read.
        Assert.Contains("Excel sheet \"Sheet1\"", Field<Label>(main, "_fileInfo").Text);
    }

    [Fact]
    public void Find_selects_the_row_holding_the_text_in_any_case_and_find_next_moves_on()
    {
        using var main = new MainForm();
        using GridModel model = Open(main, _people);
        VirtualGrid grid = Field<VirtualGrid>(main, "_grid");

        // false starts the search at the top; "ANN" matches "Ann" in row 0 regardless of case.
        Wait(Call(main, "FindAsync", "ANN", false));
        Assert.Equal(0, grid.SelectedRow);
        // Find next (F3) searches again for the last text, from the row after the selection.
        Wait(Call(main, "FindAsync", Field<string>(main, "_lastFind"), true));
        // Searching from row 1 on finds "ann " in row 2.
        Assert.Equal(2, grid.SelectedRow);
    }

    [Fact]
    public void Compare_lists_the_added_removed_and_changed_rows()
    {
        string newer = Write("people_new.csv", "Id,Name,City,Amount\r\n1,Ann,Oslo,10\r\n2,Bob,Paris,5\r\n4,Cid,Rome,20\r\n5,Dan,Rome,1\r\n");
        using var dlg = new CompareDialog(_people, Header, _dir);
        // The only text box holds the path of the other file.
        Find<TextBox>(dlg).Text = newer;
        // Item 0, Id, is ticked as the key that pairs the rows.
        Find<CheckedListBox>(dlg).SetItemChecked(0, true);
        Press(dlg, "Compare");
        Assert.Equal(DialogResult.OK, dlg.DialogResult);

        // What MainForm's CompareAsync runs once its plan check has passed, for a file opened with
        // the automatic settings.
        CompareSpec spec = dlg.Spec;
        spec.Open = OpenOptions.Auto;
        spec.Format = dlg.Result.Output.Format == "xlsx" ? "xlsx" : "csv";
        // The Trial plan's limits are used here rather than the free plan's.
        CompareResult r = CompareJob.Run(_people, dlg.OtherFile, spec,
            new RunOptions { Limits = Plan.Everything("Trial").Limits, OutputFolder = dlg.Result.Output.Folder, TempFolder = Paths.TempDir });

        Assert.Equal(Path.Combine(_dir, "people_vs_people_new_diff.csv"), r.Files[0]);
        string[] diff = Lines(r.Files[0]);
        Assert.Equal("_change,_changed_columns,_old_values,Id,Name,City,Amount", diff[0]);
        // Bob's City changed from Rome to Paris, row 3 is gone and Dan is new; the rows are sorted
        // because their order is not fixed.
        Assert.Equal(["added,,,5,Dan,Rome,1", "changed,City,City: Rome,2,Bob,Paris,5", "removed,,,3,ann ,Oslo,7"], diff.Skip(1).OrderBy(l => l));
    }

    [Fact]
    public void The_grid_model_gives_a_ragged_row_s_extra_field_a_column()
    {
        using var model = new GridModel(CsvSource.Open(Write("ragged.csv", "A,B\r\n1,2\r\n3,4,5\r\n")));
        // The third field in the second row gets the generated name "Column 3".
        Assert.Equal(["A", "B", "Column 3"], model.Columns);
        Assert.Equal(2, model.RowCount);
        Assert.Equal(["3", "4", "5"], model.GetRow(1));
    }

    [Fact]
    public void Open_options_are_read_from_the_boxes_when_the_dialog_closes()
    {
        using var dlg = new OpenOptionsDialog(OpenOptions.Auto, Write("plain.txt", "1;2\r\n3;4\r\n"));
        ComboBox[] boxes = All(dlg).OfType<ComboBox>().ToArray();
        // Box 0 holds the delimiter and box 2 says whether the first line is a header.
        boxes[0].SelectedItem = "Semicolon ;";
        boxes[2].SelectedItem = "Data";
        Press(dlg, "Open");
        // The options are read when the dialog closes, so Close must come before Options is
        // checked.
        dlg.Close();
        // Choosing "Data" makes the first line a row, which gives HasHeader false.
        Assert.Equal(new OpenOptions { Delimiter = (byte)';', HasHeader = false }, dlg.Options);
    }

    [Fact]
    public void A_problem_is_shown_in_the_dialog_which_stays_open()
    {
        using var dlg = new SortDialog(Header, _dir, null);
        dlg.Show();
        dlg.AcceptButton!.PerformClick();
        // With no sort column chosen, validation leaves DialogResult at None, so the dialog stays
        // open and shows its message.
        Assert.Equal(DialogResult.None, dlg.DialogResult);
        Assert.True(dlg.Visible);
        Assert.Contains(All(dlg).OfType<Label>(), l => l.Text == "Choose the column to sort by.");
    }
}
