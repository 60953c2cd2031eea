/*
 * Holds update counters and wraps a progress sink so that reports pass through only on a phase
 * change, at 100 percent, or after 100 ms.
 */
namespace DraleNo;

public sealed class UpdateMetrics
{
    public int InstalledHashes { get; internal set; }
    public long InstalledBytesHashed { get; internal set; }
    public int FileCacheHits { get; internal set; }
    public int DirectoryScans { get; internal set; }
    public long ArchiveBytesHashed { get; internal set; }
    public int PayloadRequests { get; internal set; }
    public long PayloadBytes { get; internal set; }
    public long ElapsedMilliseconds { get; internal set; }
}

internal sealed class UpdateProgressThrottle(IProgress<UpdateProgress> target) : IProgress<UpdateProgress>
{
    private readonly IProgress<UpdateProgress> inner = target;

    /// <summary>
    /// Starts far in the past so the first report passes the time check without the subtraction
    /// overflowing.
    /// </summary>
    private long last = long.MinValue / 2;

    private string phase = "";

    public void Report(UpdateProgress value)
    {
        // The phase is the message text before the first " · "; for example, "Hashing · 3/10"
        // gives "Hashing".
        string text = value.Message.Split(" · ", 2, StringSplitOptions.None)[0];

        long tickCount64 = Environment.TickCount64;

        if (text != this.phase || value.Percent == 100 || tickCount64 - this.last >= 100)
        {
            this.phase = text;

            this.last = tickCount64;

            this.inner.Report(value);
        }
    }
}
