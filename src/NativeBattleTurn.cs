using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace DraleNo;

/// <summary>Installs the native battle turn adapter at the game's command queue call.</summary>
internal static class NativeBattleTurn {
    [DllImport("kernel32", SetLastError = true)]
    private static extern nint VirtualAllocEx(nint process, nint address, nuint size,
        uint allocation, uint protection);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool WriteProcessMemory(nint process, nint address, byte[] data, nuint size, out nuint count);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool VirtualProtectEx(nint process, nint address, nuint size, uint protection,
        out uint previous);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool FlushInstructionCache(nint process, nint address, nuint size);

    /// <summary>
    /// The plan is read once when the type initializes. A missing resource fails that
    /// initialization instead of returning a null plan.
    /// </summary>
    internal static readonly Adapter Plan = Load();
    private static Adapter Load() {
        using Stream data = typeof(NativeBattleTurn).Assembly
            .GetManifestResourceStream("DraleNo.native-battle-turn.json")!;
        return System.Text.Json.JsonSerializer.Deserialize<Adapter>(data, Updater.Json)!;
    }
    internal sealed record Relocation(int Offset, uint Target);
    internal sealed record Adapter(string Code, Relocation[] Relocations);

    /// <summary>
    /// Each rel32 is Target - (allocation + Offset + 4). For example, allocation 0x10000, Offset 1
    /// and Target 0x71DA42 give 0x70DA3D. Unchecked wraps targets below the allocation into
    /// negative displacements.
    /// </summary>
    internal static byte[] Build(uint allocation) {
        byte[] code = Convert.FromHexString(Plan.Code);
        foreach (Relocation fixup in Plan.Relocations) {
            BitConverter.GetBytes(unchecked((int)(fixup.Target - allocation) - fixup.Offset - 4))
                .CopyTo(code, fixup.Offset);
        }
        return code;
    }

    internal static void Apply(nint process, uint module) {
        // Relocation targets and the patch address are absolute, so they only hold at image base
        // 0x400000.
        if (module != 0x400000) throw new InvalidDataException("Unsupported native game image base.");
        nint cavernPtr = VirtualAllocEx(process, 0, 4096, 0x3000, 0x04);
        // Displacements and the jump are computed in 32 bits, so an allocation above 4 GiB is
        // rejected.
        if (cavernPtr == 0 || cavernPtr.ToInt64() > uint.MaxValue)
            throw new IOException("Cannot allocate native turn adapter.");
        uint cavern = checked((uint)cavernPtr.ToInt64());
        byte[] code = Build(cavern);
        // The page is committed read-write for the copy, then made executable. A partial write or
        // a failed flush aborts before the call site is changed.
        if (!WriteProcessMemory(process, cavernPtr, code, (nuint)code.Length, out nuint written)
            || (nint)written != code.Length
            || !VirtualProtectEx(process, cavernPtr, 4096, 0x20, out _)
            || !FlushInstructionCache(process, cavernPtr, (nuint)code.Length))
            throw new IOException("Cannot initialize native turn adapter.");
        byte[] displaced = NativeDoorGrid.Jump(0x71da3d, cavern)[..5];
        NativeTlsRoute.GuardedPatch(process, 0x71da3d,
            Convert.FromHexString("e9c60f0000"), displaced);
    }
}
