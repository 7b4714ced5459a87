/*
 * Turns the positions of four drop-down lists into the recipe's output options and adds no step,
 * so running the recipe only writes a copy. The base dialog fills in folder, name and format after
 * BuildRecipe returns and leaves these writing options as they are.
 */
using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>A copy of the file in another format, or written with another separator, encoding or line ending.</summary>
internal sealed class ConvertDialog : OpDialog
{
    private readonly ComboBox _delimiter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _encoding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _bom = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _lineEnding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };

    public ConvertDialog(string folder)
        : base("Save a copy in another format", "Save", folder, "{input}_copy", true, true)
    {
        // Each box's first entry leaves the choice to the engine, which writes like the file that is
        // read (a tsv copy is written with tabs).
        _delimiter.Items.AddRange(["As the file or format", "Comma ,", "Semicolon ;", "Tab", "Pipe |"]);
        _encoding.Items.AddRange(["As the file", "UTF-8", "UTF-16", "Windows-1252 (ANSI)"]);
        _bom.Items.AddRange(["As the file", "With a byte order mark", "Without a byte order mark"]);
        _lineEnding.Items.AddRange(["As the file", "Windows (CR LF)", "Linux and Mac (LF)"]);
        // Every box starts on its first entry, so a run with nothing changed gives null for
        // separator and byte order mark and "auto" for encoding and line ending.
        foreach (ComboBox box in new[] { _delimiter, _encoding, _bom, _lineEnding })
        {
            box.SelectedIndex = 0;
        }
        AddNote("Writes a copy of the whole file. Choose the format below; the separator, encoding and line ending apply to csv and tsv copies. The original file is not changed.");
        AddRow("Separator", _delimiter);
        AddRow("Encoding", _encoding);
        AddRow("Byte order mark", _bom);
        AddRow("Line ending", _lineEnding);
    }

    protected override Recipe BuildRecipe()
    {
        Recipe recipe = new();
        // Each switch reads the index in the order the items were added above, so reordering an
        // AddRange means changing its switch too. For example, index 3 in the separator box gives
        // "tab". Any index not listed, index 0 included, falls to null or "auto".
        recipe.Output.Delimiter = _delimiter.SelectedIndex switch { 1 => "comma", 2 => "semicolon", 3 => "tab", 4 => "pipe", _ => null };
        recipe.Output.Encoding = _encoding.SelectedIndex switch { 1 => "utf-8", 2 => "utf-16", 3 => "windows-1252", _ => "auto" };
        recipe.Output.Bom = _bom.SelectedIndex switch { 1 => true, 2 => false, _ => null };
        recipe.Output.LineEnding = _lineEnding.SelectedIndex switch { 1 => "crlf", 2 => "lf", _ => "auto" };
        return recipe;
    }
}
