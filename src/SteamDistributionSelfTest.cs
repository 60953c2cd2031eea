/*
 * Runs an end-to-end check of installing from a local depot. It builds a temporary depot of known
 * files and a manifest of their SHA-256 hashes, then serves both through LocalContentHandler to an
 * Updater that applies them into a profile folder. Later steps check that repair restores
 * corrupted runtime files while seeded and unlisted user files stay, that remote, unknown and
 * escaping requests fail, and that a tampered depot is rejected. Results go to the report path as
 * JSON, and any failure sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraleNo;

internal static class SteamDistributionSelfTest
{
    internal static async Task Run(string report)
    {
        // The GUID suffix gives each run its own root, and the finally block deletes the whole
        // tree.
        var root = Path.Combine(Path.GetTempPath(), "belrira-steam-test-" + Guid.NewGuid().ToString("N"));
        var depot = Path.Combine(root, "depot");
        var profile = Path.Combine(root, "profile");
        Directory.CreateDirectory(depot);
        var checks = new List<string>();
        try
        {
            // Each Entry writes its text into the depot and records the same bytes' size and hash,
            // so the manifest matches the depot exactly until ti.exe is overwritten later.
            var files = new[]{"ti.exe","silver.dll","orange.dll","gold.dll","ode.dll","d3dx9_26.dll"}.Select(n => Entry(n, "original:"+n)).ToList();
            // These entries pass seed as true; the later repair expects the seeded config to keep
            // user edits.
            files.Add(Entry("base/config.cfg", "default", true));
            files.Add(Entry("base/autoexec.cfg", "default autoexec", true));
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new Release(1, "test", "news", files.ToArray()));
            using var updater = new Updater(profile, new SteamDistribution.LocalContentHandler(depot, manifest));
            var release = await updater.Fetch(CancellationToken.None);
            await updater.Apply(release, new Progress<UpdateProgress>(), CancellationToken.None);
            Check(File.ReadAllText(Path.Combine(profile, "ti.exe"))=="original:ti.exe", "Full client installs without network");

            // Editing a seeded file, adding an unlisted one and corrupting ti.exe lets a single
            // Apply test both restoring and keeping files.
            File.WriteAllText(Path.Combine(profile, "base/config.cfg"), "private credentials and settings");
            File.WriteAllText(Path.Combine(profile, "login.ini"), "private login");
            File.WriteAllText(Path.Combine(profile, "ti.exe"), "corrupt runtime");
            await updater.Apply(release, new Progress<UpdateProgress>(), CancellationToken.None);
            Check(File.ReadAllText(Path.Combine(profile, "ti.exe"))=="original:ti.exe", "Runtime repair uses depot files");
            Check(File.ReadAllText(Path.Combine(profile,"base/config.cfg"))=="private credentials and settings" && File.ReadAllText(Path.Combine(profile,"login.ini"))=="private login", "Personal config and login survive repair");
            Check(File.ReadAllText(Path.Combine(depot,"base/config.cfg"))=="default", "Read-only depot remains unchanged");

            using var client = new HttpClient(new SteamDistribution.LocalContentHandler(depot, manifest));
            // A request that succeeds reaches the plain Exception, which this catch does not take,
            // so the outer catch fails the run.
            try { await client.GetAsync("https://example.com/updates/manifest.json"); throw new Exception("Remote URL accepted"); } catch(HttpRequestException) { checks.Add("Remote URL rejected without fallback"); }
            try { await client.GetAsync("https://203.0.113.10/updates/blobs/../login.ini"); throw new Exception("Unknown URL accepted"); } catch(HttpRequestException) { checks.Add("Unknown and traversal requests rejected"); }
            // SafePath must throw IOException for a relative path that leaves the depot.
            try { SteamDistribution.LocalContentHandler.SafePath(depot, "../private"); throw new Exception("Escaped path accepted"); } catch(IOException) { checks.Add("Depot path traversal rejected"); }

            // Removing the update cache makes the next Apply read ti.exe from the depot, whose
            // bytes no longer match the manifest hash.
            Directory.Delete(Path.Combine(profile,".belrira-update/cache"), true);
            File.WriteAllText(Path.Combine(depot, "ti.exe"), "tampered source");
            File.WriteAllText(Path.Combine(profile,"ti.exe"), "existing runtime");
            try { await updater.Apply(release, new Progress<UpdateProgress>(), CancellationToken.None); throw new Exception("Tampered depot accepted"); }
            catch(InvalidDataException) { checks.Add("Tampered depot hash rejected"); }
            Check(File.ReadAllText(Path.Combine(profile,"ti.exe"))=="existing runtime", "Failed repair preserves previous installation");
            File.WriteAllText(report, JsonSerializer.Serialize(new{pass=true,enabled=SteamDistribution.Enabled,checks}));
        }
        catch(Exception ex){ File.WriteAllText(report, JsonSerializer.Serialize(new{pass=false,error=ex.ToString(),checks})); Environment.ExitCode=1; }
        finally{ Directory.Delete(root,true); }

        // A failing check throws with its name as the message, so the outer catch reports which
        // one failed.
        void Check(bool pass,string name){ if(!pass) throw new Exception(name); checks.Add(name); }
        ReleaseFile Entry(string name,string text,bool seed=false)
        {
            // Names may hold subfolders, so the parent directory is created before writing.
            var bytes=Encoding.UTF8.GetBytes(text); var path=Path.Combine(depot,name); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path,bytes);
            // The hash is the lowercase hex SHA-256 of the UTF-8 bytes written to the depot.
            return new(name,bytes.LongLength,Convert.ToHexStringLower(SHA256.HashData(bytes)),seed);
        }
    }
}
