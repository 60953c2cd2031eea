/*
 * Rewrites the game's config files so that exactly one g_weblink line points at Url. Config edits
 * the bytes of one file, decoding them as Latin1 so that every byte survives the round trip. It
 * replaces the first matching line, drops any later ones, and appends the line when none exists.
 * Apply runs Config over base/config.cfg and base/autoexec.cfg and plans every write before
 * touching disk. It then commits each write through Atomic and undoes all planned writes if one
 * fails.
 */
namespace DraleNo;

using System.Text;
using System.Text.RegularExpressions;

internal static class GameWebsite
{
    internal const string Url = "https://game.example/";

    internal static byte[] Config(byte[] original)
    {
        // A UTF-8 byte order mark is stripped here and restored at the end, so the regex's ^
        // anchor sees the first real line.
        var bom = original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        var text = Encoding.Latin1.GetString(original.AsSpan(bom ? 3 : 0));
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var line = "g_weblink " + Url + newline;
        var written = false;
        // Matches a whole g_weblink line together with its line ending. The lookahead requires a
        // tab, space, '=', line break or end after the name, so g_weblink_old is kept, and a
        // leading // keeps a line out. The first match becomes line and later matches become
        // empty.
        text = Regex.Replace(
            text,
            """(?m)^[\t ]*g_weblink(?=[\t =\r\n]|$)[^\r\n]*(?:\r?\n|$)""",
            _ => written ? "" : (written = true, line).line);
        // Example: "r_width 1600" has no match and no final newline, so the result is "r_width
        // 1600\n" followed by line.
        if (!written) text += (text.Length > 0 && text[^1] != '\n' ? newline : "") + line;
        var result = Encoding.Latin1.GetBytes(text);
        return bom ? [0xEF, 0xBB, 0xBF, .. result] : result;
    }

    internal static void Apply(string root)
    {
        root = Path.GetFullPath(root);
        var writes = new List<(string Path, byte[]? Original, byte[] Bytes)>();
        foreach (var name in new[] { "config.cfg", "autoexec.cfg" })
        {
            var path = Path.Combine(root, "base", name);
            // Walks from the file up to its root and refuses if any existing entry is a reparse
            // point.
            for (var current = path; current != null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked game settings path.");
            var original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            var updated = Config(original ?? []);
            // Unchanged files are skipped, while a missing file is always written, which creates
            // it.
            if (original == null || !original.AsSpan().SequenceEqual(updated))
                writes.Add((path, original, updated));
        }
        try
        {
            foreach (var write in writes) Atomic(write.Path, write.Bytes);
        }
        catch
        {
            // Rolls back every planned entry, including ones not yet reached. Prior bytes are
            // rewritten, files that did not exist are deleted, and then the error is rethrown.
            foreach (var write in writes)
                if (write.Original != null) Atomic(write.Path, write.Original);
                else if (File.Exists(write.Path)) File.Delete(write.Path);
            throw;
        }
    }

    private static void Atomic(string path, byte[] bytes)
    {
        // The temporary sibling shares the target's directory, so the move replaces the target in
        // one step. The finally block removes it if the write or move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
