/*
 * Exercises GameWebsite on in-memory samples and on a temporary install, then writes a JSON
 * report. Run checks Config's line matching, duplicate removal, appending, byte preservation,
 * idempotence and BOM handling. It then runs Apply on a fresh root that has one existing config
 * file and one missing one. Any failed Check throws, which turns the report into pass false with
 * the exception text and sets exit code 1. The temporary root is deleted in either case.
 */
namespace DraleNo;

using System.Text;
using System.Text.Json;

internal static class GameWebsiteSelfTest
{
    internal static void Run(string report)
    {
        var root = Path.Combine(Path.GetTempPath(), "belrira-website-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var line = "g_weblink " + GameWebsite.Url;
            // Only the real setting line is replaced: the commented mention and g_weblink_old
            // stay, and the file's \r\n ending is reused for the new line.
            Check(Text("// g_weblink ignored\r\ng_weblink_old keep\r\ng_weblink http://old-game.example/?lang=\r\nr_width 1600\r\n") == "// g_weblink ignored\r\ng_weblink_old keep\r\n" + line + "\r\nr_width 1600\r\n", "Exact setting boundary");
            Check(Text("g_weblink old\ng_weblink=other\n  g_weblink \"third\"") == line + "\n", "Duplicate settings");
            Check(Text("r_width 1600") == "r_width 1600\n" + line + "\n", "Missing setting");
            Check(Text("") == line + "\n", "Empty config");
            // Non-ASCII bytes with a CRLF ending: Config must keep them as the leading bytes, and
            // a second pass must change nothing.
            var cp1251 = new byte[] { 0xCF, 0xF0, 0xE8, 0xE2, 0xE5, 0xF2, 13, 10 };
            var once = GameWebsite.Config(cp1251);
            Check(once.AsSpan(0, cp1251.Length).SequenceEqual(cp1251), "CP1251 bytes changed");
            Check(GameWebsite.Config(once).AsSpan().SequenceEqual(once), "Non-idempotent configuration");
            Check(GameWebsite.Config(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Bytes("g_weblink old\r\n")).ToArray()).AsSpan().SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Bytes(line + "\r\n")).ToArray()), "BOM changed");
            Directory.CreateDirectory(Path.Combine(root, "base"));
            File.WriteAllBytes(Path.Combine(root, "base/config.cfg"), cp1251);
            // config.cfg exists with those bytes and autoexec.cfg is absent, so Apply should
            // rewrite one file and create the other.
            GameWebsite.Apply(root);
            Check(File.ReadAllBytes(Path.Combine(root, "base/config.cfg")).AsSpan().SequenceEqual(once), "Existing installation");
            Check(File.ReadAllText(Path.Combine(root, "base/autoexec.cfg")) == line + "\n", "New installation");
            File.WriteAllText(report, JsonSerializer.Serialize(new { pass = true, url = GameWebsite.Url, direct = true, cp1251 = true, idempotent = true, boundary = true, bom = true, files = true }));
        }
        catch (Exception ex)
        {
            File.WriteAllText(report, JsonSerializer.Serialize(new { pass = false, error = ex.ToString() }));
            Environment.ExitCode = 1;
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    internal static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidDataException(message);
    }

    internal static byte[] Bytes(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// Round-trips a string through Config using Latin1, so each char stands for one byte.
    /// </summary>
    internal static string Text(string text) => Encoding.Latin1.GetString(GameWebsite.Config(Bytes(text)));
}
