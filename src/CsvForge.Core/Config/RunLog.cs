using CsvForge.Engine.Recipes;

namespace CsvForge.Core.Config;

/// <summary>
/// The run log: every command that did work — and every command that failed — appends what ran, against
/// which files, and how it ended. Support asks for this file first.
/// </summary>
public static class RunLog
{
	/// <summary>Appends one run to the log; best effort, because the log must never be the reason a command fails.</summary>
	public static void Write(string path, string version, string what, string recipe, IReadOnlyList<string> inputs, RunResult? r, string? failure, int exitCode, TimeSpan elapsed, string? summary = null)
	{
		try
		{
			// Creates the log folder first so a first run after a deleted Logs folder still logs.
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			var entry = new System.Text.StringBuilder();
			// Local time, so entries follow the PC's clock and time zone.
			entry.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] csvforge {version} {what}{(recipe.Length > 0 ? " \"" + recipe + "\"" : "")}");
			foreach (var file in inputs)
			{
				// A missing input file logs 0 bytes instead of failing the entry.
				entry.AppendLine($"  input: {Path.GetFileName(file)} ({(File.Exists(file) ? new FileInfo(file).Length : 0):N0} bytes) in {Path.GetDirectoryName(file)}");
			}
			if (r is not null)
			{
				entry.AppendLine($"  rows: {r.RowsRead:N0} read, {r.RowsWritten:N0} written, {r.RowsFilteredOut:N0} filtered out, {r.DuplicatesRemoved:N0} duplicates removed");
				foreach (var wrote in r.Files)
				{
					entry.AppendLine($"  wrote: {wrote}");
				}
				foreach (var warning in r.Warnings)
				{
					entry.AppendLine($"  warning: {warning}");
				}
			}
			if (summary is not null)
			{
				entry.AppendLine("  " + summary);
			}
			if (failure is not null)
			{
				entry.AppendLine($"  FAILED: {failure}");
			}
			entry.AppendLine($"  time: {elapsed.TotalSeconds:N1} s, exit code {exitCode}");
			// UTF-8 without a BOM, so appending never puts a BOM in mid-file.
			File.AppendAllText(path, entry.ToString(), new System.Text.UTF8Encoding(false));
		}
		catch (IOException)
		{
			// the log not being writable must not fail the command
		}
		catch (UnauthorizedAccessException)
		{
			// same: no rights to the log folder is a reason to skip the entry, not to exit with an error
		}
	}
}
