/*
 * Keeps the launcher's embedded icon on the visible top-level windows of one game process. The
 * constructor loads the icon at small and large sizes and starts Monitor, which enumerates windows
 * every 250 ms and hands each one to Apply. Apply sets both icons only when a window of that
 * process doesn't already report them, and counts each verified change. DisposeAsync stops the
 * loop and waits for it before releasing the icons. AttachExisting checks a running executable
 * against accepted hashes, attaches to it, and reports once the first icon lands.
 */
namespace DraleNo;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

internal sealed class GameWindowIcon : IAsyncDisposable
{
    [DllImport("user32")]
    private static extern bool EnumWindows(WindowCallback callback, nint parameter);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint window, uint message, nuint wparam, nint lparam, uint flags, uint timeout, out nint result);
    [DllImport("user32")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    /// <summary>
    /// Window message values for reading and setting a window icon, plus the send flag that gives
    /// up on a hung window.
    /// </summary>
    private const uint GetIcon = 0x7F, SetIcon = 0x80, AbortIfHung = 0x2;

    private readonly Process game;
    private readonly Icon small;
    private readonly Icon large;
    private readonly Task monitor;
    private readonly CancellationTokenSource stop = new();
    private int applications;
    /// <summary>
    /// Incremented on the monitor thread with Interlocked and read from other threads, hence the
    /// volatile read.
    /// </summary>
    internal int Applications => Volatile.Read(ref applications);

    internal GameWindowIcon(Process game)
    {
        this.game = game;
        using var stream = typeof(GameWindowIcon).Assembly.GetManifestResourceStream("DraleNo.icon.ico")!;
        small = new(stream, SystemInformation.SmallIconSize);
        // The resource stream is read once per size, so it is rewound before the second load.
        stream.Position = 0;
        large = new(stream, new Size(256, 256));
        monitor = Task.Run(Monitor);
    }

    /// <summary>
    /// A kind of 0 selects the small icon and 1 the large one. The 100 ms timeout with AbortIfHung
    /// keeps a frozen window from stalling the loop, and a zero return means the send failed.
    /// </summary>
    private static bool Message(nint window, uint message, uint kind, nint icon, out nint result)
        => SendMessageTimeout(window, message, kind, icon, AbortIfHung, 100, out result) != 0;

    internal bool Matches(nint window) =>
        Message(window, GetIcon, 0, 0, out var smallResult) && smallResult == small.Handle &&
        Message(window, GetIcon, 1, 0, out var largeResult) && largeResult == large.Handle;

    internal bool Apply(nint window)
    {
        _ = GetWindowThreadProcessId(window, out var owner);
        // Returning true in every branch keeps EnumWindows going over the remaining windows.
        if (owner != game.Id || !IsWindowVisible(window)) return true;
        // The count rises only if both sets succeed and a fresh read confirms them, so an
        // already-matching window costs two reads and adds nothing.
        if (!Matches(window) &&
            Message(window, SetIcon, 0, small.Handle, out _) &&
            Message(window, SetIcon, 1, large.Handle, out _) &&
            Matches(window)) Interlocked.Increment(ref applications);
        return true;
    }

    private async Task Monitor()
    {
        try
        {
            // Exceptions from the process queries end the loop quietly, so the task awaited in
            // DisposeAsync does not fault on them.
            while (!stop.IsCancellationRequested && !game.HasExited)
            {
                EnumWindows((window, _) => Apply(window), 0);
                await Task.Delay(250, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // The icons are released only after the loop has stopped, so Apply never sends a disposed
        // handle.
        await monitor.ConfigureAwait(false);
        small.Dispose();
        large.Dispose();
        stop.Dispose();
    }

    internal static async Task AttachExisting(int pid, string report)
    {
        using var game = Process.GetProcessById(pid);
        var executable = game.MainModule?.FileName ?? throw new IOException("Missing native game image.");
        using (var stream = File.OpenRead(executable))
        {
            var name = Path.GetFileName(executable);
            // Only a file named ti.exe whose SHA-256 is one of the two listed values is accepted,
            // and the stream is closed before attaching.
            var supported = name.Equals("ti.exe", StringComparison.OrdinalIgnoreCase) &&
                Convert.ToHexStringLower(SHA256.HashData(stream)) is
                    "e288de090e162660604750075c3e633f60744ee8a24915a9bc24e8cc39ee3f1c" or
                    "d2c2343f89ed253695fff615fd504b80585b8c7fbbfed139b28e1bbe5fe0dfa0";
            if (!supported) throw new InvalidDataException("Unsupported native game image.");
        }
        // Disposal runs at method end, after the wait for exit, so the icon keeps being re-applied
        // for the game's whole run, not only until the report is written.
        await using var icon = new GameWindowIcon(game);
        while (!game.HasExited && icon.Applications == 0) await Task.Delay(100).ConfigureAwait(false);
        File.WriteAllText(report, JsonSerializer.Serialize(new { applied = icon.Applications > 0, pid, icon.Applications, appId = false, log = false }));
        if (!game.HasExited) await game.WaitForExitAsync().ConfigureAwait(false);
    }

    private delegate bool WindowCallback(nint window, nint parameter);
}
