/*
 * Starts the desktop app: it lets only one copy run per user session, sets up folders and file
 * logging, removes stale temp entries, remembers a file passed on the command line and then runs
 * the main form until it closes. Setup failures from disk or permissions are swallowed so the
 * window still opens; Serilog's default logger then stays in place and log calls write nothing.
 * Errors on the UI thread are logged and shown without closing the app. Errors on other threads
 * are logged and flushed before the process ends.
 */
using System.Reflection;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Core.Logging;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace CsvForge.UI;

internal static class Program
{
    internal static string? StartupFile { get; private set; }

    internal static string Version { get; }

    static Program()
    {
        string version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Program).Assembly.GetName().Version?.ToString(3)
            ?? "?";
        // Drops anything after '+', so "1.4.2+abc123" becomes "1.4.2".
        Version = version.Split('+')[0];
    }

    [STAThread]
    private static int Main(string[] args)
    {
        using Mutex single = new(true, "Local\\CsvForge_UI", out bool first);
        // The using declaration holds the mutex until Main returns. A second launch in the same
        // session sees first as false and exits at once with code 0, showing nothing.
        if (!first)
        {
            return 0;
        }

        try
        {
            Paths.EnsureAll();
            // Each log file rolls daily and stops growing at 1 GiB, and only 14 files are kept.
            Log.Logger = AutoTicketLogging.AddAutoTicket(
                new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Async(sink => sink.File(
                        Path.Combine(Paths.LogDir, "CsvForge-.log"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824L,
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 14),
                        bufferSize: 10000),
                "CsvForge", Version).CreateLogger();
            CleanOldTempFiles();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // Only the first argument that names an existing file is used, and it is stored as a full
        // path; every other argument is ignored.
        string? startup = args.FirstOrDefault(File.Exists);
        StartupFile = startup != null ? Path.GetFullPath(startup) : null;

        ApplicationConfiguration.Initialize();
        // CatchException routes UI-thread exceptions to the handler below instead of ending the
        // app, so the user can keep working after the message.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "UI.ThreadException");
            MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message, "CsvForge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // Exceptions on other threads still end the process, so the log is flushed here to write
        // out the fatal entry and anything the async sink still holds.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                Log.Fatal(exception, "UI.UnhandledException");
            }
            Log.CloseAndFlush();
        };

        ThemeManager.Initialize(UiSettingsStore.PathFor("CsvForge"), ThemeChoice.Light, null);
        AppLicense.Initialize();
        Application.Run(new MainForm());
        // Writes out events still buffered by the async sink before exit.
        Log.CloseAndFlush();
        return 0;
    }

    /// <summary>
    /// Deletes files and subfolders directly inside the temp folder whose last write is more than a
    /// day old. A file written 30 hours ago is removed, one written 20 hours ago stays. A failed
    /// delete is ignored so one locked entry does not stop the rest, and a failure while listing
    /// the folder ends the cleanup quietly.
    /// </summary>
    private static void CleanOldTempFiles()
    {
        try
        {
            if (!Directory.Exists(Paths.TempDir))
            {
                return;
            }
            foreach (string directory in Directory.GetDirectories(Paths.TempDir))
            {
                if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-1))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch
                    {
                    }
                }
            }
            foreach (string file in Directory.GetFiles(Paths.TempDir))
            {
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
