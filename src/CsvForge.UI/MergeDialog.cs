/*
 * Keeps the public Files list and the list box in step, with the same paths at the same indexes,
 * so a caller can read the chosen files and their order from Files. BuildRecipe puts no paths into
 * the recipe, only the merge flag, the column matching and the source column choice. With fewer
 * than two files it throws InputProblem, which the base dialog shows in place while staying open.
 */
using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Stacking several files into one: the files in order, how their columns are matched, and an optional source column.</summary>
internal sealed class MergeDialog : OpDialog
{
    /// <summary>The files to merge in the order shown, the open file first.</summary>
    public List<string> Files { get; } = [];

    private readonly ListBox _list = new() { Width = 600, Height = 150, HorizontalScrollbar = true, IntegralHeight = false };
    private readonly ComboBox _headers = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460 };
    private readonly CheckBox _source = new() { Text = "Add a column with the name of the file each row came from", AutoSize = true };

    public MergeDialog(string currentFile, string folder)
        : base("Merge files", "Merge", folder, "{input}_merged", true, true)
    {
        // The open file takes index 0 in both lists.
        Files.Add(currentFile);
        _list.Items.Add(currentFile);
        AddNote("Appends the rows of several files into one new file, in the order listed. The original files are not changed.");
        Body.Controls.Add(_list);
        Button add = new() { Text = "Add files...", AutoSize = true };
        add.Click += (_, _) =>
        {
            using OpenFileDialog pick = new()
            {
                Title = "Files to merge",
                Multiselect = true,
                InitialDirectory = folder,
                Filter = "CSV, TSV, text and Excel files|*.csv;*.tsv;*.txt;*.tab;*.xlsx;*.xlsm|All files|*.*"
            };
            if (pick.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // The picked files are appended in the order the file dialog returns them; nothing
            // checks for a file that is already listed, so it can appear twice.
            Files.AddRange(pick.FileNames);
            _list.Items.AddRange(pick.FileNames);
        };
        Button remove = new() { Text = "Remove", AutoSize = true };
        remove.Click += (_, _) =>
        {
            // SelectedIndex is -1 when no entry is selected.
            if (_list.SelectedIndex < 0)
            {
                return;
            }
            // Files is trimmed first because removing the list item can change SelectedIndex, and
            // the second call would then use a different index.
            Files.RemoveAt(_list.SelectedIndex);
            _list.Items.RemoveAt(_list.SelectedIndex);
        };
        FlowLayoutPanel buttons = new() { AutoSize = true };
        buttons.Controls.AddRange([add, remove]);
        Body.Controls.Add(buttons);
        // The order matches the values BuildRecipe gives: union, strict, position.
        _headers.Items.AddRange([
            "By name; a column missing in a file is left empty there",
            "By name; stop if the files do not have the same columns",
            "By position; the first file's column names are used"]);
        _headers.SelectedIndex = 0;
        AddRow("Match columns", _headers);
        Body.Controls.Add(_source);
    }

    protected override Recipe BuildRecipe()
    {
        // With only the open file listed, Count is 1 and the run stops here with the message.
        if (Files.Count < 2)
        {
            throw new InputProblem("Add at least one more file to merge with.");
        }
        Recipe recipe = new();
        recipe.Input.Merge = true;
        // Index 0 and any index not listed give "union".
        recipe.Input.Headers = _headers.SelectedIndex switch { 1 => "strict", 2 => "position", _ => "union" };
        recipe.Input.SourceColumn = _source.Checked;
        return recipe;
    }
}
