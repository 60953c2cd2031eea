namespace DraleNo;

// Swaps in the scout animation table for the new presentation and restores it on disposal.
internal sealed class ScoutAnimation(string target, byte[] original, byte[] selected) : IDisposable
{
    string target = target;
    byte[] original = original, selected = selected;

    internal static ScoutAnimation? Apply(string root, string presentation)
    {
        if (presentation != "new") return null;
        var source = GameLanguage.Safe(root, "base/interfaces/new/scout-animation.xml");
        if (!File.Exists(source)) return null;
        var animation = GameLanguage.Safe(root, "base/animation.xml");
        var original = File.ReadAllBytes(animation);
        var selected = File.ReadAllBytes(source);
        GameLanguage.Atomic(animation, selected);
        return new(animation, original, selected);
    }

    public void Dispose()
    {
        // Another lifecycle operation may have replaced the runtime shape meanwhile.
        if (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(selected))
            GameLanguage.Atomic(target, original);
    }
}
