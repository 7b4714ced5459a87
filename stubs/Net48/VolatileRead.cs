// Back-port for the net48 builds only: Volatile.Read over a readonly reference (.NET 8), which the desktop
// program's RowList calls. .NET Framework has only the overload over a writable reference; reading through it
// is the same volatile read.
namespace System.Threading;

using System.Runtime.CompilerServices;

internal static class VolatileRead
{
    extension(Volatile)
    {
        public static long Read(ref readonly long location) => Volatile.Read(ref Unsafe.AsRef(in location));
    }
}
