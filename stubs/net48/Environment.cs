// Stands in for Environment.TickCount64 (.NET Core 3.0): milliseconds since the system started,
// without the 24.9-day wrap of Environment.TickCount.
namespace DraleNo;

internal static class EnvironmentExtensions {
    extension(Environment) {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }
}
