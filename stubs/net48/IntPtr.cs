// Stands in for the nint members of .NET 5 (nint.Zero, and ToInt64 on a nint value), which C#
// does not find on IntPtr for .NET Framework 4.8.
namespace DraleNo;

internal static class IntPtrExtensions {
    extension(nint) {
        public static nint Zero => IntPtr.Zero;
    }
    extension(nint value) {
        public long ToInt64() => ((IntPtr)value).ToInt64();
    }
}
