/*
 * Checks that a Windows PE image still holds the expected bytes at the places each named adapter
 * depends on. A plan embedded as a JSON resource lists, for each adapter, regions given as an RVA
 * and a hex string. Offset maps an RVA to a file offset through the section table, and Matches
 * compares every region of one adapter. Test checks that an edit inside any region is caught while
 * an edit elsewhere is not.
 */
using System.Text.Json;

namespace DraleNo;

internal static class SilverRegions
{
    internal sealed record Region(uint Rva, string Hex);
    internal sealed record Document(int Schema, string BaseSha256, Dictionary<string, Region[]> Adapters);
    /// <summary>
    /// Loaded once, when the class is first used. A bad plan throws from the type initializer, so
    /// every later access to the class fails as well.
    /// </summary>
    internal static readonly Document Plan = Load();

    private static Document Load()
    {
        using var stream = typeof(SilverRegions).Assembly.GetManifestResourceStream("DraleNo.native-silver-regions.json")!;
        var document = JsonSerializer.Deserialize<Document>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        // Rejects any schema but 1, an empty adapter map and any adapter with no regions, so
        // Matches never passes an adapter on zero checks.
        if (document.Schema != 1 || document.Adapters.Count == 0 || document.Adapters.Values.Any(r => r.Length == 0))
            throw new InvalidDataException("Invalid native Silver region plan.");
        return document;
    }

    internal static long Offset(byte[] image, uint rva, int size)
    {
        if (image.Length < 64 || image[0] != (byte)'M' || image[1] != (byte)'Z') return -1;
        // The PE header offset sits at byte 60. The extra 24 bytes cover the signature and the
        // file header fields read next, including the section count and the optional header size
        // that locate the section table.
        int e = BitConverter.ToInt32(image, 60);
        if (e < 0 || e + 24 > image.Length || BitConverter.ToUInt32(image, e) != 0x00004550) return -1;
        int count = BitConverter.ToUInt16(image, e + 6), table = e + 24 + BitConverter.ToUInt16(image, e + 20);
        for (int i = 0; i < count; i++)
        {
            int h = table + i * 40;
            if (h + 40 > image.Length) return -1;
            uint va = BitConverter.ToUInt32(image, h + 12), vs = BitConverter.ToUInt32(image, h + 16), raw = BitConverter.ToUInt32(image, h + 20);
            // Long arithmetic keeps rva plus size from wrapping, and the region must lie wholly
            // inside one section's virtual span. Example: a section at 0x1000 with raw data at
            // 0x400 maps RVA 0x1234 to file offset 0x634.
            if (rva >= va && rva + (long)size <= (long)va + vs)
            {
                long result = (long)raw + (rva - va);
                if (result + size > image.Length) return -1;
                return result;
            }
        }
        return -1;
    }

    internal static bool Matches(byte[] image, string adapter)
    {
        if (!Plan.Adapters.TryGetValue(adapter, out var regions)) return false;
        foreach (var region in regions)
        {
            byte[] expected = Convert.FromHexString(region.Hex);
            long offset = Offset(image, region.Rva, expected.Length);
            // A region that cannot be mapped fails the match just like a byte mismatch. A
            // malformed hex string throws from FromHexString.
            if (offset < 0 || !image.AsSpan((int)offset, expected.Length).SequenceEqual(expected)) return false;
        }
        return true;
    }

    internal static void Test(string image, string output)
    {
        byte[] bytes = File.ReadAllBytes(image);
        var passes = new List<string>();
        foreach (var (adapter, regions) in Plan.Adapters)
        {
            if (!Matches(bytes, adapter)) throw new InvalidDataException("Reviewed image rejected for " + adapter);
            foreach (var region in regions)
            {
                byte[] changed = (byte[])bytes.Clone();
                long offset = Offset(changed, region.Rva, region.Hex.Length / 2);
                // Flips the byte in the middle of the region. For example, an 8-character hex
                // string covers 4 bytes, so the byte at offset + 2 is changed.
                changed[offset + region.Hex.Length / 4] ^= 0x5A;
                if (Matches(changed, adapter)) throw new InvalidDataException("Changed dependency accepted for " + adapter);
            }
            passes.Add(adapter + ": " + regions.Length + " regions");
        }
        byte[] unrelated = (byte[])bytes.Clone();
        // A byte at RVA 0x1000 is changed on the premise that no region covers it, so every
        // adapter must still match.
        long textOffset = Offset(unrelated, 0x00001000, 1);
        unrelated[textOffset] ^= 0x5A;
        if (Plan.Adapters.Keys.Any(name => !Matches(unrelated, name))) throw new InvalidDataException("Unrelated byte rejected an adapter");
        if (Matches(bytes, "unknown")) throw new InvalidDataException("Unknown adapter accepted");
        File.WriteAllText(output, "PASS: " + string.Join("; ", passes) + "; unrelated change accepted; changed dependencies and unknown adapter rejected");
    }
}
