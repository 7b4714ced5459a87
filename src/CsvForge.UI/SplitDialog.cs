using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Splitting a file into parts: a number of rows each, a size each, or one part per value of a column.</summary>
internal sealed class SplitDialog : OpDialog
{
    private readonly RadioButton _byRows = new() { Text = "Rows in each file", AutoSize = true };
    private readonly RadioButton _bySize = new() { Text = "Size of each file (MB)", AutoSize = true };
    private readonly RadioButton _byColumn = new() { Text = "One file for each value of", AutoSize = true };
    private readonly NumericUpDown _rows = new() { Minimum = 1, Maximum = 1_000_000_000, Value = 1_000_000, ThousandsSeparator = true, Width = 130 };
    private readonly NumericUpDown _size = new() { Minimum = 1, Maximum = 100_000, Value = 100, Width = 130 };
    private readonly ComboBox _column = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };

    /// <param name="column">The column to preselect for a split by value, or "" for none.</param>
    public SplitDialog(string[] header, string folder, string column)
        : base("Split into several files", "Split", folder, "{input}", true, true)
    {
        _column.Items.AddRange(header.Cast<object>().ToArray());
        _column.SelectedIndex = Array.IndexOf(header, column);
        _byColumn.Checked = _column.SelectedIndex >= 0;
        _byRows.Checked = !_byColumn.Checked;
        AddNote("Makes several new files, each with the column names on top. The original file is not changed. Splitting by size or by a column's value needs csv or tsv as the format.");
        // One shared parent keeps the three choices exclusive, with each value beside its choice.
        TableLayoutPanel choices = new() { AutoSize = true, ColumnCount = 2 };
        choices.Controls.AddRange([_byRows, _rows, _bySize, _size, _byColumn, _column]);
        Body.Controls.Add(choices);
    }

    protected override Recipe BuildRecipe()
    {
        SplitSpec spec = new();
        if (_bySize.Checked)
        {
            spec.By = "size";
            spec.SizeMb = (int)_size.Value;
        }
        else if (_byColumn.Checked)
        {
            if (_column.SelectedIndex < 0)
            {
                throw new InputProblem("Choose the column whose values name the files.");
            }
            spec.By = "column";
            // "#N" is the 1-based column position, so a repeated column name still picks the right one.
            spec.Column = "#" + (_column.SelectedIndex + 1);
        }
        else
        {
            spec.By = "rows";
            spec.Rows = (long)_rows.Value;
        }
        Recipe recipe = new();
        recipe.Output.Split = spec;
        return recipe;
    }
}
