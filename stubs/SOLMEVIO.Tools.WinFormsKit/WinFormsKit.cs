// Stand-in for the maker's private SOLMEVIO.Tools.WinFormsKit library (themes, the UI settings file and
// fitting the main window to the screen). Only the light theme is kept, and it is the system colours, so
// no theme setting is read or written; the settings path is only worked out. Screen fitting does its
// real work: the window opens on the screen under the mouse, sized to fit it and centred there.
using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

public enum ThemeChoice
{
    Light,
}

/// <summary>Where an app's UI settings live.</summary>
public static class UiSettingsStore
{
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "ui-settings.json");
}

/// <summary>Applies the chosen theme to forms.</summary>
public static class ThemeManager
{
    /// <summary>Only the light theme exists here, so nothing is kept: the settings file is neither read nor written.</summary>
    public static void Initialize(string settingsPath, ThemeChoice choice, object? options)
    {
    }

    /// <summary>The light theme is the system colours the controls already have, so nothing changes.</summary>
    public static void Attach(Form form)
    {
    }
}

/// <summary>Sizes and places a window to fit the screen it opens on.</summary>
public static class ScreenFit
{
    /// <summary>Picks the screen under the mouse.</summary>
    public static readonly Func<Screen> CursorTarget = () => Screen.FromPoint(Cursor.Position);

    /// <summary>
    /// Gives the form its preferred size, cut down to the target screen's working area but never below
    /// the minimum, and centres it in that area.
    /// </summary>
    public static void Init(Form form, Size preferred, Size minimum, Func<Screen> target)
    {
        Rectangle area = target().WorkingArea;
        Size size = new(
            Math.Max(minimum.Width, Math.Min(preferred.Width, area.Width)),
            Math.Max(minimum.Height, Math.Min(preferred.Height, area.Height)));
        form.MinimumSize = minimum;
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = new Rectangle(
            area.Left + (area.Width - size.Width) / 2,
            area.Top + (area.Height - size.Height) / 2,
            size.Width,
            size.Height);
    }
}
