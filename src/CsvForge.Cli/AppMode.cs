using System.ComponentModel;
using System.Diagnostics;

namespace CsvForge.Cli;

/// <summary>
/// The "--gui" marker a file association adds: it asks for the desktop program, which sits in the
/// folder above this one (CsvForge.exe beside cli/).
/// </summary>
internal static class AppMode
{
    /// <summary>Takes every "--gui" out, wherever it stands and however it is written.</summary>
    public static string[] Split(string[] args, out bool guiRequested)
    {
        var rest = args.Where(a => !a.Equals("--gui", StringComparison.OrdinalIgnoreCase)).ToArray();
        guiRequested = rest.Length != args.Length;
        return rest;
    }

    /// <summary>Starts the desktop program with the other arguments: 0 when it started, 2 when it could not.</summary>
    public static int StartGui(string[] args, TextWriter output, TextWriter error)
    {
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "CsvForge.exe"));
        // Checked first because through mono a missing program would still start a process.
        if (!File.Exists(exe))
        {
            error.WriteLine($"The desktop program was not found at {exe}.");
            return CliApp.Failed;
        }
        // The desktop program does not share this working folder, so files go over as full paths.
        var rest = args.Select(a => File.Exists(a) ? Path.GetFullPath(a) : a);
        // It is a .NET Framework program, which runs through mono where the OS is not Windows.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(exe, rest)
            : new ProcessStartInfo("mono", rest.Prepend(exe));
        try
        {
            Process.Start(start)?.Dispose();
            return CliApp.Ok;
        }
        catch (Win32Exception e)
        {
            error.WriteLine($"The desktop program could not be started: {e.Message}");
            return CliApp.Failed;
        }
    }
}
