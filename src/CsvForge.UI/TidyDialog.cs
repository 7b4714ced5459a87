/*
 * Turns a column type scan, or the header alone, into recipes through two dialogs. TidyDialog
 * lists every scanned column with what was found and pre-ticks those with dates or numbers to
 * rewrite. From the ticked columns it builds fixDates steps grouped by date order, followed by one
 * fixNumbers step. CheckDialog lets the user pick an expected kind and a not-empty rule for each
 * header column and builds one validate step that either reports or rejects bad rows. Both refer
 * to columns by 1-based position and throw InputProblem when the choices leave nothing to do.
 */
using CsvForge.Engine.Ops;
using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Tidying up the values: dates and numbers in the ticked columns.</summary>
internal sealed class TidyDialog : OpDialog
{
    /// <summary>
    /// Kept so that a ticked list row can be mapped back to its scan result through the row's Tag.
    /// </summary>
    private readonly ColumnTypeInfo[] _cols;
    private readonly ListView _list = new() { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, Height = 270, Width = 700 };
    private readonly ComboBox _unclearDates = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };

    public TidyDialog(ColumnTypeInfo[] cols, string folder) : base("Column types and tidy-up", "Save tidied copy", folder, "{input}_tidy", true, true)
    {
        _cols = cols;
        _list.Columns.Add("Column", 190);
        _list.Columns.Add("Looks like", 110);
        _list.Columns.Add("What was found", 380);
        for (int index = 0; index < cols.Length; index++)
        {
            ColumnTypeInfo column = cols[index];
            List<string> notes = [];
            bool recommended = false;
            // A column that is wholly empty does not repeat the empty count.
            if (column.Empty > 0 && column.Kind != ColumnKind.Empty)
            {
                notes.Add($"{column.Empty:N0} empty");
            }
            if (column.Misfits > 0)
            {
                // Names the row of the first odd value found as an example.
                notes.Add($"{column.Misfits:N0} odd value(s), e.g. row {column.MisfitExamples.FirstOrDefault().Row:N0}");
            }
            if (column.Kind is ColumnKind.Date or ColumnKind.DateTime)
            {
                // At most one of these three notes is shown, checked in this order. A column with
                // a clear month-first order gets no note.
                if (column.DateOrderMixed)
                {
                    notes.Add("day-first and month-first dates are mixed: check the file");
                }
                else if (column.DateOrderGuessed)
                {
                    notes.Add("day or month first cannot be told");
                }
                else if (column.DateOrder == Engine.DateOrder.Dmy)
                {
                    notes.Add("day first");
                }
                // Columns with mixed day and month order get no rewrite note and are not
                // pre-ticked for dates.
                if (column.NonIsoDates > 0 && !column.DateOrderMixed)
                {
                    notes.Add($"{column.NonIsoDates:N0} to write as yyyy-MM-dd");
                    recommended = true;
                }
            }
            if (column.Kind is ColumnKind.Decimal or ColumnKind.Integer)
            {
                if (column.DirtyNumbers > 0)
                {
                    notes.Add($"{column.DirtyNumbers:N0} with signs, spaces or separators to make plain");
                    recommended = true;
                }
            }
            // The row starts ticked when there is something to rewrite. Tag holds the column's
            // position in cols.
            ListViewItem row = new(column.Name) { Checked = recommended, Tag = index };
            row.SubItems.Add(column.KindText);
            row.SubItems.Add(string.Join("; ", notes));
            _list.Items.Add(row);
        }
        _unclearDates.Items.AddRange(["When unsure, read dates month first (03/04/2024 = March 4)", "When unsure, read dates day first (03/04/2024 = 3 April)"]);
        _unclearDates.SelectedIndex = 0;
        AddNote("CsvForge looked at the first 100,000 rows. Ticked columns will be tidied in a new copy: dates become yyyy-MM-dd, numbers lose currency signs, spaces and thousands separators (\"$1,200.50\" becomes 1200.50). Values that cannot be read are left as they are and listed after the run.");
        Body.Controls.Add(_list);
        AddRow("Unclear dates", _unclearDates);
    }

    protected override Recipe BuildRecipe()
    {
        // Ticked rows of every kind are collected here. Text and other kinds are skipped below,
        // which is why the empty-recipe check comes at the end.
        List<ColumnTypeInfo> picked = _list.Items.Cast<ListViewItem>().Where(row => row.Checked).Select(row => _cols[(int)row.Tag!]).ToList();
        if (picked.Count == 0)
        {
            throw new InputProblem("Tick at least one column to tidy.");
        }
        Recipe recipe = new();
        // Each date column is read in its detected order when that order was clear, and otherwise
        // by the "Unclear dates" choice. Columns that share an order go into one step. Example:
        // column 2 detected day first and column 5 unclear, with month first chosen, give one dmy
        // step for #2 and one mdy step for #5. A group with any date-time column is written with
        // "auto" instead of yyyy-MM-dd.
        foreach (IGrouping<string, ColumnTypeInfo> group in picked.Where(c => c.Kind is ColumnKind.Date or ColumnKind.DateTime).GroupBy(c => !c.DateOrderGuessed && !c.DateOrderMixed ? c.DateOrder == Engine.DateOrder.Dmy ? "dmy" : "mdy" : _unclearDates.SelectedIndex == 1 ? "dmy" : "mdy"))
        {
            recipe.Steps.Add(new RecipeStep
            {
                Op = "fixDates",
                Columns = [.. group.Select(c => "#" + (Array.IndexOf(_cols, c) + 1))],
                From = group.Key,
                To = group.Any(c => c.Kind == ColumnKind.DateTime) ? "auto" : "yyyy-MM-dd"
            });
        }
        // All number columns share one step, placed after the date steps.
        List<ColumnTypeInfo> numbers = picked.Where(c => c.Kind is ColumnKind.Decimal or ColumnKind.Integer).ToList();
        if (numbers.Count > 0)
        {
            recipe.Steps.Add(new RecipeStep { Op = "fixNumbers", Columns = [.. numbers.Select(c => "#" + (Array.IndexOf(_cols, c) + 1))] });
        }
        // Reached when only columns that are neither dates nor numbers were ticked.
        if (recipe.Steps.Count == 0)
        {
            throw new InputProblem("Only date and number columns can be tidied. Tick one of those.");
        }
        return recipe;
    }
}

