/*
 * Creates an unnamed Windows job object that kills its processes when the job's last handle
 * closes, and adds process handles to it. Callers assign each game process after starting it.
 * Disposing the instance, or the launcher ending and its handles closing, terminates every
 * assigned process that is still alive.
 */
namespace DraleNo;

using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

// Job object that terminates the assigned game processes when the launcher's handle closes.
sealed class GameLifetime : IDisposable
{
    /// <summary>
    /// These are the JobObjectExtendedLimitInformation class and the
    /// JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE flag.
    /// </summary>
    private const int ExtendedLimitInformation = 9;
    private const uint KillOnJobClose = 0x2000;

    private readonly SafeFileHandle handle;

    [DllImport("kernel32", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32", EntryPoint = "SetInformationJobObject", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int kind, ref ExtendedLimits value, uint size);

    [DllImport("kernel32", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);

    internal GameLifetime()
    {
        handle = CreateJobObject(nint.Zero, null);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        ExtendedLimits limits = new() { Basic = new BasicLimits { Flags = KillOnJobClose } };
        if (!SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>()))
        {
            int error = Marshal.GetLastWin32Error();
            // The error is read before disposing so that closing cannot overwrite it, and the
            // handle is not left open.
            handle.Dispose();
            throw new Win32Exception(error);
        }
    }

    internal void Assign(nint process)
    {
        if (!AssignProcessToJobObject(handle, process))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Dispose()
    {
        handle.Dispose();
    }

    private struct BasicLimits
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public nuint MinWorkingSet;
        public nuint MaxWorkingSet;
        public uint ActiveProcesses;
        public nuint Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    /// <summary>
    /// Field order and pointer-sized members mirror JOBOBJECT_EXTENDED_LIMIT_INFORMATION, so the
    /// size from Marshal.SizeOf matches the native layout in 32- and 64-bit processes.
    /// </summary>
    private struct ExtendedLimits
    {
        public BasicLimits Basic;
        public IoCounters Io;
        public nuint ProcessMemory;
        public nuint JobMemory;
        public nuint PeakProcessMemory;
        public nuint PeakJobMemory;
    }

    private struct IoCounters
    {
        public ulong Read;
        public ulong Write;
        public ulong Other;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }
}
