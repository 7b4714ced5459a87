// Stand-in for the update half of the maker's private SGU.Tools library. The maker's update server is
// not rebuilt: the check reads the newest version and its release-notes link from a small JSON feed,
// {"version":"1.2.3","notes":"https://..."}, at the place the SGU_UPDATE_FEED environment variable
// names: a local file path or an http(s) URL on this PC (localhost or a loopback address; any other
// host is refused). Without the variable, or while update messages are off, nothing is checked.
// Ratchet, the maker's updater program, is absent: no reminder is shown and adding to it reports that
// the app is not managed. The settings (messages off, skipped version, reminder) are kept in
// LocalApplicationData/SGU/<AppName>/updates.json; "off for all applications" in LocalApplicationData/SGU/updates.json.
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SGU.Tools;

public enum UpdateCheckStatus
{
	NotChecked,
	UpToDate,
	UpdateAvailable,
	RequestFailed,
	BadResponse,
}

public enum RatchetState
{
	NotInstalled,
}

/// <summary>Who is asking for updates.</summary>
public sealed class RatchetUpdateCheckerConfig
{
	public Guid ProductGuid { get; set; }
	public string AppName { get; set; } = "";
}

/// <summary>What one update check found, and what of it to show.</summary>
public sealed class UpdateCheckResult
{
	public UpdateCheckStatus Status { get; internal set; }
	public string? Error { get; internal set; }
	public string LatestVersionText { get; internal set; } = "";
	public string ReleaseNotesUrl { get; internal set; } = "";
	/// <summary>A newer version that is not skipped.</summary>
	public bool ShowUpdateNotice { get; internal set; }
	public RatchetState RatchetState => RatchetState.NotInstalled;
	public bool ShowRatchetReminder => false;
	public bool CanAddToRatchet => false;
	public string RatchetAddOffer => "";
	public string RatchetReminder => "";
}

/// <summary>The answer to "Add to Ratchet".</summary>
public sealed class RatchetAddResult
{
	public RatchetState Status => RatchetState.NotInstalled;
	public string Error => "Ratchet is not installed on this PC.";
	public bool IsManaged => false;
}

public sealed class RatchetUpdateChecker
{
	public const string FeedEnvironmentVariable = "SGU_UPDATE_FEED";

	private readonly RatchetUpdateCheckerConfig _config;

	public RatchetUpdateChecker(RatchetUpdateCheckerConfig config)
	{
		_config = config;
	}

	private static string SharedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SGU");
	private static string SharedSettingsFile => Path.Combine(SharedFolder, "updates.json");
	private string AppSettingsFile => Path.Combine(SharedFolder, _config.AppName, "updates.json");

	public async Task<UpdateCheckResult> CheckForUpdateAsync(string installedVersion, CancellationToken cancellationToken = default)
	{
		var feed = Environment.GetEnvironmentVariable(FeedEnvironmentVariable)?.Trim();
		if (string.IsNullOrEmpty(feed) || AreUpdateMessagesOff)
		{
			return new UpdateCheckResult { Status = UpdateCheckStatus.NotChecked };
		}
		// A plain path is not an absolute URI on Windows, so it is read as a file too.
		var local = !Uri.TryCreate(feed, UriKind.Absolute, out var uri) || uri.IsFile;
		if (!local && !((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.IsLoopback))
		{
			return new UpdateCheckResult { Status = UpdateCheckStatus.RequestFailed, Error = "The update feed must be a local file or a URL on this PC." };
		}
		string text;
		try
		{
			text = local ? File.ReadAllText(uri?.LocalPath ?? feed) : await DownloadAsync(uri, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is UnauthorizedAccessException)
		{
			return new UpdateCheckResult { Status = UpdateCheckStatus.RequestFailed, Error = ex.Message };
		}
		Feed? parsed;
		try
		{
			parsed = JsonSerializer.Deserialize<Feed>(text);
		}
		catch (JsonException ex)
		{
			return new UpdateCheckResult { Status = UpdateCheckStatus.BadResponse, Error = ex.Message };
		}
		if (parsed?.Version is not { } versionText || !Version.TryParse(versionText, out var latest))
		{
			return new UpdateCheckResult { Status = UpdateCheckStatus.BadResponse, Error = "The update feed names no version." };
		}
		var newer = Full(latest) > Full(Version.Parse(installedVersion));
		return new UpdateCheckResult
		{
			Status = newer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
			LatestVersionText = latest.ToString(),
			ReleaseNotesUrl = parsed.Notes ?? "",
			ShowUpdateNotice = newer && Load(AppSettingsFile).SkippedVersion != latest.ToString(),
		};
	}

	/// <summary>Missing parts count as 0, so 1.2 and 1.2.0 are the same version.</summary>
	private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

	private static async Task<string> DownloadAsync(Uri uri, CancellationToken cancellationToken)
	{
		// No redirects, so a loopback feed cannot send the check to another host.
		using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
		using var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
	}

	public void SkipVersion(string version) => Update(AppSettingsFile, s => s.SkippedVersion = version);

	public void MarkRatchetReminderShown() => Update(AppSettingsFile, s => s.RatchetReminderShown = DateTimeOffset.Now);

	public void DismissRatchetReminder() => Update(AppSettingsFile, s => s.RatchetReminderDismissed = true);

	public bool AreUpdateMessagesOff => Load(AppSettingsFile).MessagesOff || Load(SharedSettingsFile).MessagesOff;

	/// <summary>Turns the messages on for this application and clears an "off for all applications".</summary>
	public void TurnOnUpdateMessages()
	{
		Update(AppSettingsFile, s => s.MessagesOff = false);
		Update(SharedSettingsFile, s => s.MessagesOff = false);
	}

	public void TurnOffUpdateMessages(bool allApplications) => Update(allApplications ? SharedSettingsFile : AppSettingsFile, s => s.MessagesOff = true);

	public Task<RatchetAddResult> AddToRatchetAsync(CancellationToken cancellationToken = default) => Task.FromResult(new RatchetAddResult());

	private static Settings Load(string path)
	{
		if (!File.Exists(path))
		{
			return new Settings();
		}
		try
		{
			return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
		}
		catch (JsonException)
		{
			// A damaged settings file counts as the defaults; the next change writes it anew.
			return new Settings();
		}
	}

	private static void Update(string path, Action<Settings> change)
	{
		var settings = Load(path);
		change(settings);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, JsonSerializer.Serialize(settings));
	}

	internal sealed class Settings
	{
		public bool MessagesOff { get; set; }
		public string? SkippedVersion { get; set; }
		public bool RatchetReminderDismissed { get; set; }
		public DateTimeOffset? RatchetReminderShown { get; set; }
	}

	internal sealed class Feed
	{
		[JsonPropertyName("version")]
		public string? Version { get; set; }

		[JsonPropertyName("notes")]
		public string? Notes { get; set; }
	}
}
