/*
 * Immutable records describing a release: version, news, per-file sizes and SHA-256 hashes, and an
 * optional archive.
 */
using System.Text.Json;

namespace DraleNo;

public record ReleaseFile(string Path, long Size, string Sha256, bool Seed = false);

public record ReleaseArchive(long Size, string Sha256, string FilesSha256);

public record Release(int Schema, string Version, string News, ReleaseFile[] Files, string? NewsEn = null, ReleaseArchive? Archive = null);
