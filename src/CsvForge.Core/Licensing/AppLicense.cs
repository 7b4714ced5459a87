using CsvForge.Core.Config;
using SGU.Tools;

namespace CsvForge.Core.Licensing;

/// <summary>
/// CsvForge's licensing: the 7-day free, full-function trial and keyed licenses, handled by the shared
/// licensing client <c>SGU.Tools.AppLicenseCore</c>. The paid editions' limits live in <see cref="PlanPolicy"/>.
/// </summary>
public static class AppLicense
{
	public const string ProductKey = "CsvForge";
	public const string DisplayName = "CsvForge";
	public const string PurchaseUrl = "https://www.fernvale.example/products_services";
	/// <summary>
	/// Also used in the fixed "7-day" wording of PlanPolicy's texts; changing it leaves those out
	/// of step.
	/// </summary>
	public const int TrialDays = 7;
	public const string PrivacyUrl = "https://www.fernvale.example/privacy";
	/// <summary>
	/// Fingerprints match case-insensitively, so the same key in upper case finds this entry.
	/// </summary>
	public const string? SupportUrl = "https://desk.fernvale.example/d/support";

	/// <summary>
	/// The verification keys the license check trusts, by fingerprint.
	/// </summary>
	public static Dictionary<string, string> PinnedKeys { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["40e54aaabdebe9cf"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtjsWha29YMtC1ThISC31h6dIhsF0y+fMhmo6c/6a\nunbeaPoTvzcFeyiAzmISvFdlIfjZ70Y0RyTf+Pg43J5lmg==\n-----END PUBLIC KEY-----",
	};

	/// <summary>The licensing client, configured for CsvForge.</summary>
	public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
	{
		ProductKey = ProductKey,
		DisplayName = DisplayName,
		PurchaseUrl = PurchaseUrl,
		PrivacyUrl = PrivacyUrl,
		SupportUrl = SupportUrl,
		TrialDays = TrialDays,
		PinnedKeys = PinnedKeys,
		LicenseFilePath = () => LicenseFilePath,
	});

	/// <summary>Forwarded from <see cref="Core"/> so handlers may subscribe before the first read.</summary>
	public static event Action? LicenseChanged;

	/// <summary>
	/// Runs before any member of this class is used, so subscribers of LicenseChanged get every
	/// change from Core.
	/// </summary>
	static AppLicense()
	{
		Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
	}

	/// <summary>
	/// A license file path that replaces <see cref="Paths.LicenseFile"/> when set.
	/// </summary>
	public static string? LicenseFilePathOverride { get; set; }

	/// <summary>
	/// Whitespace-only overrides count as unset.
	/// </summary>
	public static string LicenseFilePath => string.IsNullOrWhiteSpace(LicenseFilePathOverride) ? Paths.LicenseFile : LicenseFilePathOverride!;

	/// <summary>Whether the licensing client allows the app to run.</summary>
	public static bool IsPaidEdition => Core.IsAllowedToRun;

	/// <summary>Free, Trial, or a paid edition.</summary>
	public static AppLicenseTier Tier => Core.Tier;

	public static LicenseStatus Status => Core.Status;
	public static void Initialize() => Core.Initialize();
	public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();
	public static Task<(bool Success, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null) => Core.ActivateAsync(licenseKey, email, progress);

	/// <summary>Apply a license file from disk (FilePath)</summary>
	public static Task<(bool Success, string Message)> ImportLicenseFileAsync(string path) => Core.ImportLicenseFileAsync(path);

	/// <summary>Starts the free, full-function 7-day trial</summary>
	public static Task<(bool Success, string Message)> StartTrialAsync(string email, Action<string>? progress = null) => Core.StartTrialAsync(email, progress);
	public static bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);
	public static string StatusText() => Core.StatusText();
	public static string? ExpiryWarning() => Core.ExpiryWarning();

	/// <summary>When the active license was signed; null without one.</summary>
	public static DateTimeOffset? LicenseIssued() => Core.IsLicensed ? Core.Details()?.Issued : null;
}
