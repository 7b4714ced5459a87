// Back-port for the net48 build only: System.Text.Unicode.Utf8.IsValid (.NET 8). A strict decoder refuses exactly
// what .NET's check refuses (bad or missing continuation bytes, overlong forms, surrogates, code points past U+10FFFF).
namespace System.Text.Unicode;

internal static class Utf8
{
    private static readonly UTF8Encoding Strict = new(false, true);

    public static unsafe bool IsValid(ReadOnlySpan<byte> value)
    {
        if (value.IsEmpty) return true;
        fixed (byte* p = value)
        {
            try
            {
                Strict.GetCharCount(p, value.Length);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }
}
