/*
 * Builds a recipe for replacing text in chosen columns, trimming spaces, or both, from the
 * dialog's controls. The constructor lays out the controls through base-class helpers, and
 * BuildRecipe reads their values later.
 */
namespace CsvForge.UI;

using CsvForge.Engine;
using CsvForge.Engine.Recipes;
using System;
using System.Linq;
using System.Windows.Forms;

internal sealed class ReplaceDialog : OpDialog
{
    private readonly TextBox _find = new() { Width = 320 };
    private readonly TextBox _with = new() { Width = 320 };
    private readonly ComboBox _col = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly CheckBox _case = new() { Text = "Match upper and lower case exactly", AutoSize = true };
    private readonly CheckBox _regex = new() { Text = "The text to find is a pattern (regular expression)", AutoSize = true };
    private readonly CheckBox _trim = new() { Text = "Also remove spaces at the start and end of every value", AutoSize = true };

    public ReplaceDialog(string[] header, string folder)
        : base("Replace text and clean up values", "Save", folder, "{input}_replaced", fileOutput: true, defaultOverwrites: true)
    {
        _col.Items.Add("All columns");
        // "All columns" sits at index 0, so the first header lands at index 1. That index is the
        // number BuildRecipe writes after "#".
        _col.Items.AddRange(header.Cast<object>().ToArray());
        _col.SelectedIndex = 0;
        AddNote("Changes the text in every row and saves the result as a new file. The original file is not changed. Leave \"Find\" empty to only remove spaces.");
        AddRow("Find", _find);
        AddRow("Replace with", _with);
        AddRow("In", _col);
        var more = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        more.Controls.AddRange([_case, _regex, _trim]);
        Body.Controls.Add(more);
    }

    protected override Recipe BuildRecipe()
    {
        // At least one step must result; with an empty find text, trimming is the only possible
        // step.
        if (_find.Text.Length == 0 && !_trim.Checked)
        {
            throw new InputProblem("Type the text to find, or tick the option to remove spaces.");
        }

        var r = new Recipe();
        if (_trim.Checked)
        {
            // Trim is added before replace, so the recipe lists trimming first.
            r.Steps.Add(new RecipeStep { Op = "trim" });
        }

        if (_find.Text.Length > 0)
        {
            // Index 0, or -1 with nothing selected, gives "*". Choosing the third header gives
            // index 3 and Column "#3". IgnoreCase is the inverse of the exact-case box.
            r.Steps.Add(new RecipeStep
            {
                Op = "replace",
                Column = _col.SelectedIndex <= 0 ? "*" : "#" + _col.SelectedIndex,
                Find = _find.Text,
                With = _with.Text,
                Regex = _regex.Checked,
                IgnoreCase = !_case.Checked
            });
        }

        return r;
    }
}
