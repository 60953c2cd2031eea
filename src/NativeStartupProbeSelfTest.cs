/*
 * Self-test for NativeStartupProbe that runs against this process and short-lived cmd.exe
 * children. It writes one PASS line per group, or a FAIL line with the exception if any check
 * throws. It covers reads of a live zero versus an unreadable address, running versus exited
 * processes, and snapshot field and error capture. It also checks that a saved startup failure
 * report carries the snapshot and the Windows error code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace DraleNo;

internal static class NativeStartupProbeSelfTest {
	static void Check(bool value, string message) { if (!value) throw new Exception(message); }

	internal static void Run(string output) {
		var passed = new List<string>();
		string directory = Path.Combine(Path.GetTempPath(), "belrira-native-state-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		// Four bytes of unmanaged memory in this process serve as a known readable address, first
		// holding 0 and then 3, the value later used as the bootstrap phase.
		nint value = Marshal.AllocHGlobal(sizeof(uint));
		try {
			using Process current = Process.GetCurrentProcess();
			Marshal.WriteInt32(value, 0);
			Check(NativeStartupProbe.ReadUInt32(current.Handle, value.ToInt64()) == 0, "a valid zero was rejected");
			Marshal.WriteInt32(value, 3);
			Check(NativeStartupProbe.ReadUInt32(current.Handle, value.ToInt64()) == 3, "a valid value was lost");
			try {
				NativeStartupProbe.ReadUInt32(current.Handle, 0);
				throw new Exception("an invalid address was silently treated as zero");
			} catch (Win32Exception exception) {
				Check(exception.NativeErrorCode != 0, "Windows read error was lost");
			}
			passed.Add("PASS: real process-memory reads distinguish a valid zero from an unreadable address");
			Check(NativeStartupProbe.ExitCode(current.Handle) is null, "a running process was reported as exited");
			// 259 matches the STILL_ACTIVE code, so this exit code reads back correctly only
			// because ExitCode checks the wait state before asking for the exit code.
			foreach (uint expected in new uint[] { 37, 259 }) {
				var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe")) {
					UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
				};
				foreach (string argument in new[] { "/d", "/c", "exit", "/b", expected.ToString() })
					startInfo.ArgumentList.Add(argument);
				using Process owned = Process.Start(startInfo) ?? throw new IOException("owned test process did not start");
				Check(owned.WaitForExit(5000), "owned test process did not exit");
				Check(NativeStartupProbe.ExitCode(owned.Handle) == expected, "actual exit code was not preserved");
				// Capture on an exited child must keep the module fields null, since the probe
				// skips memory and module reads after exit.
				NativeStartupState exitedState = NativeStartupProbe.Capture(owned.Handle, (uint)owned.Id, null);
				Check(exitedState.Exited == true && exitedState.ExitCode == expected, "exited-process snapshot was incorrect");
				Check(exitedState.OrangeLoaded is null && exitedState.SilverLoaded is null,
					"module absence was fabricated after exit");
			}
			passed.Add("PASS: running processes and exited processes are distinct, including an actual exit code of 259");
			NativeStartupState complete = NativeStartupProbe.Capture(current.Handle, (uint)current.Id, value.ToInt64());
			Check(complete.Exited == false && complete.BootstrapPhase == 3, "live process/bootstrap state was not captured");
			Check(complete.OrangeLoaded == false && complete.SilverLoaded == false, "absent native DLLs were reported as loaded");
			// Address 0 is unreadable, so the bootstrap read fails and must appear in Errors while
			// module inspection still runs.
			var invalid = NativeStartupProbe.Capture(current.Handle, (uint)current.Id, 0);
			Check(invalid.BootstrapPhase is null &&
				invalid.Errors.Any(e => e.Field == "bootstrap_phase" && e.Win32Error != 0),
				"an unreadable bootstrap phase was not diagnosed");
			Check(invalid.OrangeLoaded == false, "a failed memory read prevented module inspection");
			passed.Add("PASS: snapshots capture bootstrap/module state and preserve individual probe failures");
			// The snapshot is attached through the exception's Data under native_startup; the test
			// then expects startup-failure.json to expose native_state.bootstrap_phase and
			// error.win32_error_code.
			var failure = new System.ComponentModel.Win32Exception(5, "owned read failure");
			failure.Data["native_startup"] = complete;
			Check(StartupDiagnostics.TrySave(directory, "native_startup", TimeSpan.FromSeconds(1), failure), "snapshot report failed");
			using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "startup-failure.json")))) {
				Check(document.RootElement.GetProperty("native_state").GetProperty("bootstrap_phase").GetUInt32() == 3,
					"snapshot was omitted from JSON");
				Check(document.RootElement.GetProperty("error").GetProperty("win32_error_code").GetInt32() == 5,
					"native Windows error code was omitted");
			}
			passed.Add("PASS: the saved failure report includes the native snapshot and Windows error code");
			File.WriteAllLines(output, passed);
		} catch (Exception exception) {
			File.WriteAllText(output, string.Join(Environment.NewLine, passed) + Environment.NewLine + "FAIL: " + exception);
			Environment.ExitCode = 1;
		} finally {
			// Runs after either outcome, freeing the probe buffer and recursively deleting the
			// temporary report directory.
			Marshal.FreeHGlobal(value);
			Directory.Delete(directory, true);
		}
	}
}
