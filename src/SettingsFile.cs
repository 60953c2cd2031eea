/*
 * Writes text as UTF-8 without a byte order mark to a uniquely named temporary file beside the
 * target, then moves it over the target, so readers never see a half-written file.
 */
namespace DraleNo;

internal static class SettingsFile
{
    internal static void Save(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(replacement, value, new System.Text.UTF8Encoding(false));
            File.Move(replacement, path, overwrite: true);
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
}
