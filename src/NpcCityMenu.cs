/*
 * Shows a small overlay beside the game's dialogue card that lists the current town's non-player
 * characters and opens a character's window when its row is picked. The constructor starts a
 * background STA thread that reads NativeNpcAnchor every 110 ms. When a dialogue placement with an
 * owner at matching DPI appears, Run builds the panel and runs a WinForms message loop on that
 * thread until the owner changes or stopping is cancelled. Inside that loop a timer re-reads the
 * anchor, lays the panel out through Arrange and polls the bridge for "location_npcs", keeping
 * only entries that have a known speaker.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Windows.Forms;

namespace DraleNo;

internal sealed class NpcCityMenu : IDisposable
{
    /// <summary>
    /// Logical size of the square emblem, and of the whole window when collapsed; it is scaled
    /// through Pixels like every other logical measure here.
    /// </summary>
    internal const int IconSize = 48;
    static readonly Color Panel = Color.FromArgb(24, 28, 29);
    static readonly Color Text = Color.FromArgb(239, 229, 204);
    readonly NativeNpcAnchor anchor;
    readonly RuthQuestWindow ruth;
    /// <summary>
    /// Cancelled by Dispose; the polling thread, every timer tick and the pending bridge request
    /// all observe it.
    /// </summary>
    readonly CancellationTokenSource stopping = new();

    internal NpcCityMenu(TlsBridge bridge, Process game, string presentation)
    {
        anchor = new NativeNpcAnchor(game);
        ruth = new RuthQuestWindow(bridge, game, presentation == "new");
        Thread thread = new(() =>
        {
            try
            {
                while (!stopping.IsCancellationRequested && !game.HasExited)
                {
                    NativeNpcAnchor.Placement? placement = anchor.Read(IntPtr.Zero, dialogueOnly: true);
                    if (placement is { Owner: { } owner } && NativeNpcAnchor.MatchDpi(owner))
                    {
                        // Run blocks until its message loop exits, then polling resumes, so a
                        // fresh panel is built for a new owner window.
                        Run(bridge, owner);
                    }
                    // Returns true as soon as stopping is cancelled, so shutdown does not wait out
                    // the 110 ms.
                    if (stopping.Token.WaitHandle.WaitOne(110))
                    {
                        break;
                    }
                }
            }
            catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException)
            {
                Console.Error.WriteLine("Location NPC menu: " + error.Message);
            }
        })
        {
            IsBackground = true,
            Name = "Location NPC menu",
        };
        // WinForms controls need a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Record structs compare by value, which lets Update detect an unchanged list with
    /// SequenceEqual.
    /// </summary>
    internal readonly record struct Entry(string Id, string Name, bool HasQuest);
    /// <summary>
    /// Window is in the card's coordinates; Emblem and List are relative to Window.
    /// </summary>
    internal readonly record struct MenuLayout(Rectangle Window, Rectangle Emblem, Rectangle List, float Scale);

    internal static bool HasQuest(IEnumerable<Entry> npcs) => npcs.Any(npc => npc.HasQuest);
    /// <summary>
    /// Rounds to the nearest pixel, e.g. 52 at scale 1.5 gives 78.
    /// </summary>
    internal static int Pixels(int logical, float scale) => (int)Math.Round(logical * scale);

    internal static MenuLayout? Arrange(
        Rectangle card,
        float scale,
        int rows,
        bool expanded = true,
        Rectangle actions = default)
    {
        // Caps scale so the 275×56 logical footprint fits the card, e.g. a 220-pixel-wide card at
        // scale 1 gives 0.8.
        scale = Math.Min(scale, Math.Min(card.Width / 275f, card.Height / 56f));
        // Height the expanded window would take, with rows clamped to 1..4 at 52 each plus 4, e.g.
        // 3 rows at scale 1 gives 160, never taller than the card.
        int shortHeight = Math.Min(card.Height, Pixels(Math.Min(4, Math.Max(1, rows)) * 52 + 4, scale));
        Rectangle shortWindow = new(card.Left, card.Bottom - shortHeight, Pixels(275, scale), shortHeight);
        if (!actions.IsEmpty && shortWindow.IntersectsWith(actions))
        {
            // The card's left edge moves to 4 logical pixels right of the actions area, and scale
            // shrinks again to fit the narrower card.
            card = Rectangle.FromLTRB(actions.Right + Pixels(4, scale), card.Top, card.Right, card.Bottom);
            scale = Math.Min(scale, card.Width / 275f);
        }
        // Below 0.65 the menu would be too small, and null makes Layout hide the window.
        if (scale < .65f)
        {
            return null;
        }
        // With no rows there is nothing to list, so the layout is always collapsed.
        expanded &= rows > 0;
        int size = Pixels(IconSize, scale);
        int height = expanded ? Math.Min(card.Height, Pixels(Math.Min(4, rows) * 52 + 4, scale)) : size;
        int width = expanded ? Pixels(275, scale) : size;
        int list = Pixels(53, scale);
        // The emblem sits in the bottom-left corner, e.g. card 300×200, scale 1, 2 rows, expanded
        // gives window 275×108, emblem at (0,60) and list 222×108 starting at x 53.
        return new(
            new Rectangle(card.Left, card.Bottom - height, width, height),
            new Rectangle(0, height - size, size, size),
            expanded ? new Rectangle(list, 0, width - list, height) : Rectangle.Empty,
            scale);
    }

    internal static Entry[] Entries(JsonElement location, int town)
    {
        JsonElement current = location.GetProperty("town");
        // A reply for another town, or without a numeric town, yields no entries, so stale data
        // never fills the list.
        if (current.ValueKind != JsonValueKind.Number || current.GetInt32() != town)
        {
            return [];
        }
        return location.GetProperty("npcs").EnumerateArray().Select(npc => new Entry(
            npc.GetProperty("id").GetString()!,
            npc.GetProperty("name").GetString()!,
            npc.GetProperty("has_available_quest").GetBoolean())).ToArray();
    }

    internal static Bitmap LoadArt(string name)
    {
        using Stream stream = typeof(NpcCityMenu).Assembly.GetManifestResourceStream(
            $"{typeof(NpcCityMenu).Namespace}.{name}.png") ?? throw new InvalidDataException("Missing NPC image: " + name);
        using Image image = Image.FromStream(stream);
        // The copy keeps the returned bitmap independent of the stream, which is disposed on
        // return.
        return new Bitmap(image);
    }

    /// <summary>
    /// Everything built here lives on the calling thread and is disposed once Application.Run
    /// returns.
    /// </summary>
    void Run(TlsBridge bridge, nint owner)
    {
        using Bitmap icon = LoadArt("ruth-dialogue");
        using Bitmap ruthPortrait = LoadArt("ruth-voss");
        // Maps NPC ids to portrait and open action; entries whose id is not a key are filtered out
        // before Update, whose indexer would otherwise throw.
        Dictionary<string, (Image Image, Action<NativeNpcAnchor.Placement> Speak)> speakers = new()
        {
            ["ruth"] = (ruthPortrait, ruth.Show),
        };
        using CityPanel window = new(owner);
        using ApplicationContext loop = new();
        using System.Windows.Forms.Timer timer = new() { Interval = 110 };
        using ToolTip tips = new();
        Button emblem = Button();
        emblem.AccessibleName = "Персонажи локации";
        emblem.Size = new(IconSize, IconSize);
        window.Controls.Add(emblem);
        FlowLayoutPanel list = new()
        {
            BackColor = Panel,
            BorderStyle = BorderStyle.FixedSingle,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Visible = false,
            AccessibleName = "Выбрать персонажа",
        };
        window.Controls.Add(list);
        // State shared by the local functions and the timer; all of it is touched only on this
        // thread's message loop.
        Entry[] npcs = [];
        bool expanded = false, polling = false;
        int location = 0;
        DateTime nextPoll = DateTime.MinValue;
        NativeNpcAnchor.Placement? placement = null;
        float scale = 1;
        int Px(int size) => Pixels(size, scale);

        // CityPanel sets KeyPreview, so Escape reaches the form even while a row has focus.
        window.KeyDown += (_, key) => { if (key.KeyCode == Keys.Escape) Expand(false); };

        void Layout()
        {
            if (placement is not { } point)
            {
                return;
            }
            if (Arrange(point.Card, point.Scale, npcs.Length, expanded, point.Actions) is not { } layout)
            {
                window.Hide();
                return;
            }
            scale = layout.Scale;
            Rectangle bounds = layout.Window;
            // Arrange works in the coordinates of the card, and subtracting the client origin
            // places the child window inside its owner.
            bounds.Offset(-point.Client.Left, -point.Client.Top);
            window.Bounds = bounds;
            emblem.Bounds = layout.Emblem;
            list.Bounds = layout.List;
            list.SuspendLayout();
            foreach (Control row in list.Controls)
            {
                row.Size = new(Px(198), Px(46));
                row.Margin = new(Px(2));
            }
            list.ResumeLayout();
            list.Visible = expanded;
            using Region region = new(emblem.Bounds);
            if (expanded)
            {
                region.Union(list.Bounds);
            }
            window.Region?.Dispose();
            // The region limits hit-testing and drawing to the emblem, plus the list when
            // expanded; it is cloned because the local region is disposed on return, and the old
            // one is disposed first.
            window.Region = region.Clone();
        }

        void Expand(bool open)
        {
            if (expanded == open)
            {
                return;
            }
            expanded = open;
            Layout();
            // Focusing the first row lets the list be used from the keyboard straight away.
            if (open && list.Controls.Count != 0)
            {
                list.Controls[0].Focus();
            }
        }

        void Update(Entry[] found)
        {
            // Skips rebuilding the rows, and the flicker that comes with it, when the reply has
            // not changed.
            if (npcs.SequenceEqual(found))
            {
                return;
            }
            npcs = found;
            emblem.AccessibleDescription = HasQuest(npcs) ? "Есть доступные задания" : "";
            tips.SetToolTip(emblem, HasQuest(npcs) ? "Персонажи локации · есть задания" : "Персонажи локации");
            emblem.Invalidate();
            list.SuspendLayout();
            try
            {
                // Disposing a control removes it from its parent, so this loop empties the list.
                while (list.Controls.Count != 0)
                {
                    list.Controls[0].Dispose();
                }
                foreach (var npc in npcs)
                {
                    var speaker = speakers[npc.Id];
                    Button row = Button();
                    row.AccessibleName = npc.Name;
                    row.AccessibleDescription = npc.HasQuest ? "Есть доступное задание" : "";
                    row.Paint += (_, e) =>
                    {
                        // The handler captures this iteration's npc and speaker and reads scale on
                        // each paint, so rows redraw correctly after rescaling.
                        NpcGlow.Portrait(e.Graphics, speaker.Image, new Rectangle(Px(7), Px(6), Px(33), Px(33)), npc.HasQuest, scale);
                        using Font font = new(row.Font.FontFamily, Px(13), GraphicsUnit.Pixel);
                        TextRenderer.DrawText(e.Graphics, npc.Name, font, new Rectangle(Px(51), 0, Px(140), row.Height), Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    };
                    row.Click += (_, _) =>
                    {
                        if (placement is not { } point)
                        {
                            return;
                        }
                        // Collapses before opening the character window, then hides the panel; the
                        // next tick hides it anyway while that window is showing.
                        Expand(false);
                        speaker.Speak(point);
                        window.Hide();
                    };
                    list.Controls.Add(row);
                }
            }
            finally
            {
                list.ResumeLayout();
            }
            if (npcs.Length == 0)
            {
                Expand(false);
            }
            Layout();
        }

        emblem.Paint += (_, e) => NpcGlow.Icon(e.Graphics, icon, new Rectangle(Px(1), Px(1), Px(46), Px(46)), HasQuest(npcs), scale);
        emblem.Click += (_, _) => Expand(!expanded);
        window.Leave += (_, _) => Expand(false);
        timer.Tick += async (_, _) =>
        {
            if (stopping.IsCancellationRequested)
            {
                loop.ExitThread();
                return;
            }
            // While the character window is showing, the card counts as absent, so the panel stays
            // hidden.
            NativeNpcAnchor.Placement? current = ruth.IsShowing ? null : anchor.Read(IntPtr.Zero, dialogueOnly: true);
            // A different owner ends this loop; the outer thread then calls Run again for it.
            if (window.IsDisposed || current is { } other && other.Owner != owner)
            {
                loop.ExitThread();
                return;
            }
            if (current is not { } point)
            {
                Expand(false);
                window.Hide();
                Update([]);
                placement = null;
                // Resetting nextPoll makes the next appearance of the card poll at once.
                nextPoll = DateTime.MinValue;
                return;
            }
            if (placement != current)
            {
                placement = current;
                Layout();
            }
            // A town change clears the old list and forces an immediate poll.
            if (location != point.Town)
            {
                location = point.Town;
                Update([]);
                window.Hide();
                nextPoll = DateTime.MinValue;
            }
            if (npcs.Length != 0 && !window.Visible && Arrange(point.Card, point.Scale, npcs.Length, expanded, point.Actions) is not null)
            {
                window.Show();
            }
            // Awaiting lets further ticks run; polling stops overlapping requests, and nextPoll
            // spaces requests about a second apart.
            if (polling || DateTime.UtcNow < nextPoll)
            {
                return;
            }
            polling = true;
            nextPoll = DateTime.UtcNow.AddSeconds(1);
            try
            {
                JsonElement json = await bridge.Contracts("location_npcs", stopping.Token);
                // The town may have changed during the await, so a result for an old town is
                // dropped.
                if (window.IsDisposed || stopping.IsCancellationRequested || placement?.Town != point.Town)
                {
                    return;
                }
                Update(json.GetProperty("ok").GetBoolean()
                    ? Entries(json.GetProperty("state"), point.Town).Where(npc => speakers.ContainsKey(npc.Id)).ToArray()
                    : []);
                if (npcs.Length == 0) window.Hide();
            }
            catch (Exception error) when (error is IOException or SocketException or JsonException or AuthenticationException or OperationCanceledException)
            {
                // Network, TLS, JSON and cancellation failures clear the list rather than leaving
                // stale rows.
                if (!window.IsDisposed)
                {
                    Update([]);
                    window.Hide();
                }
            }
            finally
            {
                polling = false;
            }
        };
        timer.Start();
        Application.Run(loop);
        placement = null;
    }

    /// <summary>
    /// Shared flat styling for the emblem and every row.
    /// </summary>
    static Button Button() => new()
    {
        BackColor = Panel,
        ForeColor = Text,
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
        Margin = new(2),
        FlatAppearance = { BorderColor = Color.FromArgb(91, 73, 49) },
    };

    public void Dispose()
    {
        // Cancelling ends the polling thread and makes the next timer tick exit the message loop.
        stopping.Cancel();
        ruth.Dispose();
    }

    internal sealed class CityPanel : GameChildPanel
    {
        internal CityPanel(nint owner) : base(owner)
        {
            Text = "Персонажи локации";
            KeyPreview = true;
        }
    }
}
