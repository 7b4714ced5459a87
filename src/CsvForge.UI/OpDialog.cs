using CsvForge.Engine.Recipes;

namespace CsvForge.UI;

/// <summary>Something the user filled in that cannot be run; the dialog shows the message and stays open.</summary>
internal sealed class InputProblem(string message) : Exception(message);

/// <summary>
/// The frame of every job dialog: the job's own choices in Body, then where and how the new file is
/// saved, and the run and Cancel buttons. Result and SaveAsRecipe are set when it closes with OK.
/// </summary>
internal abstract class OpDialog : Form
{
    /// <summary>The job's own choices, top to bottom in the order they are added.</summary>
    protected readonly FlowLayoutPanel Body = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly TextBox _folder = new() { Width = 360 };
    private readonly TextBox _name = new() { Width = 360 };
    private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly CheckBox _asRecipe = new() { Text = "Save these steps as a recipe instead of running them", AutoSize = true };
    private readonly Label _problem = new() { AutoSize = true, MaximumSize = new(600, 0), ForeColor = Color.DarkRed };
    private readonly bool _fileOutput;
    private readonly bool _setsName;

    public Recipe Result { get; private set; } = new();
    public bool SaveAsRecipe { get; private set; }

    /// <param name="defaultOverwrites">Whether the file name typed here replaces the recipe's output
    /// name. Compare names its files itself and is no recipe, so it offers neither a name nor saving
    /// as a recipe.</param>
    protected OpDialog(string title, string runText, string folder, string defaultName, bool fileOutput, bool defaultOverwrites)
    {
        _fileOutput = fileOutput;
        _setsName = defaultOverwrites;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(12);
        // Mono sizes an AutoSize top-down panel that may wrap as if it wrapped, which cuts off the
        // buttons below it; in a dialog that grows to fit its content such a panel never needs to wrap.
        Body.ControlAdded += (_, e) =>
        {
            if (e.Control is FlowLayoutPanel { FlowDirection: FlowDirection.TopDown } list)
            {
                list.WrapContents = false;
            }
        };
        FlowLayoutPanel panel = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        panel.Controls.Add(Body);
        if (fileOutput)
        {
            _folder.Text = folder;
            Button browse = new() { Text = "Browse...", AutoSize = true };
            browse.Click += (_, _) =>
            {
                using FolderBrowserDialog pick = new() { SelectedPath = _folder.Text };
                if (pick.ShowDialog(this) == DialogResult.OK)
                {
                    _folder.Text = pick.SelectedPath;
                }
            };
            FlowLayoutPanel where = new() { AutoSize = true, WrapContents = false };
            where.Controls.AddRange([_folder, browse]);
            _format.Items.AddRange(["csv", "tsv", "xlsx", "parquet"]);
            _format.SelectedIndex = 0;
            panel.Controls.Add(new Label { Text = "The new file", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Padding = new(0, 10, 0, 2) });
            panel.Controls.Add(Row("Folder", where));
            if (defaultOverwrites)
            {
                _name.Text = defaultName;
                panel.Controls.Add(Row("File name", _name));
                panel.Controls.Add(new Label { Text = "{input} stands for the name of the file it is made from.", AutoSize = true });
            }
            panel.Controls.Add(Row("Format", _format));
            if (defaultOverwrites)
            {
                panel.Controls.Add(_asRecipe);
            }
        }
        panel.Controls.Add(_problem);
        Button run = new() { Text = runText, AutoSize = true, MinimumSize = new(90, 28) };
        run.Click += (_, _) => Run();
        Button cancel = new() { Text = "Cancel", AutoSize = true, MinimumSize = new(90, 28), DialogResult = DialogResult.Cancel };
        FlowLayoutPanel buttons = new() { AutoSize = true, Padding = new(0, 10, 0, 0) };
        buttons.Controls.AddRange([run, cancel]);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        AcceptButton = run;
        CancelButton = cancel;
    }

    /// <summary>The job's recipe from the choices made; throws InputProblem when they do not make one.</summary>
    protected abstract Recipe BuildRecipe();

    protected void AddNote(string text)
    {
        // The wrapped height is measured here, because Mono lays out the panels around an AutoSize
        // label as if it were one line long, which cut off the buttons below it.
        Body.Controls.Add(new Label { Text = text, Size = TextRenderer.MeasureText(text, Font, new(600, 0), TextFormatFlags.WordBreak), Margin = new(3, 0, 3, 6) });
    }

    protected void AddRow(string label, Control control)
    {
        Body.Controls.Add(Row(label, control));
    }

    private static FlowLayoutPanel Row(string label, Control control)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false };
        row.Controls.Add(new Label { Text = label, Width = 110, Padding = new(0, 6, 0, 0) });
        row.Controls.Add(control);
        return row;
    }

    private void Run()
    {
        Recipe recipe;
        try
        {
            recipe = BuildRecipe();
        }
        catch (InputProblem problem)
        {
            // Shown inside the dialog rather than in a message box, so the user fixes it in place.
            _problem.Text = problem.Message;
            return;
        }
        // The output part is set after the job's recipe is built, so a job that sets other output
        // choices (the writing options of Convert) keeps them.
        if (_fileOutput)
        {
            recipe.Output.Folder = _folder.Text.Trim();
            recipe.Output.Format = (string)_format.SelectedItem!;
            if (_setsName)
            {
                recipe.Output.Name = _name.Text.Trim();
            }
            SaveAsRecipe = _asRecipe.Checked;
        }
        Result = recipe;
        DialogResult = DialogResult.OK;
    }
}
