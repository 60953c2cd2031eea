/*
 * Reads the state of another Windows process through its handle without letting one failed probe
 * hide the others. ReadBytes and ReadUInt32 turn a failed or short ReadProcessMemory into a
 * Win32Exception. ExitCode tells a running process from an exited one. Capture combines these with
 * a module listing into a NativeStartupState, whose Errors array holds each probe that failed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DraleNo;

internal sealed record NativeProbeError(string Field, int? Win32Error, string Message);

internal sealed record NativeStartupState(
	uint Pid, bool? Exited, uint? ExitCode, uint? NetworkModuleHandle, uint? BootstrapPhase,
	bool? OrangeLoaded, bool? SilverLoaded, NativeProbeError[] Errors);

internal static class NativeStartupProbe {
	[DllImport("kernel32", SetLastError = true)]
	static extern bool ReadProcessMemory(nint process, nint address, byte[] data, nuint size, out nuint read);
	[DllImport("kernel32", SetLastError = true)]
	static extern uint WaitForSingleObject(nint handle, uint milliseconds);
	[DllImport("kernel32", SetLastError = true)]
	static extern bool GetExitCodeProcess(nint process, out uint code);

	internal static uint ReadUInt32(nint process, long address) =>
		BitConverter.ToUInt32(ReadBytes(process, address, sizeof(uint)));

	/// <summary>
	/// Throws instead of returning partial data, so a caller never mistakes unread zero bytes for a
	/// real value; the message reports how many of the requested bytes arrived.
	/// </summary>
	internal static byte[] ReadBytes(nint process, long address, int length) {
		var data = new byte[length];
		if (!ReadProcessMemory(process, new IntPtr(address), data, (nuint)length, out nuint read) || (int)read != length)
			throw new Win32Exception(Marshal.GetLastWin32Error(), $"ReadProcessMemory(0x{address:x}): {read}/{length} bytes.");
		return data;
	}

	/// <summary>
	/// Polls with a zero timeout. 258 (WAIT_TIMEOUT) means the process is still running and yields
	/// null, and 0 means it is signalled, so a real exit code of 259 comes back as 259 instead of
	/// being read as still active.
	/// </summary>
	internal static uint? ExitCode(nint process) {
		const uint Timeout = 258;
		const uint Failed = unchecked((uint)-1);
		uint wait = WaitForSingleObject(process, 0);
		if (wait == Timeout) return null;
		if (wait == Failed) throw new Win32Exception(Marshal.GetLastWin32Error());
		if (wait != 0) throw new IOException($"Unexpected process wait result: {wait}.");
		if (!GetExitCodeProcess(process, out uint code)) throw new Win32Exception(Marshal.GetLastWin32Error());
		return code;
	}

	internal static NativeStartupState Capture(nint process, uint pid, long? bootstrapPhaseAddress) {
		var errors = new List<NativeProbeError>();
		// Records a failed read under its field name and returns null, so the remaining probes
		// still run.
		uint? ReadValue(string field, long address) {
			try { return ReadUInt32(process, address); }
			catch (Win32Exception exception) { errors.Add(new(field, exception.NativeErrorCode, exception.Message)); return null; }
		}
		bool? exited = null, orange = null, silver = null;
		uint? code = null, network = null, bootstrap = null;
		try { code = ExitCode(process); exited = code is not null; }
		catch (Exception exception) when (exception is Win32Exception or IOException) {
			errors.Add(new("process_state", (exception as Win32Exception)?.NativeErrorCode, exception.Message));
		}
		// When the process is known to have exited, the memory and module probes are skipped and
		// their fields stay null; if the exit check itself failed, exited is null and the probes
		// still run.
		if (exited != true) {
			network = ReadValue("network_module_handle", 0x0076_DA80L);
			if (bootstrapPhaseAddress is { } phase) bootstrap = ReadValue("bootstrap_phase", phase);
			try {
				using Process runtime = Process.GetProcessById(checked((int)pid));
				var modules = runtime.Modules.Cast<ProcessModule>()
					.Select(module => module.ModuleName).ToHashSet(StringComparer.OrdinalIgnoreCase);
				orange = modules.Contains("orange.dll");
				silver = modules.Contains("silver.dll");
			} catch (Exception exception) when (exception is Win32Exception or ArgumentException or InvalidOperationException) {
				errors.Add(new("modules", (exception as Win32Exception)?.NativeErrorCode, exception.Message));
			}
		}
		return new(pid, exited, code, network, bootstrap, orange, silver, errors.ToArray());
	}
}
