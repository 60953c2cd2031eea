/*
 * Shows launcher errors and recognises antivirus blocks. Messages flattens an exception chain into
 * text. Report records the error on the nearest LauncherForm owner, then Read shows the text in a
 * modal read-only dialog with a copy button. FileProtection finds Windows virus error codes
 * anywhere in an exception chain and builds bilingual guidance that names the affected release
 * file.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace DraleNo;

internal static class ErrorDialog
{
    internal static string Messages(Exception error)
    {
        var messages = new List<string>();
        // Walks the InnerException chain, keeping the first occurrence of each exact message text.
        for (var current = error; current != null; current = current.InnerException)
            if (!messages.Contains(current.Message)) messages.Add(current.Message);
        return string.Join(Environment.NewLine + Environment.NewLine, messages);
    }

    internal static void Report(Form? owner, string summary, string details)
    {
        // Avoids printing the summary twice when details already begins with it (ordinal
        // comparison).
        var diagnostic = details.StartsWith(summary, StringComparison.Ordinal)
            ? details
            : summary + Environment.NewLine + Environment.NewLine + details;
        // Climbs the owner chain and records the error only on the first LauncherForm found.
        for (var current = owner; current is not null; current = current.Owner)
            if (current is LauncherForm launcher)
            {
                launcher.RememberError(summary, diagnostic);
                break;
            }
        Read(owner, diagnostic);
    }

    internal static void Read(Form? owner, string text)
    {
        // Centered on the owner if there is one; shown in the taskbar only when it has no owner.
        using var dialog = new Form
        {
            Text = SteamDistribution.Message("Ошибка лаунчера", "Launcher error"),
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(640, 280),
            MinimumSize = new Size(320, 200),
            MinimizeBox = false,
            ShowInTaskbar = owner is null,
            Padding = new Padding(10)
        };
        var body = new TextBox
        {
            Name = "errorText",
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Text = text.ReplaceLineEndings(Environment.NewLine)
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 6, 0, 0)
        };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var copy = new Button { Name = "copyError", Text = SteamDistribution.Message("Копировать", "Copy"), AutoSize = true };
        copy.Click += (_, _) => { body.SelectAll(); body.Copy(); };
        buttons.Controls.AddRange([ok, copy]);
        dialog.Controls.Add(body);
        dialog.Controls.Add(buttons);
        // OK serves as both accept and cancel, so Enter and Escape close the dialog.
        dialog.AcceptButton = dialog.CancelButton = ok;
        // Puts the caret at the start so long text opens at the top, not fully selected.
        dialog.Shown += (_, _) => { body.Focus(); body.Select(0, 0); body.ScrollToCaret(); };
        dialog.ShowDialog(owner);
    }
}

internal static class FileProtection
{
    internal static (int Code, string Message)? Block(Exception error)
    {
        for (var current = error; current != null; current = current.InnerException)
        {
            // Win32 codes 225 and 226 (virus infected, virus deleted) are read directly or from
            // their HRESULT forms 0x800700E1 and 0x800700E2; other exceptions map to 0.
            var code = current is Win32Exception { NativeErrorCode: var native }
                ? native
                : current.HResult switch { unchecked((int)0x800700E1) => 225, unchecked((int)0x800700E2) => 226, _ => 0 };
            if (code is 225 or 226) return (code, current.Message);
        }
        return null;
    }

    internal static string Title => SteamDistribution.Message("Антивирус заблокировал файл", "Antivirus blocked a file");

    internal static string Details((int Code, string Message) block, Release? release = null)
    {
        var detail = $"{Title} (Windows {block.Code}).\r\n\r\n{block.Message}";
        // Picks the first release file whose hash appears in the message, ignoring case, and
        // appends its path.
        var file = release?.Files.FirstOrDefault(f => block.Message.Contains(f.Sha256, StringComparison.OrdinalIgnoreCase));
        if (file is not null) detail += "\r\n" + file.Path;
        return detail + "\r\n\r\n" +
            SteamDistribution.Message(
                "Откройте журнал антивируса. Передайте поддержке название угрозы и путь к файлу. После устранения блокировки нажмите «Проверить файлы».",
                "Open your antivirus protection history. Send support the detection name and file path. After the block is resolved, select Verify files.");
    }
}
