using CsvForge.Engine;
using SGU.Tools;
using FeatureFlags = SGU.Tools.LicenseManager;

namespace CsvForge.Core.Licensing;

/// <summary>
/// What a tier may do in operations, in rows: the free edition's cap on rows in one operation and its
/// recipes/compare/watch locks, or a licensed plan's. (Files of any size may always be opened and viewed.)
/// </summary>
public sealed record Plan(string Name, long? MaxRows, bool Recipes, bool Compare, bool Watch)
{
	/// <summary>Unlimited rows with the premium tools on: trial and paid editions.</summary>
	public static Plan Everything(string name) => new(name, null, true, true, true);

	/// <summary>
	/// Uses the constant so the free ceiling and the bar texts stay one number.
	/// </summary>
	public static Plan Free { get; } = new("Free", PlanPolicy.FreeMaxRows, false, false, false);

	/// <summary>The engine's operation limits for this plan.</summary>
	public OperationLimits Limits => new(MaxRows);
}

/// <summary>
/// One reading of the edition model. Editions: free (no activation), the 7-day trial (every premium feature
/// for the trial's length), and a paid edition (the maxRows/recipes/compare/watch features of its license).
/// </summary>
public static class PlanPolicy
{
	/// <summary>A license feature names its own ceiling with an integer; <c>unlimited</c> (or no value) means no ceiling.</summary>
	public const string MaxRowsFeature = "maxRows";
	public const string RecipesFeature = "recipes";
	public const string CompareFeature = "compare";
	public const string WatchFeature = "watch";

	/// <summary>The free edition's per-operation row ceiling.</summary>
	public const long FreeMaxRows = 250_000;

	/// <summary>
	/// The line shown while unlicensed; it names the actual limit.
	/// </summary>
	public const string FreeBarText = "Free edition: view any file; operations up to 250,000 rows. Recipes, compare and folder watch need the free 7-day trial or a license.";

	/// <summary>Reads a tier's feature set. Free has no features; Trial has all; paid reads the licensed values.</summary>
	public static Plan For(AppLicenseTier tier, Func<string, string?> feature)
	{
		// Any tier other than Free and Trial, including values added later, is read as paid.
		switch (tier)
		{
			case AppLicenseTier.Free:
				return Plan.Free;
			case AppLicenseTier.Trial:
				return Plan.Everything("Trial");
			default:
				return new Plan(
					Name: "Paid",
					MaxRows: Rows(feature(MaxRowsFeature)),
					Recipes: Flag(feature(RecipesFeature), Plan.Free.Recipes),
					Compare: Flag(feature(CompareFeature), Plan.Free.Compare),
					Watch: Flag(feature(WatchFeature), Plan.Free.Watch));
		}
	}

	/// <summary>
	/// Flag values are "true" or "false" (case-insensitive); no value means on. Any other value falls back to the
	/// <paramref name="freeValue"/> the unlicensed tier has.
	/// </summary>
	public static bool Flag(string? value, bool freeValue)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			// A missing or blank value means on: a paid license that omits a flag gets the
			// feature.
			return true;
		}
		if (value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		if (value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		return freeValue;
	}

	/// <summary>Reads a row ceiling: unlimited or no value means none; an unreadable value falls back to the free edition's ceiling.</summary>
	public static long? Rows(string? value)
	{
		if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		// No sign, spaces or separators allowed; "0", "-5" or "1,000" all fall back to 250,000,
		// while overflow fails TryParse the same way.
		return long.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : FreeMaxRows;
	}

	/// <summary>What the licensing layer currently grants.</summary>
	public static Plan Current() => For(AppLicense.Core.Tier, name => FeatureFlags.GetFeature(name));

	/// <summary>The message shown when a feature needs a license.</summary>
	public static string NeedsLicense(string featureName) => $"{featureName} {(featureName.EndsWith('s') ? "need" : "needs")} a license or the free 7-day trial. Free edition: view any file and run operations on files up to {FreeMaxRows:N0} rows. Start the trial on the License tab.";

	public static string FreeNote => $"Free edition: open, search and filter files of any size; split, merge, de-duplicate and export on files up to {FreeMaxRows:N0} rows. " + "Start the free 7-day trial on the License tab for unlimited rows, recipes, compare and folder watch.";
}
