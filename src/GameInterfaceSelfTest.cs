/*
 * Self-checks the interface preference file, the preface flag byte, the scout animation swap and
 * the pinned native patch plans, then writes a JSON report. Run works in a fresh temporary folder
 * that is deleted afterwards. A failing check throws its own name, which the outer catch records
 * with the checks already passed, and the process exit code is set to 1. RunImage instead inspects
 * a copied client image: its compatibility hash, its English patches, and the bytes at a fixed
 * address compared with the native layout patch.
 */
namespace DraleNo;

using System.Text.Json;

// Exercises interface persistence, preface flags, the scout animation selection and the native
// patch plans in a temporary folder. RunImage checks a copied client image.
static class GameInterfaceSelfTest
{
    internal static void Run(string report)
    {
        string temp = Path.Combine(Path.GetTempPath(), "belrira-interface-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        List<string> checks = [];
        // Throwing the check's name stops the run at the first failure, so only passing checks
        // reach the list.
        void Check(bool pass, string name)
        {
            if (!pass)
            {
                throw new Exception(name);
            }

            checks.Add(name);
        }
        try
        {
            string settings = Path.Combine(temp, "interface.txt");
            Check(GameInterface.Load(settings) == "new", "Absent preference keeps the new interface");
            GameInterface.Save("original", settings);
            Check(GameInterface.Load(settings) == "original", "Saved original preference roundtrip");
            // The inner throw is a plain Exception, not an ArgumentException, so if Save accepts
            // the mode it escapes to the outer catch and fails the run.
            try
            {
                GameInterface.Save("classic", settings);
                throw new Exception("Invalid mode accepted");
            }
            catch (ArgumentException)
            {
                checks.Add("Invalid mode rejected");
            }

            Check(GameInterface.Load(settings) == "original", "Rejected selection preserves settings");
            File.WriteAllText(settings, "unexpected");
            Check(GameInterface.Load(settings) == "new", "Unknown stored value falls back to the new interface");

            Check(LaunchVerification.Flags("russian", "new") == 0, "Russian new interface keeps the old preface byte");
            Check(LaunchVerification.Flags("english", "new") == 1, "English new interface keeps the old preface byte");
            Check(LaunchVerification.Flags("russian", "original") == 2, "Original interface sets its own bit");
            Check(LaunchVerification.Flags("english", "original") == 3, "Language and interface bits combine");
            try
            {
                LaunchVerification.Flags("russian", "classic");
                throw new Exception("Invalid preface mode accepted");
            }
            catch (ArgumentException)
            {
                checks.Add("Invalid preface mode rejected");
            }

            string selectedAssetPath = Path.Combine(temp, "base", "animation.xml");
            string buildAsset = Path.Combine(temp, "base", "interfaces", "new", "scout-animation.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(buildAsset)!);
            File.WriteAllText(selectedAssetPath, "original");
            File.WriteAllText(buildAsset, "new");

            using (ScoutAnimation? scoutDisabled = ScoutAnimation.Apply(temp, "original"))
            {
                Check(File.ReadAllText(selectedAssetPath) == "original", "Original animation is untouched");
            }

            using (ScoutAnimation? scoutEnabled = ScoutAnimation.Apply(temp, "new"))
            {
                Check(File.ReadAllText(selectedAssetPath) == "new", "Scout animation selected for new interface");
            }

            // This runs after the second using block ends, so it confirms that disposing the
            // ScoutAnimation puts the original content back.
            Check(File.ReadAllText(selectedAssetPath) == "original", "Verified animation restored at exit");

            (byte[] india, byte[] duo) = NativeInterfaceMode.Patch();
            Check(india.Length == duo.Length && india[0] == 0 && duo[0] == 1, "Native patch selects the original layout");
            Check(india.AsSpan(1).SequenceEqual(duo.AsSpan(1)), "Native patch changes only the mode flag");

            NativeHdMapTextures.Adapter adapter = NativeHdMapTextures.Plan;
            Check(adapter.CallSite == 0x006B12F9 && adapter.CallSiteBytes == "e8867de0ff", "HD maps replace the pinned LoadFromFile call");
            Check(adapter.DimensionsSite == 0x006B133A && adapter.DimensionsSiteBytes == "e8d1edf5ff" && adapter.DimensionsOffset == 0x200, "HD maps wrap the pinned texture creation call");
            byte[] code = NativeHdMapTextures.Build(0x20000000);
            // Each relocation is a 32-bit relative field at Offset in code built for base
            // 0x20000000. Its target is base + Offset + 4 + the stored value, and the targets must
            // be exactly these two addresses in this order.
            Check(adapter.Relocations.Select(r => r.Target).SequenceEqual((uint[])[0x004B9084u, 0x00610110u]) &&
                adapter.Relocations.All(r => 0x20000000 + r.Offset + 4 + BitConverter.ToInt32(code, r.Offset) == r.Target), "HD map adapter calls the original loader and texture creator");
            Check(NativeHdMapTextures.Call(adapter.CallSite, 0x20000000).SequenceEqual((byte[])[0xe8, 0x02, 0xed, 0x94, 0x1f]), "HD map hook calls the adapter");
            Check(!NativeHdMapTextures.Apply(nint.Zero, 0x00400000u, "original"), "Original interface keeps native map textures");

            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = true, checks }));
        }
        catch (Exception failure)
        {
            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = false, error = failure.ToString(), checks }));
            Environment.ExitCode = 1;
        }
        finally
        {
            Directory.Delete(temp, true);
        }
    }

    internal static bool RunImage(string image, string output)
    {
        byte[] raw = File.ReadAllBytes(image);
        bool original = NativePasswordLimit.CompatibilityHash(raw) == "717319430a87267235d9b588b2ee99475b69d5cd8dc6b117be3f540e191c303b";
        // Because of short-circuit evaluation, the English patch set is only looked up for an
        // image whose hash matched, so any other image fails both results.
        bool english = original && NativeEnglish.ForImage(image).Patches.Length > 0;
        int native = FileOffset(raw, 0x0089FF04);
        byte[] layout = NativeInterfaceMode.Patch().Item1;
        // FileOffset returns -1 when no section holds the address, and the bounds test keeps
        // AsSpan from throwing on a short image.
        bool quaternion = native >= 0
            && native + layout.Length <= raw.Length
            && raw.AsSpan(native, layout.Length).SequenceEqual(layout);
        // Flipping the lowest bit of the last byte of a copy must change the hash, which shows
        // that a one-byte edit is caught; an empty image would throw here.
        byte[] changed = (byte[])raw.Clone();
        changed[^1] ^= 1;
        bool changedImage = NativePasswordLimit.CompatibilityHash(changed) != "717319430a87267235d9b588b2ee99475b69d5cd8dc6b117be3f540e191c303b";
        bool passed = original && english && quaternion && changedImage;
        File.WriteAllText(output, JsonSerializer.Serialize(new
        {
            passed,
            originalImage = original,
            englishImage = english,
            scoutAddressed = quaternion,
            changedImageRejected = changedImage
        }));
        return passed;
    }

    /// <summary>
    /// Maps a relative virtual address to a file offset through the PE section table. The header
    /// offset is read at 0x3c and the section count at header+6. The table follows the 0x18 bytes
    /// of signature and file header plus the optional header size read at header+0x14. Each 40-byte
    /// record holds the section's virtual address at +12 and its file position at +20.
    /// </summary>
    private static int FileOffset(byte[] raw, uint rva)
    {
        int pe = BitConverter.ToInt32(raw, 0x3c);
        int sections = BitConverter.ToUInt16(raw, pe + 6);
        int table = pe + 0x18 + BitConverter.ToUInt16(raw, pe + 0x14);
        for (int index = 0; index < sections; index++)
        {
            int record = table + index * 40;
            uint virtualAddress = BitConverter.ToUInt32(raw, record + 12);
            uint virtualSize = BitConverter.ToUInt32(raw, record + 16);
            if (rva >= virtualAddress && rva < virtualAddress + virtualSize)
            {
                // For example, a section at virtual address 0x1000 stored at file position 0x400
                // maps 0x1234 to 0x400 + 0x234 = 0x634; checked turns an offset beyond int range
                // into an OverflowException.
                return checked((int)(BitConverter.ToUInt32(raw, record + 20) + rva - virtualAddress));
            }
        }

        return -1;
    }
}
