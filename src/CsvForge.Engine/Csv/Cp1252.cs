using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
/// windows-1252 is the encoding Excel writes "plain" CSV in: bytes
/// 128-159 hold characters such as the euro sign and curly quotes that are not Latin-1. The
/// engine is byte oriented and works in UTF-8, so precompute the conversion once instead of
/// decoding and re-encoding per row.
/// </summary>
internal static class Cp1252
{
    /// <summary>
    /// Indexed by source byte. Each entry is the UTF-8 bytes of that character, one to three bytes
    /// long.
    /// </summary>
    internal static readonly byte[][] Utf8 = Build();

    private static byte[][] Build()
    {
        // .NET Core does not ship code pages by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding cp1252 = Encoding.GetEncoding(1252);
        byte[][] map = new byte[256][];
        for (int b = 0; b < 256; b++)
        {
            // Bytes that windows-1252 leaves undefined decode to whatever the code page provider
            // returns. This keeps the table complete for all 256 values.
            map[b] = Encoding.UTF8.GetBytes(cp1252.GetString(new[] { (byte)b }));
        }

        return map;
    }
}
