/*
 * Modal form where the player types or browses to an install folder. Browse opens a folder picker
 * at the nearest existing part of the typed path and writes the pick back into the text box.
 * Confirm hands the text to InstallLocation.TryCommitSelection and keeps the dialog open with the
 * error shown on failure. On success it stores SelectedPath and closes with OK, which
 * TryChooseFolder then reads.
 */
namespace DraleNo;

using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class InstallLocationDialog : Form
{
    private readonly TextBox path = new();
    /// <summary>
    /// Read-only area that first shows the explanation or a hint and later shows commit errors.
    /// </summary>
    private readonly TextBox problem = new() { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
    private readonly InstallLocation location;
    public string SelectedPath { get; private set; } = "";

    public InstallLocationDialog(InstallLocation location, string initialPath, string? explanation)
    {
        this.location = location;
        Text = L.Text("Total Influence · Папка установки");
        ClientSize = new(680, 260);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(24, 29, 24);
        ForeColor = Color.FromArgb(222, 223, 206);
        Controls.Add(new Label { Text = L.Text("Выберите папку для клиента игры. Можно указать существующую папку\nили ввести новый путь — лаунчер создаст её перед загрузкой."), Bounds = new(22, 20, 636, 48) });
        Controls.Add(new Label { Text = L.Text("Папка игры"), Bounds = new(22, 78, 180, 24) });
        path.SetBounds(22, 105, 510, 28);
        path.Text = initialPath;
        Controls.Add(path);
        var browse = new Button { Text = L.Text("ОБЗОР…"), Bounds = new(543, 103, 115, 31) };
        browse.Click += (_, _) => Browse();
        Controls.Add(browse);
        problem.SetBounds(22, 145, 636, 62);
        problem.ForeColor = Color.FromArgb(235, 192, 128);
        problem.BackColor = BackColor;
        problem.Text = explanation ?? L.Text("Выбранная папка будет сохранена для следующих запусков.");
        Controls.Add(problem);
        // This button has no DialogResult, so Enter or a click only runs Confirm, and the form
        // stays open until a commit succeeds. Cancel closes the form directly.
        var choose = new Button { Text = L.Text("ВЫБРАТЬ ПАПКУ"), Bounds = new(308, 214, 222, 32) };
        choose.Click += (_, _) => Confirm();
        Controls.Add(choose);
        var cancel = new Button { Text = L.Text("ОТМЕНА"), Bounds = new(543, 214, 115, 32), DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        AcceptButton = choose;
        CancelButton = cancel;
    }

    private void Browse()
    {
        // If the typed text fails to normalize, the picker starts at SuggestedPath.
        var start = location.SuggestedPath;
        try
        {
            start = InstallLocation.Normalize(path.Text);
            // Climbs to the closest existing ancestor, so C:\Games\New\Sub starts at C:\Games when
            // only that folder exists. At a missing root the loop stops on a path that doesn't
            // exist, and the picker's selection is left empty.
            while (!Directory.Exists(start))
            {
                var parent = Path.GetDirectoryName(start);
                if (parent == null) break;
                start = parent;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or System.Security.SecurityException) { }
        using var dialog = new FolderBrowserDialog { Description = L.Text("Выберите или создайте папку игры"), UseDescriptionForTitle = true, ShowNewFolderButton = true, InitialDirectory = start, SelectedPath = Directory.Exists(start) ? start : "" };
        if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
    }

    private void Confirm()
    {
        if (!location.TryCommitSelection(path.Text, out var gameRoot, out var error))
        {
            problem.Text = error;
            // The message also goes to ErrorDialog.Report when there is one, and focus returns to
            // the text box for editing.
            if (error != null) ErrorDialog.Report(this, error, error);
            path.Focus();
            return;
        }
        SelectedPath = gameRoot;
        DialogResult = DialogResult.OK;
        Close();
    }
}
