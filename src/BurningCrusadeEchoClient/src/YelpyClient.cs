/*
 * Runs a single-instance tray companion that links a game add-on to a web service: it finds the
 * game folder, writes server-supplied star averages into a Lua file inside the add-on, and uploads
 * ratings that the add-on left in its SavedVariables. A 15-second UI timer and the first Shown
 * event both call Sync, and the busy flag lets only one pass run at a time. Each pass refreshes
 * the add-on state and, at most every 15 minutes, the ratings file. It then checks the stored
 * device token against the server and posts outbox entries not yet recorded as delivered. State
 * shared between passes lives in fields and in files under the local application data folder, so
 * the constructor loads it before the timer starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The form also holds all runtime state; the tray icon keeps the process reachable while the
/// window is hidden.
/// </summary>
internal sealed class YelpyClient : Form
{
    /// <summary>
    /// Base address for every request; the YELPY_SITE environment variable overrides the built-in
    /// origin, and since relative paths such as api/companion resolve against it, an override needs
    /// a trailing slash to keep its own path segment.
    /// </summary>
    static readonly string SiteOrigin = Environment.GetEnvironmentVariable("YELPY_SITE") ?? "https://runfeedback.example/";
    /// <summary>
    /// Per-user autostart key; the Yelpy value in it is written and removed by the start checkbox.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Design size of the client area; OnPaintBackground scales its drawing from these numbers to
    /// the real ClientSize.
    /// </summary>
    const int WindowWidth = 576, WindowHeight = 424;
    /// <summary>
    /// Order matters: Parse maps review fields 10 to 13 onto these keys by index.
    /// </summary>
    static readonly string[] Criteria = { "instanzkenntnis", "rollenbeherrschung", "team", "fuehrung" };
    /// <summary>
    /// Captures quoted strings starting with YELPY2| whose characters are limited to letters,
    /// digits, percent escapes and the separators Parse splits on, so a Lua string containing
    /// spaces or quotes never matches.
    /// </summary>
    static readonly Regex Payload = new Regex("\"(YELPY2\\|[A-Za-z0-9%_.~|\\-]+)\"", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase 64-character hex, the shape Hex produces for 32 bytes; used for tokens, proofs and
    /// delivery markers.
    /// </summary>
    static readonly Regex Hex64 = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Two words of letters, combining marks, apostrophes or hyphens, each starting with a letter
    /// and separated by exactly one space; a failing name drops the entry in Parse and aborts
    /// RefreshRatings.
    /// </summary>
    static readonly Regex Character = new Regex("^\\p{L}[\\p{L}\\p{M}’'-]* \\p{L}[\\p{L}\\p{M}’'-]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Holds wow-folder.txt, device.dat and synced.txt.
    /// </summary>
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Yelpy");
    /// <summary>
    /// The limit also bounds the raw ratings response, which RefreshRatings checks before
    /// deserializing.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2500000 };
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches the caller as a non-success status.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    readonly Label location = new Label { AutoEllipsis = true, AccessibleName = "WoW-Installationsordner" };
    readonly Label addonStatus = new Label();
    readonly Label accountStatus = new Label();
    readonly Label readiness = new Label();
    readonly Label nextStep = new Label();
    readonly Label receivingStatus = new Label();
    readonly Button manageProfile = new GameButton(false) { Text = "Freischaltung verwalten" };
    readonly Label status = new Label();
    readonly Label activity = new Label();
    readonly Button connect = new GameButton(true) { Text = "Mit Battle.net verbinden" };
    readonly Button choose = new GameButton(false) { Text = "Ordner wählen" };
    readonly CheckBox start = new GameCheckBox { Text = "Mit Windows starten" };
    readonly NotifyIcon tray;
    /// <summary>
    /// Drives Sync every 15 seconds on the UI thread.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15000 };
    /// <summary>
    /// Markers (SHA-256 of token plus payload) already handled; mirrored line by line in synced.txt
    /// so they survive restarts.
    /// </summary>
    readonly HashSet<string> delivered = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a marker to the earliest UTC time of its next attempt, for entries the server reported
    /// as pending; kept only in memory.
    /// </summary>
    readonly Dictionary<string, DateTime> retries = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    string folder, token;
    /// <summary>
    /// busy blocks overlapping Sync runs; exiting separates a real quit from a close that should
    /// only hide the window.
    /// </summary>
    bool busy, connected, addonReady, awaitingBrowser, exiting;
    /// <summary>
    /// UTC time before which Sync skips RefreshRatings; DateTime.MinValue forces an immediate
    /// refresh.
    /// </summary>
    DateTime nextRatings;
    /// <summary>
    /// Local times shown by UpdateActivity; null means nothing has happened yet.
    /// </summary>
    DateTime? lastRatings, lastUpload;
    static readonly Color Gold = Color.FromArgb(233, 189, 111), Ivory = Color.FromArgb(246, 229, 202);
    static readonly Color Muted = Color.FromArgb(207, 184, 150), Metal = Color.FromArgb(109, 79, 48);
    static readonly Color Inset = Color.FromArgb(25, 18, 16), ReadyColor = Color.FromArgb(169, 215, 139);
    /// <summary>
    /// Owner-drawn button; primary selects the red scheme, and hover and pressed track the mouse so
    /// OnPaint can pick the fill.
    /// </summary>
    sealed class GameButton : Button
    {
        readonly bool primary; bool hover, pressed;
        public GameButton(bool primary) { this.primary = primary; FlatStyle = FlatStyle.Flat; SetStyle(ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = e.Button == MouseButtons.Left; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Below 5 pixels the inset rectangles drawn later would be empty or inverted.
            if (Width < 5 || Height < 5) return;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            var fill = primary ? Color.FromArgb(129, 41, 32) : Color.FromArgb(62, 43, 34);
            var bottom = primary ? Color.FromArgb(67, 22, 19) : Color.FromArgb(34, 25, 21);
            // Disabled wins over pressed, pressed over hover; pressing paints the flat bottom
            // colour and hover lightens the fill by 24 percent.
            if (!Enabled) { fill = bottom = Color.FromArgb(46, 36, 31); }
            else if (pressed) fill = bottom;
            else if (hover) fill = ControlPaint.Light(fill, .24f);
            // Vertical gradient from fill down to bottom; the border turns gold for hovered,
            // primary or focused buttons and stays bronze otherwise.
            using (var brush = new LinearGradientBrush(rect, fill, bottom, 90f))
            using (var border = new Pen(Enabled && (hover || primary || Focused) ? Gold : Metal))
            using (var highlight = new Pen(Color.FromArgb(78, 240, 187, 121)))
            {
                e.Graphics.FillRectangle(brush, rect);
                e.Graphics.DrawRectangle(border, rect);
                e.Graphics.DrawRectangle(highlight, Rectangle.Inflate(rect, -3, -3));
            }
            // The focus rectangle appears only when Windows asks for focus cues, for example after
            // keyboard navigation.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rect, -6, -6), Ivory, bottom);
            TextRenderer.DrawText(e.Graphics, Text, Font, rect, Enabled ? Ivory : Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
    /// <summary>
    /// Owner-drawn checkbox with a square box and a hand-drawn tick in place of the system glyph.
    /// </summary>
    sealed class GameCheckBox : CheckBox
    {
        public GameCheckBox() { BackColor = Inset; SetStyle(ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // The box is at least 15 pixels, grows with the font and is centred vertically; the
            // label starts 9 pixels to its right.
            int size = Math.Max(15, Font.Height);
            var box = new Rectangle(1, (Height - size) / 2, size, size);
            var label = new Rectangle(box.Right + 9, 0, Width - box.Right - 9, Height);
            using (var fill = new SolidBrush(Inset)) using (var border = new Pen(Gold)) using (var check = new Pen(Gold, 2f))
            {
                e.Graphics.FillRectangle(fill, box); e.Graphics.DrawRectangle(border, box);
                if (Checked)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The tick is two strokes placed at fractions of size; with size 15 and
                    // integer division the points sit at offsets (3,7), (6,11) and (12,3) from the
                    // box corner.
                    e.Graphics.DrawLines(check, new[] {
                        new Point(box.Left + size / 5, box.Top + size / 2),
                        new Point(box.Left + size * 2 / 5, box.Top + size * 3 / 4),
                        new Point(box.Left + size * 4 / 5, box.Top + size / 4) });
                }
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, label, Ivory, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -1, -3), Ivory, Inset);
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // The named auto-reset event lets a second launch ask the running instance to show itself;
        // the named mutex decides which process is first within the session.
        using (var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\YelpyShowWindow"))
        using (var first = new Mutex(true, "Local\\YelpyClient", out bool created))
        {
            // A later launch only forwards the show request, and not even that with --tray, so
            // autostart never pops up an already running window.
            if (!created)
            {
                if (!args.Contains("--tray")) showRequest.Set();
                return;
            }
            // Forces TLS 1.2 for the HTTP client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new YelpyClient())
            using (var wakeup = new System.Windows.Forms.Timer { Interval = 400 })
            {
                // Polls every 400 ms on the UI thread so ShowWindow runs on the thread that owns
                // the form; WaitOne(0) also resets the auto-reset event.
                wakeup.Tick += (sender, e) => { if (showRequest.WaitOne(0)) form.ShowWindow(); };
                wakeup.Start();
                // Autostart hides the window only when a token and folder were already stored, so
                // an unfinished setup stays visible.
                if (args.Contains("--tray") && form.token != null && form.folder != null) form.Shown += (sender, e) => form.Hide();
                Application.Run(form);
            }
        }
    }

    /// <summary>
    /// Loads persisted state, builds the controls and wires handlers; the timer starts last, after
    /// the HTTP client is configured.
    /// </summary>
    YelpyClient()
    {
        // The data folder must exist before any of the files below are read or written.
        Directory.CreateDirectory(data);
        string folderFile = Path.Combine(data, "wow-folder.txt");
        // A saved folder wins over scanning drives; it is not validated here, UpdateFolder does
        // that.
        folder = File.Exists(folderFile) ? File.ReadAllText(folderFile).Trim() : FindWow();
        token = LoadToken();
        string logFile = Path.Combine(data, "synced.txt");
        // Only well-formed markers are loaded, so a damaged log line cannot match anything.
        if (File.Exists(logFile)) delivered.UnionWith(File.ReadLines(logFile).Where(value => Hex64.IsMatch(value)));

        // Controls must exist before the status setters below write into them.
        BuildWindow();
        choose.Click += ChooseFolder;
        connect.Click += Connect;
        manageProfile.Click += (sender, e) =>
        {
            // Opens the page in the default browser; if no handler starts, the status tells the
            // user where to go by hand.
            try { Process.Start(SiteOrigin + "#freischalten"); }
            catch (System.ComponentModel.Win32Exception) { status.Text = "Öffne runfeedback.example im Browser und wähle „Charakter freischalten“."; }
        };
        // Checked is set before the handler is attached, so reading the current state does not
        // rewrite the registry.
        using (var runKey = Registry.CurrentUser.OpenSubKey(RunKey)) start.Checked = runKey != null && runKey.GetValue("Yelpy") != null;
        start.CheckedChanged += (sender, e) =>
        {
            using (var runKey = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Quoted path plus --tray, so the autostarted copy starts hidden in the tray.
                if (start.Checked) runKey.SetValue("Yelpy", "\"" + Application.ExecutablePath + "\" --tray");
                else runKey.DeleteValue("Yelpy", false);
            }
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Yelpy öffnen", null, (sender, e) => ShowWindow());
        // exiting is set first so the FormClosing handler lets the close through instead of
        // hiding.
        menu.Items.Add("Yelpy beenden", null, (sender, e) => { exiting = true; Close(); });
        tray = new NotifyIcon { Text = "Yelpy", Icon = Icon, Visible = true, ContextMenuStrip = menu };
        tray.DoubleClick += (sender, e) => ShowWindow();
        // A user close hides to the tray; an explicit exit or any other close reason disposes the
        // tray icon so it does not linger.
        FormClosing += (sender, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else tray.Dispose(); };

        // Base address and timeout must be set before Sync sends its first request.
        http.BaseAddress = new Uri(SiteOrigin);
        http.Timeout = TimeSpan.FromSeconds(15);
        UpdateFolder();
        // Before the first Sync, a stored token is shown as being checked rather than connected.
        SetAccount(token == null ? "Noch nicht verbunden" : "Verbindung wird geprüft …", false);
        status.Text = "Warte auf den ersten Abgleich.";
        UpdateReadiness();
        // Both handlers are async void lambdas; the busy flag in Sync keeps a tick from
        // overlapping the pass started by Shown.
        timer.Tick += async (sender, e) => await Sync();
        Shown += async (sender, e) => await Sync();
        timer.Start();
    }

    /// <summary>
    /// Restores a minimised window as well as showing a hidden one.
    /// </summary>
    void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>
    /// Checks each fixed drive root for three install locations, each with the _forever_ subfolder;
    /// the first valid one wins, null if none.
    /// </summary>
    static string FindWow()
    {
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            foreach (var candidate in new[] { "World of Warcraft", "Games\\World of Warcraft", "Program Files (x86)\\World of Warcraft" })
            {
                string value = Path.Combine(drive.RootDirectory.FullName, candidate, "_forever_");
                if (ValidFolder(value)) return value;
            }
        }
        return null;
    }

    /// <summary>
    /// A folder counts only if its last segment is _forever_ in any case, a trailing backslash
    /// ignored, and it contains Wow.exe; D:\Games\World of Warcraft\_forever_\ passes when Wow.exe
    /// is inside.
    /// </summary>
    static bool ValidFolder(string value)
    {
        return !string.IsNullOrEmpty(value) &&
            Path.GetFileName(value.TrimEnd('\\')).Equals("_forever_", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(Path.Combine(value, "Wow.exe"));
    }

    void UpdateFolder()
    {
        // Recomputes everything from disk, so Sync calls it each pass to notice add-on installs or
        // removals.
        bool valid = ValidFolder(folder);
        location.Text = valid ? folder : "Wähle deinen WoW-Forever-Ordner.";
        string toc = valid ? Path.Combine(folder, "Interface", "AddOns", "DungeonEcho", "DungeonEcho.toc") : null;
        // File.Exists returns false for the null path, so an invalid folder simply counts as no
        // add-on found.
        bool found = File.Exists(toc);
        // The version is the text after the first "## Version:" line of the .toc; "## Version:
        // 1.2" yields "1.2".
        string version = found ? File.ReadLines(toc).FirstOrDefault(line => line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase)) : null;
        if (version != null) version = version.Substring("## Version:".Length).Trim();
        // addonReady is cached here for UpdateReadiness; compatibility also needs both companion
        // Lua files.
        bool compatible = addonReady = found && CompatibleAddon();
        // With a valid folder and .toc but no Companion.lua, the label shows the version followed
        // by " · Update nötig".
        addonStatus.Text = !valid ? "WoW-Ordner fehlt" : !found ? "Yelpy-Add-on fehlt" : (version ?? "Installiert") + (compatible ? " · Bereit" : " · Update nötig");
        addonStatus.ForeColor = compatible ? ReadyColor : Gold;
    }

    /// <summary>
    /// RefreshRatings overwrites this file, and it must already exist because File.Replace needs a
    /// destination.
    /// </summary>
    string RatingsFile() { return Path.Combine(folder, "Interface", "AddOns", "DungeonEcho", "CompanionRatings.lua"); }
    bool CompatibleAddon() { return ValidFolder(folder) && File.Exists(RatingsFile()) && File.Exists(Path.Combine(folder, "Interface", "AddOns", "DungeonEcho", "Companion.lua")); }
    /// <summary>
    /// A not-ready account also resets the receiving line, since that list is only fetched while
    /// connected.
    /// </summary>
    void SetAccount(string text, bool ready)
    {
        accountStatus.Text = text; accountStatus.ForeColor = ready ? ReadyColor : Gold;
        if (!ready) receivingStatus.Text = "Nach der Battle.net-Verbindung sichtbar.";
        UpdateReadiness();
    }
    void UpdateReadiness()
    {
        // Add-on setup is reported before the connection step; the connect button disappears once
        // connected.
        readiness.Text = !addonReady ? "Add-on einrichten" : connected ? "Bereit für deinen nächsten Run" : "Battle.net verbinden";
        readiness.ForeColor = addonReady && connected ? ReadyColor : Gold;
        nextStep.Text = !addonReady ? "Wähle deinen WoW-Ordner und installiere das aktuelle Yelpy-Add-on." : connected ? "Im Dungeon: Yelpy öffnen, Mitspieler bewerten und bestätigen." : awaitingBrowser ? "Bestätige den Windows-Client im Browser." : "Verbinde Battle.net einmal, um Bewertungen zu übertragen.";
        connect.Visible = !connected;
    }
    void UpdateReceiving(string response)
    {
        // Expects a JSON object whose receiving member is an array of character names; anything
        // else yields a prompt to check on the site.
        Dictionary<string, object> payload = json.Deserialize<Dictionary<string, object>>(response);
        object value;
        System.Collections.IList names = payload != null && payload.TryGetValue("receiving", out value) ? value as System.Collections.IList : null;
        string[] values = names == null ? null : names.OfType<string>().ToArray();
        // Non-string array items are dropped; an empty array means no character is unlocked.
        receivingStatus.Text = values == null ? "Freischaltung auf Yelpy prüfen." : values.Length == 0 ? "Kein Charakter freigeschaltet." : "Freigeschaltet: " + string.Join(", ", values);
    }

    void UpdateActivity()
    {
        // An upload time takes precedence over a ratings time; with neither, the line stays empty.
        activity.Text = lastUpload.HasValue ? "Letzte Bewertung übertragen um " + lastUpload.Value.ToString("HH:mm") : lastRatings.HasValue ? "Zuletzt Sterne geladen: " + lastRatings.Value.ToString("HH:mm") : "";
    }

    /// <summary>
    /// Bounds are in 96-DPI design units; AutoScaleMode.Dpi scales them, and OnPaintBackground
    /// scales its drawing to the resulting ClientSize so panels and labels stay aligned.
    /// </summary>
    void BuildWindow()
    {
        Text = "Yelpy für WoW Forever"; Icon = SystemIcons.Application; AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
        ClientSize = new Size(WindowWidth, WindowHeight); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Inset; ForeColor = Ivory; DoubleBuffered = true;

        var title = new Label { Text = "Yelpy", Font = new Font("Georgia", 26, FontStyle.Bold), ForeColor = Gold, BackColor = Color.Transparent, Bounds = new Rectangle(98, 22, 438, 52), TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(title);
        AddText("WoW Forever", new Rectangle(102, 73, 434, 20), Muted);
        // The readiness and next-step labels sit on the inset panel painted at 35,105 in
        // OnPaintBackground.
        PlaceStatus(readiness, new Rectangle(42, 111, 490, 31));
        readiness.Font = new Font(Font, FontStyle.Bold);
        PlaceStatus(nextStep, new Rectangle(42, 145, 490, 41));

        AddText("Add-on", new Rectangle(35, 205, 155, 25), Gold, FontStyle.Bold);
        PlaceStatus(addonStatus, new Rectangle(190, 205, 205, 25));
        choose.Bounds = new Rectangle(402, 204, 138, 28); choose.TabIndex = 2;
        Controls.Add(choose);
        PlaceStatus(location, new Rectangle(190, 233, 350, 22)); location.ForeColor = Muted;

        AddText("Battle.net", new Rectangle(35, 260, 155, 24), Gold, FontStyle.Bold);
        PlaceStatus(accountStatus, new Rectangle(190, 260, 350, 24));
        // Tab order is connect 0, manageProfile 1, choose 2, start 3.
        connect.Bounds = new Rectangle(35, 381, 205, 30); connect.TabIndex = 0; Controls.Add(connect);

        AddText("Bewertungen erhalten", new Rectangle(35, 292, 155, 26), Gold, FontStyle.Bold);
        PlaceStatus(receivingStatus, new Rectangle(190, 292, 350, 26)); receivingStatus.AutoEllipsis = true;
        manageProfile.Bounds = new Rectangle(35, 346, 205, 29); manageProfile.TabIndex = 1; Controls.Add(manageProfile);
        start.Bounds = new Rectangle(355, 380, 185, 31); start.TabIndex = 3; Controls.Add(start);

        PlaceStatus(status, new Rectangle(35, 319, 505, 24));
        PlaceStatus(activity, new Rectangle(248, 346, 292, 29)); activity.AutoEllipsis = true;
        status.ForeColor = Muted; activity.ForeColor = Muted;
    }
    /// <summary>
    /// A transparent background lets the painted form background show behind each status label.
    /// </summary>
    void PlaceStatus(Label label, Rectangle bounds) { label.Bounds = bounds; label.TextAlign = ContentAlignment.MiddleLeft; label.BackColor = Color.Transparent; label.Padding = new Padding(4, 0, 4, 0); Controls.Add(label); }
    void AddText(string text, Rectangle bounds, Color color, FontStyle style = FontStyle.Regular)
    { Controls.Add(new Label { Text = text, Bounds = bounds, ForeColor = color, Font = new Font(Font, style), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft }); }

    // Original game-client atmosphere, intentionally independent from Windows theme colours.
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        // Saving the state lets Restore undo the transform and smoothing mode set here before the
        // method returns.
        Graphics g = e.Graphics; var state = g.Save();
        // Scales the fixed 576 by 424 drawing to the real client size; if DPI scaling doubles the
        // client area, every coordinate below doubles too.
        g.ScaleTransform(ClientSize.Width / (float)WindowWidth, ClientSize.Height / (float)WindowHeight);
        using (var background = new LinearGradientBrush(new Rectangle(0, 0, WindowWidth, WindowHeight), Color.FromArgb(63, 33, 27), Color.FromArgb(28, 20, 17), 75))
            g.FillRectangle(background, 0, 0, WindowWidth, WindowHeight);
        using (var border = new Pen(Metal)) using (var gold = new Pen(Gold))
        using (var panel = new SolidBrush(Inset))
        {
            // Double frame, then the inset panel behind readiness and nextStep, then separators
            // above the account and receiving rows.
            g.DrawRectangle(border, 4, 4, 567, 415); g.DrawRectangle(border, 9, 9, 557, 405);
            g.FillRectangle(panel, 35, 105, 505, 89); g.DrawRectangle(border, 35, 105, 505, 89);
            g.DrawLine(border, 35, 257, 540, 257);
            g.DrawLine(border, 35, 287, 540, 287);
            // Gold diamonds mark the four corners of the inner frame.
            foreach (int x in new[] { 9, 566 }) foreach (int y in new[] { 9, 414 }) g.DrawPolygon(gold, Diamond(x, y, 5));
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var crest = new Rectangle(35, 31, 51, 55);
        // The shield outline is relative to the crest rectangle, while the star below uses
        // absolute coordinates inside it.
        var crestOutline = new[] { new Point(crest.Left + 3, crest.Top + 7), new Point(crest.Left + 25, crest.Top), new Point(crest.Right - 3, crest.Top + 7), new Point(crest.Right - 7, crest.Bottom - 17), new Point(crest.Left + 25, crest.Bottom - 2), new Point(crest.Left + 7, crest.Bottom - 17) };
        using (var crestFill = new LinearGradientBrush(crest, Color.FromArgb(143, 52, 39), Color.FromArgb(61, 21, 19), 90))
        using (var crestBorder = new Pen(Gold, 1.8f)) using (var star = new SolidBrush(Gold))
        {
            g.FillPolygon(crestFill, crestOutline);
            g.DrawPolygon(crestBorder, crestOutline);
            g.FillPolygon(star, new[] { new Point(60, 43), new Point(64, 53), new Point(75, 53), new Point(66, 60), new Point(70, 71), new Point(60, 64), new Point(50, 71), new Point(54, 60), new Point(45, 53), new Point(56, 53) });
        }
        g.Restore(state);
    }
    /// <summary>
    /// The four points of a rhombus with the given radius around (x, y).
    /// </summary>
    static Point[] Diamond(int x, int y, int radius) { return new[] { new Point(x, y - radius), new Point(x + radius, y), new Point(x, y + radius), new Point(x - radius, y) }; }

    /// <summary>
    /// POST with a JSON body when body is given, otherwise GET; a device value is sent as a bearer
    /// token. The caller owns the returned response and must dispose it.
    /// </summary>
    async Task<HttpResponseMessage> Call(string path, Dictionary<string, object> body, string device)
    {
        using (var request = new HttpRequestMessage(body != null ? HttpMethod.Post : HttpMethod.Get, path))
        {
            if (device != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + device);
            if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            return await http.SendAsync(request);
        }
    }

    void ChooseFolder(object sender, EventArgs e)
    {
        using (var browser = new FolderBrowserDialog { Description = "Wähle den WoW-Ordner oder den Ordner _forever_.", ShowNewFolderButton = false })
        {
            if (browser.ShowDialog(this) != DialogResult.OK) return;
            string value = browser.SelectedPath;
            // Accepts either the _forever_ folder itself or its parent, by retrying with _forever_
            // appended.
            if (!ValidFolder(value)) value = Path.Combine(value, "_forever_");
            if (!ValidFolder(value)) { status.Text = "In diesem Ordner wurde WoW Forever nicht gefunden."; return; }
            folder = value; File.WriteAllText(Path.Combine(data, "wow-folder.txt"), folder);
            // A new folder means a new ratings file, so the ratings time is cleared and the next
            // Sync refreshes at once.
            nextRatings = DateTime.MinValue; lastRatings = null; UpdateActivity();
            UpdateFolder();
        }
    }

    /// <summary>
    /// Decrypts device.dat with the current user's DPAPI key; a missing or unreadable file, another
    /// user's file or a value not shaped like 64 hex characters all yield null.
    /// </summary>
    string LoadToken()
    {
        try
        {
            string value = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(data, "device.dat")), null, DataProtectionScope.CurrentUser));
            return Hex64.IsMatch(value) ? value : null;
        }
        catch (IOException) { return null; }
        catch (CryptographicException) { return null; }
    }
    /// <summary>
    /// Creates the device token on first use, stores it and opens the confirmation page in the
    /// browser.
    /// </summary>
    void Connect(object sender, EventArgs e)
    {
        try
        {
            // The token is generated once and reused, so repeated clicks reopen the browser for
            // the same device.
            if (token == null)
            {
                // 32 random bytes become 64 lowercase hex characters, which matches Hex64 so
                // LoadToken accepts it later.
                byte[] random = new byte[32];
                using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                string generated = Hex(random);
                // Saved before token is assigned, so a failed write leaves the in-memory state
                // unchanged.
                File.WriteAllBytes(Path.Combine(data, "device.dat"), ProtectedData.Protect(Encoding.ASCII.GetBytes(generated), null, DataProtectionScope.CurrentUser));
                token = generated;
            }

            // The browser only receives the SHA-256 digest of the token; the token itself is sent
            // later by Sync as the bearer value.
            Process.Start(SiteOrigin + "#client/" + Digest(token));
            // awaitingBrowser changes the wording in UpdateReadiness and Sync until the server
            // accepts the token.
            awaitingBrowser = true;
            connect.Text = "Browser erneut öffnen";
            SetAccount("Bestätigung im Browser ausstehend", false);
        }
        catch (Exception error) when (IsRetryable(error) || error is System.ComponentModel.Win32Exception || error is CryptographicException)
        {
            SetAccount("Browser oder Verbindungsdatei konnte nicht geöffnet werden", false);
        }
    }
    /// <summary>
    /// BitConverter gives "AB-0F"; dropping the dashes and lowering gives "ab0f".
    /// </summary>
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, so every result matches Hex64.
    /// </summary>
    static string Digest(string value) { using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(value))); }

    /// <summary>
    /// Lazily yields payload strings from each account folder's DungeonEcho SavedVariables file;
    /// errors while enumerating folders surface in the caller's foreach.
    /// </summary>
    IEnumerable<string> ReadOutbox()
    {
        string accounts = Path.Combine(folder, "WTF", "Account");
        if (!Directory.Exists(accounts)) yield break;
        foreach (string profile in Directory.EnumerateDirectories(accounts))
        {
            string saved = Path.Combine(profile, "SavedVariables", "DungeonEcho.lua");
            var file = new FileInfo(saved);
            if (!file.Exists || file.Length > 5242880) continue; // Refuse to load accidentally huge files.
            string text;
            try { text = File.ReadAllText(saved); }
            catch (IOException) { continue; }
            const string startToken = "DungeonEchoOutbox = {";
            int start = text.IndexOf(startToken, StringComparison.Ordinal); if (start < 0) continue;
            // Only the text from the outbox assignment up to the first newline followed by a
            // closing brace is searched, so strings elsewhere in the file are ignored.
            int end = text.IndexOf("\n}", start, StringComparison.Ordinal); if (end < 0) continue;
            foreach (Match match in Payload.Matches(text.Substring(start, end - start))) yield return match.Groups[1].Value;
        }
    }

    async Task Sync()
    {
        // A tick that arrives while a pass is still awaiting a response returns at once.
        if (busy) return;
        // Cleared in the finally block on every exit path, including the early returns below.
        busy = true;
        connect.Enabled = false;
        choose.Enabled = false;
        // Captured once so every request and marker in this pass uses the same token, even if
        // Connect creates one meanwhile.
        string device = token;
        try
        {
            // Public stars synchronise even while a profile waits for browser confirmation.
            UpdateFolder();
            bool compatible = CompatibleAddon();
            bool ratingsPending = false;
            if (!compatible) status.Text = "Warte auf ein kompatibles Yelpy-Add-on.";
            else if (DateTime.UtcNow >= nextRatings)
            {
                try
                {
                    // RefreshRatings returns false for a rejected or malformed response;
                    // ratingsPending then keeps this message from being replaced at the end of a
                    // pass with nothing else to report.
                    ratingsPending = !await RefreshRatings();
                    if (ratingsPending) status.Text = "Bewertungen konnten gerade nicht geladen werden.";
                    else if (!connected) status.Text = "Öffentliche Bewertungen sind aktuell.";
                }
                catch (Exception error) when (IsRetryable(error)) { ratingsPending = true; status.Text = "Bewertungsdatei konnte nicht aktualisiert werden."; }
            }
            // Without a token only the ratings step runs; finally still resets the buttons.
            if (device == null) return;
            try
            {
                // A GET on the companion endpoint both checks the token and returns the list of
                // unlocked characters.
                using (var response = await Call("api/companion", null, device))
                {
                    connected = response.IsSuccessStatusCode;
                    if (connected)
                    {
                        awaitingBrowser = false; connect.Text = "Verbunden"; SetAccount("Verbunden", true);
                        UpdateReceiving(await response.Content.ReadAsStringAsync());
                    }
                    else { connect.Text = awaitingBrowser ? "Browser erneut öffnen" : "Mit Battle.net verbinden"; SetAccount(response.StatusCode == HttpStatusCode.Unauthorized ? awaitingBrowser ? "Bestätigung im Browser ausstehend" : "Verbindung bestätigen" : "Verbindung derzeit nicht prüfbar", false); }
                }
            }
            catch (Exception error) when (IsRetryable(error))
            {
                // A network failure resets the connection state and skips uploads for this pass.
                connected = false; connect.Text = "Mit Battle.net verbinden"; SetAccount("Yelpy-Server nicht erreichbar", false);
                return;
            }
            // Uploads need both a confirmed token and an add-on that fills the outbox.
            if (!connected || !compatible) return;
            int saved = 0, waiting = 0, errors = 0;
            // Duplicates are dropped first; ordering by the character after "YELPY2|" sends W
            // entries before R entries, since W sorts after R.
            foreach (string payload in ReadOutbox().Distinct().OrderByDescending(value => value[7]))
            {
                // The marker ties the payload to this token, so the same entry under a new token
                // is sent again.
                string marker = Digest(device + payload);
                DateTime retryAt;
                if (delivered.Contains(marker)) continue;
                // Entries the server marked pending are skipped and counted as waiting until their
                // two-minute wait ends.
                if (retries.TryGetValue(marker, out retryAt) && DateTime.UtcNow < retryAt) { waiting++; continue; }
                Dictionary<string, object> request = Parse(payload);
                // Malformed entries are skipped without a marker, so they are parsed again each
                // pass.
                if (request == null) continue;
                long observed = (long)request["observedAt"];
                const long maximumOfflineMilliseconds = 172800000L;
                // Entries observed more than 172800000 ms, that is 48 hours, before now are
                // skipped; Parse already converted observedAt to milliseconds.
                if (observed < (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds - maximumOfflineMilliseconds) continue;
                try
                {
                    using (var response = await Call("api/companion", request, device))
                    {
                        int code = (int)response.StatusCode;
                        // Rate limiting or a server error ends the pass without a marker, so the
                        // entry is sent again on a later tick.
                        if (code == 429 || code >= 500) { status.Text = "Yelpy versucht es automatisch erneut."; return; }
                        // 401 means the token is no longer accepted; the pass stops and the user
                        // is asked to confirm again.
                        if (code == 401) { connected = false; connect.Text = "Mit Battle.net verbinden"; SetAccount("Verbindung bestätigen", false); return; }
                        // Other rejections still reach the marking below, so they are not resent;
                        // only rejected reviews count as visible errors.
                        if (!response.IsSuccessStatusCode) { if (request.ContainsKey("review")) errors++; }
                        else
                        {
                            Dictionary<string, object> relay = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                            // A pending answer skips the marking below and schedules another
                            // attempt two minutes later.
                            if (relay.ContainsKey("pending")) { retries[marker] = DateTime.UtcNow.AddMinutes(2); waiting++; continue; }
                            if (relay.ContainsKey("saved")) saved++;
                        }
                    }
                    // Reached for successes and for non-retryable rejections; appending to
                    // synced.txt keeps restarts from resending.
                    retries.Remove(marker);
                    delivered.Add(marker);
                    File.AppendAllText(Path.Combine(data, "synced.txt"), marker + Environment.NewLine);
                }
                catch (Exception error) when (IsRetryable(error))
                {
                    status.Text = "Synchronisierung wartet. Yelpy versucht es automatisch erneut.";
                    return;
                }
            }
            // When ratings failed and nothing was uploaded, the ratings error stays; otherwise
            // waiting wins over saved, saved over errors, and the idle hint comes last.
            if (!ratingsPending || waiting > 0 || saved > 0 || errors > 0) status.Text = waiting > 0 ? waiting + " Bewertung(en) warten auf den Mitspieler." : saved > 0 ? saved + " Bewertung(en) übertragen." : errors > 0 ? "Eine Bewertung konnte nicht übernommen werden. Prüfe die Freischaltung." : "Überträgt Feedback nach Ausloggen oder /reload.";
            // A successful upload forces a ratings refresh on the next pass, since new reviews can
            // change the averages.
            if (saved > 0) { lastUpload = DateTime.Now; UpdateActivity(); nextRatings = DateTime.MinValue; }
        }
        catch (Exception error) when (IsRetryable(error)) { status.Text = "Synchronisierung wartet. Yelpy versucht es automatisch erneut."; }
        finally { busy = false; connect.Enabled = !connected; choose.Enabled = true; UpdateReadiness(); }
    }

    /// <summary>
    /// Field layout: 0 prefix, 1 type W or R, 2 proof, 3 actor, 4 peer, 5 instance, 6 time in
    /// seconds; reviews add 7 role, 8 stars, 9 comment and 10 to 13 criteria. Any failed check
    /// returns null.
    /// </summary>
    static Dictionary<string, object> Parse(string payload)
    {
        string[] fields = payload.Split('|');
        if ((fields.Length != 7 && fields.Length != 14) || !Hex64.IsMatch(fields[2])) return null;
        // W needs exactly 7 fields and R exactly 14; any other pairing is rejected.
        bool review = fields[1] == "R" && fields.Length == 14;
        if (!review && !(fields[1] == "W" && fields.Length == 7)) return null;
        long observed;
        if (!long.TryParse(fields[6], out observed) || observed < 1000000000 || observed > 4102444800) return null; // 2001-2100
        // Percent escapes are decoded before the name check, so "Foo%20Bar" becomes "Foo Bar" and
        // passes.
        string actor = Uri.UnescapeDataString(fields[3]);
        string peer = Uri.UnescapeDataString(fields[4]);
        if (!Character.IsMatch(actor) || !Character.IsMatch(peer)) return null;
        // observedAt is stored in milliseconds, so 1700000000 seconds becomes 1700000000000.
        var request = new Dictionary<string, object>
        {
            { "actor", actor }, { "peer", peer }, { "proof", fields[2] },
            { "instance", Uri.UnescapeDataString(fields[5]) }, { "observedAt", observed * 1000 }
        };
        if (review)
        {
            int stars;
            // Overall stars outside 1 to 5 drop the whole review.
            if (!int.TryParse(fields[8], out stars) || stars < 1 || stars > 5) return null;
            var ratings = new Dictionary<string, int>();
            // Bad criteria are omitted one by one; for fields 10 to 13 of "5|x|3|0" only
            // instanzkenntnis 5 and team 3 are kept.
            for (int i = 0; i < Criteria.Length; i++) if (int.TryParse(fields[10 + i], out stars) && stars >= 1 && stars <= 5) ratings[Criteria[i]] = stars;
            request.Add("review", new Dictionary<string, object> {
                { "stars", int.Parse(fields[8]) }, { "role", Uri.UnescapeDataString(fields[7]) },
                { "comment", Uri.UnescapeDataString(fields[9]) }, { "ratings", ratings } });
        }
        return request;
    }

    /// <summary>
    /// Fetches the public score list without a token and rewrites CompanionRatings.lua; returns
    /// false for any unexpected response and true after writing.
    /// </summary>
    async Task<bool> RefreshRatings()
    {
        string file = RatingsFile();
        using (var response = await Call("api/ratings.lua?format=text", null, null))
        {
            if (!response.IsSuccessStatusCode) return false;
            string raw = await response.Content.ReadAsStringAsync();
            if (raw.Length > json.MaxJsonLength) return false;
            Dictionary<string, object> envelope = json.Deserialize<Dictionary<string, object>>(raw);
            object body;
            if (!envelope.TryGetValue("text", out body) || !(body is string)) return false;
            string[] lines = ((string)body).Split('\n');
            // Expected text: a header "YELPY1", a tab and the expiry, one line per character
            // holding a name matching Character, a tab and the score, and a final "ENDE" line.
            if (lines.Length < 2 || lines[lines.Length - 1] != "ENDE" || !lines[0].StartsWith("YELPY1\t", StringComparison.Ordinal)) return false;
            long expires;
            if (!long.TryParse(lines[0].Substring(7), out expires)) return false;
            var output = new StringBuilder("local _, addon = ...\nlocal scores = {\n");
            // A single bad line rejects the whole response, leaving the existing file untouched.
            foreach (string score in lines.Skip(1).Take(lines.Length - 2))
            {
                string[] parts = score.Split('\t');
                double value;
                if (parts.Length != 2 || !Character.IsMatch(parts[0]) || !double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) || value < 1 || value > 5) return false;
                // A line "Foo Bar" tab "4" becomes ["Foo Bar"] = 4.0, with one decimal and the
                // invariant culture so Lua sees a point.
                output.AppendFormat(CultureInfo.InvariantCulture, "    [\"{0}\"] = {1:0.0},\n", parts[0], value);
            }
            // The doubled brace emits one closing brace for the Lua table; the generated code
            // applies the scores only if the add-on's current expiry is older than this one.
            output.AppendFormat(CultureInfo.InvariantCulture, "}}\nif addon.scoreExpires < {0} then addon.setScores(scores, {0}) end\n", expires);
            // Written to a temporary file first so the add-on never reads a half-written file.
            string temporary = file + ".tmp";
            File.WriteAllText(temporary, output.ToString(), new UTF8Encoding(false));
            File.Replace(temporary, file, null); // Atomic replacement on NTFS; avoids a Delete/Move race.
            // Next refresh in 15 minutes; an early return leaves nextRatings as it was, so the
            // next pass tries again.
            nextRatings = DateTime.UtcNow.AddMinutes(15);
            lastRatings = DateTime.Now;
            UpdateActivity();
            return true;
        }
    }
    /// <summary>
    /// Exception types treated as temporary: callers show a waiting message and the next timer tick
    /// tries again.
    /// </summary>
    static bool IsRetryable(Exception error)
    {
        return error is HttpRequestException || error is TaskCanceledException || error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException;
    }
}
