/*
 * Runs a self-test of the NPC city menu: it throws on the first failed check and writes a JSON
 * summary to the report path only after every check has passed. Run first checks per-NPC quest
 * flags read from a JSON city list and the embedded art. It then sweeps ten canvas sizes, four
 * requested scales and three HUD heights through the layout methods of NpcCityMenu,
 * NativeNpcAnchor and RuthQuestWindow. Last, it creates real windows to test their child-window
 * styles and paints into bitmaps to test NpcGlow, which draws an amber halo around an icon's
 * silhouette or around a portrait's rectangle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace DraleNo
{
    internal static class NpcCityMenuSelfTest
    {
        /// <summary>
        /// Both imports read the real parent and style of created windows, so the embedding checks
        /// test Win32 state rather than WinForms properties.
        /// </summary>
        [DllImport("user32")] private static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32")] private static extern uint GetWindowLong(IntPtr window, int index);

        /// <summary>
        /// Pairs the game's logical canvas size, after the scale percentage is removed, with the
        /// client rectangle on screen that this canvas is stretched onto.
        /// </summary>
        internal struct Metrics
        {
            public Size canvas;
            public Rectangle client;
        }

        internal static void Run(string report)
        {
            using var data = JsonDocument.Parse("{\"town\":3,\"npcs\":[\r\n    {\"id\":\"ruth\",\"name\":\"Рут Восс\",\"has_available_quest\":false},\r\n    {\"id\":\"other\",\"name\":\"Тест\",\"has_available_quest\":true}\r\n]}");
            // The JSON declares town 3, so asking for town 3 must yield both NPCs while town 2
            // must yield none.
            var entries = NpcCityMenu.Entries(data.RootElement, 3);
            Check(entries.Length == 2 && entries[0].HasQuest == false && entries[1].HasQuest, "Highlights belong to each NPC");
            Check(NpcCityMenu.HasQuest(entries), "Any available NPC lights the shared icon");
            Check(!NpcCityMenu.HasQuest(entries.Take(1)), "The icon dims when no NPC has an available quest");
            Check(NpcCityMenu.Entries(data.RootElement, 2).Length == 0, "Do not reuse one city's portraits in another");

            using var dialogue = NpcCityMenu.LoadArt("ruth-dialogue");
            using var icon = NpcCityMenu.LoadArt("ruth-voss");
            // The top-left pixel of the dialogue art must be fully transparent.
            Check(dialogue.Width >= 48 && icon.Width >= 172 && dialogue.GetPixel(0, 0).A == 0, "Release embeds the NPC portrait and the transparent icon");

            var canvases = new[]
            {
                new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800), new Size(1366, 768),
                new Size(1600, 900), new Size(1920, 1080), new Size(2560, 1440), new Size(3440, 1440), new Size(3840, 2160)
            };
            var requested = new[] { 100, 125, 150, 200 };
            // Counts sweep iterations; it must end at 10 canvases × 4 scales × 3 HUD tops = 120
            // for the report.
            int checkedCase = 0;
            foreach (Size size in canvases)
            foreach (int item in requested)
            {
                // Takes the largest candidate up to the requested one that leaves a logical canvas
                // of at least 800×768, with 100 always allowed; for 1920×1080 at 150, 1080*100/150
                // = 720 fails, but 125 gives 1536×864, so percent is 125, and 800×600 always falls
                // back to 100.
                int percent = requested.Last(candidate =>
                    candidate <= item && (candidate == 100 ||
                        (size.Width * 100 / candidate >= 800 && size.Height * 100 / candidate >= 768)));
                // The client spans x from -Width to 0, wholly left of the screen origin, so layout
                // is tested with negative coordinates.
                var scaled = new Metrics
                {
                    canvas = new Size(size.Width * 100 / percent, size.Height * 100 / percent),
                    client = new Rectangle(new Point(-size.Width, 75), size)
                };
                // Inflating by 24×48 makes the bounds passed alongside the client slightly larger
                // than it on every side.
                var buttonFits = Rectangle.Inflate(scaled.client, 24, 48);
                // Three HUD tops, at 113, 256 and 384 canvas pixels above the bottom, test menus
                // against low, middle and high HUD edges.
                foreach (int hudTop in new[] { scaled.canvas.Height - 113, scaled.canvas.Height - 256, scaled.canvas.Height - 384 })
                {
                    // Native HUD reserves the chat column from 144 to Canvas.Width - 42.
                    var chat = Rectangle.FromLTRB(144, 42, scaled.canvas.Width - 42, scaled.canvas.Height - 206);

                    var visible = NativeNpcAnchor.VisibleCard(scaled.client, buttonFits, scaled.canvas, chat, hudTop);
                    // For 1920×1080 at 125 percent this is min(1920/1536, 1080/864) = 1.25.
                    float scale = Math.Min(
                        (float)size.Width / scaled.canvas.Width,
                        (float)size.Height / scaled.canvas.Height);
                    // Maps the canvas rectangle from (176,112) to (326,297) into client screen
                    // coordinates, marking the area the list must never cover.
                    var footprint = Rectangle.FromLTRB(
                        ScaleX(176, ref scaled), Scale(112, ref scaled),
                        ScaleX(326, ref scaled), Scale(297, ref scaled));
                    // Each Arrange result is forced with .Value, so a null layout in any sweep
                    // case ends the test with an exception.
                    var normal = NpcCityMenu.Arrange(visible, scale, 1, false, footprint)!.Value;
                    var large = NpcCityMenu.Arrange(visible, scale, 1, true, footprint)!.Value;
                    var maximum = NpcCityMenu.Arrange(visible, scale, 8, false, footprint)!.Value;
                    var maxLarge = NpcCityMenu.Arrange(visible, scale, 8, true, footprint)!.Value;
                    Check(visible.Contains(normal.Window) && visible.Contains(large.Window) && visible.Contains(maxLarge.Window),
                        $"Every menu stays on the city card at {size}, {item}%");
                    // Emblem is relative to its window, so the expanded emblem's screen position
                    // must equal the collapsed window's origin.
                    Check(large.Window.Location + (Size)large.Emblem.Location == normal.Window.Location
                        && maxLarge.Window.Location + (Size)maxLarge.Emblem.Location == maximum.Window.Location,
                        "Opening the NPC list must not move the NPC icon");
                    Check(normal.Emblem.Width == NpcCityMenu.Pixels(48, scale) && large.List.Left > large.Emblem.Right,
                        "The NPC icon and layout must follow the effective game scale");
                    // The HUD top is in canvas units and is mapped through Scale before it is
                    // compared with the window's screen bottom.
                    Check(large.Window.Bottom < Scale(hudTop, ref scaled) && !large.Window.IntersectsWith(footprint)
                        && !maxLarge.Window.IntersectsWith(footprint),
                        "The list must clear the chat and city buttons");
                    checkedCase++;
                }

                // The dialogue scale starts from the chosen percent, so 125 passes 1.25 before
                // fitting.
                float dialogueScale = RuthQuestWindow.FitScale(percent / 100f, scaled.client, buttonFits);
                var panelSize = new Size(NpcCityMenu.Pixels(RuthQuestWindow.DesignSize.Width, dialogueScale),
                    NpcCityMenu.Pixels(RuthQuestWindow.DesignSize.Height, dialogueScale));
                var panel = RuthQuestWindow.PanelBounds(scaled.client, buttonFits, panelSize);
                // PanelBounds returns client-relative coordinates, so the panel is checked against
                // a rectangle at the origin with the client's size, and it must keep its full
                // size.
                Check(new Rectangle(Point.Empty, scaled.client.Size).Contains(panel) && panel.Size == panelSize,
                    "The dialogue must fit the game client at the effective scale");
            }

            // A game HWND can be largely offscreen while its canvas remains valid.
            var moved = new Rectangle(-600, 0, 3840, 2160);
            var monitor = new Rectangle(0, 0, 1920, 1080);
            // The client here is 3840×2160 at x = -600, larger than the 1920×1080 monitor; the
            // menu must still land inside the monitor.
            var visibleCanvas = NativeNpcAnchor.VisibleCard(moved, monitor, new Size(1920, 1080),
                Rectangle.FromLTRB(144, 42, 1878, 874), 824);
            Check(monitor.Contains(NpcCityMenu.Arrange(visibleCanvas, 2f, 4, true)!.Value.Window),
                "A partially off-screen game window must keep the menu inside the monitor");
            var hostedAnchor = new Rectangle(-600, 0, 875, 430);
            // The panel comes back relative to the anchor and is offset by the anchor's location
            // to get screen coordinates for the containment check.
            var hostedPanel = RuthQuestWindow.PanelBounds(hostedAnchor, monitor, new Size(650, 482));
            var hostedScreen = hostedPanel;
            hostedScreen.Offset(hostedAnchor.Location);
            Check(hostedPanel.Width > 0 && hostedPanel.Height > 0
                && monitor.Contains(hostedScreen) && hostedAnchor.Contains(hostedScreen),
                "Keep the child panel within the visible client after a resize");
            using var host = new Form();
            var ownerAddress = host.Handle;
            // Physical-pixel mode is set before MatchDpi and before any dialogue control is
            // created, since the check requires DPI matching first.
            NativeNpcAnchor.UsePhysicalPixels();
            Check(NativeNpcAnchor.MatchDpi(ownerAddress),
                "Use the host window's DPI awareness before creating dialogue controls");
            using var cityPanel = new NpcCityMenu.CityPanel(ownerAddress);
            cityPanel.Show();
            // Index -16 reads the window style, and 0x40000000 is the WS_CHILD bit, so the panel
            // must be a true Win32 child of the host.
            Check(GetParent(cityPanel.Handle) == ownerAddress && (GetWindowLong(cityPanel.Handle, -16) & 0x40000000u) != 0
                    && !cityPanel.ShowInTaskbar && !cityPanel.TopMost,
                "The city NPC menu must be a child of the game, without a taskbar entry");
            using var surface = new RuthQuestWindow.GamePanel(host.Handle);
            using var button = new Button();
            surface.Controls.Add(button);
            // The mask covers the WS_POPUP and WS_CAPTION bits; the dialogue's style must have
            // none of them set.
            const uint overlapped = 0x80C00000;
            uint originalStyle = GetWindowLong(surface.Handle, -16);
            Check(GetParent(surface.Handle) == ownerAddress && GetParent(button.Handle) == surface.Handle
                    && (originalStyle & 0x40000000u) != 0 && (originalStyle & overlapped) == 0 && !surface.ShowInTaskbar,
                "The dialogue must be a child without a Windows caption");
            var tooSmall = new Rectangle(0, 0, 50, 90);
            // A 50×90 area at scale 1 must make Arrange return null instead of a cramped menu.
            Check(NpcCityMenu.Arrange(tooSmall, 1f, 1, true) == null,
                "Do not open unreadably small menus on a sliver of the game");
            var windowed = Rectangle.FromLTRB(148, 46, 754, 340);
            var smallFootprint = Rectangle.FromLTRB(176, 272, 326, 297);
            var expanded = NpcCityMenu.Arrange(windowed, 1f, 1, true, smallFootprint)!.Value;
            var collapsed = NpcCityMenu.Arrange(windowed, 1f, 1, false, smallFootprint)!.Value;
            // The collapsed and expanded menus share their left edge, so the list grows without
            // moving the menu sideways.
            Check(!expanded.Window.IntersectsWith(smallFootprint) && !collapsed.Window.IntersectsWith(smallFootprint)
                    && collapsed.Window.Left == expanded.Window.Left,
                "At 800×600 the NPC menu must not obscure the native Group button");

            // A fully opaque white square serves as test art, so its silhouette is the whole 12×12
            // icon rectangle from (12,12) to (23,23).
            using var noArt = new Bitmap(12, 12);
            using (var graphics = Graphics.FromImage(noArt))
            {
                graphics.Clear(Color.White);
            }
            using var glowBitmap = new Bitmap(48, 48);
            using var normalBitmap = new Bitmap(48, 48);
            var iconBounds = new Rectangle(12, 12, 12, 12);
            using (var graphics = Graphics.FromImage(normalBitmap)) NpcGlow.Icon(graphics, noArt, iconBounds, false);
            using (var graphics = Graphics.FromImage(glowBitmap)) NpcGlow.Icon(graphics, noArt, iconBounds, true);
            // Pixel (10,14) lies two pixels left of the icon, which only the glow rings of two or
            // three pixels reach; without glow it stays transparent.
            Check(normalBitmap.GetPixel(10, 14).A == 0
                    && glowBitmap.GetPixel(10, 14).R > 200 && glowBitmap.GetPixel(10, 14).A > 0,
                "Icon glow must be painted outside the silhouette");
            // Pixel (16,16) lies inside the icon, and because the image is drawn last the glow
            // must not change it.
            Check(normalBitmap.GetPixel(16, 16) == glowBitmap.GetPixel(16, 16),
                "The glow preserves the original glyph");
            // The same bitmaps are cleared to transparent and reused for the portrait checks.
            using (var graphics = Graphics.FromImage(normalBitmap))
            {
                graphics.Clear(Color.Transparent);
                NpcGlow.Portrait(graphics, noArt, iconBounds, false);
            }
            using (var graphics = Graphics.FromImage(glowBitmap))
            {
                graphics.Clear(Color.Transparent);
                NpcGlow.Portrait(graphics, noArt, iconBounds, true);
            }
            // With glow the outermost rectangle is inflated by three pixels to x = 9; the plain
            // outline at one pixel reaches only x = 11.
            Check(normalBitmap.GetPixel(9, 16).A == 0 && glowBitmap.GetPixel(9, 16).A > 0,
                "Portrait glow must reach the outer contour");

            // Reached only after every Check passes, so ok is always true in a written report;
            // placements is 40 and cases is 120.
            File.WriteAllText(report, JsonSerializer.Serialize(new
            {
                ok = true,
                placements = canvases.Length * requested.Length,
                cases = checkedCase,
                covered = new[]
                {
                    "location", "aggregate glow", "independent portrait glow", "native HUD geometry",
                    "partially hidden window", "embedded city menu", "borderless child dialogue",
                    "painted contours"
                }
            }));
        }

        static int Scale(int value, ref Metrics metrics)
        {
            // Maps a canvas y to screen y; for a 1080-tall client at y = 75 over an 864-tall
            // canvas, 112 becomes 75 + round(112*1080/864) = 215.
            return metrics.client.Top + (int)Math.Round(value * (double)metrics.client.Height / metrics.canvas.Height);
        }

        static int ScaleX(int value, ref Metrics metrics)
        {
            return metrics.client.Left + (int)Math.Round(value * (double)metrics.client.Width / metrics.canvas.Width);
        }

        internal static void Check(bool rule, string failure)
        {
            // Throwing with the rule's text stops Run at the first failure, so no report is
            // written.
            if (!rule) throw new InvalidOperationException(failure);
        }
    }

    internal static class NpcGlow
    {
        internal static readonly Color Amber = Color.FromArgb(255, 184, 65);

        /// <summary>
        /// With glow, the image is first drawn as a flat amber tint at the eight neighbouring
        /// offsets for three ring sizes, farthest ring first, and then drawn unchanged on top.
        /// </summary>
        internal static void Icon(Graphics graphics, Image image, Rectangle bounds, bool glow, float scale = 1f)
        {
            if (glow)
            {
                using var attributes = new System.Drawing.Imaging.ImageAttributes();
                for (int size = 3; size >= 1; size--)
                {
                    // The matrix zeroes the source colour and adds a constant of (1, .58, .06),
                    // giving an amber tint, while alpha is scaled by .28 - size*.055: .115 at size
                    // 3, .17 at 2 and .225 at 1.
                    attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix
                    {
                        Matrix00 = 0, Matrix11 = 0, Matrix22 = 0, Matrix33 = .28f - size * .055f,
                        Matrix40 = 1, Matrix41 = .58f, Matrix42 = .06f
                    });
                    for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                    {
                        if (x == 0 && y == 0) continue;
                        var copy = bounds;
                        // Offsets are at least one pixel even when the scaled size rounds to zero.
                        int offset = Math.Max(1, NpcCityMenu.Pixels(size, scale));
                        copy.Offset(x * offset, y * offset);
                        graphics.DrawImage(image, copy, 0, 0, image.Width, image.Height,
                            GraphicsUnit.Pixel, attributes);
                    }
                }
            }
            graphics.DrawImage(image, bounds);
        }

        internal static void Portrait(Graphics graphics, Image image, Rectangle bounds, bool glow, float scale = 1f)
        {
            // The portrait is drawn first, and the outlines are drawn around it afterwards.
            graphics.DrawImage(image, bounds);
            // With glow, three rectangles are drawn outward at ring sizes 3, 2 and 1; without
            // glow, one grey rectangle is drawn at ring size 1.
            for (int size = glow ? 3 : 1; size >= 1; size--)
            {
                int offset = Math.Max(1, NpcCityMenu.Pixels(size, scale));
                var outer = Rectangle.Inflate(bounds, offset, offset);
                // Glow alpha is 255 - 62*(size-1): 131 for the outer ring, 193 for the middle ring
                // and 255 for the inner ring, and the pen is never thinner than one pixel.
                using var pen = new Pen(glow
                    ? Color.FromArgb(255 - 62 * (size - 1), Amber)
                    : Color.FromArgb(86, 88, 83), Math.Max(1f, scale));
                graphics.DrawRectangle(pen, outer);
            }
        }
    }
}
