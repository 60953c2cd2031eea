// Stands in for File.CreateSymbolicLink (.NET 6): makes the link with the operating system's own
// call, CreateSymbolicLinkW on Windows and symlink(2) elsewhere, and reports failure as IOException
// (UnauthorizedAccessException where Windows lacks the link privilege).
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraleNo;

internal static class FileExtensions {
    [DllImport("kernel32", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateSymbolicLinkW(string link, string target, int flags);
    [DllImport("libc", EntryPoint = "symlink", SetLastError = true)]
    static extern int Symlink(string target, string link);

    extension(File) {
        public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget) {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                // 2 is SYMBOLIC_LINK_FLAG_ALLOW_UNPRIVILEGED_CREATE (developer mode).
                if (!CreateSymbolicLinkW(path, pathToTarget, 2)) {
                    int error = Marshal.GetLastWin32Error();
                    // 1314 is ERROR_PRIVILEGE_NOT_HELD.
                    if (error == 1314) throw new UnauthorizedAccessException(new Win32Exception(error).Message);
                    throw new IOException(new Win32Exception(error).Message, error);
                }
            } else if (Symlink(pathToTarget, path) != 0) {
                throw new IOException("symlink failed for " + path + " (errno " + Marshal.GetLastWin32Error() + ")");
            }
            return new FileInfo(path);
        }
    }
}
