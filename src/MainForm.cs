/*
 * Runs the launcher window, a borderless and DPI-scaled form that either installs the game into a
 * chosen folder or, in normal mode, checks for updates, lists zones and servers, and starts the
 * game. Layout uses 1000×640 design units, which Box and UiFont scale by k, and OnPaint draws the
 * art, cards and progress bar under the same scale. Background threads run the updater, the size
 * lookup and the server queries, then hand results back through BeginInvoke to Finished,
 * ShowProgress, ShowServers or ShowServerError. The flags working, updateOk, failed and listing
 * are shared by these paths, and UpdateStart uses them to decide whether Start and Repair can be
 * pressed. A preview state replaces every network and game action with fixed sample data, and a
 * screenshot path makes the form capture itself and close after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ShaolinLauncher
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Renders this window's own contents into a device context; SaveScreenshot uses it to
        /// capture the form.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        /// <summary>
        /// Font family for the Chinese UI text, used both by the scaled control fonts from UiFont
        /// and by the pixel-sized text that OnPaint draws.
        /// </summary>
        private const string FontName = "Microsoft JhengHei";

        private readonly Settings settings;
        private readonly Updater updater;
        /// <summary>
        /// Login settings read from the client folder; they preselect resolution, full screen, zone
        /// and server, and StartGame writes them back before launching.
        /// </summary>
        private readonly LoginCfg cfg;
        /// <summary>
        /// When non-null, names a preview state and blocks all network, update and launch actions;
        /// ShowPreview handles "install", "noserver", "error" and "updating", and treats any other
        /// value as a finished update.
        /// </summary>
        private readonly string preview;
        /// <summary>
        /// When non-null, the PNG path that SaveScreenshot writes just before the form closes
        /// itself.
        /// </summary>
        private readonly string screenshot;
        private readonly bool install;
        /// <summary>
        /// True only when the settings give a non-empty update URL; when false, no update runs and
        /// Repair stays off outside preview.
        /// </summary>
        private readonly bool updates;

        private readonly Label phase = new Label();
        private readonly Label percentage = new Label();
        private readonly Label status = new Label();
        private readonly Label version = new Label();
        private readonly Label serverNote = new Label();
        private readonly RichTextBox notice = new RichTextBox();
        private readonly ListBox servers = new ListBox();
        private readonly ComboBox zoneBox = new ComboBox();
        private readonly ComboBox resolution = new ComboBox();
        private readonly CheckBox fullScreen = new CheckBox();
        private readonly LauncherButton start = new LauncherButton();
        private readonly LauncherButton repair = new LauncherButton();
        private readonly LauncherButton folder = new LauncherButton();
        private readonly LauncherButton refresh = new LauncherButton();
        private readonly LauncherButton web = new LauncherButton();
        private readonly LauncherButton minimize = new LauncherButton();
        private readonly LauncherButton close = new LauncherButton();
        private readonly TextBox pathBox = new TextBox();
        private readonly LauncherButton browse = new LauncherButton();
        private readonly CheckBox desktop = new CheckBox();
        private readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// Replaced as a whole by LoadServers; its indexes match zoneBox's items one to one, and
        /// the zoneBox handler relies on that.
        /// </summary>
        private List<Zone> zones = new List<Zone>();

        /// <summary>
        /// Fraction of update work done, clamped to 0..1 by ShowProgress; OnPaint uses it for the
        /// bar width.
        /// </summary>
        private double progress;
        /// <summary>
        /// True while an update thread runs; it blocks a second RunUpdate or Install and keeps
        /// Start and Repair disabled.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set once an update ends, even with an error, or at once when there is no update source;
        /// Start cannot be enabled until it is true.
        /// </summary>
        private bool updateOk;
        /// <summary>
        /// Marks the last update as failed, which turns the bar red and changes the Start caption
        /// to the direct-start text.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Picks the repair wording over the version-check wording for the early phase in
        /// ShowProgress.
        /// </summary>
        private bool repairing;
        /// <summary>
        /// True while a zone or server query runs and while zoneBox is being refilled; it stops
        /// overlapping LoadServers calls and keeps the zoneBox handler from starting a query during
        /// the refill.
        /// </summary>
        private bool listing;
        private Image background;
        /// <summary>
        /// Client point where the mouse went down; MouseMove shifts Location by the offset from it,
        /// which drags the borderless window.
        /// </summary>
        private Point dragFrom;
        /// <summary>
        /// Scale from design units to screen pixels, fixed at construction.
        /// </summary>
        private readonly float k;
        /// <summary>
        /// Horizontal DPI; UiFont needs it to turn scaled pixel sizes into points.
        /// </summary>
        private readonly float screenDpi;

        public MainForm(Settings s, Updater u, bool installMode, string previewState, string screenshotFile)
        {
            settings = s;
            updater = u;
            install = installMode;
            preview = previewState;
            screenshot = screenshotFile;
            // An empty update URL turns off both automatic updating and repair.
            updates = s.UpdateUrl.Length > 0;
            cfg = LoginCfg.Load(s.ClientDir);
            Text = "少林傳奇";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;

            // The DPI is read once from a temporary Graphics, before any layout that depends on
            // it.
            using (Graphics probe = CreateGraphics()) screenDpi = probe.DpiX;
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // k is the DPI factor, capped so the window plus a 32-pixel margin fits the working
            // area; for example, 144 DPI with a 1366×728 working area gives min(1.5, 1334/1000 =
            // 1.334, 696/640 = 1.0875) = 1.0875, so the window is 1088×696.
            k = Math.Min(screenDpi / 96f, Math.Min((work.Width - 32) / 1000f, (work.Height - 32) / 640f));
            ClientSize = new Size(Px(1000), Px(640));
            // Centered: the art and controls assume the 1000×640 design ratio.
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
            BackColor = Palette.Dark;
            DoubleBuffered = true;
            // Uses the executable's own icon; an ArgumentException leaves the default icon in
            // place.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
            // The art is copied into a new Bitmap so the resource stream and the decoded image can
            // both be disposed, since GDI+ needs a stream image's stream to stay open. A missing
            // resource leaves background null, and OnPaint then skips the art.
            using (Stream art = Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.jpg"))
            if (art != null)
            using (Image source = Image.FromStream(art)) background = new Bitmap(source);
            Font = UiFont(14, FontStyle.Regular);
            // Keeps tooltips open for 15 seconds so long status messages can be read.
            hints.AutoPopDelay = 15000;

            notice.Bounds = Box(56, 232, 370, 50);
            notice.ForeColor = Palette.Ink;
            notice.BackColor = Palette.Card;
            notice.BorderStyle = BorderStyle.None;
            notice.ReadOnly = true; notice.ScrollBars = RichTextBoxScrollBars.Vertical;
            notice.DetectUrls = false; notice.Font = UiFont(12, FontStyle.Regular);
            notice.AccessibleName = "遊戲公告"; notice.TabStop = false;
            // Configured news wins; otherwise the greeting's second line mentions Repair when
            // updating or preview is on, and the remembered choices otherwise.
            notice.Text = s.News.Length > 0 ? s.News : "歡迎回到少林傳奇！選好伺服器後按「開始遊戲」。\n" + ((updates || previewState != null) ? "遊戲檔案有問題時，可按「修復檔案」。" : "上次選的伺服器與畫面大小會自動記住。");
            Controls.Add(notice);

            servers.Bounds = Box(50, 334, 382, 96);
            servers.BackColor = Palette.Card;
            servers.ForeColor = Palette.Ink;
            servers.BorderStyle = BorderStyle.None;
            // Owner drawing lets DrawServer add the load dot and load word to each row.
            servers.DrawMode = DrawMode.OwnerDrawFixed;
            servers.ItemHeight = Px(32);
            // Keeps the list at its designed height instead of snapping it to whole rows.
            servers.IntegralHeight = false;
            servers.Font = UiFont(14, FontStyle.Regular);
            servers.AccessibleName = "伺服器";
            servers.DrawItem += new DrawItemEventHandler(DrawServer);
            servers.SelectedIndexChanged += delegate { UpdateStart(); };
            // Double-click launches only when Start is enabled, so it passes the same readiness
            // checks as the button.
            servers.DoubleClick += delegate { if (start.Enabled) start.PerformClick(); };
            Controls.Add(servers);

            // This label overlays the server list with the same card color; ShowServerNote shows
            // it and ShowServers hides it.
            AddLabel(serverNote, Box(56, 342, 370, 80), Palette.Muted, UiFont(13, FontStyle.Regular));
            serverNote.BackColor = Palette.Card;
            serverNote.Visible = false;
            // Brought to the front because the list was added earlier and would cover it
            // otherwise.
            serverNote.BringToFront();

            // Zone picker and a manual refresh of the server list.
            zoneBox.Bounds = Box(232, 302, 120, 24);
            // The zone picker stays hidden unless LoadServers finds more than one zone.
            StyleCombo(zoneBox);
            zoneBox.Visible = false;
            // Ignored while listing, so the programmatic selection during LoadServers' refill does
            // not start a second query, and a user change during a running query is dropped.
            zoneBox.SelectedIndexChanged += delegate { if (!listing && zoneBox.SelectedIndex >= 0) QueryServers(zones[zoneBox.SelectedIndex]); };
            Controls.Add(zoneBox);
            Style(refresh, "重新整理", false, Box(362, 302, 70, 24));
            refresh.Font = UiFont(11, FontStyle.Regular);
            // Refresh does nothing in preview; LoadServers itself also returns while a query is
            // running.
            refresh.Click += delegate { if (preview == null) LoadServers(); };

            AddLabel(phase, Box(40, 466, 530, 30), Palette.Ink, UiFont(20, FontStyle.Bold));
            AddLabel(percentage, Box(580, 460, 112, 40), Palette.GoldLight, UiFont(30, FontStyle.Regular));
            percentage.TextAlign = ContentAlignment.MiddleRight;
            AddLabel(status, Box(40, 534, 652, 40), Palette.Muted, UiFont(13, FontStyle.Regular));
            status.AutoEllipsis = true;
            // Because AutoEllipsis can cut the status text, the full text is copied into its
            // tooltip and accessible name on every change.
            status.TextChanged += delegate { hints.SetToolTip(status, status.Text); status.AccessibleName = status.Text; };
            AddLabel(version, Box(40, 580, 652, 18), Palette.Muted, UiFont(11, FontStyle.Regular));
            version.AutoEllipsis = true;

            resolution.Bounds = Box(736, 464, 132, 26);
            StyleCombo(resolution);
            resolution.AccessibleName = "畫面大小";
            // The list always includes the saved resolution, so selecting it by value below always
            // succeeds.
            foreach (string option in Resolutions(cfg.Resolution)) resolution.Items.Add(option);
            resolution.SelectedItem = cfg.Resolution;
            hints.SetToolTip(resolution, "遊戲畫面大小");
            Controls.Add(resolution);
            fullScreen.Text = "全螢幕";
            fullScreen.Checked = cfg.FullScreen;
            fullScreen.ForeColor = Palette.Ink;
            fullScreen.BackColor = Color.Transparent;
            fullScreen.Font = UiFont(13, FontStyle.Regular);
            fullScreen.Bounds = Box(878, 464, 84, 26);
            Controls.Add(fullScreen);

            Style(start, "開始遊戲", true, Box(736, 498, 224, 60));
            start.Font = UiFont(24, FontStyle.Bold);
            // Start stays disabled until UpdateStart sees a finished update, a selected server and
            // the game executable.
            start.Enabled = false;
            start.TabIndex = 0;
            // Preview only shows a message; otherwise the same button installs in install mode or
            // launches the game in normal mode.
            start.Click += delegate
            {
                if (preview != null) { MessageBox.Show(this, "這是介面預覽，不會啟動遊戲。", Text); return; }
                if (install) Install(); else StartGame();
            };
            // Pressing Enter anywhere on the form clicks Start.
            AcceptButton = start;

            Style(repair, "修復檔案", false, Box(736, 566, 106, 30));
            // Repair runs a full-check update; in preview it only shows the sample downloading
            // state.
            repair.Click += delegate { if (preview != null) ShowPreview("updating"); else RunUpdate(true); };
            // With no update source, Repair is disabled and its tooltip says why; UpdateStart
            // keeps it disabled later too.
            if (!updates && preview == null) { repair.Enabled = false; hints.SetToolTip(repair, "尚未設定更新來源"); }
            Style(folder, "遊戲資料夾", false, Box(854, 566, 106, 30));
            // Opens the client folder in Explorer, quoted so paths with spaces work; any failure
            // is ignored.
            folder.Click += delegate { try { Process.Start("explorer.exe", "\"" + settings.ClientDir + "\""); } catch (Exception) { } };

            // The website button exists only when a site is configured; Process.Start hands the
            // address to the system's default handler.
            if (s.Site.Length > 0) { Style(web, "官方網站 ↗", false, Box(774, 13, 116, 28)); web.Chrome = true; web.Click += delegate { try { Process.Start(settings.Site); } catch (Exception) { } }; }
            Style(minimize, "—", false, Box(904, 13, 32, 28)); minimize.Chrome = true; minimize.AccessibleName = "最小化"; minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Style(close, "×", false, Box(948, 13, 32, 28)); close.Chrome = true; close.Font = UiFont(18, FontStyle.Regular); close.AccessibleName = "關閉"; close.Click += delegate { Close(); };

            // Install mode hides the news, server and display controls and shows an install path
            // box, a Browse button and a desktop-shortcut checkbox instead.
            if (install)
            {
                notice.Visible = servers.Visible = refresh.Visible = false;
                resolution.Visible = fullScreen.Visible = false;
                pathBox.Text = @"C:\Games\Shaolin";
                pathBox.Bounds = Box(56, 340, 288, 28);
                pathBox.BackColor = Color.FromArgb(30, 26, 24);
                pathBox.ForeColor = Palette.Ink;
                pathBox.BorderStyle = BorderStyle.FixedSingle;
                pathBox.Font = UiFont(14, FontStyle.Regular);
                pathBox.AccessibleName = "安裝位置";
                Controls.Add(pathBox);
                Style(browse, "瀏覽…", false, Box(352, 338, 80, 32));
                browse.Click += delegate { Browse(); };
                desktop.Text = "在桌面建立捷徑"; desktop.Checked = true;
                desktop.ForeColor = Palette.Ink; desktop.BackColor = Color.Transparent;
                desktop.Font = UiFont(13, FontStyle.Regular);
                desktop.Bounds = Box(56, 382, 370, 26);
                Controls.Add(desktop);
                // Start is enabled right away in install mode; UpdateStart returns early for
                // install mode, so it never changes this.
                start.Text = "安裝遊戲"; start.Enabled = true;
                repair.Visible = folder.Visible = false;
                phase.Text = "準備好，回到少林";
                version.Text = "下載期間請保留這個視窗，完成後會自動開啟啟動器。";
                status.Text = "遊戲會下載到這個資料夾，並在開始功能表建立捷徑。";
            }
            else
            {
                phase.Text = "正在準備";
                percentage.Text = "";
                // The client patch version is shown only when ClientPatchVersion returns a
                // non-empty string.
                string patch = ClientFiles.ClientPatchVersion(s.ClientDir);
                version.Text = (patch.Length > 0 ? "用戶端版本 " + patch + "　·　" : "") + (updates ? "自動更新：開啟" : "自動更新：尚未設定");
                // A "none" route from GameStarter replaces the version line with a warning in the
                // error color about garbled game text; preview skips this check.
                if (preview == null && GameStarter.Route(s) == "none")
                {
                    version.ForeColor = Palette.Error;
                    version.Text = "注意：這台電腦不是繁體中文編碼，遊戲文字可能變成亂碼（見說明的「亂碼」一節）。";
                }
            }
            MouseDown += delegate(object o, MouseEventArgs e) { dragFrom = e.Location; };
            // Only a left-button drag moves the window; dragFrom is in client coordinates, so the
            // offset stays right as the form moves.
            MouseMove += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y); };
            // Work starts once the window is visible, so progress can be seen. Normal mode starts
            // the update (or NoUpdate) and the server lookup together, and they run in parallel.
            Shown += delegate
            {
                if (preview != null) ShowPreview(preview);
                else if (install) ShowSize();
                else { if (updates) RunUpdate(false); else NoUpdate(); LoadServers(); }
                if (screenshot != null)
                {
                    System.Windows.Forms.Timer shot = new System.Windows.Forms.Timer();
                    // Waits 800 ms in preview, where nothing loads, and 6 seconds otherwise so the
                    // update and server list can show some progress first.
                    shot.Interval = preview != null ? 800 : 6000;
                    // The timer is stopped first so the capture and Close happen only once.
                    shot.Tick += delegate { shot.Stop(); SaveScreenshot(screenshot); Close(); };
                    shot.Start();
                }
            };
        }

        // Design-pixel helpers: all layout constants are in 1000x640 units, scaled to the display DPI.
        private int Px(int v) { return (int)Math.Round(v * k); }
        /// <summary>
        /// Each value is rounded after scaling; with k = 1.0875, Box(56, 342, 370, 80) becomes (61,
        /// 372, 402, 87).
        /// </summary>
        private Rectangle Box(int x, int y, int w, int h) { return new Rectangle(Px(x), Px(y), Px(w), Px(h)); }
        /// <summary>
        /// The size is in design pixels, not points: size × k gives screen pixels, and × 72 / DPI
        /// turns that into points. For example, 14 at k = 1.5 and 144 DPI gives 10.5 pt, which is
        /// 21 pixels on screen.
        /// </summary>
        private Font UiFont(float size, FontStyle style = FontStyle.Regular) { return new Font(FontName, size * k * 72f / screenDpi, style, GraphicsUnit.Point); }

        /// <summary>
        /// Labels get a transparent background so the painted cards and art show behind them.
        /// </summary>
        private void AddLabel(Label label, Rectangle bounds, Color color, Font font)
        {
            label.Bounds = bounds;
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = font;
            Controls.Add(label);
        }

        /// <summary>
        /// Shared button setup; Primary selects the main-button look, and the button is added to
        /// Controls here, so callers do not add it themselves.
        /// </summary>
        private void Style(LauncherButton b, string text, bool primary, Rectangle r)
        {
            b.Text = text;
            b.Bounds = r;
            b.Primary = primary;
            b.Font = UiFont(13, FontStyle.Regular);
            b.BackColor = Palette.Dark;
            b.Cursor = Cursors.Hand;
            Controls.Add(b);
        }

        /// <summary>
        /// DropDownList allows only listed values, so the combo's text always matches one of its
        /// items.
        /// </summary>
        private void StyleCombo(ComboBox c)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.FromArgb(30, 26, 24);
            c.ForeColor = Palette.Ink;
            c.Font = UiFont(12, FontStyle.Regular);
            // Highlight is otherwise the system's dull gray.
            c.DrawMode = DrawMode.OwnerDrawFixed;
            c.ItemHeight = Px(20);
            c.DrawItem += delegate(object o, DrawItemEventArgs e)
            {
                // An index below zero means there is no item to draw, so nothing is painted.
                if (e.Index < 0) return;
                bool hot = (e.State & DrawItemState.Selected) != 0;
                using (SolidBrush fill = new SolidBrush(hot ? Palette.CardHover : c.BackColor)) e.Graphics.FillRectangle(fill, e.Bounds);
                TextRenderer.DrawText(e.Graphics, c.Items[e.Index].ToString(), c.Font, e.Bounds, hot ? Palette.GoldLight : Palette.Ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
        }

        /// <summary>
        /// Returns the standard sizes that fit the primary screen, plus the saved size even if it
        /// is too large or nonstandard, sorted by width and then height. For example, a 1366×768
        /// screen keeps entries up to 1366x768. The sort parses every entry, so the saved value
        /// must also be in WxH form.
        /// </summary>
        private static List<string> Resolutions(string saved)
        {
            string[] all = { "800x600", "1024x768", "1152x864", "1280x720", "1280x768", "1280x800", "1280x960", "1280x1024",
                             "1360x768", "1366x768", "1440x900", "1600x900", "1600x1200", "1680x1050", "1920x1080", "1920x1200", "2560x1440" };
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            List<string> list = new List<string>();
            foreach (string r in all)
            {
                string[] d = r.Split('x');
                if (int.Parse(d[0]) <= screen.Width && int.Parse(d[1]) <= screen.Height) list.Add(r);
            }
            if (!list.Contains(saved)) list.Add(saved);
            list.Sort(delegate(string a, string b)
            {
                string[] x = a.Split('x'), y = b.Split('x');
                int w = int.Parse(x[0]).CompareTo(int.Parse(y[0]));
                return w != 0 ? w : int.Parse(x[1]).CompareTo(int.Parse(y[1]));
            });
            return list;
        }

        private void DrawServer(object o, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            bool hot = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush fill = new SolidBrush(hot ? Palette.CardHover : Palette.Card)) g.FillRectangle(fill, e.Bounds);
            // The row background is painted before this check, so an out-of-range call still
            // leaves the card color behind.
            if (e.Index < 0 || e.Index >= servers.Items.Count) return;
            GameServer server = (GameServer)servers.Items[e.Index];
            // The selected row also gets a thin gold bar on its left edge.
            if (hot) using (SolidBrush gold = new SolidBrush(Palette.Gold)) g.FillRectangle(gold, e.Bounds.X, e.Bounds.Y + Px(5), Px(3), e.Bounds.Height - Px(10));
            Color tone; string word;
            // Load levels: Jam 90 or more counts as full, 60 to 89 as busy, and anything lower as
            // smooth; for example, Jam 72 gets the busy color and word.
            if (server.Jam >= 90) { tone = Palette.Full; word = "爆滿"; }
            else if (server.Jam >= 60) { tone = Palette.Busy; word = "繁忙"; }
            else { tone = Palette.Good; word = "順暢"; }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush dot = new SolidBrush(tone)) g.FillEllipse(dot, e.Bounds.X + Px(14), e.Bounds.Y + (e.Bounds.Height - Px(9)) / 2, Px(9), Px(9));
            // 110 units of the row width are reserved: 32 on the left for the dot and the rest on
            // the right for the load word.
            Rectangle nameRect = new Rectangle(e.Bounds.X + Px(32), e.Bounds.Y, e.Bounds.Width - Px(110), e.Bounds.Height);
            TextRenderer.DrawText(g, server.Display, servers.Font, nameRect, hot ? Palette.GoldLight : Palette.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Rectangle wordRect = new Rectangle(e.Bounds.Right - Px(76), e.Bounds.Y, Px(64), e.Bounds.Height);
            using (Font wordFont = UiFont(12, FontStyle.Regular)) TextRenderer.DrawText(g, word, wordFont, wordRect, tone, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// After ScaleTransform(k, k), all coordinates here are design units. DrawText uses
        /// pixel-unit fonts, so text scales with the transform, while child controls are placed
        /// separately through Box.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.ScaleTransform(k, k);
            // The art band lies between the top bar (ending at 50) and the lower panel (starting
            // at 448); the clip keeps the image and fades inside it.
            Rectangle art = new Rectangle(0, 50, 1000, 398);
            g.SetClip(art);
            if (background != null)
            {
                // The art is scaled to 470 units high and aligned to the right edge; anything
                // wider than 1000 is cut off on the left by the clip.
                float h = 470f, w = background.Width * h / background.Height;
                g.DrawImage(background, 1000 - w, 38, w, h);
            }
            // A horizontal fade keeps the left 30% nearly opaque dark, reaching full transparency
            // at 68%, so the title and cards stay readable over the art.
            using (LinearGradientBrush fade = new LinearGradientBrush(art, Palette.Dark, Color.Transparent, 0f))
            {
                ColorBlend blend = new ColorBlend();
                blend.Colors = new Color[] { Color.FromArgb(255, Palette.Dark), Color.FromArgb(240, Palette.Dark), Color.FromArgb(120, Palette.Dark), Color.FromArgb(0, Palette.Dark), Color.FromArgb(0, Palette.Dark) };
                blend.Positions = new float[] { 0f, 0.30f, 0.50f, 0.68f, 1f };
                fade.InterpolationColors = blend;
                g.FillRectangle(fade, art);
            }
            // A vertical fade blends the bottom of the art into the lower panel.
            using (LinearGradientBrush low = new LinearGradientBrush(new Rectangle(0, 340, 1000, 108), Color.FromArgb(0, Palette.Dark), Palette.Dark, 90f)) g.FillRectangle(low, 0, 341, 1000, 108);
            g.ResetClip();

            DrawText(g, "SHAOLIN ONLINE  /  OFFICIAL LAUNCHER", "Segoe UI", 11, FontStyle.Regular, Palette.Gold, 42, 66);
            // The title is drawn twice: first a dark shadow offset by two units, then the gold
            // gradient on top.
            using (Font serif = new Font(FontName, 52, FontStyle.Bold, GraphicsUnit.Pixel))
            using (LinearGradientBrush gold = new LinearGradientBrush(new Rectangle(40, 88, 330, 76), Palette.GoldLight, Palette.Gold, 90f))
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            { g.DrawString("少林傳奇", serif, shadow, 39, 90); g.DrawString("少林傳奇", serif, gold, 37, 87); }
            DrawText(g, "重返少林，再戰江湖。", FontName, 18, FontStyle.Regular, Palette.Ink, 43, 160);

            // The cards depend on the mode; the server card's tag becomes the zone name when
            // exactly one zone is known.
            if (!install)
            {
                Card(g, new Rectangle(40, 200, 400, 88), "遊戲公告", "NEWS");
                Card(g, new Rectangle(40, 296, 400, 140), "選擇伺服器", zones.Count == 1 ? zones[0].Name : "SERVER");
            }
            else Card(g, new Rectangle(40, 296, 400, 140), "選擇安裝位置", "INSTALL");

            // The bars are painted after the art, so they cover anything that spills past the
            // band.
            using (SolidBrush bar = new SolidBrush(Palette.Dark))
            { g.FillRectangle(bar, 0, 0, 1000, 50); g.FillRectangle(bar, 0, 448, 1000, 192); }
            using (Pen line = new Pen(Color.FromArgb(60, Palette.Gold)))
            { g.DrawLine(line, 0, 50, 999, 50); g.DrawLine(line, 40, 448, 960, 448); g.DrawLine(line, 714, 466, 714, 596); g.DrawLine(line, 40, 606, 960, 606); g.DrawRectangle(line, 28, 13, 25, 25); }
            DrawText(g, "少", FontName, 17, FontStyle.Bold, Palette.GoldLight, 30, 14);
            DrawText(g, "少林傳奇", FontName, 15, FontStyle.Bold, Palette.Ink, 67, 16);
            DrawText(g, "S H A O L I N", "Segoe UI", 10, FontStyle.Regular, Palette.Muted, 151, 20);
            DrawText(g, (preview != null ? "介面預覽 · 不會連線、下載或啟動遊戲" : "少林傳奇 Online　·　" + settings.ClientDir), FontName, 10, FontStyle.Regular, Palette.Muted, 40, 614);
            DrawText(g, "遊戲啟動器", FontName, 10, FontStyle.Regular, Palette.Muted, 904, 614);
            // Progress track; the fill width is 652 × progress, at least 1 unit, so 0.64 fills 417
            // units.
            Rectangle bg = new Rectangle(40, 519, 652, 8);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(40, 36, 33))) g.FillRectangle(track, bg);
            // The fill appears only when progress is above zero, and a failed update paints it in
            // red tones instead of gold.
            if (progress > 0) using (LinearGradientBrush fill = new LinearGradientBrush(bg, failed ? Palette.Error : Palette.Gold, failed ? Color.FromArgb(180, 87, 76) : Palette.GoldLight, 0f)) g.FillRectangle(fill, new Rectangle(bg.X, bg.Y, Math.Max(1, (int)(bg.Width * Math.Min(1, progress))), bg.Height));
            using (Pen border = new Pen(Color.FromArgb(110, Palette.Gold))) g.DrawRectangle(border, 0, 0, 999, 639);
        }

        /// <summary>
        /// Draws a translucent card with a gold border, the title, and a tag placed according to
        /// the rules below.
        /// </summary>
        private void Card(Graphics g, Rectangle card, string title, string tag)
        {
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, Palette.Card))) g.FillRectangle(fill, card);
            using (Pen border = new Pen(Color.FromArgb(70, Palette.Gold))) g.DrawRectangle(border, card);
            DrawText(g, title, FontName, 15, FontStyle.Bold, Palette.GoldLight, card.X + 16, card.Y + 8);
            // A tag that is not one of the fixed labels, such as a single zone's name, is drawn
            // beside the title. The server card's fixed label is hidden when the zone picker or
            // refresh button occupies that corner.
            if (tag != "SERVER" && tag != "NEWS" && tag != "INSTALL") { DrawText(g, tag, FontName, 12, FontStyle.Regular, Palette.Muted, card.X + 112, card.Y + 11); return; }
            if (tag == "SERVER" && (zoneBox.Visible || refresh.Visible)) return;
            DrawText(g, tag, "Segoe UI", 9, FontStyle.Regular, Palette.Muted, card.Right - 58, card.Y + 13);
        }

        /// <summary>
        /// The font size is in pixels, so under OnPaint's transform it is also in design units.
        /// </summary>
        private static void DrawText(Graphics g, string text, string fontName, float size, FontStyle style, Color color, int x, int y)
        { using (Font f = new Font(fontName, size, style, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(color)) g.DrawString(text, f, b, x, y); }

        /// <summary>
        /// Frees the copied background bitmap and the tooltip component before the base form's own
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing && background != null) { background.Dispose(); background = null; } if (disposing) hints.Dispose(); base.Dispose(disposing); }

        // Captures the whole form (CopyFromScreen would show whatever else is
        // on the desktop). PrintWindow(PW_RENDERFULLCONTENT) renders this very
        // window into the bitmap and nothing else.
        private void SaveScreenshot(string file)
        {
            // Any failure while capturing or saving is only written to the updater log.
            try
            {
                // The bitmap matches the full window size, which is all client area because the
                // form has no border.
                using (Bitmap shot = new Bitmap(Width, Height))
                {
                    using (Graphics g = Graphics.FromImage(shot))
                    {
                        IntPtr dc = g.GetHdc();
                        // The device context must be released before the bitmap is saved; the
                        // finally block releases it even if PrintWindow throws.
                        try { PrintWindow(Handle, dc, 2); }
                        finally { g.ReleaseHdc(dc); }
                    }
                    shot.Save(file, ImageFormat.Png);
                }
            }
            catch (Exception ex) { updater.Write("screenshot: " + ex.Message); }
        }

        /// <summary>
        /// Fills the form with sample data for a named state. The three sample servers have loads
        /// 18, 72 and 96, one for each load level, and a single zone keeps the picker hidden and
        /// puts the zone name on the card.
        /// </summary>
        private void ShowPreview(string state)
        {
            if (state == "install") return;
            List<GameServer> list = new List<GameServer>();
            string[] names = { "1-1少林傳奇", "1-2少林傳奇", "1-3少林傳奇" };
            int[] jams = { 18, 72, 96 };
            for (int i = 0; i < 3; i++)
            {
                GameServer one = new GameServer();
                one.Name = "00" + names[i]; one.Display = names[i];
                one.Ip = "127.0.0.1"; one.Port = 38888; one.Jam = jams[i];
                list.Add(one);
            }
            Zone z = new Zone(); z.Name = "[內網]"; zones = new List<Zone>(); zones.Add(z);
            // "noserver" shows the connection error note in place of the sample list.
            if (state == "noserver") ShowServerError("無法連線到更新伺服器 127.0.0.1:36666。\n請確認網路，或稍後按「重新整理」。");
            else ShowServers(list);
            if (state == "error")
            {
                ShowProgress("連線暫時中斷，請檢查網路後使用「修復檔案」重試。", 0.64);
                // The error state still sets updateOk, so Start stays usable with the direct-start
                // caption, as after a real failed update.
                failed = true; phase.ForeColor = Palette.Error; phase.Text = "更新未完成"; status.ForeColor = Palette.Error; status.Text = "無法更新：無法連線至更新伺服器。"; updateOk = true;
            }
            else if (state == "updating")
            { ShowProgress("正在下載更新 3 / 12：Data/GUI/ui05-10.tg_", 0.64); working = true; }
            else { ShowProgress("所有檔案已是最新版本，祝你遊戲愉快！", 1); updateOk = true; }
            // The version line is replaced with a fixed sample in every non-install state.
            version.Text = "用戶端版本 10191　·　介面預覽";
            UpdateStart();
        }
        /// <summary>
        /// With no update source, the update is treated as finished; the status line depends on
        /// whether the game executable exists, and only the progress strip is repainted.
        /// </summary>
        private void NoUpdate()
        { updateOk = true; progress = 1; percentage.Text = ""; phase.Text = "準備就緒"; status.Text = File.Exists(settings.GamePath) ? "選擇伺服器後按「開始遊戲」。" : "找不到 " + settings.GameExe + "：請把啟動器放在遊戲資料夾裡。"; Invalidate(Box(38, 515, 658, 16)); UpdateStart(); }

        /// <summary>
        /// Called by the updater's worker thread through Report, so it re-posts itself to the UI
        /// thread. An InvalidOperationException from BeginInvoke, when the handle is gone, is
        /// ignored.
        /// </summary>
        private void ShowProgress(string text, double done)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { try { BeginInvoke(new Action<string, double>(ShowProgress), text, done); } catch (InvalidOperationException) { } return; }
            status.Text = text; progress = Math.Max(0d, Math.Min(1d, done));
            // The percentage rounds down, so 0.999 shows 99% and 100% appears only at completion.
            percentage.Text = ((int)Math.Floor(progress * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            // Phase text: under 0.30 it shows the checking or repairing wording, from 0.30 the
            // downloading wording, and at 1 the done wording.
            phase.Text = progress >= 1 ? "更新完成，準備出發" : (progress < 0.30 ? (repairing ? "正在檢查並修復檔案" : "正在檢查遊戲版本") : "正在下載遊戲資源");
            // Repaints only the strip around the bar (design area 38,515 to 696,531) instead of
            // the whole form.
            Invalidate(Box(38, 515, 658, 16));
        }

        /// <summary>
        /// Does nothing while a run is active or when there is no update source. The flags are
        /// reset before UpdateStart so both buttons are disabled before the thread starts.
        /// </summary>
        private void RunUpdate(bool repairAll)
        {
            if (working || !updates) return;
            working = true; updateOk = false; repairing = repairAll; failed = false;
            status.ForeColor = Palette.Muted; phase.ForeColor = Palette.Ink;
            start.Text = install ? "安裝中…" : "更新中…";
            UpdateStart();
            // Progress reporting is routed to this form on each run.
            updater.Report = ShowProgress;
            new Thread(delegate()
            {
                string error = null;
                try { updater.Run(repairAll); }
                catch (Exception ex) { error = ex.Message; updater.Write("failed: " + ex); }
                // The result goes to Finished on the UI thread with the error message, or null on
                // success; a form that is already closing gets nothing.
                try { if (!IsDisposed && !Disposing) BeginInvoke(new Action(delegate { Finished(error); })); }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        // Shown before anything downloads, so the ask matches the cost.
        private void ShowSize()
        {
            // Fetches the download size in the background, and writes it only if installing has
            // not started, so it never overwrites progress text; for example, 3,221,225,472 bytes
            // shows as 3.0 GB. Errors are only logged.
            new Thread(delegate()
            {
                try
                {
                    long total = updater.FetchTotal();
                    if (IsDisposed || Disposing) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!working) status.Text = string.Format("遊戲約 {0:0.0} GB，會下載到這個資料夾，並在開始功能表建立捷徑。", total / 1073741824.0);
                    }));
                }
                catch (Exception ex) { updater.Write("manifest: " + ex.Message); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Opens the folder dialog at the typed folder, or at its parent if only that exists, and
        /// passes the chosen folder through Installer.Suggest before putting it in the box.
        /// </summary>
        private void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "選擇要安裝遊戲的資料夾";
                dialog.ShowNewFolderButton = true;
                try
                {
                    // Path.GetDirectoryName can throw on malformed input, so the whole seeding
                    // step is wrapped and failures just leave the dialog's default folder.
                    string typed = pathBox.Text.Trim();
                    if (Directory.Exists(typed)) dialog.SelectedPath = typed;
                    else if (Directory.Exists(Path.GetDirectoryName(typed))) dialog.SelectedPath = Path.GetDirectoryName(typed);
                }
                catch (Exception) { }
                if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = Installer.Suggest(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Order matters: validate, ask for consent on non-English paths, make the path absolute,
        /// point the updater's folder and log at it, prepare the folder, lock the inputs, then
        /// download. If Prepare fails, the inputs stay editable and the error goes to the status
        /// line.
        /// </summary>
        private void Install()
        {
            if (working) return;
            string dir = pathBox.Text.Trim();
            bool nonEnglish;
            // A non-null result is a problem message that stops the install after a warning.
            string problem = Installer.Check(dir, out nonEnglish);
            if (problem != null) { MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // nonEnglish signals a path with non-English characters, which needs the user's
            // explicit consent.
            if (nonEnglish && MessageBox.Show(this, "路徑裡有中文或其他非英文字，遊戲可能無法啟動。仍要安裝在這裡嗎？", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            dir = Path.GetFullPath(dir);
            updater.Dir = dir;
            updater.Log = Path.Combine(dir, "launcher.log");
            try { Installer.Prepare(dir, desktop.Checked, updater); }
            catch (Exception ex) { status.ForeColor = Palette.Error; status.Text = "無法安裝：" + ex.Message; return; }
            pathBox.Enabled = browse.Enabled = desktop.Enabled = false;
            status.ForeColor = Palette.Muted;
            RunUpdate(false);
        }

        /// <summary>
        /// Runs on the UI thread after an update. A successful install starts the installed
        /// launcher and closes; a failed one offers Retry. In normal mode, a self-updated launcher
        /// restarts itself. Otherwise the form becomes ready even after an error, so the game can
        /// still be started directly.
        /// </summary>
        private void Finished(string error)
        {
            if (IsDisposed || Disposing) return;
            working = false; failed = (error != null);
            phase.ForeColor = failed ? Palette.Error : Palette.Ink;
            phase.Text = failed ? (install ? "安裝暫停，請重試" : "更新未完成") : "更新完成，準備出發";
            start.Text = install ? "安裝遊戲" : "開始遊戲";
            // The newest version from the manifest replaces the version line when it is known.
            if (updater.Manifest != null && updater.Manifest.Version.Length > 0) version.Text = "最新版本：" + updater.Manifest.Version;
            Invalidate(Box(38, 515, 658, 16));
            repair.Enabled = true;
            if (install)
            {
                if (error == null)
                {
                    try { Process.Start(new ProcessStartInfo(Path.Combine(updater.Dir, "ShaolinLauncher.exe")) { WorkingDirectory = updater.Dir }); }
                    catch (Exception) { }
                    Close();
                }
                else { status.ForeColor = Palette.Error; status.Text = "無法安裝：" + error; start.Text = "重試"; start.Enabled = true; }
                return;
            }
            if (updater.LauncherUpdated)
            {
                try { Process.Start(Application.ExecutablePath); } catch (Exception) { }
                Close();
                return;
            }
            // Manifest notices, separated by blank lines, replace the news text.
            if (updater.Manifest != null && updater.Manifest.Notices.Count > 0) notice.Text = string.Join("\n\n", updater.Manifest.Notices.ToArray());
            updateOk = true;
            if (error != null)
            {
                status.ForeColor = Palette.Error; status.Text = "無法更新：" + error;
                // A file-in-use error, recognized by its English or Chinese wording, becomes a
                // message asking the user to close the game first.
                if (error.Contains("being used") || error.Contains("正由另一個處理序使用")) status.Text = "無法更新：請先關閉遊戲再試一次。";
                start.Text = "直接開始";
            }
            else status.ForeColor = Palette.Muted;
            UpdateStart();
            // Focus moves to Start so Enter launches right away.
            if (start.Enabled) start.Focus();
        }

        /// <summary>
        /// Fetches zones in the background, then on the UI thread preselects the saved zone (the
        /// last match wins, otherwise index 0), refills the picker and queries that zone's servers.
        /// </summary>
        private void LoadServers()
        {
            if (listing) return;
            listing = true; refresh.Enabled = false;
            ShowServerNote("正在取得伺服器清單…", false);
            new Thread(delegate()
            {
                List<Zone> found = null; string error = null;
                try { found = ServerLookup.Zones(settings, updater); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    if (IsDisposed || Disposing) return;
                    BeginInvoke(new Action(delegate
                    {
                        listing = false; refresh.Enabled = true;
                        if (error != null) { ShowServerError(error); return; }
                        zones = found;
                        int idx = 0;
                        for (int i = 0; i < zones.Count; i++) if (zones[i].Name == cfg.Zone) idx = i;
                        // listing is raised around the refill so the zoneBox selection handler
                        // does not start a second query; QueryServers below does the one query.
                        listing = true;
                        zoneBox.Items.Clear();
                        foreach (Zone one in zones) zoneBox.Items.Add(one.Name);
                        // The picker is shown only when there is more than one zone to choose
                        // from.
                        zoneBox.Visible = zones.Count > 1;
                        if (zones.Count > 0) zoneBox.SelectedIndex = idx;
                        listing = false;
                        // Repaints the server card, whose tag shows the zone name when there is
                        // exactly one zone.
                        Invalidate(Box(40, 296, 400, 140));
                        if (zones.Count == 0) { ShowServerError("更新伺服器沒有提供任何區服。"); return; }
                        QueryServers(zones[idx]);
                    }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks the zone's main server for its game servers on a background thread; listing blocks
        /// refreshes and zone changes until the result arrives on the UI thread.
        /// </summary>
        private void QueryServers(Zone zone)
        {
            listing = true; refresh.Enabled = false;
            ShowServerNote("正在取得伺服器清單…", false);
            new Thread(delegate()
            {
                List<GameServer> found = null; string error = null;
                try { found = GameNet.QueryServers(zone.Ip, zone.Port, settings.ClientVersion); }
                catch (Exception ex) { error = "無法連線到主伺服器 " + zone.Ip + ":" + zone.Port + "。\n" + ex.Message; }
                // The newline is flattened so the error fits on one log line.
                if (error != null) updater.Write("servers: " + error.Replace("\n", " "));
                try
                {
                    if (IsDisposed || Disposing) return;
                    BeginInvoke(new Action(delegate
                    {
                        listing = false; refresh.Enabled = true;
                        if (error != null) { ShowServerError(error); return; }
                        // An empty server list is shown as an error note, not as an empty list.
                        if (found.Count == 0) { ShowServerError("目前沒有遊戲伺服器上線。\n請稍後再按「重新整理」。"); return; }
                        ShowServers(found);
                    }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Clearing the list leaves no selected server, so UpdateStart disables Start while the
        /// note is shown.
        /// </summary>
        private void ShowServerNote(string text, bool error)
        { servers.Items.Clear(); serverNote.Text = text; serverNote.ForeColor = error ? Palette.Error : Palette.Muted; serverNote.Visible = true; UpdateStart(); }
        private void ShowServerError(string text) { ShowServerNote(text, true); }

        /// <summary>
        /// Lists the servers and preselects the saved one, matched by display text or name, where
        /// the last match wins; otherwise the first server is selected.
        /// </summary>
        private void ShowServers(List<GameServer> list)
        {
            serverNote.Visible = false; servers.Items.Clear();
            int pick = 0;
            for (int i = 0; i < list.Count; i++) { servers.Items.Add(list[i]); if (list[i].Display == cfg.Server || list[i].Name == cfg.Server) pick = i; }
            servers.SelectedIndex = pick;
            UpdateStart();
        }

        /// <summary>
        /// Recomputes both buttons from the shared flags; install mode manages its button
        /// elsewhere.
        /// </summary>
        private void UpdateStart()
        {
            if (install || IsDisposed) return;
            // Start needs no update running, a finished update, a selected server, and the game
            // executable on disk unless in preview.
            bool ready = !working && updateOk && servers.SelectedItem != null && (preview != null || File.Exists(settings.GamePath));
            start.Enabled = ready;
            repair.Enabled = !working && (updates || preview != null);
            // The caption changes only when idle, so the updating caption set by RunUpdate stays
            // during a run.
            if (!working) start.Text = failed && preview == null ? "直接開始" : "開始遊戲";
        }

        /// <summary>
        /// Saves the current choices first so the next launch preselects them; a failed save is
        /// logged but does not stop the launch.
        /// </summary>
        private void StartGame()
        {
            GameServer pick = servers.SelectedItem as GameServer;
            if (pick == null) return;
            cfg.Resolution = resolution.SelectedItem != null ? resolution.SelectedItem.ToString() : cfg.Resolution;
            cfg.FullScreen = fullScreen.Checked;
            // A picker index of -1 is clamped to 0, so the first zone is recorded.
            if (zones.Count > 0) cfg.Zone = zones[Math.Max(0, zoneBox.SelectedIndex)].Name;
            cfg.Server = pick.Display;
            try { cfg.Save(settings.ClientDir); } catch (Exception ex) { updater.Write("logincfg.ini: " + ex.Message); }
            string args = GameStarter.Arguments(pick, cfg, settings.ExtraArgs);
            try
            {
                // Start returns the route used, which is logged with the arguments; the launcher
                // then closes. A failure keeps the window open with the error in the status line.
                string route = GameStarter.Start(settings, args);
                updater.Write("started " + settings.GameExe + " " + args + " (" + route + ")");
                Close();
            }
            catch (Exception ex)
            {
                status.ForeColor = Palette.Error;
                status.Text = "無法開始遊戲：" + ex.Message;
                updater.Write("start failed: " + ex);
            }
        }
    }
}
