/*
 * Shows the header's columns as a checkable list and turns the ticked columns, the keep choice and
 * the three check boxes into a recipe with one "dedupe" step. The base dialog adds the output
 * folder, name and format when it runs.
 */
using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Removing duplicate rows: the columns that make two rows the same, which one to keep, and how values compare.</summary>
internal sealed class DedupeDialog : OpDialog
{
    private readonly CheckedListBox _keys = new() { Height = 160, Width = 520, CheckOnClick = true };
    private readonly ComboBox _keep = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly CheckBox _trim = new() { Text = "Ignore spaces around the values", AutoSize = true };
    private readonly CheckBox _case = new() { Text = "Ignore upper and lower case", AutoSize = true };
    private readonly CheckBox _removed = new() { Text = "Also save the removed rows in a separate file (\"..._duplicates\")", AutoSize = true };

    public DedupeDialog(string[] header, string folder)
        : base("Remove duplicate rows", "Remove duplicates", folder, "{input}_deduped", true, true)
    {
        // The columns go in in header order, so a checked index is that column's position. Ticking
        // the first and third columns gives the keys "#1" and "#3".
        _keys.Items.AddRange(header.Cast<object>().ToArray());
        _keep.Items.AddRange(["Keep the first of each", "Keep the last of each"]);
        // BuildRecipe maps only index 1 to "last"; index 0 and anything else give "first".
        _keep.SelectedIndex = 0;
        AddNote("Tick the column(s) that make two rows duplicates, for example an ID. With none ticked, rows count as duplicates only when every value is the same. The original file is not changed.");
        Body.Controls.Add(_keys);
        AddRow("Of the duplicates", _keep);
        FlowLayoutPanel checks = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        checks.Controls.AddRange([_trim, _case, _removed]);
        Body.Controls.Add(checks);
    }

    protected override Recipe BuildRecipe()
    {
        RecipeStep step = new()
        {
            Op = "dedupe",
            // No key ticked leaves Keys null, which compares whole rows; "#N" is the 1-based
            // column position.
            Keys = _keys.CheckedIndices.Count == 0 ? null : _keys.CheckedIndices.Cast<int>().Select(i => "#" + (i + 1)).ToList(),
            Keep = _keep.SelectedIndex == 1 ? "last" : "first",
            Trim = _trim.Checked,
            IgnoreCase = _case.Checked,
            WriteDuplicates = _removed.Checked
        };
        // The collection initializer adds the step to the Steps list the new Recipe already holds
        // instead of replacing that list.
        return new Recipe { Steps = { step } };
    }
}
