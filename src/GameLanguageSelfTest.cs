/*
 * Self-checks the config rewrite, preference persistence, launcher translation in both directions,
 * and the resource switch with its refusal path, all in a fresh temporary folder. Checks run in
 * order and stop at the first failure, whose name goes into the JSON report with the passes so
 * far. Finally, L.Language is restored from the saved preference and the folder is deleted.
 */
namespace DraleNo;

using System.Text.Json;

// Exercises language persistence, launcher text translation, English/Russian resource overlays, and rollback.
static class GameLanguageSelfTest
{
    internal static void Run(string report)
    {
        string temp = Path.Combine(Path.GetTempPath(), "belrira-language-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // The marker lets Apply proceed with ownedQa set even when a game process is running
        // elsewhere.
        File.WriteAllText(Path.Combine(temp, ".belrira-owned-qa"), "language test");
        List<string> checks = [];
        try
        {
            // Latin-1 bytes above 0x7F and CRLF endings test that the rewrite keeps every
            // unrelated byte exactly.
            byte[] configuration = System.Text.Encoding.Latin1.GetBytes("volume 77\r\ncl_lastpass opaque\r\ng_language russian\r\nname Èâàí\r\n");
            byte[] english = GameLanguage.Config(configuration, "english");
            Check(System.Text.Encoding.Latin1.GetString(english).Contains("g_language english\r\n"), "English selected");
            Check(GameLanguage.Config(english, "russian").SequenceEqual(configuration), "Russian restoration preserves all unrelated bytes");
            // Splitting on g_language yields two parts only when exactly one occurrence remains.
            Check(System.Text.Encoding.Latin1.GetString(GameLanguage.Config(System.Text.Encoding.ASCII.GetBytes("g_language russian\ng_language english\n"), "russian")).Split("g_language").Length == 2,
                "Duplicate preferences collapse");

            string preference = Path.Combine(temp, "language.txt");
            Check(GameLanguage.Load(preference) == "russian", "Absent preference defaults to Russian");
            GameLanguage.Save("english", preference);
            Check(GameLanguage.Load(preference) == "english", "Saved preference roundtrip");
            try
            {
                GameLanguage.Save("unknown", preference);
                throw new Exception("Invalid value accepted");
            }
            catch (ArgumentException)
            {
                checks.Add("Invalid locale rejected");
            }
            Check(GameLanguage.Load(preference) == "english", "Rejected selection preserves settings");

            L.Language = "english";
            Check(L.Text("ИГРАТЬ") == "PLAY", "English launcher button");
            Check(L.Text("Клиент 2026.10.13.1 готов к запуску") == "Client 2026.10.13.1 ready to launch", "Whole ready message takes priority over partial prefix");
            L.Language = "russian";
            Check(L.Text("PLAY") == "ИГРАТЬ", "Russian launcher restoration");
            Check(L.Text("Client 2026.10.13.1 ready to launch") == "Клиент 2026.10.13.1 готов к запуску", "Whole ready message restores Russian");

            // Each localized file's content is its locale plus its name, so the tutorial checks
            // can tell which copy landed. Target folders such as base/quest are created here
            // because Atomic writes into an existing folder.
            foreach (string language in new[] { "en", "ru" })
            {
                foreach (string file in new[] { "battlelog.xml", "quest/00000.xml", "quest/tut_1000.xml", "rules.txt", "help.txt" })
                {
                    string resource = Path.Combine(temp, "base/locales", language, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(resource)!);
                    File.WriteAllText(resource, language + file);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(temp, "base", file))!);
                }
            }

            File.WriteAllBytes(Path.Combine(temp, "base/config.cfg"), configuration);
            GameLanguage.Apply(temp, "english", true);
            Check(File.ReadAllText(Path.Combine(temp, "base/quest/tut_1000.xml")).StartsWith("en"), "English tutorial overlay");
            GameLanguage.Apply(temp, "russian", true);
            // Switching to English and then back to Russian returns config.cfg to the original
            // bytes, since only the g_language line changed.
            Check(File.ReadAllBytes(Path.Combine(temp, "base/config.cfg")).SequenceEqual(configuration), "Overlay switch preserves credentials/settings");
            Check(File.ReadAllText(Path.Combine(temp, "base/quest/tut_1000.xml")).StartsWith("ru"), "Russian tutorial overlay restored");

            // Removing one English source makes Apply throw while reading sources, before any
            // write, so config.cfg still holds the Russian bytes from the previous switch.
            File.Delete(Path.Combine(temp, "base/locales/en/help.txt"));
            try
            {
                GameLanguage.Apply(temp, "english", true);
                throw new Exception("Missing overlay accepted");
            }
            catch (FileNotFoundException)
            {
                checks.Add("Missing resources rejected before writes");
            }
            Check(File.ReadAllBytes(Path.Combine(temp, "base/config.cfg")).SequenceEqual(configuration), "Failed overlay leaves config intact");

            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = true, checks }));
        }
        catch (Exception failure)
        {
            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = false, error = failure.ToString(), checks }));
            Environment.ExitCode = 1;
        }
        finally
        {
            L.Language = GameLanguage.Load();
            Directory.Delete(temp, true);
        }

        // A local function declared after use; it appends to the checks list captured from Run.
        void Check(bool pass, string name)
        {
            if (!pass)
            {
                throw new Exception(name);
            }

            checks.Add(name);
        }
    }
}
