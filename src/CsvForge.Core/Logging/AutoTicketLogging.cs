using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace CsvForge.Core.Logging;

/// <summary>
/// Sends CsvForge's error events to the AutoTicket sink when a valid ingest key is available.
/// Setting it up never fails the caller.
/// </summary>
public static class AutoTicketLogging
{
	/// <summary>The assembly metadata entry that carries the embedded ingest key.</summary>
	public const string KeyMetadataName = "AutoTicketIngestKey";
	/// <summary>
	/// Every report is tagged with this environment, whatever build sends it.
	/// </summary>
	public const string EnvironmentName = "customer";
	internal const string KeyPrefix = "at_";

	/// <summary>Adds the sink with the embedded key; on any error the configuration is returned unchanged.</summary>
	public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration, string appName, string appVersion)
	{
		try
		{
			// The outer catch covers reading the embedded key, which happens before the inner
			// overload's own try.
			return AddAutoTicket(configuration, appName, appVersion, EmbeddedKey(), TestKeyOverride(), null, out _);
		}
		catch (Exception ex)
		{
			Report(ex);
			return configuration;
		}
	}

	public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string appName, string appVersion, string? embeddedKey, string? environmentKey, Action<AutoTicketSinkOptions>? extraOptions, out bool added)
	{
		added = false;
		try
		{
			var key = ResolveKey(embeddedKey, environmentKey);
			if (key is null)
			{
				return configuration;
			}
			// Only Error and above reach the sink; event properties are left out so their values
			// stay on this PC.
			configuration.WriteTo.AutoTicket(key, options =>
			{
				options.AppName = appName;
				options.AppVersion = appVersion;
				options.Environment = EnvironmentName;
				options.IncludeProperties = false;
				// Runs last, so a caller's options can override the defaults above.
				extraOptions?.Invoke(options);
			}, LogEventLevel.Error);
			added = true;
		}
		catch (Exception ex)
		{
			added = false;
			Report(ex);
		}
		return configuration;
	}

	/// <summary>
	/// Always null here, so the embedded key is the only one this overload ever uses.
	/// </summary>
	public static string? TestKeyOverride() => null;

	/// <summary>The environment's key wins over the embedded one; either must look like a key.</summary>
	public static string? ResolveKey(string? embeddedKey, string? environmentKey) => Normalize(environmentKey) ?? Normalize(embeddedKey);

	public static string? Normalize(string? key)
	{
		var trimmed = key?.Trim();
		// Needs the prefix plus at least one more character: "at_" alone or "  at_x " trimmed to
		// "at_x" decide null versus a key.
		if (trimmed is null || trimmed.Length <= KeyPrefix.Length || !trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal))
		{
			return null;
		}
		return trimmed;
	}

	/// <summary>
	/// Three parts, e.g. 2.4.1; "0.0.0" when there is no entry assembly or version.
	/// </summary>
	public static string CurrentVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

	public static string? EmbeddedKey() =>
		typeof(AutoTicketLogging).Assembly
			.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))?.Value;

	private static void Report(Exception ex)
	{
		try
		{
			// SelfLog only: logging through Serilog here could recurse into the failing setup.
			SelfLog.WriteLine("CsvForge: AutoTicket error reports are off ({0})", ex.GetType().Name);
		}
		catch
		{
			// reporting the failure must not fail either
		}
	}
}
