/*
 * Runs a self-test of startup error handling and writes one PASS line to the output file for each
 * group of checks that passes. It checks how protection errors are described and classified, the
 * 90-second native deadline, and the startup failure report. For the report it checks the fields,
 * replacement by later reports, a failed save that leaves the old report intact, and the 256-event
 * cap. All reports go to a fresh temporary folder that is deleted afterwards. The first failed
 * check stops the run; the output then ends with a FAIL line holding the exception, and the
 * process exit code is set to 1.
 */
using System.ComponentModel;
using System.Text.Json;

namespace DraleNo;

internal static class StartupDiagnosticsSelfTest
{
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    internal static void Run(string output)
    {
        // A GUID in the folder name keeps separate runs apart and lets the folder's file count be
        // checked later.
        string folder = Path.Combine(Path.GetTempPath(), "belrira-startup-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var results = new List<string>();
        try
        {
            // The description must contain both the code 225 and the complete file path given in
            // the message.
            string protectionMessage = SecureGame.Describe(new IOException(@"Windows declined access to C:\Games\Total Influence\ti.exe", -2147024671));
            Check(protectionMessage.Contains("225") && protectionMessage.Contains(@"C:\Games\Total Influence\ti.exe"), "missing protection code or complete file path");
            var native = new Win32Exception(226, @"C:\Games\Total Influence\ti.exe");
            var wrapped = new IOException("wrapper", native);
            // The native error is the inner exception of an IOException, so Block must look past
            // the wrapper to return code 226 and the path.
            Check(FileProtection.Block(wrapped) is (226, var path) && path == @"C:\Games\Total Influence\ti.exe", "wrapped native error lost");
            // An IOException carrying an ordinary HResult must not be classified as a protection
            // block.
            Check(FileProtection.Block(new IOException("unrelated", unchecked((int)0x80070005))) is null, "access denied misclassified");
            results.Add("PASS: protection codes 225 and 226 preserve the full path and ordinary access errors stay distinct");
            Check(GameStarter.StartupTimeout == TimeSpan.FromSeconds(90), "native startup must allow 90 seconds");
            results.Add("PASS: native startup deadline is 90 seconds");
            var failure = new IOException("network module fixture timeout");
            object?[] nativeEvents = [new { phase = "tls_bootstrap_prepared" }, new { phase = "debugger_detached" }];
            // A duration just past the deadline and two events are recorded so that each report
            // field can be checked.
            Check(StartupDiagnostics.TrySave(folder, "native_startup", TimeSpan.FromSeconds(91), failure, nativeEvents), "failure report was not saved");
            string reportPath = Path.Combine(folder, "startup-failure.json");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(reportPath)))
            {
                JsonElement root = document.RootElement;
                Check(root.GetProperty("launcher_version").GetString() == LauncherUpdate.CurrentVersion, "launcher version missing");
                Check(root.GetProperty("phase").GetString() == "native_startup", "startup phase missing");
                // 91 seconds must serialize as 91000 in elapsed_ms.
                Check(root.GetProperty("elapsed_ms").GetDouble() == 91000, "elapsed time missing");
                Check(root.GetProperty("native_timeout_seconds").GetDouble() == 90, "deadline missing");
                Check(root.GetProperty("error").GetProperty("message").GetString() == failure.Message, "error message missing");
                Check(root.GetProperty("error").GetProperty("type").GetString() == typeof(IOException).FullName, "error type missing");
                Check(root.GetProperty("error").GetProperty("hresult").GetInt32() == failure.HResult, "Windows error information missing");
                JsonElement events = root.GetProperty("native_events");
                Check(events[1].GetProperty("phase").GetString() == "debugger_detached", "native progress missing");
                // A zero offset shows the time was written as UTC.
                Check(root.GetProperty("created_utc").GetDateTimeOffset().Offset == TimeSpan.Zero, "report time must be UTC");
            }
            results.Add("PASS: failure report preserves the error, native stages, duration, deadline, version and UTC time");
            // A second save into the same folder with an empty event list must overwrite the
            // report, keeping no events from the first.
            Check(StartupDiagnostics.TrySave(folder, "tls_preflight", TimeSpan.FromSeconds(2), new IOException("second failure"), []), "second report failed");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(reportPath)))
            {
                Check(document.RootElement.GetProperty("phase").GetString() == "tls_preflight", "old report was not replaced");
                Check(document.RootElement.GetProperty("native_events").GetArrayLength() == 0, "old native events leaked into a new report");
            }
            // A single remaining file means each save's temporary file was moved or deleted.
            Check(Directory.GetFiles(folder).Length == 1, "temporary reports accumulated");
            results.Add("PASS: subsequent failures atomically replace the previous report without leftover temporary files");
            // Passing the report file itself as the folder makes directory creation fail with an
            // IOException. TrySave must then return false and leave the earlier report intact.
            Check(!StartupDiagnostics.TrySave(reportPath, "native_startup", TimeSpan.Zero, failure, nativeEvents), "unwritable report folder was accepted");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(reportPath)))
                Check(document.RootElement.GetProperty("phase").GetString() == "tls_preflight", "failed save damaged the previous report");
            results.Add("PASS: an unwritable diagnostics folder does not replace the original startup error or damage the previous report");
            // 300 events go through the 256 cap, so indexes 44 to 299 remain and the last kept
            // event has index 299.
            object?[] longTrace = Enumerable.Range(0, 300).Select(index => new { phase = "exception", index }).ToArray<object?>();
            Check(StartupDiagnostics.TrySave(folder, "native_startup", TimeSpan.FromSeconds(90), failure, longTrace), "bounded trace report failed");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(reportPath)))
            {
                JsonElement events = document.RootElement.GetProperty("native_events");
                Check(events.GetArrayLength() == 256 && events[255].GetProperty("index").GetInt32() == 299, "report must keep the latest 256 events");
            }
            results.Add("PASS: diagnostic trace is bounded and preserves the latest native events");
            File.WriteAllLines(output, results);
        }
        catch (Exception e) { File.WriteAllText(output, string.Join(Environment.NewLine, results) + Environment.NewLine + "FAIL: " + e); Environment.ExitCode = 1; }
        finally { Directory.Delete(folder, true); }
    }
}
