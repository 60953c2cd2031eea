using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraleNo;

/// <summary>
/// Throws on a false condition, so the first failed check ends the run and is reported under
/// "error".
/// </summary>
internal static class LaunchRequiredSelfTest {
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }

    internal static async Task Run(string? output) {
        // Each run gets its own GUID-named folder, so parallel or leftover runs never share
        // install state; the finally block deletes it.
        string? root = Path.Combine(Path.GetTempPath(), "belrira-launch-required-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root!);
        List<string> results = [];
        try {
            Dictionary<string, byte[]> blobs = new();
            // Every fixture is its own content hashed with SHA-256, so the server can serve blobs
            // by hash and verification can succeed.
            ReleaseFile[] files = new[] { "ti.exe", "silver.dll", "orange.dll", "gold.dll", "ode.dll", "d3dx9_26.dll" }.Select(name => {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes("fixture:" + name);
                string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
                blobs[hash] = bytes;
                return new ReleaseFile(name, bytes.Length, hash, false);
            }).ToArray();
            byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new Release(1, "launch-test", "", files));
            Server launcher = new(manifest, blobs, "0.1.24");
            Server client = new(manifest, blobs, "0.1.24");
            // The launcher and client handlers report the same version, so this first run must
            // pass and leave a complete install.
            LaunchVerification verified = await LaunchVerification.Verify(root!, CancellationToken.None, launcher, client, "0.1.24");
            await TlsSelfTest.VerifyObsoleteControl(verified);
            results.Add("PASS: three obsolete control requests produce one TLS connection, one notification and no game failure");

            // 31001 is 0x7919, so bytes 6 and 7 are 121 and 25 (port, big-endian); "english" with
            // "new" gives flag 1 at byte 5.
            byte[] header = verified.Preface(31001, "english", "new");
            // 46 bytes is the 8-byte preface followed by the 38-byte identity (32-byte manifest
            // hash plus 6 version bytes).
            Check(header.Length == 46 && header[4] == 2 && header[5] == 1 && header[6] == 121 && header[7] == 25,
                "Bad launch identity framing");
            Check(header.AsSpan(8, 32).SequenceEqual(SHA256.HashData(manifest)), "Manifest identity differs");
            // "0.1.24" is written as three big-endian UInt16 values: 00 00, 00 01, 00 18 (24).
            Check(header.AsSpan(40).SequenceEqual(new byte[] { 0, 0, 0, 1, 0, 24 }), "Launcher version differs");
            Check(File.ReadAllBytes(Path.Combine(root!, "ti.exe")).SequenceEqual(blobs[files[0].Sha256]), "Unverified install");
            Check(!Directory.Exists(Path.Combine(root!, ".belrira-update/backup")),
                "Completed update retained backups");
            results.Add("PASS: fresh launcher/client checks precede launch; verified manifest and version on both TLS routes");

            // This reuses the install from the first run, so only the corrupted file needs repair.
            File.WriteAllText(Path.Combine(root!, "silver.dll"), "corrupt");
            await LaunchVerification.Verify(root!, CancellationToken.None,
                new Server(manifest, blobs, "0.1.24"), new Server(manifest, blobs, "0.1.24"), "0.1.24");
            Check(File.ReadAllBytes(Path.Combine(root!, "silver.dll")).SequenceEqual(blobs[files[1].Sha256]),
                "Damaged binary accepted");
            Check(!Directory.Exists(Path.Combine(root!, ".belrira-update/backup")),
                "Repair retained backups");
            results.Add("PASS: starting again verifies and repairs tampered executables; temporary rollback files removed");

            Server untouched = new(manifest, blobs, "0.1.24");
            bool denied = false;
            try {
                await LaunchVerification.Verify(root!, CancellationToken.None,
                    new Server(manifest, blobs, "0.1.25"), untouched, "0.1.24");
            } catch (ReleaseRequiredException e) when (e.Status == 1) { denied = true; }
            // The client handler must see zero requests, which shows the launcher check runs
            // before any client manifest or blob fetch.
            Check(denied && untouched.Requests == 0, "Obsolete launcher passed verification");
            results.Add("PASS: newly published launcher blocks launch before game data or native credentials");

            bool unverified = false;
            // The false argument marks verification as not completed, and the start is expected to
            // throw.
            try { GameStarter.Start(root!, false); }
            catch (InvalidDataException) { unverified = true; }
            Check(unverified, "Unchecked native startup accepted");
            results.Add("PASS: native startup without completed verification fails before creating a process");

            string previousLauncher = Path.Combine(root!, "DraleNo-0.1.6.exe.previous-" + new string('a', 32));
            File.Copy(Environment.ProcessPath!, previousLauncher);
            // The cleanup is only checked when the test host itself is a DraleNo build over 1
            // MiB; otherwise it is skipped and the result line reports false.
            bool nativeCleanupTested = FileVersionInfo.GetVersionInfo(previousLauncher).ProductName == "DraleNo"
                && new FileInfo(previousLauncher).Length > 1_048_576;
            string unrelated = Path.Combine(root!, "personal.exe.previous-" + new string('a', 32));
            File.WriteAllText(unrelated, "keep");
            LauncherUpdate.CleanPreviousLaunchers(Path.Combine(root!, "DraleNo.exe"));
            Check(!nativeCleanupTested || !File.Exists(previousLauncher), "Old launcher copy retained");
            Check(File.Exists(unrelated), "Unrelated file deleted");
            results.Add("PASS: exact launcher .previous patterns cleaned; unrelated files retained; native backup cleanup exercised=" + nativeCleanupTested);

            // The result file is written on both success and failure; a failure also sets exit
            // code 1.
            File.WriteAllText(output!, JsonSerializer.Serialize(new {
                ok = true, results, preface = Convert.ToHexStringLower(header),
                manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifest))
            }, new JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception ex) {
            File.WriteAllText(output!, JsonSerializer.Serialize(new { ok = false, completed = results, error = ex.ToString() }));
            Environment.ExitCode = 1;
        } finally { Directory.Delete(root!, true); }
    }

    private sealed class Server : HttpMessageHandler {
        private readonly byte[] manifest; private readonly Dictionary<string, byte[]> blobs; private readonly string version;
        internal int Requests;
        public Server(byte[] manifest, Dictionary<string, byte[]> blobs, string version) { this.manifest = manifest; this.blobs = blobs; this.version = version; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
            token.ThrowIfCancellationRequested(); Requests++;
            // Both manifest paths are answered from fixtures, and any other path looks up a blob
            // by its last URI segment, so an unknown hash throws KeyNotFoundException.
            byte[] body = request.RequestUri!.AbsolutePath switch {
                "/downloads/launcher-manifest.json" => JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease(1, version, 100, new string('a', 64))),
                "/updates/manifest.json" => manifest,
                _ => blobs[request.RequestUri.Segments[^1]],
            };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }
}
