/*
 * Writes a JSON report of a failed startup phase to startup-failure.json in the given folder,
 * replacing any earlier report. It returns false instead of throwing when the file system refuses
 * the write.
 */
using System.ComponentModel;
using System.Text.Json;

namespace DraleNo;

internal static class StartupDiagnostics
{
    internal static bool TrySave(string folder, string phase, TimeSpan elapsed, Exception error, object?[] nativeEvents)
    {
        try
        {
            // native holds the Win32 code only for a Win32Exception. preflight is null unless the
            // error's Data carries a native_startup entry. Only the latest 256 events are kept.
            string value = JsonSerializer.Serialize(new
            {
                created_utc = DateTimeOffset.UtcNow,
                launcher_version = LauncherUpdate.CurrentVersion,
                phase,
                elapsed_ms = elapsed.TotalMilliseconds,
                native_timeout_seconds = GameStarter.StartupTimeout.TotalSeconds,
                error = new { type = error.GetType().FullName, message = error.Message, hresult = error.HResult, native = (error as Win32Exception)?.NativeErrorCode },
                preflight = error.Data["native_startup"],
                native_events = nativeEvents.TakeLast(256).ToArray(),
            }, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            // Only IO and access errors are caught. Any other exception, such as a serialization
            // failure, still reaches the caller.
            SettingsFile.Save(Path.Combine(folder, "startup-failure.json"), value);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
