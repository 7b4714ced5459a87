// Back-port for the net48 build only: RegexOptions.NonBacktracking (.NET 7). .NET Framework has only the backtracking
// engine, and its Regex refuses the real flag value (1024) with an ArgumentOutOfRangeException, which the callers
// would report as a bad pattern. So the flag asks for nothing here and every pattern runs on the backtracking engine.
namespace System.Text.RegularExpressions;

internal static class RegexNonBacktracking
{
    extension(RegexOptions)
    {
        public static RegexOptions NonBacktracking => RegexOptions.None;
    }
}
