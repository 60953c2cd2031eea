/*
 * Keeps a game client directory in line with a release manifest fetched over HTTP. Fetch downloads
 * the manifest, validating it and caching it with its ETag so that later fetches can get 304 Not
 * Modified. Apply hashes installed files against the manifest, helped by a verification cache, and
 * fills a blob cache for the files that differ. It gets those blobs from a whole-client zip
 * archive or one by one, with HTTP range resume. It then installs them under a journal with
 * backups, and Recover uses that journal to roll back. Every path goes through Target, which keeps
 * writes inside the root and refuses reparse points.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraleNo;

public sealed class Updater : IDisposable {
    /// <summary>
    /// Manifest cache persisted as JSON: Schema must be 1, Sha256 is the lowercase hex hash of
    /// Data, and ETag is what the server sent with those bytes.
    /// </summary>
    sealed record ManifestCache(int Schema, string ETag, string Sha256, byte[] Data);
    /// <summary>
    /// Shared by every deserialization here, so JSON property names match regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    public const string Origin = "https://203.0.113.10/updates/";
    readonly HttpClient http;
    readonly string root;
    /// <summary>
    /// When set, Apply skips directory metadata scans and VerifyInstalled remembers no metadata, so
    /// existence checks fall back to File.Exists.
    /// </summary>
    internal bool DisableMetadataCache;
    /// <summary>
    /// Replaced with a fresh instance at the start of each Apply; the download and hashing paths
    /// add to it.
    /// </summary>
    public UpdateMetrics Metrics { get; private set; } = new();
    public long ManifestBytesReceived { get; private set; }
    public bool ManifestNotModified { get; private set; }
    /// <summary>
    /// Builds one "path TAB size TAB sha256 TAB seed-flag LF" line per file, sorted by ordinal
    /// path, and hashes the UTF-8 text. Apply uses the archive only when the archive's FilesSha256
    /// equals this digest, so a reordered manifest still matches.
    /// </summary>
    internal static string FilesDigest(Release release) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(release.Files.OrderBy(f => f.Path, StringComparer.Ordinal)
            .Select(f => $"{f.Path}\t{f.Size.ToString(CultureInfo.InvariantCulture)}\t{f.Sha256}\t{(f.Seed ? 1 : 0)}\n")))));
    /// <summary>
    /// Returns null for a missing or unreadable file, or for one longer than limit bytes. The (int)
    /// cast cannot overflow because limit is an int.
    /// </summary>
    byte[] ReadCache(string name, int limit) {
        try {
            using var stream = File.OpenRead(Target(".belrira-update/" + name));
            if (stream.Length > limit) return null;
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }
    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the target, so readers see
    /// either the old or the new content. IO and permission errors are swallowed because the cache
    /// is only an optimisation.
    /// </summary>
    void WriteCache(string name, byte[] bytes) {
        string temporary = null;
        try {
            Directory.CreateDirectory(Target(".belrira-update"));
            string path = Target(".belrira-update/" + name);
            temporary = Target(".belrira-update/" + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(bytes);
            File.Move(temporary, path, true);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } finally {
            // Still set after a successful move, but the file no longer exists then. This only
            // removes a temp file left behind when the write or move failed.
            if (temporary != null)
                try {
                    if (File.Exists(temporary)) File.Delete(temporary);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
        }
    }
    /// <summary>
    /// Returns null, so the request is unconditional, when the cache is off, missing, larger than
    /// 12 MiB, of another schema, holding more than 8 MiB of data, failing its hash check, carrying
    /// an unparsable ETag, or holding a manifest that Validate rejects.
    /// </summary>
    ManifestCache LoadManifestCache() {
        if (SteamDistribution.Enabled) return null;
        try {
            byte[] bytes = ReadCache("manifest-cache.json", 12 << 20);
            var cache = bytes == null ? null : JsonSerializer.Deserialize<ManifestCache>(bytes, Json);
            if (cache == null || cache.Schema != 1 || cache.Data == null || cache.Data.Length > 8 << 20 || Convert.ToHexStringLower(SHA256.HashData(cache.Data)) != cache.Sha256 || !EntityTagHeaderValue.TryParse(cache.ETag, out _)) return null;
            // Re-validates the cached bytes so that an ETag is only sent for data that would pass
            // as a fresh manifest.
            Validate(JsonSerializer.Deserialize<Release>(cache.Data, Json) ?? throw new InvalidDataException());
            return cache;
        } catch (JsonException) {
            return null;
        } catch (InvalidDataException) {
            return null;
        }
    }
    /// <summary>
    /// Fetches and validates the manifest and records ManifestBytesReceived, ManifestNotModified
    /// and ManifestSha256. The cached copy is offered through If-None-Match, and a new ETag-bearing
    /// response replaces the cache.
    /// </summary>
    public async Task<Release> Fetch(CancellationToken token) {
        ManifestBytesReceived = 0;
        ManifestNotModified = false;
        var cached = LoadManifestCache();
        // Adds a 20-second limit on top of the caller's token and the client's 30-minute timeout.
        // From here on, token means the linked one.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        token = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Get, Origin + "manifest.json");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (cached != null) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(cached.ETag));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        byte[] bytes;
        // A 304 is accepted only if a conditional request was sent. Otherwise
        // EnsureSuccessStatusCode throws for it, because 304 is not a 2xx status.
        if (response.StatusCode == HttpStatusCode.NotModified && cached != null) {
            bytes = cached.Data;
            ManifestNotModified = true;
        } else {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync(token);
            using var data = new MemoryStream();
            byte[] buffer = new byte[65536];
            int n;
            while ((n = await input.ReadAsync(buffer, token)) != 0) {
                ManifestBytesReceived += n;
                // Caps the body at 8 MiB before writing the chunk. For example, with 8 MiB minus
                // 100 bytes already held, a 65536-byte read throws.
                if (data.Length + n > 8 << 20)
                    throw new InvalidDataException(L.Text("Список файлов слишком большой"));
                data.Write(buffer, 0, n);
            }
            bytes = data.ToArray();
        }
        var release = JsonSerializer.Deserialize<Release>(bytes, Json);
        if (release == null) throw new InvalidDataException(L.Text("Пустой список файлов"));
        Validate(release);
        // Hashes the exact bytes that were parsed, whether they came from the network or from the
        // cache, and only after Validate has passed.
        ManifestSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The cache is only rewritten for a fresh 200 response carrying an ETag; a 304 leaves the
        // existing entry as is.
        if (!ManifestNotModified && !SteamDistribution.Enabled && response.Headers.ETag != null)
            WriteCache("manifest-cache.json", JsonSerializer.SerializeToUtf8Bytes(new ManifestCache(1, response.Headers.ETag.ToString(), Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes)));
        return release;
    }
    internal string ManifestSha256 { get; private set; }
    /// <summary>
    /// Returns true only when the file exists, has the manifest size and hashes to the manifest
    /// SHA-256. The verification cache is updated either way, with a miss removing the entry.
    /// </summary>
    async Task<bool> VerifyInstalled(string path, ReleaseFile file, FileVerificationCache cache, CancellationToken token) {
        if (!File.Exists(path)) {
            cache.Forget(file.Path);
            return false;
        }
        var stream = File.OpenRead(path);
        try {
            if (stream.Length != file.Size) {
                cache.Forget(file.Path);
                return false;
            }
            Metrics.InstalledHashes++;
            Metrics.InstalledBytesHashed += stream.Length;
            bool valid = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) == file.Sha256;
            // Names in Binaries are never remembered, so they are rehashed on every run. Metadata
            // is read from the still-open handle, which ties it to the bytes just hashed.
            if (valid && !Binaries.Contains(file.Path))
                cache.Remember(file, DisableMetadataCache ? null : FileMetadata.Read(stream.SafeFileHandle));
            else
                cache.Forget(file.Path);
            return valid;
        } finally {
            stream.Dispose();
        }
    }
    string Work => Path.Combine(root, ".belrira-update");
    string Journal => Path.Combine(Work, "journal.json");
    /// <summary>
    /// The order matters: a lock file, then recovery of any interrupted install, a verification
    /// pass, blob download, and finally a journalled install. Any failure during install rolls back
    /// through Recover before rethrowing.
    /// </summary>
    public async Task Apply(Release release, IProgress<UpdateProgress> progress, CancellationToken token, bool fullVerification = false) {
        var timer = Stopwatch.StartNew();
        Metrics = new UpdateMetrics();
        progress = new UpdateProgressThrottle(progress);
        Validate(release);
        if (GameRunning()) throw new IOException(L.Text("Закройте игру перед проверкой и обновлением."));
        Directory.CreateDirectory(root);
        // Runs Target's containment and reparse-point checks on the lock path before the work
        // directory is created and opened.
        Target(".belrira-update/lock");
        Directory.CreateDirectory(Work);
        // Opened with FileShare.None and held for the whole method, so a second concurrent Apply
        // on the same root fails here.
        using var guard = new FileStream(Path.Combine(Work, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Restores files from an unfinished previous install before anything is compared against
        // the manifest.
        Recover();
        var verification = new FileVerificationCache(root, ReadCache("verified-files.json", 8 << 20));
        var directories = new Dictionary<string, Dictionary<string, FileStamp>>(StringComparer.OrdinalIgnoreCase);
        var pending = new List<ReleaseFile>();
        string verifyingPrefix = fullVerification ? "Полная проверка файлов · " : "Проверка файлов · ";
        string verifying = L.Text(verifyingPrefix);
        // Verification pass: each file is either left alone, accepted from the cache, confirmed by
        // hashing, or added to pending.
        for (int index = 0; index < release.Files.Length; index++) {
            token.ThrowIfCancellationRequested();
            var file = release.Files[index];
            int slash = file.Path.LastIndexOf('/');
            string directory = slash < 0 ? "" : file.Path[..slash];
            string name = file.Path[(slash + 1)..];
            if (!directories.TryGetValue(directory, out var entries)) {
                // Resolves a probe name inside the directory through Target, so the directory gets
                // the reparse checks, and takes its parent. The probe file is never created. Each
                // directory is scanned once per run.
                string checkedDirectory = Path.GetDirectoryName(Target(directory.Length == 0 ? ".belrira-directory-check" : directory + "/.belrira-directory-check"));
                entries = DisableMetadataCache ? null : FileMetadata.Directory(checkedDirectory, token);
                directories.Add(directory, entries);
                Metrics.DirectoryScans++;
            }
            FileStamp metadata = null;
            entries?.TryGetValue(name, out metadata);
            // 0x400 is the Windows reparse-point attribute and 0x10 is the directory attribute. A
            // manifest file that appears as a link or as a folder aborts the update.
            if (metadata != null && (metadata.Attributes & 0x410) != 0)
                throw new IOException(L.Text("Папка игры содержит ссылку: ") + file.Path);
            bool exists = entries != null ? metadata != null : File.Exists(Target(file.Path));
            // An existing seed file is left untouched and never verified, so the user's copy of it
            // survives. A seed file is only installed when it is missing.
            if (file.Seed && exists) {
                verification.Forget(file.Path);
            } else if (!fullVerification && !IsBinary(file.Path) && verification.Matches(file, metadata)) {
                Metrics.FileCacheHits++;
            } else if (!exists || !await VerifyInstalled(Target(file.Path), file, verification, token)) {
                verification.Forget(file.Path);
                pending.Add(file);
            }
            // Percent of files checked. For example, with 3 files, index 0 reports 33 and index 2
            // reports 100.
            progress.Report(new($"{verifying}{file.Path}", (index + 1) * 100 / release.Files.Length));
        }
        // Nothing to install, so only the verification cache and the final progress report are
        // produced.
        if (pending.Count == 0) {
            token.ThrowIfCancellationRequested();
            CompleteVerification();
            return;
        }
        Directory.CreateDirectory(Target(".belrira-update/cache"));
        // May extract several missing blobs from the archive in one download; the per-file loop
        // below then finds them already cached.
        await PrepareArchive(release, pending, progress, token);
        for (int index = 0; index < pending.Count; index++) {
            var file = pending[index];
            string blob = Target(".belrira-update/cache/" + file.Sha256);
            // Blobs are stored by hash, so a matching blob may come from an earlier run or from
            // the archive.
            if (await Matches(blob, file, token)) continue;
            string partial = blob + ".part";
            if (await Matches(partial, file, token)) {
                File.Move(partial, blob, true);
                continue;
            }
            // Resumes from the partial file's length. A partial at or beyond the expected size
            // cannot be valid after failing Matches, so it restarts from zero.
            long resume = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (resume >= file.Size) resume = 0;
            using var http = new HttpRequestMessage(HttpMethod.Get, Origin + "blobs/" + file.Sha256);
            if (resume > 0) http.Headers.Range = new RangeHeaderValue(resume, null);
            using var response = await this.http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, token);
        Metrics.PayloadRequests++;
            response.EnsureSuccessStatusCode();
            // A 206 must cover exactly resume through size minus 1 of a file of that size. A plain
            // 200 restarts the partial from zero, because the output is opened with Create.
            if (response.StatusCode == HttpStatusCode.PartialContent) {
                var range = response.Content.Headers.ContentRange;
                if (range == null || range.From != resume || range.Length != file.Size || range.To != file.Size - 1)
                    throw new InvalidDataException(L.Text("Сервер прислал неверный диапазон файла: ") + file.Path);
            } else resume = 0;
            using var input = await response.Content.ReadAsStreamAsync(token);
            using (var output = new FileStream(partial, resume == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[131072];
                long received = resume;
                int n;
                while ((n = await input.ReadAsync(buffer, token)) > 0) {
                    received += n;
            Metrics.PayloadBytes += n;
                    // Stops as soon as the body would exceed the manifest size, before writing
                    // that chunk.
                    if (received > file.Size) throw new InvalidDataException(L.Text("Размер загрузки не совпадает: ") + file.Path);
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    progress.Report(new(L.Text($"Загрузка {index + 1}/{pending.Count} · {file.Path} · {received / 1024:N0} / {file.Size / 1024:N0} КБ"),
                        (int)(100.0 * (index + (file.Size == 0 ? 1.0 : (double)received / file.Size)) / pending.Count)));
                }
            }
            if (!await Matches(partial, file, token)) {
                // A short partial is kept so the next run can resume it. A full-length but wrong
                // one is deleted, since resuming it would never succeed.
                if (new FileInfo(partial).Length >= file.Size) File.Delete(partial);
                throw new InvalidDataException(L.Text("Загрузка неполная или повреждена: ") + file.Path + L.Text(". Повторите проверку."));
            }
            File.Move(partial, blob, true);
        }
        token.ThrowIfCancellationRequested();
        // Checked again because the game could have been started during the download.
        if (GameRunning()) throw new IOException(L.Text("Игра запущена. Закройте её и повторите обновление."));
        var changes = new List<Change>();
        try {
            // Backs up every file that will be overwritten before any of them is touched. It
            // records whether each file existed so that Recover can restore or delete it.
            foreach (var file in pending) {
                token.ThrowIfCancellationRequested();
                string target = Target(file.Path);
                bool existed = File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (existed) {
                    string backup = Target(".belrira-update/backup/" + file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(target, backup, true);
                }
                changes.Add(new(file.Path, existed));
            }
            if (changes.Count > 0) {
                // Written through a temp file and a move, so a crash never leaves a half-written
                // journal. It is written only after every backup is in place.
                File.WriteAllText(Journal + ".tmp", JsonSerializer.Serialize(changes));
                File.Move(Journal + ".tmp", Journal, true);
            }
            string applying = L.Text("Установка · ");
            for (int index = 0; index < pending.Count; index++) {
                token.ThrowIfCancellationRequested();
                var file = pending[index];
                File.Copy(Target(".belrira-update/cache/" + file.Sha256), Target(file.Path), true);
                // Rehashes the installed copy; a mismatch throws into the catch, which rolls back
                // every journalled file.
                if (!await VerifyInstalled(Target(file.Path), file, verification, token))
                    throw new InvalidDataException("Installed resource failed verification: " + file.Path);
                progress.Report(new(applying + file.Path, (index + 1) * 100 / pending.Count));
            }
            // The journal goes first because CleanBackups does nothing while a journal exists.
            File.Delete(Journal);
            CleanBackups();
        } catch {
            Recover();
            throw;
        }
        CompleteVerification();

        // Persists the verification cache only when it changed, then records the elapsed time and
        // reports 100 percent.
        void CompleteVerification() {
            if (verification.Dirty)
                WriteCache("verified-files.json", verification.Serialize(release));
            Metrics.ElapsedMilliseconds = timer.ElapsedMilliseconds;
            progress.Report(new(L.Text("Клиент ") + release.Version + L.Text(" готов к запуску"), 100));
        }
    }
    /// <summary>
    /// Requires a marker file at the root, no login.ini in the root or in base, and no pending
    /// journal. It then checks every file by hash except seed files that already exist, and it
    /// changes nothing on disk.
    /// </summary>
    internal async Task VerifyOwnedQa(Release release, CancellationToken token) {
        Validate(release);
        if (!File.Exists(Path.Combine(root, ".belrira-owned-qa")) || File.Exists(Path.Combine(root, "login.ini"))
            || File.Exists(Path.Combine(root, "base", "login.ini")) || File.Exists(Journal))
            throw new InvalidDataException("Owned QA validation requires a prepared isolated client.");
        foreach (var file in release.Files) {
            token.ThrowIfCancellationRequested();
            string path = Target(file.Path);
            if (!file.Seed || !File.Exists(path))
                if (!await Matches(path, file, token))
                    throw new InvalidDataException("Prepare the owned QA client before starting concurrent games: " + file.Path);
        }
    }
    /// <summary>
    /// Files that must be present in every release at the top level, and that VerifyInstalled never
    /// caches.
    /// </summary>
    static readonly HashSet<string> Binaries = new(StringComparer.OrdinalIgnoreCase) { "ti.exe", "silver.dll", "orange.dll", "gold.dll", "ode.dll", "d3dx9_26.dll" };
    /// <summary>
    /// Also allowed at the top level without the base/ prefix, but not required.
    /// </summary>
    static readonly HashSet<string> OptionalBinaries = new(StringComparer.OrdinalIgnoreCase) { "belrira_crest.dll", "shop.dll" };
    static bool IsBinary(string path) => Binaries.Contains(path) || OptionalBinaries.Contains(path);
    public Updater(string directory, HttpMessageHandler handler = null) {
        root = Path.GetFullPath(directory);
        // Redirects are turned off, so a redirect response fails at EnsureSuccessStatusCode. The
        // 30-minute timeout covers whole blob downloads.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromMinutes(30)
        };
    }
    public void Dispose() => http.Dispose();
    /// <summary>
    /// True when any process named "ti" is running.
    /// </summary>
    public static bool GameRunning() => Process.GetProcessesByName("ti").Any(p => { p.Dispose(); return true; });
    public static void Validate(Release release) {
        // Accepts schema 1 with a non-blank version and 1 to 20000 file entries.
        if (release.Schema != 1 || string.IsNullOrWhiteSpace(release.Version) || release.Files == null || release.Files.Length is < 1 or > 20000)
            throw new InvalidDataException(L.Text("Неподдерживаемый список обновлений."));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in release.Files) {
            if (file == null || string.IsNullOrEmpty(file.Path) || file.Sha256 == null) throw new InvalidDataException(L.Text("Неподдерживаемый список обновлений."));
            string[] parts = file.Path.Split('/');
            // Each path segment must use the allowed characters, must not be "." or "..", must not
            // end in a dot or a space, and must not be a reserved Windows device name such as CON
            // or COM1. Top-level binaries excepted, every path must sit under base/. Paths must be
            // unique regardless of case, sizes must be 0 to 512 MiB, and hashes must be 64
            // lowercase hex digits.
            if (parts.Any(p => !Regex.IsMatch(p, @"^[A-Za-z0-9_ .()\-]+$") || p == "." || p == ".." || p.EndsWith('.') || p.EndsWith(' ') ||
                Regex.IsMatch(p, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) ||
                !IsBinary(file.Path) && (parts.Length <= 1 || parts[0] != "base") ||
                !seen.Add(file.Path) || file.Size < 0 || file.Size > 512L << 20 || !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$"))
                throw new InvalidDataException(L.Text("Недопустимый файл обновления: ") + file.Path);
            string leaf = parts[^1].ToLowerInvariant();
            string normalized = file.Path.ToLowerInvariant();
            // Rejects user files such as login.ini, notes-*, skillbar.dat, .log and .bak. It also
            // requires that exactly base/config.cfg and base/autoexec.cfg, and no others, are
            // marked Seed.
            if (leaf == "login.ini" || leaf.StartsWith("notes-") || leaf == "skillbar.dat" || leaf.EndsWith(".log") || leaf.EndsWith(".bak") ||
                ((normalized == "base/config.cfg" || normalized == "base/autoexec.cfg") && !file.Seed) ||
                (file.Seed && normalized != "base/config.cfg" && normalized != "base/autoexec.cfg"))
                throw new InvalidDataException(L.Text("Обновление затрагивает личные настройки: ") + file.Path);
        }
        foreach (string binary in Binaries)
            if (!seen.Contains(binary)) throw new InvalidDataException(L.Text("В выпуске отсутствует ") + binary);
        ValidateArchive(release);
    }
    /// <summary>
    /// A null archive is allowed and simply disables archive use. 22 bytes is the smallest possible
    /// zip file, an empty archive holding only its end record. The archive is limited to 4 GiB and
    /// the summed file sizes to 8 GiB.
    /// </summary>
    static void ValidateArchive(Release release) {
        var archive = release.Archive;
        if (archive == null) return;
        long limit = 4L << 30;
        if (archive.Size is < 22 or > 4294967296 || !Regex.IsMatch(archive.Sha256 ?? "", "^[a-f0-9]{64}$") ||
            !Regex.IsMatch(archive.FilesSha256 ?? "", "^[a-f0-9]{64}$") || release.Files.Sum(f => f.Size) > limit * 2)
            throw new InvalidDataException(L.Text("Недопустимый архив обновления."));
    }
    string Target(string path) {
        // Converts manifest slashes to the platform separator and normalises the path, so any ".."
        // that escapes the root fails the prefix test below.
        string target = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid target");
        // Walks from the target up through every existing ancestor to the volume root and rejects
        // any reparse point along the way.
        for (string current = target; current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(L.Text("Папка игры содержит ссылку: ") + current);
        return target;
    }
    async Task PrepareArchive(Release release, List<ReleaseFile> pending, IProgress<UpdateProgress> progress, CancellationToken token) {
        // Only used when the archive's file digest matches this exact manifest; otherwise blobs
        // are fetched one at a time.
        if (pending.Count == 0 || SteamDistribution.Enabled || release.Archive == null || release.Archive.FilesSha256 != FilesDigest(release)) return;
        var missing = new Dictionary<string, ReleaseFile>(StringComparer.Ordinal);
        foreach (var file in pending) {
            string cached = Target(".belrira-update/cache/" + file.Sha256);
            // Keyed by hash, so several paths with the same content need only one extraction.
            if (!await Matches(cached, file, token)) missing.TryAdd(file.Sha256, file);
        }
        if (missing.Count == 0) return;
        Directory.CreateDirectory(Target(".belrira-update/archives"));
        string path = Target(".belrira-update/archives/" + release.Archive.Sha256);
        var descriptor = new ReleaseFile("client.zip", release.Archive.Size, release.Archive.Sha256, false);
        bool archiveReady = await Matches(path, descriptor, token);
        long recordedPayload = missing.Values.Sum(f => f.Size);
        // Skips an archive that is not yet downloaded when it is larger than the missing payload
        // and either fewer than 32 blobs are missing or it exceeds the payload by more than 25
        // percent. For example, 40 missing blobs totalling 100 MB with a 120 MB archive still use
        // the archive; with 10 missing blobs they do not.
        if (!archiveReady && release.Archive.Size > recordedPayload && (missing.Count < 32 || release.Archive.Size > recordedPayload * 1.25)) return;
        if (!archiveReady) await DownloadArchive(descriptor, path, progress, token);
        progress.Report(new(L.Text("Проверка архива обновления…"), 0));
        // Zip entries are named by blob hash. Two manifest files that share a hash but differ in
        // size make the manifest inconsistent.
        var expected = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var file in release.Files)
            if (!expected.TryAdd(file.Sha256, file.Size) && expected[file.Sha256] != file.Size)
                throw new InvalidDataException("Inconsistent blob sizes");
        using (var zip = ZipFile.OpenRead(path)) {
            // The archive must hold exactly one entry for each distinct hash, with the expected
            // uncompressed length and no duplicate names.
            if (zip.Entries.Count != expected.Count) throw new InvalidDataException("Archive file count mismatch");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in zip.Entries)
                if (!expected.TryGetValue(entry.FullName, out long size) || size != entry.Length || !names.Add(entry.FullName))
                    throw new InvalidDataException("Unexpected archive entry");
            int completed = 0;
            string extracting = L.Text("Распаковка · ");
            foreach (var entry in zip.Entries) {
                token.ThrowIfCancellationRequested();
                // Only blobs still missing are extracted; the rest are skipped without being read.
                if (!missing.TryGetValue(entry.FullName, out var file)) continue;
                string cache = Target(".belrira-update/cache/" + file.Sha256), partial = Target(".belrira-update/cache/" + file.Sha256 + ".part");
                try {
                    using (var input = entry.Open())
                    using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[131072];
                        long received = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, token)) != 0) {
                            received += n;
                            if (received > file.Size) throw new InvalidDataException("Archive entry exceeds expected size");
                            await output.WriteAsync(buffer.AsMemory(0, n), token);
                        }
                    }
                    // Each extracted blob is hashed before it is moved into the cache. The finally
                    // block removes the partial file on both success and failure.
                    if (!await Matches(partial, file, token)) throw new InvalidDataException("Archive entry SHA256 mismatch");
                    File.Move(partial, cache, true);
                } finally {
                    if (File.Exists(partial)) File.Delete(partial);
                }
                progress.Report(new(extracting + file.Path, ++completed * 100 / missing.Count));
            }
        }
        // Deletes older archives and their partials, identified by hash-shaped names, keeping only
        // the current archive.
        foreach (var existing in Directory.EnumerateFiles(Target(".belrira-update/archives")))
            if (Path.GetFileName(existing) != release.Archive.Sha256 && Regex.IsMatch(Path.GetFileName(existing), "^[a-f0-9]{64}(\\.part)?$"))
                File.Delete(Target(".belrira-update/archives/" + Path.GetFileName(existing)));
    }
    /// <summary>
    /// Resumable download of the archive into archives/&lt;hash&gt;.part, following the same range
    /// rules as the blob loop in Apply. The finished file is moved to destination.
    /// </summary>
    async Task DownloadArchive(ReleaseFile file, string destination, IProgress<UpdateProgress> progress, CancellationToken token) {
        string partial = Target(".belrira-update/archives/" + file.Sha256 + ".part");
        if (await Matches(partial, file, token)) {
            File.Move(partial, destination, true);
            return;
        }
        long resume = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (resume >= file.Size) resume = 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, Origin + "blobs/" + file.Sha256);
        if (resume > 0) request.Headers.Range = new RangeHeaderValue(resume, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        Metrics.PayloadRequests++;
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.PartialContent) {
            var range = response.Content.Headers.ContentRange;
            if (range == null || range.From != resume || range.Length != file.Size || range.To != file.Size - 1)
                throw new InvalidDataException(L.Text("Сервер прислал неверный диапазон архива."));
        } else resume = 0;
        using var input = await response.Content.ReadAsStreamAsync(token);
        using (var output = new FileStream(partial, resume == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
            byte[] buffer = new byte[131072];
            // Starting 200 ms in the past makes the first chunk report at once; after that,
            // reports come at most every 100 ms, plus once at completion.
            long received = resume, updated = Environment.TickCount64 - 200;
            progress.Report(new(L.Text("Загрузка архива клиента…"), (int)(resume * 100 / file.Size)));
            int n;
            while ((n = await input.ReadAsync(buffer, token)) > 0) {
                received += n;
                Metrics.PayloadBytes += n;
                // Unlike a short partial, an oversize partial is closed and deleted at once,
                // because it can never be resumed.
                if (received > file.Size) {
                    output.Close();
                    File.Delete(partial);
                    throw new InvalidDataException("Archive exceeds expected size");
                }
                await output.WriteAsync(buffer.AsMemory(0, n), token);
                if (Environment.TickCount64 - updated >= 100 || received == file.Size) {
                    progress.Report(new(L.Text($"Загрузка архива · {received / 1048576.0:N1} / {file.Size / 1048576.0:N1} МБ"), (int)(received * 100 / file.Size)));
                    updated = Environment.TickCount64;
                }
            }
        }
        if (!await Matches(partial, file, token)) {
            if (new FileInfo(partial).Length >= file.Size) File.Delete(partial);
            throw new InvalidDataException(L.Text("Архив загружен не полностью или повреждён. Повторите проверку."));
        }
        File.Move(partial, destination, true);
    }
    /// <summary>
    /// Checks size first, so a file of the wrong length is never hashed. Only archive checks, whose
    /// descriptor uses the name client.zip, count toward ArchiveBytesHashed.
    /// </summary>
    async Task<bool> Matches(string path, ReleaseFile file, CancellationToken token) {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var stream = File.OpenRead(path);
        if (file.Path == "client.zip") Metrics.ArchiveBytesHashed += stream.Length;
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) == file.Sha256;
    }
    public void Recover() {
        if (!File.Exists(Journal)) {
            CleanBackups();
            return;
        }
        // Undoes changes in reverse journal order. Files that existed are copied back from their
        // backups, and files that were new are deleted. An unreadable or null journal throws and
        // leaves the journal in place.
        foreach (var change in Enumerable.Reverse(JsonSerializer.Deserialize<Change[]>(File.ReadAllText(Journal), Json) ?? throw new InvalidDataException("Invalid recovery journal"))) {
            string target = Target(change.Path);
            if (change.Existed) File.Copy(Target(".belrira-update/backup/" + change.Path), target, true);
            else if (File.Exists(target)) File.Delete(target);
        }
        File.Delete(Journal);
        CleanBackups();
    }
    void CleanBackups() {
        try {
            // Backups are kept while a journal exists, because Recover needs them.
            if (File.Exists(Journal)) return;
            string backup = Target(".belrira-update/backup");
            if (!Directory.Exists(backup)) return;
            // Reparse points are skipped during enumeration, and every item found is then passed
            // through Target, so a link in the tree throws before anything is deleted.
            var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
            var files = Directory.GetFiles(backup, "*", options);
            var directories = Directory.GetDirectories(backup, "*", options);
            foreach (string item in directories.Concat(files))
                Target(Path.GetRelativePath(root, item).Replace('\\', '/'));
            foreach (string file in files) File.Delete(file);
            // The longest paths are deleted first, so child directories go before their parents.
            foreach (string directory in directories.OrderByDescending(p => p.Length)) Directory.Delete(directory);
            Directory.Delete(backup);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}
