/*
 * Defines an immutable status record that groups two process identifiers, two port numbers, an
 * optional error message, and certificate, update and file-block indicators.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.IO.Pipes;
using Microsoft.Win32;
using System.IO.Compression;
using System.Collections.Concurrent;

#nullable enable

namespace DraleNo
{
    /// <summary>
    /// The last four parameters default to null, false and zero, so callers may pass only the first
    /// four; as a positional record, instances compare by value.
    /// </summary>
    internal sealed record SecureGameStatus(
        uint Pid,
        int BridgePid,
        int LoginPort,
        int SessionPort,
        string? Error = null,
        bool EndpointCertificatesValidated = false,
        byte UpdateStatus = 0,
        int FileBlockCode = 0);
}
