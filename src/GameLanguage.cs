/*
 * Stores the per-installation language choice and switches the game folder between its Russian and
 * English resources, while L translates the launcher's own text. Apply refuses while a game
 * process may be using this folder. It then resolves every path through Safe, reads all localized
 * sources and builds the new config.cfg before writing anything. Next it snapshots the current
 * targets and writes each through Atomic, restoring the snapshot if any write fails. L reads the
 * saved language when first used and translates in either direction against one Russian-to-English
 * table.
 */
namespace DraleNo;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Per-installation game language preference. Switching copies the localized resource files
// over the game's base folder and rewrites the g_language line of config.cfg, rolling back
// every written file when any write fails.
static class GameLanguage
{
    /// <summary>
    /// Paths under base; each is replaced by the file of the same name under base/locales/ru or
    /// base/locales/en.
    /// </summary>
    private static readonly string[] OverlayFiles = ["battlelog.xml", "quest/00000.xml", "quest/tut_1000.xml", "rules.txt", "help.txt"];

    internal static string SettingsPath => Path.Combine(SteamDistribution.SettingsRoot, "language.txt");

    /// <summary>
    /// Only the exact trimmed value english survives. Any other content, a missing file or denied
    /// access yields russian, while other exceptions propagate.
    /// </summary>
    internal static string Load(string? path = null)
    {
        try
        {
            string value = File.ReadAllText(path ?? SettingsPath).Trim();
            return value == "english" ? value : "russian";
        }
        catch (IOException)
        {
            return "russian";
        }
        catch (UnauthorizedAccessException)
        {
            return "russian";
        }
    }

    internal static void Save(string language, string? path = null)
    {
        Validate(language);
        SettingsFile.Save(path ?? SettingsPath, language);
    }

    internal static void Validate(string value)
    {
        if (value is not ("russian" or "english"))
        {
            throw new ArgumentException("Unsupported game language");
        }
    }

    // Replaces the first g_language line, drops any duplicates and appends one when absent.
    // All other bytes are preserved through Latin-1.
    internal static byte[] Config(byte[] bytes, string language)
    {
        Validate(language);
        string text = Encoding.Latin1.GetString(bytes);
        // Multiline match for a line that starts, after optional tabs or spaces, with g_language,
        // taken together with its line break or the end of the text; the new line uses CRLF if the
        // file contains any CRLF.
        Regex preference = new("(?m)^[\\t ]*g_language[^\\r\\n]*(?:\\r?\\n|$)");
        string line = "g_language " + language + (text.Contains("\r\n") ? "\r\n" : "\n");
        bool written = false;
        // The flag shared with the evaluator gives the first match the new line and empties every
        // later one, so two g_language lines collapse into one where the first stood.
        text = preference.Replace(text, _ =>
        {
            if (written)
            {
                return "";
            }

            written = true;
            return line;
        });
        if (!written)
        {
            // For example, "volume 77" has no final newline and no CRLF, so it becomes "volume
            // 77\r\ng_language english\n"; empty input yields only the line.
            text = text + (text.Length != 0 && !text.EndsWith('\n') ? "\r\n" : "") + line;
        }

        return Encoding.Latin1.GetBytes(text);
    }

