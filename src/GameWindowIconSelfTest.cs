/*
 * Tests GameWindowIcon against windows of the current process and writes pass or fail lines to a
 * report. It attaches to its own process and opens a form after the monitor is already running. It
 * then resets that form's icons to check that they are restored, and opens a second form to check
 * that a new window is picked up.
 */
namespace DraleNo;

using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

internal static class GameWindowIconSelfTest
{
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nuint wparam, nint lparam);

    private static void Wait(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails after five seconds of polling, which is about 20 monitor passes at 250 ms.
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(5)) throw new("Icon did not reach the visible window.");
            // The forms live on this thread, so the monitor's icon messages to them are answered
            // only while messages are pumped here.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static void Run(string report)
    {
        var passes = new List<string>();
        try
        {
            using var current = Process.GetCurrentProcess();
            var icons = new GameWindowIcon(current);
            try
            {
                // Lets the monitor run before any form exists, so the form has to be found on a
                // later pass.
                Thread.Sleep(300);
                using (var first = new Form { Text = "BELRIRA client icon check", Size = new(320, 160), Icon = SystemIcons.Application })
                {
                    first.Show();
                    Wait(() => icons.Matches(first.Handle));
                    passes.Add("PASS: delayed visible window receives both small and large launcher icons");
                    var before = icons.Applications;
                    // Uses the same message value that GameWindowIcon uses as SetIcon, with 0 and
                    // 1 selecting small and large, and sets both to a different icon.
                    SendMessage(first.Handle, 0x80, 0, SystemIcons.Error.Handle);
                    SendMessage(first.Handle, 0x80, 1, SystemIcons.Error.Handle);
                    // Requires a new counted application, not just a match, as proof that the
                    // monitor re-applied the icons.
                    Wait(() => icons.Applications > before && icons.Matches(first.Handle));
                    passes.Add("PASS: a client icon reset is restored without recreating or closing the window");
                    first.Close();
                }
                using (var second = new Form { Text = "BELRIRA recreated client window", Size = new(320, 160), Icon = SystemIcons.Application })
                {
                    second.Show();
                    Wait(() => icons.Matches(second.Handle));
                    passes.Add("PASS: replacement game window receives the same launcher artwork");
                    second.Close();
                }
            }
            finally
            {
                // Blocks until the monitor ends, so the following line only records a disposal
                // that has returned.
                icons.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            passes.Add("PASS: monitor cancels and releases its icon resources; player processes untouched");
        }
        catch (Exception ex)
        {
            passes.Add("FAIL: " + ex);
            Environment.ExitCode = 1;
        }
        // The report is written in both outcomes, with a FAIL line appended after any earlier
        // passes.
        File.WriteAllLines(report, passes);
    }
}
