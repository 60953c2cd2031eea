using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Json;

namespace DraleNo;

// Opens a game dialogue panel for the interactive NPC.
internal sealed class RuthQuestWindow(TlsBridge bridge, Process game, bool themed) : IDisposable
{
    internal static readonly Size DesignSize = new(650, 482);
    const int Inset = 12;
    TlsBridge bridge = bridge;
    Process game = game;
    bool themed = themed;
    readonly CancellationTokenSource stopping = new();
    Form? visible;
    int showing;

    [DllImport("user32", EntryPoint = "SetForegroundWindow")]
    static extern bool SetForegroundWindow(nint window);

    internal bool IsShowing => Volatile.Read(ref showing) != 0;

    static Rectangle SafeArea(Rectangle client, Rectangle screen) =>
        Rectangle.Inflate(Rectangle.Intersect(client, screen), -Inset, -Inset);

    internal static float FitScale(float scale, Rectangle client, Rectangle screen)
    {
        var safe = SafeArea(client, screen);
        return Math.Min(scale, Math.Min(safe.Width / (float)DesignSize.Width,
            safe.Height / (float)DesignSize.Height));
    }

    internal static Rectangle PanelBounds(Rectangle client, Rectangle screen, Size preferred)
    {
        var safe = SafeArea(client, screen);
        if (safe.Width <= 0 || safe.Height <= 0) return Rectangle.Empty;
        var size = new Size(Math.Min(preferred.Width, safe.Width),
            Math.Min(preferred.Height, safe.Height));
        return new Rectangle(safe.Left - client.Left + ((safe.Width - size.Width) / 2),
            safe.Top - client.Top + ((safe.Height - size.Height) / 2), size.Width, size.Height);
    }

