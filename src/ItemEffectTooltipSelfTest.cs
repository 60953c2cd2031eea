/*
 * Checks an image file: its SHA-256 and its NativePasswordLimit compatibility hash must match
 * fixed digests, a one-bit change must alter the latter, and English patches must exist. The four
 * flags are written as JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraleNo;

internal static class ItemEffectTooltipSelfTest
{
    internal static bool Run(string image, string output)
    {
        var data = File.ReadAllBytes(image);
        var officialHash = Convert.ToHexStringLower(SHA256.HashData(data)) == "28f33ff6a920182eeb7a81b9d3c30853081f3f52c7d505da15b54de97c01b2ad";
        var selectedHash = NativePasswordLimit.CompatibilityHash(data) == "717319430a87267235d9b588b2ee99475b69d5cd8dc6b117be3f540e191c303b";
        var byteSensitive = (byte[])data.Clone();
        // Flipping the last byte's low bit shows that the compatibility hash depends at least on
        // the file's final byte.
        byteSensitive[^1] ^= 1;
        var patchSensitive = NativePasswordLimit.CompatibilityHash(byteSensitive) != "717319430a87267235d9b588b2ee99475b69d5cd8dc6b117be3f540e191c303b";
        var englishInstalled = selectedHash && NativeEnglish.ForImage(image).Patches.Length > 0;
        var ok = officialHash && selectedHash && patchSensitive && englishInstalled;
        File.WriteAllText(output, JsonSerializer.Serialize(new { ok, officialHash, selectedHash, patchSensitive, englishInstalled }));
        return ok;
    }
}
