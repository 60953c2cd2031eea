/*
 * Supplies the Steam build's local folders, a language-based message picker, and an HTTP handler
 * that answers the updater's requests from files shipped with the app instead of from a server.
 * The handler returns the embedded manifest as it is. It serves each blob, looked up by its
 * SHA-256, from the Game folder beside the executable, after checking that the file's path stays
 * inside that folder and crosses no link.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DraleNo;

internal static class SteamDistribution
{
    internal static readonly bool Enabled;
    /// <summary>
    /// The settings folder under local application data depends on Enabled, and game files sit in
    /// its Client subfolder.
    /// </summary>
    internal static string SettingsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Enabled ? "BELRIRA-Online-Steam" : "DraleNo");
    internal static string GameRoot => Path.Combine(SettingsRoot, "Client");
    internal static string Message(string russian, string english) => L.Language == "english" ? english : russian;

    internal static byte[] Manifest()
    {
        using Stream resource = typeof(SteamDistribution).Assembly.GetManifestResourceStream("DraleNo.steam-manifest.json") ?? throw new InvalidDataException("Steam client manifest is missing.");
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        return copy.ToArray();
    }

    internal static HttpMessageHandler ContentHandler() => new LocalContentHandler(Path.Combine(AppContext.BaseDirectory, "Game"), Manifest());

    internal sealed class LocalContentHandler : HttpMessageHandler
    {
        private readonly string root;
        private readonly byte[] manifest;
        private readonly Dictionary<string, ReleaseFile> blobs;
        internal LocalContentHandler(string root, byte[] manifest)
        {
            this.root = Path.GetFullPath(root);
            this.manifest = manifest;
            Release release = System.Text.Json.JsonSerializer.Deserialize<Release>(manifest, Updater.Json) ?? throw new InvalidDataException("Empty depot manifest.");
            Updater.Validate(release);
            // Blobs are keyed by SHA-256. Files sharing a hash are all served from the first such
            // entry, because equal hashes mean identical content.
            blobs = release.Files.GroupBy(f => f.Sha256).ToDictionary(g => g.Key, g => g.First());
        }

        internal static string SafePath(string root, string relative)
        {
            // Trimming the trailing separator lets the prefix test add exactly one, so a path
            // equal to the root itself fails that test. Example: the relative path ../x resolves
            // outside the root and throws.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!result.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe depot path.");
            // Every existing element from the file up to the drive root, including the folders
            // above the root, is rejected if it is a reparse point such as a symlink or junction.
            for (string? path = result; path != null; path = Path.GetDirectoryName(path))
                if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked depot path.");
            return result;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string url = request.RequestUri?.AbsoluteUri ?? "";
            // Only GET requests under the fixed update prefix are answered. The comparison is
            // ordinal, so the case must match exactly.
            if (request.Method != HttpMethod.Get || !url.StartsWith("https://203.0.113.10/updates/", StringComparison.Ordinal))
                throw new HttpRequestException("Steam distribution does not use remote updates.");
            HttpContent content;
            string relative = url["https://203.0.113.10/updates/".Length..];
            if (relative == "manifest.json") content = new ByteArrayContent(manifest);
            else if (relative.StartsWith("blobs/", StringComparison.Ordinal) && blobs.TryGetValue(relative[6..], out var file))
                content = new StreamContent(File.OpenRead(SafePath(root, file.Path)));
            else throw new HttpRequestException("File is not in the reviewed Steam depot.");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content, RequestMessage = request });
        }
    }
}
