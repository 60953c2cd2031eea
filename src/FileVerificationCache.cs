using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace DraleNo;

/// <summary>
/// The saved form of verified-files.json: the installation root it belongs to and one record per
/// file path.
/// </summary>
internal sealed record VerificationState(int Schema, string Root, Dictionary<string, VerificationRecord> Files);

internal sealed record VerificationRecord(long Size, string Sha256, FileStamp Stamp, long VerifiedUtcTicks);

/// <summary>
/// Remembers which resources were hashed and found correct, so a later check can skip hashing a
/// file whose identity, times, size and attributes have not changed for seven days.
/// </summary>
internal sealed class FileVerificationCache {
    static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    readonly string root;
    readonly Dictionary<string, VerificationRecord> files = new(StringComparer.Ordinal);
    public bool Dirty { get; private set; }
    public FileVerificationCache(string root, byte[]? saved) {
        this.root = Path.GetFullPath(root);
        if (saved == null) return;
        try {
            var state = JsonSerializer.Deserialize<VerificationState>(saved, Updater.Json);
            // A record from another installation, or an unknown schema, trusts nothing.
            if (state?.Schema == 1 && state.Root == this.root && state.Files != null)
                foreach (var pair in state.Files)
                    if (pair.Value?.Stamp != null && pair.Value.Sha256 != null) files[pair.Key] = pair.Value;
        } catch (JsonException) {
        }
    }
    public bool Matches(ReleaseFile file, FileStamp? stamp) {
        if (stamp == null || !files.TryGetValue(file.Path, out var record)) return false;
        long age = DateTime.UtcNow.Ticks - record.VerifiedUtcTicks;
        return record.Size == file.Size && record.Sha256 == file.Sha256 && record.Stamp == stamp
            && age >= 0 && age < Lifetime.Ticks;
    }
    public void Remember(ReleaseFile file, FileStamp? stamp) {
        if (stamp == null) {
            Forget(file.Path);
            return;
        }
        files[file.Path] = new VerificationRecord(file.Size, file.Sha256, stamp, DateTime.UtcNow.Ticks);
        Dirty = true;
    }
    public void Forget(string path) {
        if (files.Remove(path)) Dirty = true;
    }
    public byte[] Serialize(Release release) {
        var kept = new Dictionary<string, VerificationRecord>(StringComparer.Ordinal);
        foreach (var file in release.Files)
            if (files.TryGetValue(file.Path, out var record)) kept[file.Path] = record;
        return JsonSerializer.SerializeToUtf8Bytes(new VerificationState(1, root, kept));
    }
}

/// <summary>
/// Reads Windows file identity through kernel32. Returns null where the operating system or the
/// file system gives none, and the updater then falls back to hashing.
/// </summary>
internal static class FileMetadata {
    [StructLayout(LayoutKind.Sequential)]
    struct ByHandleInformation {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct BasicInformation {
        public long Created, Accessed, Written, Changed;
        public uint Attributes;
    }
    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleInformation information);
    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out BasicInformation information, int size);
    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, byte[] buffer, int size);
    [DllImport("kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
    const int FileBasicInfo = 0, FileIdBothDirectoryInfo = 10, FileIdBothDirectoryRestartInfo = 11;
    static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static FileStamp? Read(SafeFileHandle handle) {
        if (!Windows) return null;
        try {
            if (!GetFileInformationByHandle(handle, out var identity)) return null;
            if (!GetFileInformationByHandleEx(handle, FileBasicInfo, out var basic, Marshal.SizeOf<BasicInformation>())) return null;
            long id = ((long)identity.IndexHigh << 32) | identity.IndexLow;
            return new FileStamp(identity.Volume, id.ToString("x16"), basic.Created, basic.Written, basic.Changed,
                ((long)identity.SizeHigh << 32) | identity.SizeLow, basic.Attributes);
        } catch (DllNotFoundException) {
            return null;
        } catch (EntryPointNotFoundException) {
            return null;
        }
    }

    /// <summary>
    /// Lists a folder in one batched directory query. A missing folder is an empty listing.
    /// </summary>
    public static Dictionary<string, FileStamp>? Directory(string folder, CancellationToken token) {
        if (!Windows) return null;
        var entries = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        if (!System.IO.Directory.Exists(folder)) return entries;
        try {
            // 0x80000000 is GENERIC_READ; 0x02000000 (FILE_FLAG_BACKUP_SEMANTICS) opens a folder
            // and 0x00200000 (FILE_FLAG_OPEN_REPARSE_POINT) keeps a linked folder from being followed.
            using var directory = CreateFile(folder, 0x80000000, FileShare.ReadWrite | FileShare.Delete, 0, FileMode.Open, 0x02200000, 0);
            if (directory.IsInvalid || !GetFileInformationByHandle(directory, out var identity)) return null;
            var buffer = new byte[65536];
            int kind = FileIdBothDirectoryRestartInfo;
            while (GetFileInformationByHandleEx(directory, kind, buffer, buffer.Length)) {
                token.ThrowIfCancellationRequested();
                kind = FileIdBothDirectoryInfo;
                for (int offset = 0; ; ) {
                    // FILE_ID_BOTH_DIR_INFO: next offset, index, four times, end of file, allocation
                    // size, attributes, name length, EA size, short name, file id, then the name.
                    int next = BitConverter.ToInt32(buffer, offset);
                    long created = BitConverter.ToInt64(buffer, offset + 8), written = BitConverter.ToInt64(buffer, offset + 24);
                    long changed = BitConverter.ToInt64(buffer, offset + 32), size = BitConverter.ToInt64(buffer, offset + 40);
                    uint attributes = BitConverter.ToUInt32(buffer, offset + 56);
                    int length = BitConverter.ToInt32(buffer, offset + 60);
                    long id = BitConverter.ToInt64(buffer, offset + 96);
                    string name = System.Text.Encoding.Unicode.GetString(buffer, offset + 104, length);
                    if (name != "." && name != "..")
                        entries[name] = new FileStamp(identity.Volume, id.ToString("x16"), created, written, changed, size, attributes);
                    if (next == 0) break;
                    offset += next;
                }
            }
            // 18 is ERROR_NO_MORE_FILES; anything else means the listing is incomplete.
            return Marshal.GetLastWin32Error() == 18 ? entries : null;
        } catch (DllNotFoundException) {
            return null;
        } catch (EntryPointNotFoundException) {
            return null;
        }
    }
}
