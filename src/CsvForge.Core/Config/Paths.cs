namespace CsvForge.Core.Config;

/// <summary>
/// Where CsvForge keeps its state: <c>~\AppData\Local\Fernvale\CsvForge</c> holds settings.json, the Logs and
/// Recipes folders; the license container sits in <c>C:\ProgramData\CsvForge\License\</c>.
///
/// <c>CSVFORGE_DATA</c> points the data root elsewhere — the test scripts use it so no suite touches the live settings or log.
/// </summary>
public static class Paths
{
	public const string DataEnvironmentVariable = "CSVFORGE_DATA";

	/// <summary>
	/// An empty variable counts as unset.
	/// </summary>
	private static string? Custom => Environment.GetEnvironmentVariable(DataEnvironmentVariable) is { Length: > 0 } p ? p : null;

	/// <summary>
	/// Read on every access, so changing the variable mid-run moves all paths.
	/// </summary>
	public static string Root => Custom ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fernvale", "CsvForge");

	public static string SettingsFile => Path.Combine(Root, "settings.json");

	public static string LogDir => Path.Combine(Root, "Logs");

	/// <summary>The run log: every command that did work, success or failure — the file support is asked for.</summary>
	public static string RunLogFile => Path.Combine(LogDir, "runs.log");

	/// <summary>Saved recipes.</summary>
	public static string RecipesDir => Path.Combine(Root, "Recipes");

	/// <summary>Temporary files: under <c>CSVFORGE_DATA</c> when set, otherwise in the system's temp folder.</summary>
	public static string TempDir => Custom is { } c ? Path.Combine(c, "Temp") : Path.Combine(Path.GetTempPath(), "CsvForge");

	/// <summary>
	/// The license container folder: under <c>CSVFORGE_DATA</c> when set, so tests stay away from the live license;
	/// otherwise <c>%ProgramData%\CsvForge\License</c>.
	/// </summary>
	public static string LicenseDir => Custom is { } c
		? Path.Combine(c, "License")
		: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CsvForge", "License");

	/// <summary>The license file, <c>license.dat</c> in <see cref="LicenseDir"/>.</summary>
	public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

	/// <summary>Creates the folders this run writes into, so a first launch works.</summary>
	public static void EnsureAll()
	{
		// LicenseDir may sit under ProgramData, where creating it can fail without rights; this
		// method does not catch that.
		foreach (var dir in new[] { Root, LogDir, RecipesDir, TempDir, LicenseDir })
		{
			Directory.CreateDirectory(dir);
		}
	}
}
