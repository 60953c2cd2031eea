using System.Buffers.Binary;

namespace DraleNo;

/// <summary>Patches the native channel selector with captions showing each route's latency.</summary>
internal static class NativeChannelNames {
    internal const uint Helper = 0x876000;
    internal const string Original =
        "80fa010f851c0000005351e8000000005b81eb106087008d930c62870058e8a15479ff5bc3e9fa86aaff" +
        "00000000000000000000000000000000000000000000";
    internal const string WithChannels =
        "80fa010f840900000080fa020f85270000005351e8000000005b81eb1960870080fa018d930c638700" +
        "74068d938c63870058e88d5479ff5bc3e9e686aaff0000";

    internal static byte[] Caption(string name, int? latency) {
        bool en = L.Language == "english";
        string text = latency is int ms ? $"{name} · {ms} {(en ? "ms" : "мс")}"
            : name + " · " + (en ? "offline" : "недоступен");
        // The packet is fixed at 128 bytes: a 12-byte header with a UTF-16 character count, then
        // the text. Up to 58 characters fit, and longer text throws.
        byte[] packet = new byte[128];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, 1200);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), 2);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), -1);
        // Characters are counted, not bytes. For example, "Канал 1 · 35 ms" is 15 characters, or
        // 30 bytes from offset 12.
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), text.Length);
        System.Text.Encoding.Unicode.GetBytes(text.AsSpan(), packet.AsSpan(12));
        return packet;
    }

    internal static void Apply(nint process, uint silver, GameChannels channels) {
        uint helper = checked(silver + Helper);
        byte[] zero = new byte[128];
        // The two caption slots at +768 and +896 are 128 bytes apart, so they do not overlap. Both
        // are filled before the helper code and the call site are changed.
        NativeTlsRoute.GuardedPatch(process, helper + 768, zero,
            Caption("Канал 1", channels.Direct.Milliseconds));
        NativeTlsRoute.GuardedPatch(process, helper + 896, zero,
            Caption("Канал 2", channels.Netcup.Milliseconds));
        NativeTlsRoute.GuardedPatch(process, helper, Convert.FromHexString(Original), Convert.FromHexString(WithChannels));
        NativeTlsRoute.GuardedPatch(process, checked(silver + 0x31ea22),
            Convert.FromHexString("8b9080020000"), Convert.FromHexString("ba0000000090"));
    }
}
