/*
 * Records: a release carries schema, version, size and SHA-256; an update plan embeds one release
 * with details of the parent process.
 */
using System.Windows.Forms;

namespace DraleNo;

internal sealed record LauncherRelease(int Schema, string Version, long Size, string Sha256);

internal sealed record LauncherUpdatePlan(string Target, string OldSha256, LauncherRelease Release,
                                          int ParentPid, long ParentStartedUtcTicks, string ReadyPipe,
                                          bool ResumePlay = false);
