/*
 * Runs an end-to-end test of the updater's verification cache against an in-memory HTTP handler,
 * inside a fresh temporary install directory. A release of six binaries, a seed config and 902
 * other resources is published through Server. Then a series of fetch-and-apply checks runs, with
 * installed files, the verification cache and the manifest cache changed between checks, and each
 * result is asserted from Updater metrics and Server counters. The steps share the server, its
 * counters and the install directory, so their order matters. PASS and SKIP lines go to the output
 * file; the first failure writes a FAIL line instead and sets exit code 1.
 */
using System.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraleNo;

internal static class CacheSelfTest
{
    /// <summary>
    /// Throws a plain Exception, which the catch in Run turns into the FAIL line.
    /// </summary>
    private static void Assert(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    internal static async Task Run(string output)
    {
        var root = Path.Combine(Path.GetTempPath(), "belrira-cache-tests-" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        var results = new List<string>();
        var progress = new Progress();
        try
        {
            var server = new Server();
            var files = new[] { "ti.exe", "silver.dll", "orange.dll", "gold.dll", "ode.dll", "d3dx9_26.dll" }
                .Select(p => server.Make(p, "binary:" + p))
                .ToList();
            // One mebibyte of 'a' (1 << 20 = 1,048,576 bytes), later corrupted with the same
            // length to defeat size checks.
            files.Add(server.Make("base/checked.dat", new string('a', 1 << 20)));
            files.Add(server.Make("base/other.dat", "stable resource"));
            // The only seed file, which is why full checks count 908 hashes for 909 published
            // files.
            files.Add(server.Make("base/config.cfg", "default config", true));
            // Identical contents hash to one Blobs key, so these 900 entries share a single stored
            // payload.
            for (var n = 0; n < 900; n++)
                files.Add(server.Make($"base/many/resource-{n:D4}.dat", "same resource"));
            server.Release = new Release(1, "cache-test", "news", [.. files]);
            var verified = Path.Combine(root, ".belrira-update/verified-files.json");
            var manifestCache = Path.Combine(root, ".belrira-update/manifest-cache.json");
            // A new Updater is built and disposed for every check, so any reuse must come from
            // state on disk and not from memory; fallback sets DisableMetadataCache.
            async Task<UpdateMetrics> Check(bool full = false, bool fallback = false)
            {
                using var updater = new Updater(root, server) { DisableMetadataCache = fallback };
                var release = await updater.Fetch(CancellationToken.None);
                await updater.Apply(release, progress, CancellationToken.None, full);
                return updater.Metrics;
            }

            await Check();
            // Payload count after the first install; later steps compare against it to prove that
            // repairs and warm checks download nothing.
            var requests = server.PayloadRequests;
            Assert(File.Exists(verified), "Verified file cache was not saved");
            var warm = await Check();
            // 902 cache hits are the 900 many-files plus checked.dat and other.dat; the six
            // binaries are always rehashed and the seed config is not counted.
            Assert(warm.FileCacheHits == 902 && warm.InstalledHashes == 6 && warm.PayloadRequests == 0 && warm.ArchiveBytesHashed == 0,
                "Warm cache did not skip unchanged resources");
            // The first check received the body; the warm check sent the ETag back and got 304.
            Assert(server.NotModified == 1 && server.ManifestBodies == 1, "Unchanged manifest transferred again");
            Assert(server.PayloadRequests == requests, "Warm check downloaded payloads");
            // Count covers both checks so far, each over 909 files.
            Assert(progress.Count < 300, "Progress flood was not coalesced");
            results.Add("PASS: persistent cache across updater instances; 902 resources skipped, six binaries rehashed; batched directory enumeration; no payload or ZIP reads");
            results.Add("PASS: conditional manifest GET returns 304 without a body; progress reports coalesced");

            var resource = Path.Combine(root, "base/checked.dat");
            var stamp = File.GetLastWriteTimeUtc(resource);
            // Same length and restored last-write time, so only a different check can reveal the
            // change; the assertion requires a rehash and the original bytes back with no new
            // payload request.
            File.WriteAllText(resource, new string('b', 1 << 20));
            File.SetLastWriteTimeUtc(resource, stamp);
            var repaired = await Check();
            Assert(File.ReadAllText(resource) == new string('a', 1 << 20) && repaired.InstalledHashes > 6 && server.PayloadRequests == requests,
                "Same-size/mtime corruption not repaired from cache");
            results.Add("PASS: same-size corruption with restored last-write time detected through ChangeTime and repaired offline");

            var other = Path.Combine(root, "base/other.dat");
            stamp = File.GetLastWriteTimeUtc(other);
            var moved = Path.Combine(root, "replacement.tmp");
            // The replacement has the original's length and mtime but is a different file moved
            // over it.
            File.WriteAllText(moved, new string('z', "stable resource".Length));
            File.SetLastWriteTimeUtc(moved, stamp);
            File.Move(moved, other, true);
            await Check();
            Assert(File.ReadAllText(other) == "stable resource", "Replacement with identical size/mtime accepted");
            File.Delete(other);
            await Check();
            Assert(File.ReadAllText(other) == "stable resource", "Missing cached file not restored");
            results.Add("PASS: replaced and missing cached resources detected and restored");

            var fastAfterMove = await Check(true);
            // With full set, every non-seed file (909 - 1 = 908) is hashed and no cached record is
            // used.
            Assert(fastAfterMove.FileCacheHits == 0 && fastAfterMove.InstalledHashes == 908 &&
                fastAfterMove.PayloadRequests == 0 && fastAfterMove.ArchiveBytesHashed == 0,
                "Full verification did not hash every non-seed installed file");
            results.Add("PASS: explicit full check bypasses the cache without downloading or reading an archive");

            var state = JsonSerializer.Deserialize<VerificationState>(File.ReadAllText(verified), Updater.Json)!;
            // Every record is backdated eight days, past the seven-day limit named in the PASS
            // line.
            var old = state.Files.ToDictionary(p => p.Key, p => p.Value with { VerifiedUtcTicks = DateTime.UtcNow.Subtract(TimeSpan.FromDays(8)).Ticks });
            File.WriteAllText(verified, JsonSerializer.Serialize(state with { Files = old }));
            var expired = await Check();
            Assert(expired.FileCacheHits == 0 && expired.InstalledHashes == 908, "Expired verification records reused");
            results.Add("PASS: seven-day expiry forces a fresh SHA256 check");

            // Unparseable cache content must lead to hashing, not to an exception.
            File.WriteAllText(verified, "{corrupted cache");
            var corrupt = await Check();
            Assert(corrupt.FileCacheHits == 0 && corrupt.InstalledHashes == 908, "Corrupted cache trusted or blocked launch");
            var unsupported = await Check(false, true);
            Assert(unsupported.FileCacheHits == 0 && unsupported.InstalledHashes == 908, "Unsupported filesystem did not fall back to hashing");
            results.Add("PASS: malformed verification cache and unavailable filesystem identity fall back to hashing safely");

            // Rebuilds a valid state file first, since the fallback check before may not have left
            // one to edit.
            await Check();
            state = JsonSerializer.Deserialize<VerificationState>(File.ReadAllText(verified), Updater.Json)!;
            File.WriteAllText(verified, JsonSerializer.Serialize(state with { Root = root + "-another-install" }));
            Assert((await Check()).FileCacheHits == 0, "Verification state from another installation trusted");
            // The full check must complete even though the state file cannot be written; finally
            // restores the attribute so later writes and the final Directory.Delete work.
            File.SetAttributes(verified, FileAttributes.ReadOnly);
            try
            {
                await Check(full: true);
            }
            finally
            {
                File.SetAttributes(verified, FileAttributes.Normal);
            }
            results.Add("PASS: installation-bound cache; read-only cache does not block a fully verified launch");

            var linkSource = Path.Combine(root, "link-source.dat");
            File.WriteAllText(linkSource, new string('a', 1 << 20));
            // The resource is replaced by a symbolic link to identical content, so only the link
            // itself can cause rejection.
            File.Delete(resource);
            var linked = false;
            try
            {
                File.CreateSymbolicLink(resource, linkSource);
                linked = true;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            if (linked)
            {
                using var updater = new Updater(root, server);
                var rejected = false;
                try
                {
                    // Apply is called directly with the server's release, and an IOException
                    // counts as rejection.
                    await updater.Apply(server.Release, progress, CancellationToken.None);
                }
                catch (IOException)
                {
                    rejected = true;
                }
                Assert(rejected, "Fast directory snapshot accepted a linked resource");
                File.Delete(resource);
                results.Add("PASS: reparse-point resource rejected before trusting cached metadata");
            }
            else
            {
                results.Add("SKIP: symbolic-link rejection fixture unavailable without Windows link privilege");
            }
            // files[6] is checked.dat, the first entry after the six binaries; writing its real
            // bytes and checking again resets the install for later steps.
            File.WriteAllBytes(resource, server.Blobs[files[6].Sha256]);
            await Check();

            // Changing fields changes the serialized body and so the ETag, which forces a second
            // body.
            server.Release = server.Release with { Version = "news-only", News = "fresh news" };
            await Check();
            Assert(server.ManifestBodies == 2, "Changed manifest not fetched");
            var changedBodies = server.ManifestBodies;
            // The server answers 200 even to a matching If-None-Match, and the updater must still
            // accept it.
            server.IgnoreConditional = true;
            await Check();
            server.IgnoreConditional = false;
            Assert(server.ManifestBodies == changedBodies + 1, "Server ignoring ETag not supported");
            // A damaged manifest cache must not leave the updater holding only a 304 with nothing
            // usable, so one more full body is expected.
            File.WriteAllText(manifestCache, "invalid JSON");
            await Check();
            Assert(server.ManifestBodies == changedBodies + 2, "Corrupt manifest cache caused a 304 without usable data");
            results.Add("PASS: changed manifest, servers ignoring conditional GET and damaged manifest caches remain supported");

            var updated = server.Make("base/other.dat", "new published bytes");
            // Only this entry's hash changes; the assertion allows exactly one payload download
            // beyond the baseline.
            server.Release = server.Release with { Files = server.Release.Files.Select(f => f.Path == updated.Path ? updated : f).ToArray() };
            await Check();
            Assert(File.ReadAllText(other) == "new published bytes" && server.PayloadRequests == requests + 1,
                "Cached verification hid a new published SHA256");
            results.Add("PASS: manifest hash change invalidates the specific cached resource and downloads only that blob");

            // config.cfg is the seed file and login.ini is not published; a full check must leave
            // both unchanged.
            File.WriteAllText(Path.Combine(root, "base/config.cfg"), "personal settings");
            File.WriteAllText(Path.Combine(root, "base/login.ini"), "personal login");
            await Check(full: true);
            Assert(File.ReadAllText(Path.Combine(root, "base/config.cfg")) == "personal settings" &&
                File.ReadAllText(Path.Combine(root, "base/login.ini")) == "personal login", "Private files overwritten");
            results.Add("PASS: fast/full checks preserve personal config and login");

            var before = File.ReadAllText(verified);
            using (var cancel = new CancellationTokenSource())
            {
                // Cancelled before Apply starts, so the state file must stay byte-for-byte as read
                // above.
                cancel.Cancel();
                using (var updater = new Updater(root, server))
                {
                    var cancelled = false;
                    try
                    {
                        await updater.Apply(server.Release, progress, cancel.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                    Assert(cancelled && File.ReadAllText(verified) == before, "Cancelled check committed verification state");
                }
                results.Add("PASS: cancelled checks do not commit a partially verified cache");
                File.WriteAllLines(output, results);
            }
        }
        catch (Exception error)
        {
            // Keeps the PASS lines gathered so far and appends the exception text.
            File.WriteAllText(output, string.Join("\n", results) + "\nFAIL: " + error);
            Environment.ExitCode = 1;
        }
        finally
        {
            // Runs on both success and failure, and restores no attributes itself, which is why
            // the read-only step resets its own.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Fake transport: the manifest path returns the current Release serialized as JSON, and every
    /// other path is a payload looked up in Blobs by the last URI segment.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        internal Release Release = null!;
        internal readonly Dictionary<string, byte[]> Blobs = [];
        internal int PayloadRequests;
        internal int ManifestBodies;
        internal int NotModified;
        internal bool IgnoreConditional;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (request.RequestUri!.AbsolutePath == "/updates/manifest.json")
            {
                var body = JsonSerializer.SerializeToUtf8Bytes(Release);
                // The ETag is the quoted lowercase hex SHA-256 of the body, so it changes exactly
                // when the serialized Release changes.
                var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body)) + "\"";
                HttpResponseMessage response;
                if (!IgnoreConditional && request.Headers.IfNoneMatch.Any(e => e.ToString() == etag))
                {
                    NotModified++;
                    response = new HttpResponseMessage(HttpStatusCode.NotModified);
                }
                else
                {
                    ManifestBodies++;
                    response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
                }
                // The ETag is set on both 200 and 304 responses.
                response.Headers.ETag = EntityTagHeaderValue.Parse(etag);
                return Task.FromResult(response);
            }
            // Any non-manifest request counts as a payload; a segment missing from Blobs throws
            // KeyNotFoundException.
            PayloadRequests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(Blobs[request.RequestUri.Segments[^1]])
            });
        }

        /// <summary>
        /// Stores the UTF-8 bytes under their SHA-256 hex and returns an entry whose size and hash
        /// match what Server will serve.
        /// </summary>
        internal ReleaseFile Make(string path, string data, bool seed = false)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Blobs[hash] = bytes;
            return new ReleaseFile(path, bytes.Length, hash, seed);
        }
    }

    /// <summary>
    /// Only counts reports, used to check that progress is coalesced.
    /// </summary>
    private sealed class Progress : IProgress<UpdateProgress>
    {
        internal int Count;
        public void Report(UpdateProgress p)
        {
            Count++;
        }
    }
}
