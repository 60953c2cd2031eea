/*
 * Chooses the path string handed to the native client for the game folder. The full path is used
 * when it is ASCII and shorter than 240 characters. Otherwise a resolver is asked for a short
 * path, which must be fully qualified, ASCII, at most 240 characters long, and existing. A missing
 * folder or the lack of any usable path throws with a translated message.
 */
namespace DraleNo;

using System.Runtime.InteropServices;
using System.Text;

// The native client needs an ASCII game path of bounded length. When the full path does not
// qualify, the Windows short path is used; if none is usable the launch is refused with guidance.
static class GamePath
{
    internal const int MaximumNativeLength = 240;

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathName(string longPath, StringBuilder? shortPath, uint capacity);

    private static string CompatibilityError => L.Text("Старый клиент игры не поддерживает этот полный путь, а Windows не предоставила совместимое короткое имя папки. Выберите папку с более коротким путём и латинскими буквами, например C:\\Games\\BELRIRA-Online.");

    internal static string ForNativeClient(string root) => ForNativeClient(root, ResolveShortPath);

    /// <summary>
    /// The resolver parameter lets callers replace the Windows lookup.
    /// </summary>
    internal static string ForNativeClient(string root, Func<string, string?> shortPathResolver)
    {
        string full = Path.GetFullPath(root);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException(L.Text("Папка игры не найдена: ") + full);
        }

        if (IsAscii(full) && full.Length < MaximumNativeLength)
        {
            return full;
        }

        string? shortPath = shortPathResolver(full);
        if (shortPath != null
            && Path.IsPathFullyQualified(shortPath)
            && IsAscii(shortPath)
            && shortPath.Length <= MaximumNativeLength
            && Directory.Exists(shortPath))
        {
            return shortPath;
        }

        throw new IOException(CompatibilityError);
    }

    private static bool IsAscii(string path) => path.All(character => character <= 127);

    /// <summary>
    /// The first call, with no buffer, returns the length needed including the terminator; the
    /// second returns the characters written without it. Zero means failure, and a result not below
    /// the capacity means the path changed between the calls. Lengths over 32768 are refused.
    /// </summary>
    private static string? ResolveShortPath(string full)
    {
        uint required = GetShortPathName(full, null, 0);
        if (required == 0 || required > 32768)
        {
            return null;
        }

        StringBuilder buffer = new((int)required);
        uint written = GetShortPathName(full, buffer, required);
        if (written == 0 || written >= required)
        {
            return null;
        }

        return buffer.ToString();
    }
}
