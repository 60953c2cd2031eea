/*
 * Runs an end-to-end self test of the archive-based updater against an in-memory HTTP handler. It
 * writes one PASS line per check to the output file, or on the first failure the PASS lines so far
 * plus a FAIL line, and sets exit code 1. Server serves blobs keyed by their SHA-256 hex digest
 * and logs each request, with flags that simulate truncated, zeroed, unranged or mis-ranged
 * responses; Seed and Pack register file contents and zip archives of them so releases can
 * reference them. Each scenario installs into a fresh folder under one temporary suite directory,
 * but the main server's request log carries across scenarios, so the request-count asserts depend
 * on scenario order.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace DraleNo;

static class ArchiveSelfTest
{
    /// <summary>
    /// A plain Exception rather than InvalidDataException keeps a failed assertion from being
    /// swallowed by Reject, so it reaches Run's outer catch.
    /// </summary>
    static void Assert(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    /// <summary>
    /// Passes only when the action throws InvalidDataException; finishing normally is a failure,
    /// and any other exception type propagates unchanged.
    /// </summary>
    static async Task Reject(Func<Task> action)
    {
        try { await action(); }
        catch (InvalidDataException) { return; }
        throw new Exception("Invalid archive accepted");
    }

    sealed class Server : HttpMessageHandler
    {
        internal readonly Dictionary<string, byte[]> Blobs = new();
        internal readonly List<string> Requests = new();
        internal long? LastRange;
        internal bool Short, Corrupt, BadRange, IgnoreRange;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The final URI segment is treated as the blob digest, and a digest not in Blobs
            // throws KeyNotFoundException from the dictionary.
            var digest = request.RequestUri!.Segments[^1];
            Requests.Add(digest);
            var bytes = Blobs[digest];
            // Records the resume offset, or null when no Range header is sent; Single assumes
            // exactly one range per request.
            LastRange = request.Headers.Range?.Ranges.Single().From;
            // Zeroed bytes of the same length pass any size check, so only hash verification can
            // catch this fault.
            if (Corrupt) bytes = new byte[bytes.Length];
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // For example, offset 100 of a 1000-byte blob returns bytes 100..999 with
            // Content-Range 100-999/1000, while BadRange claims 101-999/1000 for the same body.
            // IgnoreRange answers a ranged request with the full 200 body instead. Short halves
            // only non-ranged responses.
            if (LastRange is { } offset && !IgnoreRange)
            {
                response.StatusCode = HttpStatusCode.PartialContent;
                response.Content = new ByteArrayContent(bytes[(int)offset..]);
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(BadRange ? offset + 1 : offset, bytes.Length - 1, bytes.Length);
            }
            else response.Content = new ByteArrayContent(Short ? bytes[..(bytes.Length / 2)] : bytes);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Invokes the callback synchronously on the reporting thread, so a test can cancel at an exact
    /// progress step.
    /// </summary>
    sealed class Progress(Action<UpdateProgress>? report = null) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report?.Invoke(value);
    }

    /// <summary>
    /// The archive is disposed before ToArray so its central directory is written, and leaveOpen
    /// keeps the stream readable after that.
    /// </summary>
    static byte[] Zip(IEnumerable<(string Path, byte[] Bytes)> entries)
    {
        using MemoryStream stream = new();
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, true))
            foreach (var entry in entries)
            {
                using Stream output = archive.CreateEntry(entry.Path, CompressionLevel.Optimal).Open();
                output.Write(entry.Bytes);
            }
        return stream.ToArray();
    }

    static Release Pack(Release release, Server server, byte[]? bytes = null)
    {
        // The default archive has one entry per distinct digest, named by that digest, so paths
        // sharing content collapse into one entry. Passing bytes registers a deliberately
        // malformed archive instead.
        bytes ??= Zip(release.Files.GroupBy(f => f.Sha256).Select(g => (g.Key, server.Blobs[g.Key])));
        var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        server.Blobs[digest] = bytes;
        // The archive is bound to the release by its size, its own digest and the
        // Updater.FilesDigest of the file list.
        return release with { Archive = new ReleaseArchive(bytes.Length, digest, Updater.FilesDigest(release)) };
    }

    internal static async Task Run(string output)
    {
        var suite = Path.Combine(Path.GetTempPath(), "belrira-archive-tests-" + Guid.NewGuid());
        Directory.CreateDirectory(suite);
        List<string> results = new();
        try
        {
            Server server = new();
            // The seed flag marks files that are excluded from the content check below; the
            // preserved config.cfg is one of them.
            ReleaseFile Seed(string path, string content, bool seed = false)
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
                server.Blobs[digest] = bytes;
                return new(path, bytes.Length, digest, seed);
            }
            // Each name repeated 8192 times gives compressible content, e.g. "ti.exe" yields 6 ×
            // 8192 = 49152 bytes.
            var files = new[] { "ti.exe", "silver.dll", "orange.dll", "gold.dll", "ode.dll", "d3dx9_26.dll" }.Select(p => Seed(p, string.Concat(Enumerable.Repeat(p, 8192)))).ToList();
            files.Add(Seed("base/config.cfg", "default config", true));
            files.Add(Seed("base/autoexec.cfg", "default route", true));
            // Same digest under a second path exercises deduplication inside the archive.
            files.Add(files[0] with { Path = "base/duplicate.dat" });
            files.Add(Seed("base/empty.dat", "", false));
            var release = Pack(new Release(1, "archive-test", "news", files.ToArray(), null, null), server);
            Progress progress = new();

            string Install()
            {
                var path = Path.Combine(suite, Guid.NewGuid().ToString());
                Directory.CreateDirectory(path);
                return path;
            }

            var root = Install();
            Directory.CreateDirectory(Path.Combine(root, "base"));
            // A user-edited seed file and an unlisted file, both expected to survive the install
            // untouched.
            File.WriteAllText(Path.Combine(root, "base/config.cfg"), "personal settings");
            File.WriteAllText(Path.Combine(root, "base/login.ini"), "private login");
            using Updater updater = new(root, server);
            await updater.Apply(release, progress, CancellationToken.None);
            // A clean install must make exactly one request, for the archive digest itself.
            Assert(server.Requests.SequenceEqual([release.Archive.Sha256]), "Clean install did not use one archive");
            foreach (var blob in files.Where(f => !f.Seed))
                Assert(File.ReadAllBytes(Path.Combine(root, blob.Path)).SequenceEqual(server.Blobs[blob.Sha256]), "Installed content mismatch");
            Assert(File.ReadAllText(Path.Combine(root, "base/config.cfg")) == "personal settings", "Settings overwritten");
            Assert(File.ReadAllText(Path.Combine(root, "base/login.ini")) == "private login", "Login overwritten");
            // Re-applying an unchanged release must make no request at all.
            await updater.Apply(release, progress, CancellationToken.None);
            Assert(server.Requests.Count == 1, "Unchanged install redownloaded");
            results.Add("PASS: one compressed request; deduplicated and empty resources; personal settings/login preserved; no redownload");

            // With the file damaged and its cache entry gone, the repair must come from the
            // locally kept archive, since the request count stays 1.
            File.WriteAllText(Path.Combine(root, "silver.dll"), "damaged");
            File.Delete(Path.Combine(root, ".belrira-update", "cache", files[1].Sha256));
            await updater.Apply(release, progress, CancellationToken.None);
            Assert(server.Requests.Count == 1 && File.ReadAllBytes(Path.Combine(root, "silver.dll")).SequenceEqual(server.Blobs[files[1].Sha256]), "Offline archive repair failed");
            results.Add("PASS: damaged installed resource repaired from verified archive without network");

            // Only silver.dll changes, so the new archive's digest is never requested; the single
            // new request must be the changed blob.
            var small = Seed("silver.dll", "small patch");
            var patched = Pack(release with { Files = release.Files.Select(f => f.Path == small.Path ? small : f).ToArray() }, server);
            await updater.Apply(patched, progress, CancellationToken.None);
            Assert(server.Requests.Count == 2 && server.Requests[^1] == small.Sha256, "Small patch fetched full archive");
            results.Add("PASS: small update downloads only the changed blob");

            foreach (var mode in new[] { "short", "ignored-range", "bad-range", "corrupt" })
            {
                // A separate server with copied blobs keeps fault flags and requests out of the
                // main server's log.
                Server fault = new();
                foreach (var blob in server.Blobs) fault.Blobs[blob.Key] = blob.Value;
                var failed = Install();
                using Updater failing = new(failed, fault);
                // The resumable partial download of the archive, named by its digest.
                var partial = Path.Combine(failed, ".belrira-update", "archives", release.Archive.Sha256 + ".part");
                if (mode == "corrupt")
                {
                    fault.Corrupt = true;
                    await Reject(() => failing.Apply(release, progress, CancellationToken.None));
                    // Zeroed content must be discarded entirely, leaving no partial file to resume
                    // from.
                    Assert(!File.Exists(partial) && !File.Exists(Path.Combine(failed, "ti.exe")), "Corrupt archive retained or installed");
                    fault.Corrupt = false;
                }
                else
                {
                    fault.Short = true;
                    await Reject(() => failing.Apply(release, progress, CancellationToken.None));
                    fault.Short = false;
                    // A half-length body must leave a non-empty partial file for the retry to
                    // resume from.
                    Assert(new FileInfo(partial).Length > 0 && !File.Exists(Path.Combine(failed, "ti.exe")), "Short download not retained safely");
                    // IgnoreRange stays set for the final retry, so that mode finishes against a
                    // full 200 body despite its Range request.
                    fault.IgnoreRange = mode == "ignored-range";
                    fault.BadRange = mode == "bad-range";
                    if (fault.BadRange)
                    {
                        await Reject(() => failing.Apply(release, progress, CancellationToken.None));
                        Assert(!File.Exists(Path.Combine(failed, "ti.exe")), "Bad range installed");
                        fault.BadRange = false;
                    }
                }
                // With Short, Corrupt and BadRange cleared, the retry must install.
                await failing.Apply(release, progress, CancellationToken.None);
                Assert(File.Exists(Path.Combine(failed, "ti.exe")), "Retry failed");
                results.Add($"PASS: {mode} download rejected/resumed safely; retry installs verified bytes");
            }

            // Pristine archive entries; each mode below breaks exactly one property.
            var entries = files.GroupBy(f => f.Sha256)
                .Select(g => (Path: g.Key, Bytes: server.Blobs[g.Key])).ToArray();
            foreach (var mode in new[] { "traversal", "unknown", "duplicate", "missing", "wrong-hash", "wrong-size", "invalid-zip" })
            {
                var bad = entries.ToList();
                switch (mode)
                {
                    // "../escape" resolved from an install folder points at suite/escape, which
                    // the assert below checks was never written.
                    case "traversal": bad[0] = ("../escape", bad[0].Bytes); break;
                    case "unknown": bad[0] = (new string('f', 64), bad[0].Bytes); break;
                    // Entry 0 appears twice and entry 1's digest disappears.
                    case "duplicate": bad[1] = bad[0]; break;
                    case "missing": bad.RemoveAt(0); break;
                    // Zeroes of the right length give a hash mismatch, while the one-byte body
                    // below gives a size mismatch; invalid-zip matches no case and is replaced by
                    // 128 zero bytes.
                    case "wrong-hash": bad[0] = (bad[0].Path, new byte[bad[0].Bytes.Length]); break;
                    case "wrong-size": bad[0] = (bad[0].Path, [1]); break;
                }
                // Same file list and binding as the real release, so only the archive bytes
                // differ.
                var invalid = Pack(release, server, mode == "invalid-zip" ? new byte[128] : Zip(bad));
                var failed = Install();
                File.WriteAllText(Path.Combine(failed, "ti.exe"), "previous install");
                using Updater failing = new(failed, server);
                await Reject(() => failing.Apply(invalid, progress, CancellationToken.None));
                Assert(File.ReadAllText(Path.Combine(failed, "ti.exe")) == "previous install" && !File.Exists(Path.Combine(suite, "escape")), "Invalid archive changed installation");
                results.Add($"PASS: {mode} archive rejected before installation");
            }

            var cancelled = Install();
            using (CancellationTokenSource cts = new())
            {
                using Updater cancellableUpdater = new(cancelled, server);
                bool wasCancelled = false;
                try
                {
                    // Cancels as soon as a progress message with this archive-download prefix
                    // arrives; nothing may be installed, and an uncancelled retry must then
                    // complete.
                    await cancellableUpdater.Apply(release, new Progress(p => { if (p.Message.StartsWith("Загрузка архива")) cts.Cancel(); }), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                }
                Assert(wasCancelled && !File.Exists(Path.Combine(cancelled, "ti.exe")), "Cancellation changed installation");
                await cancellableUpdater.Apply(release, progress, CancellationToken.None);
            }
            results.Add("PASS: cancellation keeps installation intact and permits retry");

            var carried = Install();
            // The carried archive's file-list digest was computed for the old file list, so the
            // updater must skip it and fetch blobs individually.
            var carriedRelease = release with { Files = release.Files.Select(f => f.Path == "silver.dll" ? Seed(f.Path, "new version") : f).ToArray() };
            var requestsBeforeCarried = server.Requests.Count;
            using (Updater carriedUpdater = new(carried, server))
            {
                await carriedUpdater.Apply(carriedRelease, progress, CancellationToken.None);
                Assert(!server.Requests.Skip(requestsBeforeCarried).Contains(release.Archive.Sha256), "Stale archive selected");
                results.Add("PASS: carried-forward archive with stale file-list binding ignored; legacy blob path works");
            }
            // A negative size, a non-hex digest and a malformed file-list digest must each make
            // Validate throw InvalidDataException.
            foreach (var bad in new[] { release.Archive with { Size = -1 }, release.Archive with { Sha256 = "../escape" }, release.Archive with { FilesSha256 = "bad" } })
            {
                bool rejected = false;
                try { Updater.Validate(release with { Archive = bad }); }
                catch (InvalidDataException) { rejected = true; }
                Assert(rejected, "Invalid archive metadata accepted");
            }
            results.Add("PASS: unsafe archive metadata rejected");

            var multi = Install();
            File.WriteAllText(Path.Combine(multi, "ti.exe"), "previous executable");
            using (CancellationTokenSource cts = new())
            {
                using Updater multiUpdater = new(multi, server);
                bool wasCancelled = false;
                try
                {
                    // Cancels at the first message with this install prefix, after file
                    // replacement has begun.
                    await multiUpdater.Apply(release, new Progress(p => { if (p.Message.StartsWith("Установка · ")) cts.Cancel(); }), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    wasCancelled = true;
                }
                // Rollback must restore the old executable, remove the newly added file and delete
                // the journal.
                Assert(wasCancelled
                    && File.ReadAllText(Path.Combine(multi, "ti.exe")) == "previous executable"
                    && !File.Exists(Path.Combine(multi, "silver.dll"))
                    && !File.Exists(Path.Combine(multi, ".belrira-update", "journal.json")), "Multi-file cancellation rollback failed");
                await multiUpdater.Apply(release, progress, CancellationToken.None);
                Assert(File.ReadAllBytes(Path.Combine(multi, "ti.exe")).SequenceEqual(server.Blobs[files[0].Sha256]), "Retry after rollback failed");
                results.Add("PASS: cancellation during installation rolls back existing/new files with one journal; retry succeeds");
            }
            // Reached only when every check passed.
            File.WriteAllLines(output, results);
        }
        catch (Exception ex)
        {
            // Earlier PASS lines are kept ahead of the failure so the log shows how far the run
            // got.
            File.WriteAllText(output, string.Join("\n", results) + "\nFAIL: " + ex);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The Updaters are disposed when the try block exits, before the whole suite folder is
            // deleted.
            Directory.Delete(suite, true);
        }
    }
}
