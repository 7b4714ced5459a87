/*
 * Console entry point that sets up daily rolling file logging, loads the licence, ties Ctrl+C to a
 * cancellation token, then runs the command-line app and returns its exit code. Unexpected
 * exceptions are logged, reported on stderr and mapped to a failure code, and the log is flushed
 * on every exit path.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CsvForge.Cli;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Core.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

return await MainAsync(args);

static async Task<int> MainAsync(string[] args)
{
	// If creating the directories or the log file fails with an I/O or access error, the app still
	// runs, only without file logging.
	try
	{
		Paths.EnsureAll();
		Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration().MinimumLevel.Information().WriteTo.Async(delegate(LoggerSinkConfiguration a)
		{
			// Files roll daily and the newest 14 are kept; each file is capped at 1073741824 bytes
			// (1 GiB). Because rollOnFileSizeLimit is false, events past the cap are dropped until
			// the next day's file.
			a.File(Path.Combine(Paths.LogDir, "CsvForge-cli-.log"), LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", formatProvider: null, fileSizeLimitBytes: 1073741824L, levelSwitch: null, buffered: false, shared: false, flushToDiskInterval: null, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: false, retainedFileCountLimit: 14, encoding: null, hooks: null, retainedFileTimeLimit: null);
		}), "CsvForge_Cli", AutoTicketLogging.CurrentVersion())
			.CreateLogger();
	}
	catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
	{
	}
	// Every command reads the plan from the licence, so it is loaded before any of them runs.
	AppLicense.Initialize();
	using CancellationTokenSource cts = new CancellationTokenSource();
	Console.CancelKeyPress += delegate(object _, ConsoleCancelEventArgs e)
	{
		// Cancelling the default termination keeps the process alive, so the command can react to
		// the token and exit through the finally block.
		e.Cancel = true;
		cts.Cancel();
	};
	try
	{
		return await CliApp.RunAsync(args, Console.Out, Console.Error, cts.Token);
	}
	catch (Exception exception)
	{
		Log.Error(exception, "CLI.Command failed");
		Console.Error.WriteLine("CsvForge stopped because of an unexpected error. It has been reported to SOLMEVIO.");
		return CliApp.Failed;
	}
	finally
	{
		// The async sink buffers events, so this writes any pending entries before the process
		// exits.
		Log.CloseAndFlush();
	}
}
