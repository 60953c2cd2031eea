/*
 * Decides and remembers the game install folder. TryLoadSaved reads the path stored in the
 * settings file. TryChooseFolder shows InstallLocationDialog, which calls back into
 * TryCommitSelection to validate, create and save a choice. Both routes use Normalize to turn text
 * into a full path, rejecting device, relative and reserved names, and CheckWritable to refuse
 * links and prove the folder accepts a new file. Path-related exceptions become a false result
 * with a message, and other exceptions propagate.
 */
namespace DraleNo;

using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;

internal sealed class InstallLocation(string? settingsPath = null, string? suggestedPath = null)
{
    /// <summary>
    /// Resolved once, so a relative settings path is fixed against the working directory at
    /// construction.
    /// </summary>
    private readonly string settingsPath = Path.GetFullPath(settingsPath ?? DefaultSettingsPath);
    public static string DefaultSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraleNo",
        "folder.txt");
    public static string DefaultGameRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BELRIRA-Online");
    public string SuggestedPath { get; } = suggestedPath ?? DefaultGameRoot;

    public bool TryLoadSaved(out string gameRoot, out string? reason)
    {
        // gameRoot falls back to SuggestedPath on every false result. reason stays null when no
        // settings file exists, so callers can tell a first run from an unusable saved folder.
        gameRoot = SuggestedPath;
        reason = null;
        try
        {
            if (!File.Exists(settingsPath)) return false;
            var saved = Normalize(File.ReadAllText(settingsPath));
            // A saved folder must still exist, because it is not recreated here.
            CheckWritable(saved, false);
            gameRoot = saved;
            return true;
        }
        catch (Exception error) when (IsPathError(error))
        {
            reason = L.Text("Сохранённая папка игры недоступна. Выберите папку установки. ") + error.Message;
            return false;
        }
    }

    public bool TryChooseFolder(IWin32Window owner, string? initialPath, out string gameRoot, string? explanation = null)
    {
        gameRoot = initialPath ?? SuggestedPath;
        using var dialog = new InstallLocationDialog(this, gameRoot, explanation);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        gameRoot = dialog.SelectedPath;
        return true;
    }

    internal bool TryCommitSelection(string? choice, out string gameRoot, out string? error)
    {
        gameRoot = "";
        error = null;
        if (choice == null) return false;
        try
        {
            var selected = Normalize(choice);
            CheckWritable(selected, true);
            // The choice is saved only after passing every check, so a failing choice never
            // replaces the stored one.
            SaveAtomically(selected);
            gameRoot = selected;
            return true;
        }
        catch (Exception ex) when (IsPathError(ex))
        {
            error = L.Text("Не удалось выбрать папку: ") + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Filter for the exceptions that are turned into messages; anything else reaches the caller.
    /// </summary>
    private static bool IsPathError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException;

    internal static string Normalize(string value)
    {
        var path = value.Trim();
        // Strips one pair of surrounding quotes before expanding variables, so a quoted
        // %LOCALAPPDATA%\Game still works.
        if (path.Length >= 2 && path[0] == '"' && path[^1] == '"') path = path[1..^1];
        path = Environment.ExpandEnvironmentVariables(path);
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(L.Text("Укажите полный путь к папке игры."));
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException(L.Text("Укажите полный путь, например C:\\Games\\BELRIRA-Online."));
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)) throw new ArgumentException(L.Text("Выберите обычную папку на диске."));
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) throw new ArgumentException(L.Text("В пути есть недопустимые символы."));
        // Checked once with . and .. allowed, since GetFullPath resolves them, then again on the
        // resolved path, where none may remain.
        CheckSegments(path, allowDotSegments: true);
        var full = Path.GetFullPath(path);
        CheckSegments(full, allowDotSegments: false);
        // Example: C:\Games\X\ becomes C:\Games\X, while a drive root such as C:\ keeps its
        // separator.
        return Path.TrimEndingDirectorySeparator(full);
    }

    private static void CheckSegments(string path, bool allowDotSegments)
    {
        // The root, such as C:\ or a share prefix, is skipped so that only folder names are
        // checked.
        var root = Path.GetPathRoot(path)!;
        foreach (var segment in path[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (allowDotSegments && segment is "." or "..") continue;
            if (segment.EndsWith(' ') || segment.EndsWith('.') || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException(L.Text("В названии папки есть недопустимые символы или точка/пробел в конце."));
            // Device names are matched on the text before the first dot, so nul.txt is refused.
            // COM and LPT need exactly one digit, including superscript 1 to 3, so COM10 passes.
            var stem = segment.Split('.')[0];
            if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && ("123456789¹²³".Contains(stem[3]))))
                throw new ArgumentException(L.Text("Это название папки зарезервировано Windows."));
        }
    }

    private static void CheckWritable(string path, bool create)
    {
        // Checked before creation for the ancestors that already exist, and again after creation,
        // when the new folders exist and can be inspected.
        RejectLinks(path);
        if (File.Exists(path)) throw new IOException(L.Text("Указанный путь занят файлом. Выберите папку."));
        if (create) Directory.CreateDirectory(path);
        else if (!Directory.Exists(path)) throw new DirectoryNotFoundException(L.Text("Папка не найдена: ") + path);
        RejectLinks(path);
        GamePath.ForNativeClient(path);
        // The probe file has a random name and is deleted on close. Writing one byte and flushing
        // it to disk makes a folder that refuses writes fail here.
        using var stream = new FileStream(Path.Combine(path, ".belrira-write-check-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        stream.WriteByte(0);
        stream.Flush(true);
    }

    private static void RejectLinks(string path)
    {
        // Climbs from the path to its root, and the catches skip entries that do not exist yet.
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(L.Text("Папка игры содержит ссылку. Выберите обычную папку: ") + current);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private void SaveAtomically(string gameRoot)
    {
        var directory = Path.GetDirectoryName(settingsPath)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the settings folder, so the move is a rename over the
        // settings file. The finally block removes it if writing or moving failed.
        var temporary = Path.Combine(directory, ".folder-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Written as UTF-8 without a byte order mark; TryLoadSaved trims and normalizes
                // the text when reading it back.
                stream.Write(System.Text.Encoding.UTF8.GetBytes(gameRoot));
                stream.Flush(true);
            }
            File.Move(temporary, settingsPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
