using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DraleNo;

internal sealed class LaunchVerification {
    private readonly byte[] identity;
    internal const byte LanguageFlag = 1;
    internal const byte InterfaceFlag = 2;

    /// <summary>
    /// The identity is 38 bytes: the manifest SHA-256 in bytes 0 to 31, then major, minor and build
    /// as big-endian UInt16.
    /// </summary>
    private LaunchVerification(string manifest, string version) {
        identity = new byte[32 + 6];
        Convert.FromHexString(manifest).CopyTo(identity, 0);
        Version v = LauncherUpdate.ParseVersion(version);
        // Checked casts throw OverflowException for a component above 65535, or for an undefined
        // component (-1).
        BinaryPrimitives.WriteUInt16BigEndian(identity.AsSpan(32), checked((ushort)v.Major));
        BinaryPrimitives.WriteUInt16BigEndian(identity.AsSpan(34), checked((ushort)v.Minor));
        BinaryPrimitives.WriteUInt16BigEndian(identity.AsSpan(36), checked((ushort)v.Build));
    }

    /// <summary>
    /// The language and interface are validated before any flag bits are set, so invalid values
    /// never reach the header.
    /// </summary>
    internal static byte Flags(string language, string presentation) {
        GameLanguage.Validate(language); GameInterface.Validate(presentation);
        return (byte)((language == "english" ? LanguageFlag : 0)
            | (presentation == "original" ? InterfaceFlag : 0));
    }
    internal byte[] Preface(int port, string language, string presentation = "new") {
        byte[] header = TlsBridge.LoginPreface(port);
        header[4] = 2; header[5] = Flags(language, presentation);
        return header.Concat(identity).ToArray();
    }

    internal static async Task<LaunchVerification> Verify(string root, CancellationToken token,
        HttpMessageHandler? launcherHandler = null, HttpMessageHandler? clientHandler = null,
        string? version = null, bool ownedQa = false) {
        version ??= LauncherUpdate.CurrentVersion;
        using LauncherUpdate launcher = new(launcherHandler);
        // The launcher release is checked before the Updater is created, so an obsolete launcher
        // never contacts the client source.
        if ((await launcher.Fetch(token)).Version != version)
            throw new ReleaseRequiredException(1);
        using Updater updater = new(root, clientHandler ?? (SteamDistribution.Enabled
            ? SteamDistribution.ContentHandler() : null));
        Release release = await updater.Fetch(token);
        if (ownedQa && Updater.GameRunning()) {
            await updater.VerifyOwnedQa(release, token);
        } else {
            await updater.Apply(release, new Progress<UpdateProgress>(), token, false);
        }
        // A null ManifestSha256 means nothing was verified, so no identity is built and launch
        // cannot continue.
        return new LaunchVerification(updater.ManifestSha256
            ?? throw new InvalidDataException("Missing verified manifest"), version);
    }
}
