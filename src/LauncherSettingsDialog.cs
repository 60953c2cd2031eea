/*
 * A modal dialog lets the player choose between the "new" and "original" game interface and saves
 * the choice through GameInterface.Save. The constructor validates the current value, checks the
 * matching radio button and wires the save button to Save, while Cancel closes through
 * DialogResult alone. After a result of OK, callers read SavedInterface, which is set only once
 * saving succeeds.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DraleNo;

internal sealed class LauncherSettingsDialog : Form
{
    private static readonly Color Gold = Color.FromArgb(221, 200, 112);
    private readonly RadioButton modern = new(), original = new();
    private readonly Label note = new();
    public string? SavedInterface { get; private set; }

    public LauncherSettingsDialog(string currentInterface)
    {
        // Validation runs before any control is built, so a bad value fails before the dialog
        // appears.
        GameInterface.Validate(currentInterface);
        Text = L.Text("Total Influence · Настройки");
        ClientSize = new(560, 340);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(24, 29, 24);
        ForeColor = Color.FromArgb(222, 223, 206);

        Controls.Add(new Label { Text = L.Text("ИНТЕРФЕЙС"), Bounds = new(22, 18, 516, 26), Font = new("Segoe UI", 12F, FontStyle.Bold), ForeColor = Gold });
        AddChoice(modern, L.Text("Новый"), 56, L.Text("Крупный боец, экипировка слева, вкладки справа и HD-иконки предметов."));
        AddChoice(original, L.Text("Оригинальный"), 136, L.Text("Классическая казарма и склад, прежние иконки предметов."));
        // At most one button starts checked. An unmatched value leaves both clear, which Save
        // treats as "new".
        modern.Checked = currentInterface == "new";
        original.Checked = currentInterface == "original";
        note.SetBounds(22, 214, 516, 66);
        note.ForeColor = Color.FromArgb(235, 192, 128);
        note.Text = L.Text("Изменение применится при следующем запуске игры. Если окно игры меньше 1200×544 с учётом масштаба интерфейса, казарма показывается в оригинальной раскладке.");
        Controls.Add(note);

        var save = Button(L.Text("СОХРАНИТЬ"), 278, 292, 140);
        // Save is a click handler rather than a DialogResult, so the dialog can stay open when
        // writing fails.
        save.Click += (_, _) => Save();
        var cancel = Button(L.Text("ОТМЕНА"), 428, 292, 110);
        // Cancel closes with DialogResult.Cancel and leaves SavedInterface null.
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void AddChoice(RadioButton choice, string title, int y, string description)
    {
        choice.Text = title;
        choice.SetBounds(22, y, 516, 28);
        choice.Font = new("Segoe UI", 11F, FontStyle.Bold);
        choice.ForeColor = Gold;
        choice.Cursor = Cursors.Hand;
        Controls.Add(choice);
        // The description sits 30 pixels below the choice and is 44 high, ending at y+74, just
        // before the next choice 80 pixels lower.
        Controls.Add(new Label { Text = description, Bounds = new(44, y + 30, 494, 44) });
    }

    private Button Button(string text, int x, int y, int width)
    {
        var button = new Button { Text = text, Bounds = new(x, y, width, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(27, 32, 25), ForeColor = Gold, Font = new("Segoe UI", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderColor = Color.FromArgb(105, 108, 73);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(58, 65, 40);
        Controls.Add(button);
        return button;
    }

    private void Save()
    {
        var selected = original.Checked ? "original" : "new";
        try
        {
            GameInterface.Save(selected);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // TrimEnd strips the trailing colon and space from the localized prefix so it can
            // serve as a heading.
            ErrorDialog.Report(this, L.Text("Не удалось сохранить настройки: ").TrimEnd(' ', ':'), ErrorDialog.Messages(error));
            return;
        }
        // Set only after GameInterface.Save returns, so OK always means the choice was stored.
        SavedInterface = selected;
        DialogResult = DialogResult.OK;
        Close();
    }
}
