/*
 * Shows up to three sort keys and turns the chosen ones into a single "sort" recipe step. Each key
 * row picks a column, a direction and a value kind. When a column type guess is given, choosing a
 * column presets its kind and may switch the shared date order to day first. One date order
 * setting applies to every date key, and BuildRecipe checks the choices and refers to columns by
 * 1-based position.
 */
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Up to three columns to sort the rows by, each with its order and the kind of values it holds.</summary>
internal sealed class SortDialog : OpDialog
{
    /// <summary>
    /// There are always three key rows; the first is labelled "Sort by" and the others "then by".
    /// </summary>
    private readonly KeyRow[] _rows = [new(), new(), new()];
    private readonly ComboBox _dateOrder = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };

    private sealed class KeyRow
    {
        public readonly ComboBox Column = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        public readonly ComboBox Order = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        public readonly ComboBox Kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    }

    public SortDialog(string[] header, string folder, ColumnTypeInfo[]? guess)
        : base("Sort the rows", "Sort", folder, "{input}_sorted", true, true)
    {
        AddNote("Pick the column to sort by (then a second and third column for rows that are equal). Works on files of any size: big files are sorted in parts on disk and put back together. Empty values always come last. Rows that are equal keep their order.");
        for (int index = 0; index < _rows.Length; index++)
        {
            KeyRow row = _rows[index];
            // Entry 0 is a placeholder meaning no column, so a column's SelectedIndex equals its
            // 1-based position in the header.
            row.Column.Items.Add(index == 0 ? "(choose a column)" : "(none)");
            row.Column.Items.AddRange(header.Cast<object>().ToArray());
            row.Column.SelectedIndex = 0;
            row.Order.Items.AddRange(["A to Z / smallest first", "Z to A / largest first"]);
            row.Order.SelectedIndex = 0;
            row.Kind.Items.AddRange(["Text", "Numbers", "Dates"]);
            row.Kind.SelectedIndex = 0;
            FlowLayoutPanel line = new() { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
            line.Controls.AddRange([row.Column, row.Order, row.Kind]);
            AddRow(index == 0 ? "Sort by" : "then by", line);
            row.Column.SelectedIndexChanged += (_, _) =>
            {
                if (guess == null || row.Column.SelectedIndex < 1)
                {
                    return;
                }
                // The guess array is read by header position, hence the minus one for the
                // placeholder. Whole and decimal numbers select Numbers, dates and date-times
                // select Dates, and any other kind selects Text.
                ColumnTypeInfo info = guess[row.Column.SelectedIndex - 1];
                row.Kind.SelectedIndex = info.Kind switch
                {
                    ColumnKind.Integer or ColumnKind.Decimal => 1,
                    ColumnKind.Date or ColumnKind.DateTime => 2,
                    _ => 0
                };
                // This only ever moves the shared date order to day first; choosing another column
                // later leaves it as it is.
                if (info.Kind is ColumnKind.Date or ColumnKind.DateTime && info.DateOrder == Engine.DateOrder.Dmy)
                {
                    _dateOrder.SelectedIndex = 1;
                }
            };
        }
        _dateOrder.Items.AddRange(["Dates are written month first (03/04/2024 = March 4)", "Dates are written day first (03/04/2024 = 3 April)"]);
        _dateOrder.SelectedIndex = 0;
        AddRow("Date order", _dateOrder);
    }

    protected override Recipe BuildRecipe()
    {
        // Keeps the rows that have a column chosen, in row order. If the second row is left at
        // (none), the third row becomes the second key.
        List<KeyRow> keys = _rows.Where(row => row.Column.SelectedIndex > 0).ToList();
        if (keys.Count == 0)
        {
            throw new InputProblem("Choose the column to sort by.");
        }
        List<string> names = keys.Select(row => (string)row.Column.SelectedItem!).ToList();
        // Header names are compared ignoring case, so the same column picked in two rows is
        // rejected.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            throw new InputProblem("Each column can only be used once.");
        }
        RecipeStep step = new() { Op = "sort", By = [] };
        foreach (KeyRow row in keys)
        {
            // Example: with header [Name, Date, Amount], choosing Date, "Z to A", Dates and day
            // first gives column "#2", order "desc", type "date", from "dmy". From stays null for
            // the other kinds.
            step.By.Add(new SortKey
            {
                Column = "#" + row.Column.SelectedIndex,
                Order = row.Order.SelectedIndex == 1 ? "desc" : "asc",
                Type = row.Kind.SelectedIndex switch { 1 => "number", 2 => "date", _ => "text" },
                From = row.Kind.SelectedIndex == 2 ? _dateOrder.SelectedIndex == 1 ? "dmy" : "mdy" : null
            });
        }
        return new Recipe { Steps = { step } };
    }
}