    // The page must belong to the same town that produced the placement,
    // so navigation away from the city cancels the short-lived anchor.
    internal void Show(NativeNpcAnchor.Placement target)
    {
        if (stopping.IsCancellationRequested ||
            Interlocked.Exchange(ref showing, 1) != 0) return;
        var thread = new Thread(() =>
        {
            try
            {
                // Faults in the dialogue reach the handler below.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException, true);
                Run(target);
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException)
            {
                Console.Error.WriteLine("NPC dialogue: " + error.Message);
            }
            finally
            {
                visible = null;
                Volatile.Write(ref showing, 0);
            }
        }) { IsBackground = true, Name = "Ruth quest dialogue" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    void Run(NativeNpcAnchor.Placement target)
    {
        if (!NativeNpcAnchor.MatchDpi(target.Owner)) return;
        var anchor = new NativeNpcAnchor(game, target.Owner);
        var first = anchor.Read(IntPtr.Zero, false);
        if (first is not { } tracked || tracked.Town != target.Town) return;
        var screen = Screen.FromHandle(tracked.Owner).WorkingArea;
        scale = FitScale(tracked.Scale, tracked.Client, screen);
        if (scale < 0.65F) return;
        using var font = new Font("Segoe UI", Pixels(13), GraphicsUnit.Pixel);
        using var title = new Font(font.FontFamily, Pixels(23), FontStyle.Bold, GraphicsUnit.Pixel);
        using var question = new Font(font.FontFamily, font.Size, FontStyle.Bold, GraphicsUnit.Pixel);
        var background = Color.FromArgb(28, 32, 34);
        var foreground = Color.FromArgb(239, 229, 204);
        var accent = Color.FromArgb(231, 183, 112);
        panelSize = new Size(Pixels(DesignSize.Width), Pixels(DesignSize.Height));
        form = new GamePanel(target.Owner)
        {
            Text = "Рут Восс · Резервация",
            Bounds = PanelBounds(tracked.Client, screen, panelSize),
            AutoScroll = true,
            AutoScrollMinSize = panelSize,
            Font = font
        };
        using var ownedForm = form;
        using var portrait = themed ? NpcCityMenu.LoadArt("ruth-voss") : null;
        using var badge = themed ? NpcCityMenu.LoadArt("ruth-dialogue") : null;
        if (themed) form.BackColor = background;
        if (themed) form.ForeColor = foreground;
        if (themed) form.Controls.Add(new PictureBox
        {
            Bounds = Area(22, 77, 172, 172), Image = portrait,
            SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Портрет Рут Восс"
        });
        if (themed) form.Controls.Add(new PictureBox
        {
            Bounds = Area(20, 17, 36, 36), Image = badge, SizeMode = PictureBoxSizeMode.Zoom
        });
        var speaker = new Label { Text = "Рут Восс", Bounds = Area(themed ? 65 : 22, 19, 480, 35), Font = title };
        var subjectLeft = themed ? 214 : 24;
        this.title = new Label
        {
            Bounds = Area(subjectLeft, 76, DesignSize.Width - 24 - subjectLeft, 32), Font = question
        };
        if (themed) this.title.ForeColor = accent;
        line = new Label { Bounds = Area(subjectLeft, 110, DesignSize.Width - 24 - subjectLeft, 107) };
        progress = new Label { Bounds = Area(subjectLeft, 220, DesignSize.Width - 24 - subjectLeft, 91) };
        answers = new FlowLayoutPanel
        {
            Bounds = Area(22, 317, DesignSize.Width - 44, 151), FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true
        };
        close = new Button { AccessibleName = "Закрыть диалог", Bounds = Area(599, 18, 33, 33) };
        if (themed) close.FlatStyle = FlatStyle.Flat;
        if (themed) close.BackColor = Color.FromArgb(43, 47, 46);
        if (themed) close.FlatAppearance.BorderColor = Color.FromArgb(121, 94, 57);
        close.Paint += Mark;
        form.Paint += delegate (object? _, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(e.Graphics, form.ClientRectangle, themed
                ? Color.FromArgb(121, 94, 57) : SystemColors.ControlDark, ButtonBorderStyle.Solid);
        };
        close.Click += delegate { form.Close(); };
        form.Controls.AddRange([speaker, this.title, line, progress, answers, close]);
        visible = form;
        state = default;
        pending = false;
        form.Shown += async delegate
        {
            Show("", "Загружаю задания…");
            await Read("state", Greet);
        };
        if (stopping.IsCancellationRequested) return;
        if (game.HasExited) return;
        using var tracking = new System.Windows.Forms.Timer { Interval = 150 };
        tracking.Tick += delegate
        {
            var current = anchor.Read(IntPtr.Zero, false);
            var next = current is { } found && found.Town == target.Town
                ? PanelBounds(found.Client,
                    Screen.FromHandle(target.Owner).WorkingArea, panelSize)
                : Rectangle.Empty;
            if (next.IsEmpty)
            {
                form.Close();
                return;
            }
            if (next != form.Bounds) form.Bounds = next;
        };
        using var context = new ApplicationContext(form);
        form.Shown += delegate
        {
            SetForegroundWindow(target.Owner);
            close.Focus();
            tracking.Start();
        };
        Application.Run(context);
    }

    public void Dispose()
    {
        stopping.Cancel();
        var window = visible;
        if (window is { IsHandleCreated: true, IsDisposed: false })
        {
            try { window.BeginInvoke(window.Close); }
            catch (InvalidOperationException) { }
        }
    }

    // Closes the dialogue on Escape.
    internal sealed class GamePanel(nint parent) : GameChildPanel(parent)
    {
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            if (keyData != Keys.Escape) return base.ProcessCmdKey(ref message, keyData);
            Close();
            return true;
        }
    }

    float scale;
    Button close = null!;
    GamePanel form = null!;
    FlowLayoutPanel answers = null!;
    Label title = null!;
    Label line = null!;
    Label progress = null!;
    JsonElement state;
    bool pending;
    Size panelSize;

    int Pixels(int value) => NpcCityMenu.Pixels(value, scale);
    Rectangle Area(int x, int y, int width, int height) =>
        new(Pixels(x), Pixels(y), Pixels(width), Pixels(height));

    // Draws the close sign as two strokes so it has no font dependency.
    void Mark(object? _, PaintEventArgs e)
    {
        var inset = Pixels(5);
        var right = close.ClientSize.Width - inset - 1;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(close.ForeColor, Pixels(2));
        e.Graphics.DrawLine(pen, inset, inset, right, right);
        e.Graphics.DrawLine(pen, inset, right, right, inset);
    }

    void Button(string value, Action action, bool enabled = true)
    {
        var button = new Button
        {
            Text = value,
            TextAlign = ContentAlignment.MiddleLeft,
            Size = new Size(Pixels(DesignSize.Width - 52), Pixels(32)),
            Margin = new Padding(Pixels(2), Pixels(2), Pixels(2), Pixels(1)),
            Enabled = enabled
        };
        if (themed) button.FlatStyle = FlatStyle.Flat;
        if (themed) button.BackColor = Color.FromArgb(43, 47, 46);
        if (themed) button.FlatAppearance.BorderColor = Color.FromArgb(121, 94, 57);
        button.Click += delegate { action(); };
        answers.Controls.Add(button);
    }

    void Show(string name, string text, string detail = "")
    {
        title.Text = name;
        line.Text = text;
        progress.Text = detail;
        while (answers.Controls.Count > 0) answers.Controls[0].Dispose();
    }

    string Field(string key) => state.GetProperty(key).GetString()!;

    async Task Read(string action, Action render)
    {
        if (pending || form.IsDisposed || stopping.IsCancellationRequested) return;
        pending = true;
        answers.Enabled = false;
        try
        {
            var result = action == "take_cargo"
                ? await bridge.Contracts("take", "ruth_cargo", Guid.NewGuid().ToString("N"),
                    stopping.Token)
                : await bridge.Contracts("ruth", action, stopping.Token);
            if (form.IsDisposed) return;
            if (!result.GetProperty("ok").GetBoolean())
                throw new InvalidOperationException(result.GetProperty("error").GetString());
            if (action == "take_cargo")
            {
                render();
                return;
            }
            state = result.GetProperty("state");
            if (!state.GetProperty("available").GetBoolean())
                throw new InvalidOperationException(
                    "Поговорить с Рут можно в Резервации после вводного урока.");
            render();
        }
        catch (Exception error) when (error is IOException or SocketException or JsonException
            or AuthenticationException or OperationCanceledException or InvalidOperationException)
        {
            if (form.IsDisposed) return;
            Show("Разговор недоступен",
                error is InvalidOperationException ? error.Message : "Сервер пока не ответил.");
            Button("Обновить", async () => await Read("state", Greet));
            Button("Закрыть", form.Close);
        }
        finally
        {
            pending = false;
            if (!form.IsDisposed) answers.Enabled = true;
        }
    }

    void Greet()
    {
        Show("Дежурная у ворот",
            "Рут Восс. Дежурю у ворот. До этого водила караваны через Аризону. Покажу, где здесь снаряжаются и как записаться на первый бой.");
        Button("Добро пожаловать в пустошь" + Status(Field("welcome")), Welcome);
        Button("Боевое крещение" + Status(Field("survival")), Survival);
        if (state.TryGetProperty("cargo", out _))
            Button("Пропавший груз · одиночный контракт", Cargo);
        Button("Зайду позже", form.Close);
    }

    void Cargo()
    {
        var cargo = state.GetProperty("cargo");
        if (cargo.GetProperty("accepted").GetBoolean())
        {
            TakeCargo();
            return;
        }
        var credits = cargo.GetProperty("credits");
        var experience = cargo.GetProperty("experience");
        var bonus = cargo.GetProperty("bonus");
        Show("Пропавший груз",
            "У КПП остался рюкзак с медикаментами. Там разведчик, стрелок и главарь рейдеров. Забери медикаменты и выходи. Если справишься с главарём, забери и его добычу.",
            $"{credits} кредитов и {experience} опыта за доставку. Ещё {bonus} кредитов за добычу главаря. Можно идти одному с 1-го уровня.");
        Button("Беру контракт", async () => await Read("take_cargo", TakeCargo));
        Button("Назад", Greet);
    }

    void TakeCargo()
    {
        Show("Контракт принят", "В контрактах открой «Моя группа» и подтверди готовность. На вкладке одиночных заданий нажми «Отправиться к цели», по прибытии — «Начать бой».", "");
        Button("Закрыть", form.Close);
    }

    void Welcome()
    {
        var welcome = Field("welcome");
        var purchases = state.GetProperty("purchases").EnumerateArray().Select(item => item.GetInt32()).ToHashSet();
        var list = Name(purchases.Contains(245)) + "Heavy Combat Helmet\n" +
            Name(purchases.Contains(246)) + "Heavy Combat Armor\n" +
            Name(purchases.Contains(247)) + "Heavy Combat Longies\n" +
            Name(state.GetProperty("weapon").GetBoolean()) + "Любое оружие";
        Show("Добро пожаловать в пустошь",
            welcome == "done"
                ? "Всё на месте. Открой снаряжение бойца и надень комплект перед боем."
                : "Возьми в магазине Heavy Combat: шлем, броню и защиту для ног. Его можно надеть с первого уровня. Выбери любое оружие, которым сможешь пользоваться сейчас. Купишь всё — возвращайся.",
            list);
        if (welcome == "available") Button("Беру задание. Иду в магазин",
            async () => await Read("accept_welcome", Welcome));
        if (welcome == "ready") Button("Сдать задание",
            async () => await Read("turn_in_welcome", Welcome));
        if (welcome == "active") Button("Вернуться в город", form.Close);
        if (welcome == "done") Button("Расскажи про «Выживание»", Survival);
        Button("Как найти всё в магазине?", delegate
        {
            Show("Где искать",
                "Открой «Торговля» → «Магазин» → «Броня». Шлем ищи в «Голова», броню в «Тело», Heavy Combat Longies в «Ноги». Затем выбери оружие в разделе «Оружие».");
            Button("Назад", Welcome);
        });
        Button("К списку заданий", Greet);
    }

    void Survival()
    {
        var phase = Field("survival");
        var guidance = phase switch
        {
            "locked" => "Сначала закончим со снаряжением. Вернись, когда сдашь первое задание.",
            "ready" => "Победу вижу. Готов рассказать, как прошёл бой?",
            "done" => "Победу вижу. Теперь знаешь, где снаряжаться и как записаться на бой. Удачи за воротами.",
            _ => "Открой «Арену» и выбери «Выживание». Собери отряд и встань в очередь. Мне нужна одна победа. Если проиграешь, отдохни и попробуй снова."
        };
        var progress = phase switch
        {
            "active" => "Победить в «Выживании» — 0/1" +
                (state.GetProperty("outcome").ValueKind == JsonValueKind.Number
                    ? "\nПопытку можно повторить." : ""),
            "ready" => "Победить в «Выживании» — 1/1",
            "done" => "Обучение в Резервации завершено",
            _ => ""
        };
        Show("", guidance, progress);
        if (phase == "available")
            Button("Беру задание. Пора на арену",
                async () => await Read("accept_survival", Survival));
        if (phase == "ready")
            Button("Сдать задание",
                async () => await Read("turn_in_survival", Survival));
        if (phase == "active") Button("Вернуться в город", form.Close);
        if (phase is "active" or "available") Button("А если я проиграю?", delegate
        {
            Show("Ещё одна попытка",
                "Задание останется у тебя. Если отряд ранен, сначала приведи бойцов в порядок.");
            Button("Назад", Survival);
        });
        Button("К списку заданий", Greet);
    }

    static string Status(string phase) =>
        phase switch
        {
            "locked" => " · после первого задания",
            "active" => " · в процессе",
            "ready" => " · готово к сдаче",
            "done" => " · сдано",
            _ => ""
        };

    static string Name(bool done) => done ? "[+] " : "[ ] ";
}
