namespace CsvForge.Core;

/// <summary>
/// What CsvForge transmits, as text: <see cref="PrivacySentence"/> is the short statement,
/// <see cref="Disclosure"/> the full one.
/// </summary>
public static class AppDisclosure
{
	/// <summary>The short statement.</summary>
	public const string PrivacySentence =
		"CsvForge reads and writes your files only on this PC; they are never uploaded. It sends only: license "
		+ "check data (license key, email, a hashed machine id, product name and version), the version number for "
		+ "the update check, and, when CsvForge itself fails, the error text (with e-mail addresses and your "
		+ "Windows user name masked) to Fernvale for support.";

	/// <summary>The full license and privacy disclosure.</summary>
	public const string Disclosure =
		"CsvForge reads and writes your files only on this PC; they are never uploaded. It sends only: license "
		+ "check data (license key, email, a hashed machine id, product name and version), the version number for "
		+ "the update check, and, when CsvForge itself fails, the error text (with e-mail addresses and your "
		+ "Windows user name masked) to Fernvale for support.\r\n\r\n"
		+ "An error text can contain the name of the file CsvForge was working on, never its contents. "
		+ "Error reports to Fernvale are always on and cannot be switched off; the update check can be turned off "
		+ "in the settings (\"Show update messages\").";
}