    internal static void Apply(string root, string language, bool ownedQa = false)
    {
        Validate(language);
        if (Updater.GameRunning())
        {
            // While a game runs, switching proceeds only if the caller opts in and the folder has
            // the marker file. Even then, any ti process whose executable sits directly in this
            // folder, whose path is unknown, or whose module cannot be read cancels it.
            bool owned = ownedQa && File.Exists(Path.Combine(root, ".belrira-owned-qa"));
            foreach (Process process in Process.GetProcessesByName("ti"))
            {
                using (process)
                {
                    try
                    {
                        string? executable = process.MainModule?.FileName;
                        if (executable == null || string.Equals(Path.GetDirectoryName(executable), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                        {
                            owned = false;
                        }
                    }
                    catch (Win32Exception)
                    {
                        owned = false;
                    }
                }
            }

            if (!owned)
            {
                throw new IOException(L.Text("Закройте игру перед сменой языка."));
            }
        }

        string locale = language == "english" ? "en" : "ru";
        List<(string Target, byte[] Data)> writes = [];
        // All sources are read before any target is written, so a missing localized file throws
        // FileNotFoundException and leaves the game files unchanged.
        foreach (string file in OverlayFiles)
        {
            string source = Safe(root, "base/locales/" + locale + "/" + file);
            writes.Add((Safe(root, "base/" + file), File.ReadAllBytes(source)));
        }

        string config = Safe(root, "base/config.cfg");
        writes.Add((config, Config(File.Exists(config) ? File.ReadAllBytes(config) : [], language)));
        (string Target, byte[]? Data)[] backup = writes
            .Select(x => (x.Target, File.Exists(x.Target) ? File.ReadAllBytes(x.Target) : null))
            .ToArray();
        // The snapshot holds each target's bytes, or null when the target is absent. On any
        // failure every target is rewritten from it, or deleted if it did not exist, and then the
        // exception is rethrown.
        try
        {
            foreach ((string target, byte[] data) in writes)
            {
                Atomic(target, data);
            }
        }
        catch
        {
            foreach ((string target, byte[]? data) in backup)
            {
                if (data != null)
                {
                    Atomic(target, data);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Refuses paths that leave root; appending the separator stops a sibling whose name merely
    /// starts with root's name. Every existing component up to the drive root, including those
    /// above root, must not be a reparse point.
    /// </summary>
    internal static string Safe(string root, string relative)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Unsafe locale path");
        }

        for (string? current = full; current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Linked locale path");
            }
        }

        return full;
    }

    /// <summary>
    /// Writes a uniquely named sibling, then moves it over the target with overwrite; if either
    /// step fails, finally removes the leftover temporary file.
    /// </summary>
    internal static void Atomic(string path, byte[] data)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}

// Launcher text translation between the Russian source strings and the embedded English table.
static class L
{
    internal static string Language = GameLanguage.Load();

    private static readonly Dictionary<string, string> English = Load();

    /// <summary>
    /// Keys are Russian and values English; the entries set after deserializing add to or override
    /// the embedded table.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        using Stream stream = typeof(L).Assembly.GetManifestResourceStream("DraleNo.english.json")!;
        Dictionary<string, string> english = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        english["Клиент {version} готов к запуску"] = "Client {version} ready to launch";
        english["Недопустимый архив обновления."] = "Invalid update archive.";
        english["Проверка архива обновления…"] = "Checking update archive…";
        english["Распаковка · "] = "Extracting · ";
        english["Установка · "] = "Installing · ";
        english["Полная проверка файлов · "] = "Full file verification · ";
        english["Сервер прислал неверный диапазон архива."] = "The server returned an invalid archive range.";
        english["Загрузка архива клиента…"] = "Downloading client archive…";
        english["Загрузка архива · {received} / {size} МБ"] = "Downloading archive · {received} / {size} MB";
        english["Архив загружен не полностью или повреждён. Повторите проверку."] = "The archive is incomplete or corrupted. Retry verification.";
        english["Текст ошибки"] = "Error details";
        english["Ошибка проверки обновлений"] = "Update check failed";
        english["Не удалось запустить игру"] = "Could not start the game";
        english["Не удалось сохранить язык"] = "Could not save the language setting";
        return english;
    }

    // Exact matches win, then templates with {placeholders}, then the longest prefix ending in a space.
    internal static string Text(string source)
    {
        // With english the Russian key is matched and the value returned; otherwise the reverse
        // happens.
        foreach (KeyValuePair<string, string> pair in English)
        {
            string from = Language == "english" ? pair.Key : pair.Value;
            string to = Language == "english" ? pair.Value : pair.Key;
            if (source == from)
            {
                return to;
            }
        }

        // Templates are tried longest Russian key first, so a longer template wins when two of
        // them match.
        foreach (KeyValuePair<string, string> pair in English.OrderByDescending(x => x.Key.Length))
        {
            string from = Language == "english" ? pair.Key : pair.Value;
            string to = Language == "english" ? pair.Value : pair.Key;
            MatchCollection placeholders = Regex.Matches(from, "\\{[^{}]+\\}");
            if (placeholders.Count == 0)
            {
                continue;
            }

            string pattern = "";
            int position = 0;
            foreach (Match placeholder in placeholders)
            {
                pattern += Regex.Escape(from.Substring(position, placeholder.Index - position)) + "(.*?)";
                position = placeholder.Index + placeholder.Length;
            }

            Match match = Regex.Match(source, "^" + pattern + Regex.Escape(from.Substring(position)) + "$", RegexOptions.Singleline);
            if (match.Success)
            {
                int group = 0;
                // Each placeholder became a lazy capture group, and the target's placeholders are
                // filled in order. For example, "Загрузка архива · 5 / 20 МБ" gives "Downloading
                // archive · 5 / 20 MB".
                return Regex.Replace(to, "\\{[^{}]+\\}", _ => match.Groups[++group].Value);
            }
        }

        foreach (KeyValuePair<string, string> pair in English.OrderByDescending(x => Language == "english" ? x.Key.Length : x.Value.Length))
        {
            string from = Language == "english" ? pair.Key : pair.Value;
            string to = Language == "english" ? pair.Value : pair.Key;
            // Only prefixes of at least 5 characters that end in a space qualify, tried longest
            // first on the matched side. When no earlier pass matches, "Распаковка · base.pak"
            // becomes "Extracting · base.pak".
            if (from.Length >= 5 && from.EndsWith(' ') && source.StartsWith(from, StringComparison.Ordinal))
            {
                return to + source.Substring(from.Length);
            }
        }

        return source;
    }

    /// <summary>
    /// Translates the control and its descendants in place; a ComboBox keeps its own text, but its
    /// children are still visited.
    /// </summary>
    internal static void Refresh(Control control)
    {
        if (control is not ComboBox)
        {
            control.Text = Text(control.Text);
        }

        foreach (Control child in control.Controls)
        {
            Refresh(child);
        }
    }
}
