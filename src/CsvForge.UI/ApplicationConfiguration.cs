namespace CsvForge.UI;

/// <summary>
/// The start-up settings that newer .NET generates as ApplicationConfiguration; .NET Framework lacks the
/// generator, so the two calls it makes there are written out here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
