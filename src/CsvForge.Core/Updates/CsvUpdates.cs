/*
 * Supplies CsvForge's identity to the shared update checker: a fixed product GUID and app name,
 * packed into a new config for each checker built.
 */
using SGU.Tools;

namespace CsvForge.Core.Updates;

/// <summary>
/// What CsvForge's own update check identifies itself as.
/// </summary>
public static class CsvUpdates
{
	public const string ProductGuidText = "768E8E63-87DC-4510-93B0-B954C702164D";
	public const string AppName = "CsvForge";

	/// <summary>
	/// Parsed once when the class is first used, so a malformed GUID text would fail that first
	/// use.
	/// </summary>
	public static Guid ProductGuid { get; } = Guid.Parse(ProductGuidText);

	public static RatchetUpdateCheckerConfig Config() => new()
	{
		ProductGuid = ProductGuid,
		AppName = AppName,
	};

	public static RatchetUpdateChecker CreateChecker() => new(Config());
}