/// <summary>The columns to check in a file, with what each one must contain.</summary>
internal sealed class CheckDialog : OpDialog
{
    /// <summary>
    /// Holds one entry per header column, in header order.
    /// </summary>
    private readonly List<ColRow> _rows = [];
    private readonly RadioButton _report = new() { Text = "Keep all rows and list the problems after the run", Checked = true, AutoSize = true };
    private readonly RadioButton _reject = new() { Text = "Move rows with problems to a separate file (\"..._invalid\"), with the row number and the reason", AutoSize = true };

    private sealed class ColRow
    {
        public required string Name;
        public required int Index;
        public readonly ComboBox Kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        public readonly CheckBox Required = new() { Text = "Must not be empty", AutoSize = true };
    }

    private readonly ComboBox _dateOrder = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };

    public CheckDialog(string[] header, ColumnTypeInfo[]? guess, string folder)
        : base("Check the data", "Check and save", folder, "{input}_checked", true, true)
    {
        AddNote("Say what each column must contain. Columns left as \"Anything\" are not checked. Nothing is changed in your original file.");
        TableLayoutPanel grid = new() { AutoScroll = true, Height = 260, Width = 640, ColumnCount = 3, BorderStyle = BorderStyle.FixedSingle };
        for (int index = 0; index < header.Length; index++)
        {
            ColRow row = new() { Name = header[index], Index = index };
            row.Kind.Items.AddRange(["Anything", "Whole number", "Number", "Date", "Yes/No", "E-mail address"]);
            // Without a guess every column starts as "Anything". Kinds with no matching entry,
            // empty and text, also start there.
            row.Kind.SelectedIndex = (guess != null ? guess[index].Kind : (ColumnKind?)null) switch
            {
                ColumnKind.Integer => 1,
                ColumnKind.Decimal => 2,
                ColumnKind.Date or ColumnKind.DateTime => 3,
                ColumnKind.Boolean => 4,
                _ => 0
            };
            // Tag serves as a flag while the rows are built: any guessed day-first date column
            // makes the single date order start as day first.
            if (guess != null && guess[index].Kind is ColumnKind.Date or ColumnKind.DateTime && guess[index].DateOrder == Engine.DateOrder.Dmy)
            {
                _dateOrder.Tag = 1;
            }
            grid.Controls.Add(new Label { Text = header[index], AutoSize = true, MaximumSize = new(220, 0), Padding = new(0, 6, 8, 0) }, 0, index);
            grid.Controls.Add(row.Kind, 1, index);
            grid.Controls.Add(row.Required, 2, index);
            _rows.Add(row);
        }
        Body.Controls.Add(grid);
        _dateOrder.Items.AddRange(["Dates are written month first (03/04/2024 = March 4)", "Dates are written day first (03/04/2024 = 3 April)"]);
        _dateOrder.SelectedIndex = _dateOrder.Tag is 1 ? 1 : 0;
        AddRow("Date order", _dateOrder);
        Body.Controls.Add(_report);
        Body.Controls.Add(_reject);
    }

    protected override Recipe BuildRecipe()
    {
        // "reject" moves failing rows to the separate file; "report" keeps all rows.
        RecipeStep step = new() { Op = "validate", Invalid = _reject.Checked ? "reject" : "report", Rules = [] };
        foreach (ColRow row in _rows)
        {
            string kind = row.Kind.SelectedIndex switch { 1 => "integer", 2 => "number", 3 => "date", 4 => "boolean", 5 => "email", _ => "text" };
            // A column left as "Anything" is checked only when "Must not be empty" is ticked, and
            // it then becomes a required text rule.
            if (kind == "text" && !row.Required.Checked)
            {
                continue;
            }
            // The one date order setting applies to every date rule.
            step.Rules.Add(new RecipeRule { Column = "#" + (row.Index + 1), Type = kind, Required = row.Required.Checked, From = kind == "date" ? _dateOrder.SelectedIndex == 1 ? "dmy" : "mdy" : null });
        }
        // Reached when every column is "Anything" and none is marked as required.
        if (step.Rules.Count == 0)
        {
            throw new InputProblem("Choose what at least one column must contain.");
        }
        return new Recipe { Steps = { step } };
    }
}
