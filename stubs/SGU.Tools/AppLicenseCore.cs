// Stand-in for the licensing half of the maker's private SGU.Tools library. The licence server behind
// the real client is not rebuilt, so this one always refuses: the app stays on the Free tier, trials,
// activations and licence files are refused with a plain message, no licence file is read or written
// and no key is ever accepted or made. E-mail checking and the status sentence do their real work.
using System.Text.RegularExpressions;

namespace SGU.Tools;

public enum AppLicenseTier
{
	Free,
	Trial,
	Paid,
}

public enum LicenseStatus
{
	Unlicensed,
}

/// <summary>What the product tells the licensing client about itself.</summary>
public sealed class AppLicenseOptions
{
	public string ProductKey { get; set; } = "";
	public string DisplayName { get; set; } = "";
	public string PurchaseUrl { get; set; } = "";
	public string PrivacyUrl { get; set; } = "";
	public string? SupportUrl { get; set; }
	public int TrialDays { get; set; }
	/// <summary>Verification keys by fingerprint.</summary>
	public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
	public Func<string> LicenseFilePath { get; set; } = () => "";
}

/// <summary>An active licence's facts.</summary>
public sealed class LicenseDetails
{
	public DateTimeOffset Issued { get; set; }
}

/// <summary>The licensing client for one product.</summary>
public sealed class AppLicenseCore
{
	private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$", RegexOptions.CultureInvariant);

	private readonly AppLicenseOptions _options;

	public AppLicenseCore(AppLicenseOptions options)
	{
		_options = options;
	}

	/// <summary>The state never changes here, so no handler is ever called.</summary>
	public event EventHandler? LicenseChanged { add { } remove { } }

	public bool IsAllowedToRun => false;
	public bool IsLicensed => false;
	public AppLicenseTier Tier => AppLicenseTier.Free;
	public LicenseStatus Status => LicenseStatus.Unlicensed;

	/// <summary>The real client loads the licence file here; no file is read.</summary>
	public void Initialize()
	{
	}

	public Task RevalidateIfDueAsync() => Task.CompletedTask;

	public Task<(bool Success, string Message)> StartTrialAsync(string email, Action<string>? progress = null) => Refused();

	public Task<(bool Success, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null) => Refused();

	public Task<(bool Success, string Message)> ImportLicenseFileAsync(string path) => Refused();

	private Task<(bool Success, string Message)> Refused() =>
		Task.FromResult((false, $"The license service refuses this request; {_options.DisplayName} stays on the Free edition."));

	/// <summary>One address with a local part, an @ and a dotted domain, without spaces.</summary>
	public static bool IsValidEmail(string email) => EmailPattern.IsMatch(email);

	public string StatusText() => $"{Tier} edition.";

	/// <summary>Null: nothing is licensed, so nothing expires.</summary>
	public string? ExpiryWarning() => null;

	/// <summary>The active licence, or null without one.</summary>
	public LicenseDetails? Details() => null;
}

/// <summary>Reads the features of the active licence.</summary>
public static class LicenseManager
{
	/// <summary>A feature's licensed value; null, as no licence is ever active.</summary>
	public static string? GetFeature(string name) => null;
}
