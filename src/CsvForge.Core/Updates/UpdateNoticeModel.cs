using System.Text.RegularExpressions;
using SGU.Tools;
using Serilog;

namespace CsvForge.Core.Updates;

/// <summary>What kind of notice this is.</summary>
public enum UpdateNoticeKind
{
	NewVersion,
	Ratchet,
}

/// <summary>
/// One line for the update notices at the top of the main window, ready for the UI.
/// </summary>
public sealed record UpdateNotice(
	UpdateNoticeKind Kind,
	string Text,
	/// <summary>The release notes or download URL, when it is a web link.</summary>
	string? ReleaseNotesUrl = null,
	/// <summary>The newer version's text, when this notice is about a new version (for "Skip this version").</summary>
	string? Version = null,
	/// <summary>For a Ratchet notice: whether a "Add to Ratchet" button belongs next to it.</summary>
	bool OfferAddToRatchet = false);

/// <summary>
/// Knows what an update check means for the UI: assembles the notice text, gates the server's URL and remembers
/// the per-UI session facts the checker does not.
/// </summary>
public sealed class UpdateNoticeModel
{
	private readonly RatchetUpdateChecker _checker;
	/// <summary>
	/// Per instance only: after a successful add, this UI stops offering the button even if the
	/// next result still says CanAddToRatchet.
	/// </summary>
	private bool _addedToRatchet = false;

	public UpdateNoticeModel(RatchetUpdateChecker checker, string installedVersion)
	{
		_checker = checker ?? throw new ArgumentNullException(nameof(checker));
		InstalledVersion = installedVersion;
	}

	public static UpdateNoticeModel ForProduct(string installedVersion) => new(CsvUpdates.CreateChecker(), installedVersion);

	/// <summary>The version this UI is.</summary>
	public string InstalledVersion { get; }

	/// <summary>The result of the most recent check, or null before the first one.</summary>
	public UpdateCheckResult? LastResult { get; private set; }

	/// <summary>Runs the check and remembers its result; null when the check failed.</summary>
	public async Task<UpdateCheckResult?> CheckAsync(CancellationToken cancellationToken = default)
	{
		UpdateCheckResult result;
		try
		{
			// A cancel the caller asked for is rethrown; any other exception, including a
			// timeout-driven cancel, becomes a logged null.
			result = await _checker.CheckForUpdateAsync(InstalledVersion, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Update check failed unexpectedly");
			return null;
		}
		switch (result.Status)
		{
			case UpdateCheckStatus.RequestFailed:
			case UpdateCheckStatus.BadResponse:
				Log.Warning("Update check: {Status} ({Error})", result.Status, result.Error);
				break;
			default:
				Log.Information("Update check: {Status}, latest {Latest}, Ratchet {Ratchet}", result.Status, result.LatestVersionText, result.RatchetState);
				break;
		}
		// Only a completed check replaces LastResult; a failed one leaves the previous result in
		// place.
		LastResult = result;
		return result;
	}

	// ──────────────────────────────── what to show ────────────────────────────────

	/// <summary>The lines to show for a check result: a notice for a newer version, a notice for a Ratchet problem. Empty when nothing is to show.</summary>
	public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? r)
	{
		var notices = new List<UpdateNotice>();
		if (r is null)
		{
			return notices;
		}
		// An empty version text would make a sentence naming no version, so no notice is made.
		if (r.ShowUpdateNotice && r.LatestVersionText.Length > 0)
		{
			notices.Add(new UpdateNotice(
				UpdateNoticeKind.NewVersion,
				$"{CsvUpdates.AppName} {r.LatestVersionText} is available (you have {InstalledVersion}).",
				IsWebLink(r.ReleaseNotesUrl) ? r.ReleaseNotesUrl : null,
				r.LatestVersionText));
		}
		if (r.ShowRatchetReminder)
		{
			var offer = r.CanAddToRatchet && !_addedToRatchet;
			// The offer text is used only when there is one; otherwise the plain reminder is
			// shown, still with the offer flag set.
			var text = offer && r.RatchetAddOffer.Length > 0 ? r.RatchetAddOffer : r.RatchetReminder;
			// Both texts empty gives no Ratchet notice at all.
			if (text.Length > 0)
			{
				notices.Add(new UpdateNotice(UpdateNoticeKind.Ratchet, text, null, null, offer));
			}
		}
		return notices;
	}

	/// <summary>"Skip this version": the check stops announcing the notice's version.</summary>
	public void SkipVersion(UpdateNotice notice) { if (notice.Version is { Length: > 0 } v) _checker.SkipVersion(v); }

	/// <summary>Records that the Ratchet reminder was shown.</summary>
	public void ReminderShown() => _checker.MarkRatchetReminderShown();

	/// <summary>"Don't show again": dismisses the reminder.</summary>
	public void DontShowReminderAgain() => _checker.DismissRatchetReminder();

	/// <summary>Whether "show update messages" is off.</summary>
	public bool MessagesOff => _checker.AreUpdateMessagesOff;

	/// <summary>Turns the update messages on (the default) or off, optionally for the other applications as well.</summary>
	public void SetMessages(bool show, bool allSguApplications = false)
	{
		// Always turns on first, so turning off with a different scope replaces the old setting
		// instead of adding to it.
		_checker.TurnOnUpdateMessages();
		if (!show)
		{
			_checker.TurnOffUpdateMessages(allSguApplications);
		}
	}

	/// <summary>
	/// Asks Ratchet to keep CsvForge up to date. On success the "Add to Ratchet" offer is no longer made in this UI.
	/// </summary>
	public async Task<(bool Success, string Message)> AddToRatchetAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			var r = await _checker.AddToRatchetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
			if (r.IsManaged)
			{
				_addedToRatchet = true;
				return (true, "Ratchet will keep CsvForge up to date.");
			}
			// Not managed is a failure too: it falls through to the same message as an exception.
			Log.Warning("Add to Ratchet: {Status} ({Error})", r.Status, r.Error);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Add to Ratchet failed unexpectedly");
		}
		return (false, "Couldn't add CsvForge to Ratchet. Open Ratchet from its tray icon and add it there.");
	}

	// ──────────────────────────────── helpers ────────────────────────────────

	/// <summary>
	/// Only an absolute http/https URL may leave the check result.
	/// </summary>
	public static bool IsWebLink(string url) =>
		Uri.TryCreate(url, UriKind.Absolute, out var uri)
		&& (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

	/// <summary>
	/// Stops at whitespace, quotes and angle brackets, so a link inside quotes or markup ends at
	/// the delimiter.
	/// </summary>
	private static readonly Regex UrlPattern = new(@"https?://[^\s""<>]+", RegexOptions.CultureInvariant);

	/// <summary>
	/// The URLs found in a line of text, as (offset, length, url) with trailing prose punctuation trimmed.
	/// </summary>
	public static IReadOnlyList<(int Index, int Length, string Url)> LinksIn(string? text)
	{
		var links = new List<(int, int, string)>();
		foreach (Match m in UrlPattern.Matches(text ?? ""))
		{
			var url = m.Value.TrimEnd('.', ',', ')', ';', ':');
			if (IsWebLink(url)) links.Add((m.Index, url.Length, url));
		}
		return links;
	}
}
