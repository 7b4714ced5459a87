// Stand-in for the maker's private SOLMEVIO.Tools.LicensingUI library: the License tab's panel over the
// licensing client (the SGU.Tools stand-in). It shows the licence status, takes an e-mail address and a
// key, and starts a trial, activates or imports a licence file through the client; the client refuses
// each of them, and the panel shows its message. The product's two notes are shown below.
using System.Drawing;
using System.Windows.Forms;
using SGU.Tools;

namespace SOLMEVIO.Tools.LicensingUI;

/// <summary>The product's own text for the licence screen.</summary>
public sealed class LicenseScreenOptions
{
    public string MachineNote { get; set; } = "";
    public string Disclosure { get; set; } = "";
}

/// <summary>Connects the panel to a product's licensing client.</summary>
public sealed class AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
{
    public AppLicenseCore Core { get; } = core;
    public LicenseScreenOptions Options { get; } = options;
}

/// <summary>The licence status and the trial, activation and licence file actions.</summary>
public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCore _core;
    private readonly Label _status = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
    private readonly TextBox _email = new() { Width = 320 };
    private readonly TextBox _key = new() { Width = 320 };
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly Button[] _buttons;

    public LicensePanel(AppLicenseCoreAdapter adapter)
    {
        _core = adapter.Core;
        var trial = new Button { Text = "Start free trial", AutoSize = true };
        var activate = new Button { Text = "Activate", AutoSize = true };
        var import = new Button { Text = "Import license file...", AutoSize = true };
        _buttons = [trial, activate, import];
        trial.Click += async (_, _) => await RunAsync(() => _core.StartTrialAsync(_email.Text.Trim()));
        activate.Click += async (_, _) => await RunAsync(() => _core.ActivateAsync(_key.Text.Trim(), _email.Text.Trim()));
        import.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Import license file", Filter = "License files|*.lic;*.json|All files|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await RunAsync(() => _core.ImportLicenseFileAsync(dialog.FileName));
            }
        };

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        buttons.Controls.AddRange(_buttons);
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        flow.Controls.Add(_status);
        flow.Controls.Add(new Label { Text = "E-mail", AutoSize = true, Margin = new Padding(3, 12, 3, 0) });
        flow.Controls.Add(_email);
        flow.Controls.Add(new Label { Text = "License key", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
        flow.Controls.Add(_key);
        flow.Controls.Add(buttons);
        flow.Controls.Add(_message);
        flow.Controls.Add(new Label { Text = adapter.Options.MachineNote, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 16, 3, 0) });
        flow.Controls.Add(new Label { Text = adapter.Options.Disclosure, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 12, 3, 0) });
        Controls.Add(flow);
        RefreshState();
    }

    /// <summary>Raised after an action changed the licence.</summary>
    public event EventHandler? LicenseChanged;

    /// <summary>Shows the client's current status again.</summary>
    public void RefreshState()
    {
        _status.Text = _core.StatusText();
    }

    private async Task RunAsync(Func<Task<(bool Success, string Message)>> action)
    {
        // The buttons stay off while the client works, so one request cannot be sent twice.
        foreach (Button button in _buttons)
        {
            button.Enabled = false;
        }
        try
        {
            var (success, message) = await action();
            _message.Text = message;
            if (success)
            {
                RefreshState();
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            foreach (Button button in _buttons)
            {
                button.Enabled = true;
            }
        }
    }
}
