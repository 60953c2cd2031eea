// Stands in for Path.IsPathFullyQualified (.NET Core 2.1). On Windows a path is fully qualified
// with a drive letter followed by a separator ("C:\games", not "C:games") or as a UNC or device
// path ("\\server\share", "\\?\C:\"); on Unix with a leading "/".
namespace DraleNo;

internal static class PathExtensions {
    extension(Path) {
        public static bool IsPathFullyQualified(string path) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            static bool Separator(char c) => c == '\\' || c == '/';
            if (path.Length >= 2 && Separator(path[0])) return Separator(path[1]);
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]);
        }
    }
}
