/*
 * Main window of an OpenVPN client: it builds its whole interface in code, lists stored profiles,
 * imports new ones and starts or stops the single Engine for the chosen profile. Profiles can come
 * from files, dropped or pasted text, or subscription URLs; subscription fetches and the version
 * probe run on background threads and come back through UI(). Engine events also pass through UI()
 * into AppendLog and UpdateState, and a one-second timer refreshes the statistic tiles through
 * UpdateStats. The window can live in the tray: closing or minimising hides it, and a --tray start
 * keeps it hidden through SetVisibleCore. OnStarted runs once to handle the language prompt,
 * auto-connect and the command line, which may build a TestPlan that scripts imports, connecting,
 * screenshots and exit from a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OvpnKlient
{
    class MainForm : Form
    {
        /// <summary>
        /// The one engine this window drives; its State, Current, LastError and traffic counters
        /// feed every status display, and Toggle assigns Current itself before a pre-connect
        /// refresh.
        /// </summary>
        readonly Engine eng = new Engine();

        // ---------- header ----------
        Panel header;
        /// <summary>
        /// lblTag shows the tagline and also serves as the toast line, which Toast overwrites and
        /// later restores.
        /// </summary>
        Label lblTitle, lblTag;
        /// <summary>
        /// btnTm and btnRu switch language, and StyleChip highlights whichever one matches Lang.Ru;
        /// btnSet opens the settings dialog.
        /// </summary>
        FlatBtn btnTm, btnRu, btnSet;

        // ---------- left column ----------
        Label lblProfiles, lblEmpty;
        /// <summary>
        /// Items are the Profile objects themselves, so DrawProfile and Selected() cast them back
        /// instead of looking them up.
        /// </summary>
        ListBox list;
        /// <summary>
        /// Import, refresh, rename and delete buttons under the profile list; their captions are
        /// set by ApplyTexts, not here.
        /// </summary>
        FlatBtn bFile, bSub, bPaste, bRefresh, bRename, bDelete;

        // ---------- right column ----------
        PowerButton power;
        /// <summary>
        /// lblHint shows the engine's last error while disconnected, otherwise a short instruction
        /// for the current state.
        /// </summary>
        Label lblState, lblProfile, lblHint;
        /// <summary>
        /// Six statistic tiles in a 2×3 grid; UpdateStats rewrites their values every second and on
        /// each state change.
        /// </summary>
        Tile tTime, tIp, tDown, tUp, tSpeed, tServer;
        /// <summary>
        /// rt is the right card's row layout; row 1 holds the power button, and FitPower resizes
        /// that row together with the button.
        /// </summary>
        TableLayoutPanel rt, grid;

        // ---------- bottom ----------
        Panel logPanel;
        TextBox logBox;
        /// <summary>
        /// Copy and clear buttons for the log; copying is skipped when the log box is empty.
        /// </summary>
        FlatBtn bLogCopy, bLogClear;
        /// <summary>
        /// Link in the footer that shows or hides the log panel; its caption follows the panel's
        /// visibility.
        /// </summary>
        LinkLabel lnkLog;
        /// <summary>
        /// Footer version label; it shows a red warning instead while no OpenVPN version is known.
        /// </summary>
        Label lblVer;

        // ---------- tray ----------
        NotifyIcon tray;
        /// <summary>
        /// Tray menu with connect/disconnect, show window and exit; miToggle's caption and enabled
        /// state follow the engine state in UpdateState.
        /// </summary>
        ContextMenuStrip trayMenu;
        ToolStripMenuItem miToggle, miShow, miExit;
        /// <summary>
        /// One-second timer driving UpdateStats so elapsed time and speed tiles keep moving between
        /// engine events.
        /// </summary>
        System.Windows.Forms.Timer tick;
        /// <summary>
        /// icoOn is icoBase with a green dot in one corner; the tray shows it only while connected.
        /// </summary>
        Icon icoBase, icoOn;
        /// <summary>
        /// Set only by ExitApp, so OnFormClosing can tell a real exit from a close that should just
        /// hide to the tray.
        /// </summary>
        bool exiting;
        /// <summary>
        /// Cleared the first time SetVisibleCore handles it, so later Show calls make the window
        /// visible normally.
        /// </summary>
        bool startHidden;     // --tray: gizlin başlat
        /// <summary>
        /// Last state UpdateState acted on; comparing with it makes balloons and LastError
        /// bookkeeping happen once per transition. It starts at the enum's default value.
        /// </summary>
        VpnState lastState;
        /// <summary>
        /// Null until the background probe answers, and stays null if the probe returns nothing;
        /// ApplyTexts shows a red "not found" message for null.
        /// </summary>
        string ovpnVersion;
        /// <summary>
        /// Created on the first Toast call and reused afterwards.
        /// </summary>
        System.Windows.Forms.Timer toastTimer;

        /// <summary>
        /// Guards OnStarted, which can be reached both from OnShown and from the hidden-start path
        /// in SetVisibleCore.
        /// </summary>
        bool started;
        /// <summary>
        /// Set and cleared only on the UI thread, so Toggle reads it without any locking.
        /// </summary>
        bool refreshing;      // a subscription is refetched before connecting
        /// <summary>
        /// Command-line arguments kept until OnStarted, after the window has a handle and the
        /// language is settled, so HandleArgs runs with a working UI.
        /// </summary>
        readonly List<string> pendingArgs = new List<string>();

        /// <summary>
        /// Build order matters: BuildUi creates every control, ApplyTexts fills their captions, and
        /// ReloadList selects a profile; only then are engine events hooked up.
        /// </summary>
        public MainForm(string[] args)
        {
            pendingArgs.AddRange(args);
            // Only an exact "--tray" argument starts hidden; HandleArgs later ignores the same
            // flag.
            startHidden = Array.Exists(args, a => a == "--tray");

            BuildUi();
            ApplyTexts();
            ReloadList();

            // Wrapping in UI() lets these handlers touch controls whichever thread the engine
            // raises them on.
            eng.LogLine += l => UI(() => AppendLog(l));
            eng.Changed += () => UI(UpdateState);
            // First paint of the state area, before any engine event has arrived.
            UpdateState();

            // The version probe runs on a background thread so the window can appear without
            // waiting for it.
            new System.Threading.Thread(() =>
            {
                string v = Engine.OpenVpnVersion();
                // UI() marshals only once the window's handle exists, so a quick answer waits for it.
                while (!IsHandleCreated && !IsDisposed) System.Threading.Thread.Sleep(50);
                // ApplyTexts rebuilds the footer text, which is where the version appears.
                UI(() => { ovpnVersion = v; ApplyTexts(); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs the action right away on the window's thread, otherwise queues it with BeginInvoke;
        /// on a disposed form it is dropped. Before a handle exists, WinForms reports
        /// InvokeRequired as false, which is why the constructor's probe thread waits for the
        /// handle first.
        /// </summary>
        void UI(Action a)
        {
            if (IsDisposed) return;
            // Any exception from queueing or running the action is swallowed, so a late callback
            // during shutdown cannot bring the app down.
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { }
        }

        /// <summary>
        /// Scales a size given in design pixels by Program.S and rounds; with a factor of 1.5,
        /// S(66) gives 99. AutoScaleMode is set to None later, so WinForms does not scale a second
        /// time.
        /// </summary>
        static int S(int v) { return (int)Math.Round(v * Program.S); }

        void BuildUi()
        {
            // Layout is suspended while dozens of controls are added and released once at the end
            // with ResumeLayout(true).
            SuspendLayout();
            Text = "OVPN Client";
            Font = Theme.F(10f);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(900), S(600));
            MinimumSize = new Size(S(780), S(560));
            AllowDrop = true;

            // If the embedded icon cannot be loaded, the catch leaves icoBase null and the form
            // keeps its default icon.
            try
            {
                using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                    icoBase = new Icon(s);
                Icon = icoBase;
            }
            catch { }
            // Built once here; MakeDotIcon hands back the base icon when drawing fails.
            icoOn = MakeDotIcon(icoBase, Theme.Green);

            // header
            header = new GradientPanel { Dock = DockStyle.Top, Height = S(66), Padding = new Padding(S(18), 0, S(14), 0) };
            // Fixed position inside the gradient header; both header labels are transparent so the
            // gradient shows through.
            lblTitle = new Label
            {
                Text = "🛡 OVPN Client",
                Font = Theme.F(16f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(S(18), S(10))
            };
            // No text here; ApplyTexts and Toast supply it.
            lblTag = new Label
            {
                Font = Theme.F(9f),
                ForeColor = Color.FromArgb(220, 235, 255),
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(S(22), S(40))
            };
            // Docked right with AutoSize so the chip row takes only the width it needs; the top
            // padding pushes the chips down into the header's middle.
            var rightHead = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent,
                Padding = new Padding(0, S(17), 0, 0),
                WrapContents = false
            };
            // Chips are small translucent buttons that suit the gradient header.
            btnTm = Chip("TM");
            btnRu = Chip("RU");
            btnSet = Chip("⚙");
            // Extra left margin sets the settings chip apart from the language pair.
            btnSet.Margin = new Padding(S(10), 0, 0, 0);
            btnTm.Click += (s, e) => SetLang("tm");
            btnRu.Click += (s, e) => SetLang("ru");
            btnSet.Click += (s, e) => ShowSettings();
            rightHead.Controls.AddRange(new Control[] { btnTm, btnRu, btnSet });
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblTag);
            header.Controls.Add(rightHead);

            // footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = S(30), BackColor = Theme.Bg, Padding = new Padding(S(16), S(4), S(16), S(4)) };
            // Docked left in the footer; the click handler flips the current visibility of the log
            // panel.
            lnkLog = new LinkLabel
            {
                AutoSize = true,
                Dock = DockStyle.Left,
                LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.Accent2,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Font = Theme.F(9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            lnkLog.LinkClicked += (s, e) => ToggleLog(!logPanel.Visible);
            // Docked right in the footer, opposite the log link.
            lblVer = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Right,
                ForeColor = Theme.Sub,
                Font = Theme.F(8.5f),
                TextAlign = ContentAlignment.MiddleRight
            };
            footer.Controls.Add(lnkLog);
            footer.Controls.Add(lblVer);

            // log panel
            logPanel = new Panel { Dock = DockStyle.Bottom, Height = S(180), Padding = new Padding(S(14), 0, S(14), 0), Visible = false, BackColor = Theme.Bg };
            // Read-only monospaced box on a dark background; WordWrap is off so long log lines
            // scroll instead of wrapping.
            logBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                WordWrap = false,
                Font = new Font("Consolas", 9f),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.FromArgb(203, 213, 225),
                BorderStyle = BorderStyle.None
            };
            // The bar is added after logBox; WinForms docks later-added controls first, so the bar
            // takes the top strip and the text box fills what is left.
            var logBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, S(4), 0, 0) };
            bLogCopy = new FlatBtn("", false);
            bLogClear = new FlatBtn("", false);
            // The clipboard can refuse access, so failures are silently ignored here.
            bLogCopy.Click += (s, e) => { try { if (logBox.TextLength > 0) Clipboard.SetText(logBox.Text); } catch { } };
            bLogClear.Click += (s, e) => logBox.Clear();
            logBar.Controls.Add(bLogCopy);
            logBar.Controls.Add(bLogClear);
            logPanel.Controls.Add(logBox);
            logPanel.Controls.Add(logBar);

            // two big cards
            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(S(14)),
                BackColor = Theme.Bg
            };
            // The profile card gets 46% of the width and the status card 54%.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Each card's 7-pixel inner margin adds up to a 14-pixel gutter between the two cards.
            var left = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(14)), Margin = new Padding(0, 0, S(7), 0) };
            // Three rows: an auto-sized title, a list that takes all the remaining height, and an
            // auto-sized button row.
            var lp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Card };
            lp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lp.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            lp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblProfiles = new Label { AutoSize = true, Font = Theme.F(12f, FontStyle.Bold), ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, S(8)) };

            // Holds the list and the empty-state label on top of each other; ReloadList makes
            // exactly one of them visible.
            var listHolder = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, S(8)) };
            // Owner-drawn with a fixed item height so DrawProfile can lay out a two-line card per
            // profile; IntegralHeight off lets the list fill the holder exactly.
            list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = S(56),
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                BackColor = Theme.Card
            };
            list.DrawItem += DrawProfile;
            // Selection is saved as "last" only while disconnected, so browsing the list during a
            // connection does not change which profile is restored at the next start.
            list.SelectedIndexChanged += (s, e) =>
            {
                var p = Selected();
                if (p != null && eng.State == VpnState.Off) Settings.Set("last", p.Id);
                UpdateState();
            };
            // Double-click only connects; it never disconnects an active session.
            list.DoubleClick += (s, e) => { if (eng.State == VpnState.Off) Toggle(); };
            // A right-click first selects the item under the pointer so the context menu acts on
            // that item; a click on empty space gives -1 and leaves the selection alone.
            list.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    int i = list.IndexFromPoint(e.Location);
                    if (i >= 0) list.SelectedIndex = i;
                }
            };
            // Delete and F2 are keyboard shortcuts for the delete and rename actions.
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete) DeleteSelected();
                if (e.KeyCode == Keys.F2) RenameSelected();
            };

            // Shown instead of the list when there are no profiles; its text explains how to add
            // one.
            lblEmpty = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Sub,
                Font = Theme.F(10.5f),
                BackColor = Theme.Card
            };
            listHolder.Controls.Add(list);
            // Both children are docked Fill; only one is visible at a time.
            listHolder.Controls.Add(lblEmpty);

            // Flows the six buttons and wraps them when the card gets too narrow.
            var actRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, BackColor = Theme.Card, Margin = new Padding(0) };
            bFile = new FlatBtn("", primary: true);
            bSub = new FlatBtn("", primary: true);
            bPaste = new FlatBtn("", primary: false);
            bRefresh = new FlatBtn("", primary: false);
            bRename = new FlatBtn("", primary: false);
            bDelete = new FlatBtn("", primary: false);
            // The delete button gets red text and a pale red background of its own.
            bDelete.ForeColor = Theme.Red;
            bDelete.BackColor = Color.FromArgb(254, 236, 236);
            bDelete.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 218, 218);
            bFile.Click += (s, e) => ImportFileDialog();
            bSub.Click += (s, e) => ImportSubDialog();
            bPaste.Click += (s, e) => PasteImport();
            bRefresh.Click += (s, e) => RefreshSelected();
            bRename.Click += (s, e) => RenameSelected();
            bDelete.Click += (s, e) => DeleteSelected();
            actRow.Controls.AddRange(new Control[] { bFile, bSub, bPaste, bRefresh, bRename, bDelete });

            lp.Controls.Add(lblProfiles, 0, 0);
            lp.Controls.Add(listHolder, 0, 1);
            lp.Controls.Add(actRow, 0, 2);
            left.Controls.Add(lp);

            // The menu is rebuilt on every Opening, so its items reflect the current language,
            // engine state and whether the profile has a subscription URL.
            var cm = new ContextMenuStrip { Font = Theme.F(9.5f) };
            cm.Opening += (s, e) =>
            {
                cm.Items.Clear();
                var p = Selected();
                // With nothing selected the menu does not open at all.
                if (p == null) { e.Cancel = true; return; }
                // The connect entry stays visible but is disabled unless the engine is off.
                cm.Items.Add(Lang.T("⚡ Birik", "⚡ Подключить"), null, (a, b) => { if (eng.State == VpnState.Off) Toggle(); }).Enabled = eng.State == VpnState.Off;
                // Refreshing and copying the link make sense only for profiles imported from a
                // subscription URL.
                if (p.SubUrl != null) cm.Items.Add(Lang.T("🔄 Sub linki täzele", "🔄 Обновить по ссылке"), null, (a, b) => RefreshSelected());
                if (p.SubUrl != null) cm.Items.Add(Lang.T("🔗 Sub linki göçür", "🔗 Копировать ссылку"), null, (a, b) => { try { Clipboard.SetText(p.SubUrl); } catch { } });
                // Passing force=true always shows the credential dialog, even when credentials are
                // already stored.
                cm.Items.Add(Lang.T("🔑 Login / parol", "🔑 Логин / пароль"), null, (a, b) => AskAuth(p, true));
                cm.Items.Add(Lang.T("💾 .ovpn edip sakla", "💾 Сохранить как .ovpn"), null, (a, b) => ExportSelected());
                cm.Items.Add(Lang.T("✏ Adyny üýtget", "✏ Переименовать"), null, (a, b) => RenameSelected());
                cm.Items.Add(new ToolStripSeparator());
                var del = cm.Items.Add(Lang.T("🗑 Poz", "🗑 Удалить"), null, (a, b) => DeleteSelected());
                del.ForeColor = Theme.Red;
            };
            list.ContextMenuStrip = cm;

            // right card
            var right = new Card { Dock = DockStyle.Fill, Padding = new Padding(S(18)), Margin = new Padding(S(7), 0, 0, 0) };
            // Rows 0 and 6 share the spare height at 50% each, which centres the block vertically;
            // row 1 holds the power button, and rows 2–5 size to their content.
            rt = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = Theme.Card };
            rt.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            // Starting height for the button row; FitPower later changes this same style object.
            rt.RowStyles.Add(new RowStyle(SizeType.Absolute, S(170)));
            rt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rt.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // Anchor None centres the button inside its cell.
            power = new PowerButton { Size = new Size(S(160), S(160)), Anchor = AnchorStyles.None, Margin = new Padding(0) };
            power.Click += (s, e) => Toggle();
            lblState = new Label { AutoSize = true, Anchor = AnchorStyles.None, Font = Theme.F(15f, FontStyle.Bold), Margin = new Padding(0, S(2), 0, S(2)) };
            lblProfile = new Label { AutoSize = true, Anchor = AnchorStyles.None, Font = Theme.F(10f), ForeColor = Theme.Sub, Margin = new Padding(0, 0, 0, S(12)) };

            // Two equal columns of tiles; AutoSize lets the grid report its real height to
            // FitPower.
            grid = new TableLayoutPanel { ColumnCount = 2, RowCount = 3, Dock = DockStyle.Fill, AutoSize = true, BackColor = Theme.Card, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tTime = new Tile(); tIp = new Tile(); tDown = new Tile(); tUp = new Tile(); tSpeed = new Tile(); tServer = new Tile();
            grid.Controls.Add(tTime, 0, 0);
            grid.Controls.Add(tIp, 1, 0);
            grid.Controls.Add(tDown, 0, 1);
            grid.Controls.Add(tUp, 1, 1);
            grid.Controls.Add(tSpeed, 0, 2);
            grid.Controls.Add(tServer, 1, 2);

            // MaximumSize with width 420 and height 0 makes the auto-sized hint wrap long error
            // messages instead of widening the card.
            lblHint = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Top,
                ForeColor = Theme.Sub,
                Font = Theme.F(9f),
                MaximumSize = new Size(S(420), 0),
                TextAlign = ContentAlignment.TopCenter,
                Margin = new Padding(0, S(10), 0, 0)
            };

            rt.Controls.Add(power, 0, 1);
            rt.Controls.Add(lblState, 0, 2);
            rt.Controls.Add(lblProfile, 0, 3);
            rt.Controls.Add(grid, 0, 4);
            rt.Controls.Add(lblHint, 0, 5);
            // Empty filler in the last row that takes the lower 50% share.
            rt.Controls.Add(new Panel { BackColor = Theme.Card, Dock = DockStyle.Fill, Margin = new Padding(0) }, 0, 6);
            right.Controls.Add(rt);
            // Every resize of the status card recomputes the power button size.
            rt.Resize += (s, e) => FitPower();

            split.Controls.Add(left, 0, 0);
            split.Controls.Add(right, 1, 0);
            // Controls added later are docked first, so after split come logPanel, footer and
            // header: the header takes the top, the footer the bottom, the log panel sits just
            // above the footer, and split fills the rest.
            Controls.Add(split);
            Controls.Add(logPanel);
            Controls.Add(footer);
            Controls.Add(header);

            // tray
            trayMenu = new ContextMenuStrip { Font = Theme.F(9.5f) };
            // Captions are empty here; UpdateState and ApplyTexts set them.
            miToggle = new ToolStripMenuItem("", null, (s, e) => Toggle());
            miShow = new ToolStripMenuItem("", null, (s, e) => ShowMain());
            miExit = new ToolStripMenuItem("", null, (s, e) => ExitApp());
            trayMenu.Items.AddRange(new ToolStripItem[] { miToggle, miShow, new ToolStripSeparator(), miExit });
            // The tray icon is visible from the start, so it exists even when the window begins
            // hidden.
            tray = new NotifyIcon { Icon = icoBase, Text = "OVPN Client", Visible = true, ContextMenuStrip = trayMenu };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };

            // Runs for the whole lifetime of the window, connected or not.
            tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += (s, e) => UpdateStats();
            tick.Start();

            // Faýl süýrüp gelsede
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text)) e.Effect = DragDropEffects.Copy; };
            // When a drop carries files, the files win and text is ignored; each file goes through
            // ImportFile and reports its own errors.
            DragDrop += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop)) ImportFile(f);
                else if (e.Data.GetDataPresent(DataFormats.Text))
                    ImportText((string)e.Data.GetData(DataFormats.Text));
            };
            // Sizes above are already scaled by S(), so automatic form scaling is switched off.
            AutoScaleMode = AutoScaleMode.None;
            ResumeLayout(true);
        }

        /// <summary>
        /// Header chip: a white background at alpha 60 over the gradient, growing more opaque on
        /// hover (90) and while pressed (120).
        /// </summary>
        static FlatBtn Chip(string t)
        {
            return new FlatBtn(t, primary: false)
            {
                BackColor = Color.FromArgb(60, 255, 255, 255),
                ForeColor = Color.White,
                Margin = new Padding(S(4), 0, 0, 0),
                Font = Theme.F(9.5f, FontStyle.Bold),
                MinimumSize = new Size(S(40), S(30)),
                FlatAppearance = { MouseOverBackColor = Color.FromArgb(90, 255, 255, 255), MouseDownBackColor = Color.FromArgb(120, 255, 255, 255) }
            };
        }

        /// <summary>
        /// Reapplies every language-dependent caption; it runs after a language change, a log
        /// toggle, the settings dialog and the version probe, and ends with a list redraw and
        /// UpdateState, since both also draw translated text.
        /// </summary>
        void ApplyTexts()
        {
            lblTag.Text = Lang.T("OpenVPN klient · sub link we .ovpn", "OpenVPN клиент · ссылки и .ovpn");
            StyleChip(btnTm, !Lang.Ru);
            StyleChip(btnRu, Lang.Ru);
            lblProfiles.Text = Lang.T("📂 Profiller", "📂 Профили");
            lblEmpty.Text = Lang.T("Profil ýok 🙂\n\n📄 .ovpn faýly ýa-da 🔗 sub link goşuň.\nFaýly şu penjirä süýräp hem bolýar.", "Профилей нет 🙂\n\nДобавьте 📄 файл .ovpn или 🔗 ссылку.\nФайл можно перетащить в это окно.");
            bFile.Text = Lang.T("📄 Faýl", "📄 Файл");
            bSub.Text = Lang.T("🔗 Sub link", "🔗 Ссылка");
            bPaste.Text = Lang.T("📋 Goý", "📋 Вставить");
            bRefresh.Text = Lang.T("🔄 Täzele", "🔄 Обновить");
            bRename.Text = Lang.T("✏ At", "✏ Имя");
            bDelete.Text = Lang.T("🗑 Poz", "🗑 Удалить");
            tTime.Title = Lang.T("⏱ Wagt", "⏱ Время");
            tIp.Title = Lang.T("🌐 VPN IP", "🌐 VPN IP");
            tDown.Title = Lang.T("⬇ Alnan", "⬇ Получено");
            tUp.Title = Lang.T("⬆ Iberilen", "⬆ Отправлено");
            tSpeed.Title = Lang.T("📶 Tizlik", "📶 Скорость");
            tServer.Title = Lang.T("🖥 Serwer", "🖥 Сервер");
            bLogCopy.Text = Lang.T("📋 Göçür", "📋 Копировать");
            bLogClear.Text = Lang.T("🧹 Arassala", "🧹 Очистить");
            // The link caption reads the panel's current visibility, which is why ToggleLog calls
            // this after changing it.
            lnkLog.Text = logPanel.Visible ? Lang.T("📜 Logy gizle", "📜 Скрыть лог") : Lang.T("📜 Logy görkez", "📜 Показать лог");
            // A null version means the probe found nothing, and the footer shows that as a
            // warning.
            lblVer.Text = ovpnVersion == null
                ? Lang.T("⚠ OpenVPN tapylmady", "⚠ OpenVPN не найден")
                : "OVPN Client 1.1 · OpenVPN " + ovpnVersion;
            lblVer.ForeColor = ovpnVersion == null ? Theme.Red : Theme.Sub;
            miShow.Text = Lang.T("🪟 Penjiräni aç", "🪟 Открыть окно");
            miExit.Text = Lang.T("❌ Çykmak", "❌ Выход");
            list.Invalidate();
            UpdateState();
        }

        /// <summary>
        /// The selected language chip turns white with accent text; the other keeps the translucent
        /// look.
        /// </summary>
        static void StyleChip(FlatBtn b, bool on)
        {
            b.BackColor = on ? Color.White : Color.FromArgb(60, 255, 255, 255);
            b.ForeColor = on ? Theme.Accent : Color.White;
        }

        // ---------- diller ----------
        void SetLang(string l)
        {
            // The choice is stored before Lang.Apply and ApplyTexts run.
            Settings.Set("lang", l);
            Lang.Apply();
            ApplyTexts();
        }

        // ---------- profiller ----------
        Profile Selected() { return list.SelectedItem as Profile; }

        /// <summary>
        /// The profile to select is chosen in this order: the explicit id, the current selection,
        /// then the saved "last" id; if none is found, the first item is used. After a delete, the
        /// removed profile is still Selected() here, its id no longer matches, and the first
        /// profile gets selected.
        /// </summary>
        void ReloadList(string selectId = null)
        {
            string id = selectId ?? (Selected() != null ? Selected().Id : Settings.Get("last", null));
            // BeginUpdate/EndUpdate keep the list from repainting once per added item.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var p in Store.All) list.Items.Add(p);
            list.EndUpdate();
            // The loop keeps scanning after a match, so with duplicate ids the last match wins.
            int idx = -1;
            for (int i = 0; i < list.Items.Count; i++)
                if (((Profile)list.Items[i]).Id == id) idx = i;
            if (idx < 0 && list.Items.Count > 0) idx = 0;
            // Setting the index raises SelectedIndexChanged, which stores "last" while
            // disconnected and calls UpdateState.
            if (idx >= 0) list.SelectedIndex = idx;
            // The empty-state label replaces the list as soon as the store has no profiles.
            bool empty = list.Items.Count == 0;
            lblEmpty.Visible = empty;
            list.Visible = !empty;
            UpdateState();
        }

        /// <summary>
        /// Draws each profile as a rounded card: a status dot, the name in bold, and a second line
        /// with host, port, protocol and subscription or login markers, or the last error instead.
        /// </summary>
        void DrawProfile(object sender, DrawItemEventArgs e)
        {
            // The owner-draw event can arrive with index -1, for example on an empty list.
            if (e.Index < 0) return;
            var p = (Profile)list.Items[e.Index];
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // Active compares object references, so it marks only the exact Profile instance the
            // engine holds.
            bool active = eng.Current == p && eng.State != VpnState.Off;
            using (var bg = new SolidBrush(Theme.Card)) g.FillRectangle(bg, e.Bounds);
            // The card is inset from the item bounds by a scaled 3 pixels top and bottom, which
            // leaves a gap between neighbouring cards.
            var card = new RectangleF(e.Bounds.X + 1, e.Bounds.Y + S(3), e.Bounds.Width - 3, e.Bounds.Height - S(6));
            using (var path = Theme.Round(card, S(10)))
            {
                using (var bg = new SolidBrush(selected ? Theme.AccentSoft : Color.FromArgb(248, 250, 252)))
                    g.FillPath(bg, path);
                if (selected) using (var pen = new Pen(Color.FromArgb(147, 197, 253))) g.DrawPath(pen, path);
            }
            // Dot colour: green when this profile is connected, amber while it is in any other
            // non-off state, red when it is idle with a stored error, grey otherwise.
            Color dot = active ? (eng.State == VpnState.Connected ? Theme.Green : Theme.Amber)
                       : (p.LastError != null ? Theme.Red : Theme.Gray);
            float d = S(10);
            using (var b = new SolidBrush(dot)) g.FillEllipse(b, card.X + S(12), card.Y + (card.Height - d) / 2, d, d);
            OvpnInfo inf = p.Info;
            float tx = card.X + S(32);
            var r1 = new Rectangle((int)tx, (int)card.Y + S(6), (int)(card.Right - tx - S(8)), S(22));
            // NoPrefix makes an ampersand in a profile name print as itself instead of becoming a
            // mnemonic underline.
            TextRenderer.DrawText(g, p.Name, Theme.F(10.5f, FontStyle.Bold), r1, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // Example: host vpn1, port 1194 and proto udp give "vpn1:1194 · udp", with the
            // subscription date and a key marker appended when they apply.
            string sub = inf.Host + ":" + inf.Port + " · " + inf.Proto;
            if (p.SubUrl != null) sub += "  🔗 " + Lang.T("sub", "подписка") + " · " + Util.Date(p.UpdatedAt);
            if (inf.NeedsAuth) sub += "  🔑";
            Color subColor = Theme.Sub;
            // For an idle profile, a stored error replaces the whole second line and turns it red.
            if (p.LastError != null && !active) { sub = "⚠ " + p.LastError; subColor = Theme.Red; }
            var r2 = new Rectangle((int)tx, (int)card.Y + S(28), (int)(card.Right - tx - S(8)), S(20));
            TextRenderer.DrawText(g, sub, Theme.F(8.75f), r2, subColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        // ---------- profil goşmak ----------
        void ImportFileDialog()
        {
            // Several files can be picked at once; each goes through ImportFile separately, so one
            // bad file does not stop the rest.
            using (var d = new OpenFileDialog())
            {
                d.Title = Lang.T("OpenVPN konfigurasiýasyny saýlaň", "Выберите конфигурацию OpenVPN");
                d.Filter = "OpenVPN (*.ovpn;*.conf)|*.ovpn;*.conf|" + Lang.T("Ähli faýllar", "Все файлы") + " (*.*)|*.*";
                d.Multiselect = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                foreach (string f in d.FileNames) ImportFile(f);
            }
        }

        /// <summary>
        /// Reads a config file from disk, normalises it through Sub.Normalize and stores it under
        /// the file name without its extension, so "office.ovpn" becomes "office". Any failure,
        /// from reading, normalising or storing, ends in one error dialog that names the file.
        /// </summary>
        public void ImportFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Files over 2,000,000 bytes are refused by throwing, so the catch below shows the
                // message.
                if (fi.Length > 2000000) throw new Exception(Lang.T("Faýl gaty uly.", "Файл слишком большой."));
                string cfg = Sub.Normalize(File.ReadAllText(path));
                // A null subscription URL marks the profile as file-based, and RefreshSelected
                // will later refuse to refresh it.
                Profile p = Store.Add(Path.GetFileNameWithoutExtension(path), cfg, null);
                ReloadList(p.Id);
                Toast(Lang.T("✅ Profil goşuldy: ", "✅ Профиль добавлен: ") + p.Name);
            }
            catch (Exception ex)
            {
                Dlg.Info(this, "⚠ " + Path.GetFileName(path) + "\n\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// The link field is prefilled from the preset, or else from a URL found on the clipboard;
        /// the dialog's answer is an array holding the link and the optional name.
        /// </summary>
        void ImportSubDialog(string preset = null, string presetName = null)
        {
            var r = Dlg.Ask(this, Lang.T("🔗 Sub link goş", "🔗 Добавить ссылку"),
                Lang.T("Paneliňizden alnan sub linki goýuň (https://…). Profil şol linkden awtomatik täzelener.",
                       "Вставьте ссылку подписки из панели (https://…). Профиль будет обновляться по ней."),
                new[] { Lang.T("Link", "Ссылка"), Lang.T("Ady (hökman däl)", "Название (необязательно)") },
                new[] { preset ?? ClipboardUrl(), presetName ?? "" },
                null, Lang.T("📥 Import et", "📥 Импорт"), null, null);
            // Cancelling, or leaving the link empty, does nothing.
            if (r == null || r[0].Length == 0) return;
            // An empty name is passed as null, so ImportSub falls back to the name returned by the
            // fetch.
            ImportSub(r[0], r[1].Length > 0 ? r[1] : null);
        }

        static string ClipboardUrl()
        {
            try
            {
                string t = Clipboard.GetText().Trim();
                if (t.StartsWith("http://") || t.StartsWith("https://")) return t;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Fetches a subscription on a worker thread, then adds and selects the new profile on the
        /// UI thread. When a done callback is given, errors go to the log instead of a dialog and
        /// the callback gets false; on success it gets true.
        /// </summary>
        public void ImportSub(string url, string name, Action<bool> done = null)
        {
            Toast(Lang.T("⏳ Ýüklenýär…", "⏳ Загрузка…"));
            UseWaitCursor = true;
            // The network fetch stays off the UI thread; only the store and list updates are
            // marshalled back through UI().
            new System.Threading.Thread(() =>
            {
                try
                {
                    var res = Sub.Fetch(url);
                    UI(() =>
                    {
                        // The wait cursor is turned off on both the success and the failure path.
                        UseWaitCursor = false;
                        Profile p = Store.Add(name ?? res.Name, res.Config, url);
                        ReloadList(p.Id);
                        Toast(Lang.T("✅ Sub link goşuldy: ", "✅ Подписка добавлена: ") + p.Name);
                        if (done != null) done(true);
                    });
                }
                catch (Exception ex)
                {
                    UI(() =>
                    {
                        UseWaitCursor = false;
                        // An empty toast restores the tagline at once, replacing the "loading"
                        // message.
                        Toast("");
                        if (done != null) { AppendLog("✖ sub: " + ex.Message); done(false); return; }
                        Dlg.Info(this, "⚠ " + ex.Message, true);
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// An empty or whitespace-only clipboard gets a hint dialog instead of an import attempt.
        /// </summary>
        void PasteImport()
        {
            string t = "";
            try { t = Clipboard.GetText(); } catch { }
            if (string.IsNullOrWhiteSpace(t))
            {
                Dlg.Info(this, Lang.T("📋 Bufer boş. Ilki sub linki ýa-da .ovpn tekstini göçüriň.",
                                      "📋 Буфер пуст. Сначала скопируйте ссылку или текст .ovpn."), false);
                return;
            }
            ImportText(t);
        }

        /// <summary>
        /// Sorts pasted or dropped text in this order: an application link is imported straight
        /// away, a plain http(s) URL opens the subscription dialog, and anything else is treated as
        /// config text that needs a name.
        /// </summary>
        void ImportText(string t)
        {
            t = t.Trim();
            string name, url;
            // ParseAppLink supplies both the URL and the optional name for a direct import without
            // any dialog.
            if (Sub.ParseAppLink(t, out url, out name))
            {
                ImportSub(url, name);
                return;
            }
            if (t.StartsWith("http://") || t.StartsWith("https://"))
            {
                // Only the first line is used, trimmed, so a multi-line paste with a URL at the
                // top prefills just that URL.
                ImportSubDialog(t.Split(new[] { '\n' })[0].Trim());
                return;
            }
            try
            {
                // Normalize can throw for text it rejects; the catch turns that into an error
                // dialog.
                string cfg = Sub.Normalize(t);
                var nm = Dlg.Ask(this, Lang.T("📋 Profil goş", "📋 Добавить профиль"), null,
                                 new[] { Lang.T("Ady", "Название") }, new[] { Sub.DefaultName(cfg, "VPN") },
                                 null, null, null, null);
                if (nm == null) return;
                Profile p = Store.Add(nm[0], cfg, null);
                ReloadList(p.Id);
                Toast(Lang.T("✅ Profil goşuldy: ", "✅ Профиль добавлен: ") + p.Name);
            }
            catch (Exception ex)
            {
                Dlg.Info(this, "⚠ " + ex.Message, true);
            }
        }

        /// <summary>
        /// Refetches the selected subscription profile on a worker thread and then reloads the list
        /// on the UI thread, so a new error dot or error line shows up either way.
        /// </summary>
        void RefreshSelected()
        {
            var p = Selected();
            if (p == null) return;
            // Profiles imported from a file have no URL to fetch from, so the user is told to
            // import a new file instead.
            if (p.SubUrl == null)
            {
                Dlg.Info(this, Lang.T("Bu profil faýldan goşuldy — täzelemek üçin sub link ýok.\nTäze faýly import ediň.",
                                      "Этот профиль добавлен из файла — ссылки для обновления нет.\nИмпортируйте новый файл."), false);
                return;
            }
            Toast(Lang.T("⏳ Täzelenýär…", "⏳ Обновление…"));
            new System.Threading.Thread(() =>
            {
                string err = RefreshProfile(p);
                UI(() =>
                {
                    ReloadList(p.Id);
                    if (err == null) Toast(Lang.T("✅ Täzelendi: ", "✅ Обновлено: ") + p.Name);
                    else { Toast(""); Dlg.Info(this, "⚠ " + err, true); }
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Fetches the subscription and, on success, replaces Config, stamps UpdatedAt, clears
        /// LastError and saves. On failure, Config stays as it was, the message goes into LastError
        /// and is saved, and the same message is returned; null means success. It runs on worker
        /// threads from both RefreshSelected and Toggle.
        /// </summary>
        static string RefreshProfile(Profile p)
        {
            try
            {
                var res = Sub.Fetch(p.SubUrl);
                p.Config = res.Config;
                p.UpdatedAt = Util.Now();
                p.LastError = null;
                Store.Save();
                return null;
            }
            catch (Exception ex)
            {
                p.LastError = ex.Message;
                Store.Save();
                return ex.Message;
            }
        }

        /// <summary>
        /// Renames the selected profile; cancelling or entering an empty name leaves it unchanged.
        /// </summary>
        void RenameSelected()
        {
            var p = Selected();
            if (p == null) return;
            var r = Dlg.Ask(this, Lang.T("✏ Adyny üýtget", "✏ Переименовать"), null,
                            new[] { Lang.T("Ady", "Название") }, new[] { p.Name }, null, null, null, null);
            if (r == null || r[0].Length == 0) return;
            p.Name = r[0];
            Store.Save();
            ReloadList(p.Id);
        }

        void DeleteSelected()
        {
            var p = Selected();
            if (p == null) return;
            // The profile the engine is using cannot be deleted until the engine is off, which
            // matches the bDelete.Enabled rule in UpdateState.
            if (eng.Current == p && eng.State != VpnState.Off)
            {
                Dlg.Info(this, Lang.T("Ilki birikmäni kesiň.", "Сначала отключитесь."), false);
                return;
            }
            if (!Dlg.Confirm(this, Lang.T("🗑 «" + p.Name + "» profilini pozmalymy?", "🗑 Удалить профиль «" + p.Name + "»?"))) return;
            Store.Remove(p);
            // Called without an id, so the selection falls back to the first remaining profile.
            ReloadList();
        }

        /// <summary>
        /// The suggested file name replaces each run of invalid file-name characters with "_"; for
        /// example "Home:1" gives "Home_1.ovpn".
        /// </summary>
        void ExportSelected()
        {
            var p = Selected();
            if (p == null) return;
            using (var d = new SaveFileDialog())
            {
                d.FileName = string.Join("_", p.Name.Split(Path.GetInvalidFileNameChars())) + ".ovpn";
                d.Filter = "OpenVPN (*.ovpn)|*.ovpn";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Line feeds are written as CRLF in the saved file.
                try { File.WriteAllText(d.FileName, p.Config.Replace("\n", "\r\n")); }
                catch (Exception ex) { Dlg.Info(this, ex.Message, true); }
            }
        }

        // ---------- login/parol ----------
        static readonly Dictionary<string, string[]> sessionAuth = new Dictionary<string, string[]>();

        /// <summary>
        /// Makes sure credentials exist for a profile and reports false only when the dialog is
        /// cancelled. Remembered credentials are stored on the profile; unremembered ones live in
        /// the static sessionAuth map, keyed by profile Id, for the rest of the process. With
        /// force=false the dialog is skipped when either source already holds a pair.
        /// </summary>
        bool AskAuth(Profile p, bool force)
        {
            if (!force && ((p.User != null && p.Pass != null) || sessionAuth.ContainsKey(p.Id))) return true;
            // The prefill prefers the session pair over the stored one.
            string u = sessionAuth.ContainsKey(p.Id) ? sessionAuth[p.Id][0] : p.User;
            string pw = sessionAuth.ContainsKey(p.Id) ? sessionAuth[p.Id][1] : p.Pass;
            // The bool array marks the second field as hidden input, and the "remember" checkbox
            // starts checked; the answer holds the two fields and then the checkbox state.
            var r = Dlg.Ask(this, Lang.T("🔑 Login we parol", "🔑 Логин и пароль"),
                Lang.T("Bu serwer login we parol soraýar.", "Этот сервер требует логин и пароль."),
                new[] { Lang.T("Login", "Логин"), Lang.T("Parol", "Пароль") },
                new[] { u, pw },
                new[] { false, true }, null,
                Lang.T("Ýatda sakla", "Запомнить"), new[] { true });
            if (r == null) return false;
            // Checkbox value "1": keep the credentials on the profile and drop any session copy.
            // Otherwise clear the stored pair, so unchecking also erases a password saved earlier,
            // and keep them in memory only.
            if (r[2] == "1")
            {
                p.User = r[0]; p.Pass = r[1];
                sessionAuth.Remove(p.Id);
            }
            else
            {
                p.User = null; p.Pass = null;
                sessionAuth[p.Id] = new[] { r[0], r[1] };
            }
            Store.Save();
            return true;
        }

        /// <summary>
        /// Session credentials take priority over the ones stored on the profile.
        /// </summary>
        void StartEngine(Profile p)
        {
            string[] sa;
            if (sessionAuth.TryGetValue(p.Id, out sa)) eng.Start(p, sa[0], sa[1]);
            else eng.Start(p, p.User, p.Pass);
        }

        // ---------- birik / kes ----------
        void Toggle()
        {
            // Every state other than Off leads to Stop, so the same button also cancels a
            // connection attempt that is still in progress.
            if (eng.State != VpnState.Off) { eng.Stop(); return; }
            // A press while the profile is refetched before connecting is ignored.
            if (refreshing) return;
            var p = Selected();
            if (p == null)
            {
                // With no profiles at all, the connect button opens the subscription dialog; with
                // profiles but no selection, it does nothing.
                if (Store.All.Count == 0) ImportSubDialog();
                return;
            }
            // Credentials are asked for only when the profile's config needs them, and cancelling
            // the dialog aborts the connect.
            if (p.Info.NeedsAuth && !AskAuth(p, false)) return;
            Settings.Set("last", p.Id);
            p.LastUsed = Util.Now();
            // Subscription profiles are refetched before connecting unless "refresh_on_connect" is
            // turned off; the engine then starts whether or not the fetch succeeded, using the old
            // config if it failed.
            if (p.SubUrl != null && Settings.GetBool("refresh_on_connect", true))
            {
                // Current is assigned before the engine starts, while the state is still Off.
                eng.Current = p;
                // Written straight to the label; the next UpdateState replaces it.
                lblState.Text = Lang.T("🔄 Täzelenýär…", "🔄 Обновление…");
                refreshing = true;
                new System.Threading.Thread(() =>
                {
                    RefreshProfile(p);
                    // The flag is cleared before the start so the next press acts normally, and
                    // the list redraw shows any error the refresh recorded.
                    UI(() => { refreshing = false; list.Invalidate(); StartEngine(p); });
                }) { IsBackground = true }.Start();
                return;
            }
            StartEngine(p);
        }

        // ---------- durum ----------
        void UpdateState()
        {
            // Returns early until BuildUi has created the state controls.
            if (lblState == null) return;
            VpnState st = eng.State;
            // While disconnected, the display follows the selection; otherwise it follows the
            // profile the engine is using.
            Profile shown = st == VpnState.Off ? Selected() : eng.Current;
            Color col;
            string label;
            bool busy = false;
            switch (st)
            {
                case VpnState.Connected: col = Theme.Green; label = Lang.T("● Birikdi", "● Подключено"); break;
                case VpnState.Connecting:
                    col = Theme.Amber; busy = true;
                    label = Lang.T("● Birikýär… ", "● Подключение… ") + StepName(eng.Detail);
                    break;
                case VpnState.Reconnecting: col = Theme.Amber; busy = true; label = Lang.T("● Gaýtadan birikýär…", "● Переподключение…"); break;
                case VpnState.Stopping: col = Theme.Gray; busy = true; label = Lang.T("● Kesilýär…", "● Отключение…"); break;
                default: col = Theme.Gray; label = Lang.T("● Birikmedik", "● Не подключено"); break;
            }
            // When off, the button takes the accent colour; "busy" is set for Connecting,
            // Reconnecting and Stopping.
            power.SetLook(st == VpnState.Off ? Theme.Accent : col, busy);
            lblState.Text = label;
            lblState.ForeColor = st == VpnState.Off ? Theme.Text : col;
            lblProfile.Text = shown == null ? Lang.T("Profil saýlanmadyk", "Профиль не выбран") : "🌍 " + shown.Name;
            // An engine error takes priority over the normal instruction while disconnected.
            if (st == VpnState.Off && eng.LastError != null)
                lblHint.Text = "⚠ " + eng.LastError;
            else if (st == VpnState.Off)
                lblHint.Text = shown == null ? Lang.T("Başlamak üçin çepden profil goşuň 👈", "Чтобы начать, добавьте профиль слева 👈")
                                             : Lang.T("Birikmek üçin uly düwmä basyň ⚡", "Нажмите большую кнопку для подключения ⚡");
            else if (st == VpnState.Connected) lblHint.Text = Lang.T("🔒 Trafigiňiz goralýar", "🔒 Ваш трафик защищён");
            else lblHint.Text = Lang.T("Kesmek üçin düwmä basyň", "Нажмите кнопку, чтобы отменить");
            // The hint is red only while it is showing an error.
            lblHint.ForeColor = st == VpnState.Off && eng.LastError != null ? Theme.Red : Theme.Sub;

            miToggle.Text = st == VpnState.Off ? Lang.T("⚡ Birik", "⚡ Подключить") : Lang.T("⛔ Kes", "⛔ Отключить");
            // The tray toggle is disabled while stopping, and while off with no profile to
            // connect.
            miToggle.Enabled = st != VpnState.Stopping && (st != VpnState.Off || shown != null);

            tray.Icon = st == VpnState.Connected ? icoOn : icoBase;
            string tip = "OVPN Client — " + label.TrimStart('●', ' ');
            // NotifyIcon rejects tooltip text longer than 63 characters, so the text is cut to
            // fit.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            // Everything in this block runs once per state change, not on every call.
            if (st != lastState)
            {
                if (st == VpnState.Connected)
                {
                    tray.ShowBalloonTip(2500, "OVPN Client", Lang.T("✅ Birikdi: ", "✅ Подключено: ") + (shown != null ? shown.Name : ""), ToolTipIcon.Info);
                    // A successful connection clears the profile's old error and saves.
                    if (shown != null) { shown.LastError = null; Store.Save(); }
                }
                else if (st == VpnState.Off && lastState != VpnState.Off)
                {
                    // A drop to Off with an engine error copies that error onto the profile so
                    // DrawProfile can show it; the balloon appears only while the window is
                    // hidden.
                    if (eng.LastError != null && eng.Current != null)
                    {
                        eng.Current.LastError = eng.LastError;
                        Store.Save();
                        if (!Visible) tray.ShowBalloonTip(3000, "OVPN Client", "⚠ " + eng.LastError, ToolTipIcon.Warning);
                    }
                    else if (lastState == VpnState.Connected || lastState == VpnState.Stopping)
                    {
                        if (!Visible) tray.ShowBalloonTip(2000, "OVPN Client", Lang.T("⛔ Birikme kesildi", "⛔ Отключено"), ToolTipIcon.Info);
                    }
                }
                lastState = st;
            }
            // Delete is disabled only while the selected profile is the one the engine is using.
            bDelete.Enabled = st == VpnState.Off || eng.Current != Selected();
            list.Invalidate();
            // The tiles update at once instead of waiting for the next timer tick.
            UpdateStats();
        }

        /// <summary>
        /// Turns the engine's Detail code into a short translated label after "Connecting…";
        /// unknown codes and null give an empty string.
        /// </summary>
        static string StepName(string d)
        {
            switch (d)
            {
                case "WAIT": return Lang.T("(serwere garaşylýar)", "(ожидание сервера)");
                case "AUTH": return Lang.T("(barlag)", "(авторизация)");
                case "GET_CONFIG": return Lang.T("(sazlamalar)", "(настройки)");
                case "ASSIGN_IP": return Lang.T("(IP)", "(IP)");
                case "ADD_ROUTES": return Lang.T("(ugurlar)", "(маршруты)");
                case "TCP_CONNECT": return "(TCP)";
                case "RESOLVE": return "(DNS)";
                case "ADAPTER": return Lang.T("(adapter)", "(адаптер)");
            }
            return "";
        }

        /// <summary>
        /// Fills the tiles from the engine. Time, IP and speed show only while connected; byte
        /// totals also show in other states and stay visible after a disconnect while they are
        /// non-zero.
        /// </summary>
        void UpdateStats()
        {
            if (tTime == null) return;
            VpnState st = eng.State;
            bool on = st == VpnState.Connected;
            // Elapsed time is measured from the engine's ConnectedAt to now on each tick.
            tTime.Value = on ? Util.Dur(DateTime.Now - eng.ConnectedAt) : "—";
            tIp.Value = on && eng.LocalIp != null ? eng.LocalIp : "—";
            tDown.Value = st != VpnState.Off || eng.BytesIn > 0 ? Util.Bytes(eng.BytesIn) : "—";
            tUp.Value = st != VpnState.Off || eng.BytesOut > 0 ? Util.Bytes(eng.BytesOut) : "—";
            tSpeed.Value = on ? "⬇ " + Util.Bytes((long)eng.SpeedIn) + "/s  ⬆ " + Util.Bytes((long)eng.SpeedOut) + "/s" : "—";
            var p = st != VpnState.Off ? eng.Current : Selected();
            // The server tile prefers the remote address the engine reports while connected, and
            // otherwise the host from the profile's config, followed by the protocol.
            tServer.Value = p == null ? "—" : (on && eng.RemoteIp != null ? eng.RemoteIp : p.Info.Host) + " · " + p.Info.Proto;
        }

        // ---------- log panel ----------
        void ToggleLog(bool show)
        {
            // Asking for the current visibility does nothing.
            if (logPanel.Visible == show) return;
            // In the normal window state the window grows or shrinks by the panel height so the
            // main area keeps its size. Example: work area 1040 high at top 0, window 900, panel
            // 180 gives min(1080, 1040) = 1040, and the window moves up to top 0. Maximised and
            // minimised windows keep their size.
            int add = logPanel.Height;
            if (WindowState == FormWindowState.Normal)
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                if (show)
                {
                    Height = Math.Min(Height + add, wa.Height);
                    if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
                }
                else Height = Math.Max(MinimumSize.Height, Height - add);
            }
            logPanel.Visible = show;
            // ApplyTexts runs after the visibility change so the link caption matches it.
            ApplyTexts();
            // On opening, the log scrolls to its newest line.
            if (show) { logBox.SelectionStart = logBox.TextLength; logBox.ScrollToCaret(); }
        }

        /// <summary>
        /// Sizes the power button from the height left over in the status card, between scaled 64
        /// and 160 pixels. Example at scale 1: client height 400 with 300 used elsewhere gives 100;
        /// height 600 gives 300, clamped to 160.
        /// </summary>
        void FitPower()
        {
            if (rt == null || grid == null) return;
            // The sum covers the other rows' preferred heights plus a scaled 44 pixels for margins
            // and padding.
            int other = lblState.PreferredHeight + lblProfile.PreferredHeight + grid.PreferredSize.Height + lblHint.PreferredHeight + S(44);
            int size = Math.Max(S(64), Math.Min(S(160), rt.ClientSize.Height - other));
            // Changes of a pixel or less are ignored, so repeated resizes do not keep rewriting
            // the row style.
            if (Math.Abs(rt.RowStyles[1].Height - size) > 1)
            {
                rt.RowStyles[1].Height = size;
                power.Size = new Size(size, size);
            }
        }

        /// <summary>
        /// Appends one line with CRLF. Once the box holds more than 400,000 characters, the first
        /// 200,000 are dropped, which may cut the oldest remaining line in half.
        /// </summary>
        void AppendLog(string l)
        {
            if (logBox.TextLength > 400000) logBox.Text = logBox.Text.Substring(200000);
            logBox.AppendText(l + "\r\n");
        }

        /// <summary>
        /// Shows a message in the header tag line for five seconds, then restores the tagline. An
        /// empty message restores it at once, and each new message restarts the full five seconds.
        /// </summary>
        void Toast(string t)
        {
            lblTag.Text = string.IsNullOrEmpty(t) ? Lang.T("OpenVPN klient · sub link we .ovpn", "OpenVPN клиент · ссылки и .ovpn") : t;
            if (toastTimer == null)
            {
                toastTimer = new System.Windows.Forms.Timer { Interval = 5000 };
                // The tick stops the timer first, then restores the tagline through the
                // empty-message path.
                toastTimer.Tick += (s, e) => { toastTimer.Stop(); Toast(""); };
            }
            toastTimer.Stop();
            // The timer is restarted only for real messages.
            if (!string.IsNullOrEmpty(t)) toastTimer.Start();
        }

        void ShowSettings()
        {
            using (var f = new SettingsForm(ovpnVersion))
            {
                f.ShowDialog(this);
                // Language and captions are reapplied however the dialog was closed.
                Lang.Apply();
                ApplyTexts();
            }
        }

        void ShowMain()
        {
            Show();
            // A window that was minimised before being hidden is restored, so it does not come
            // back as a taskbar button only.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Setting the flag first makes OnFormClosing close the window for real instead of hiding
        /// it in the tray.
        /// </summary>
        void ExitApp()
        {
            exiting = true;
            Close();
        }

        /// <summary>
        /// On a hidden start, the first request to show is turned into a hide after a handle has
        /// been forced, so BeginInvoke and UI() work without a visible window. OnShown never fires
        /// in that case, so OnStarted is queued from here instead.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (startHidden && !IsHandleCreated)
            {
                // traýda başlananda penjire açylmaýar
                CreateHandle();
                value = false;
                startHidden = false;
                // Queued rather than called, so OnStarted runs only after the current show request
                // has finished.
                BeginInvoke(new Action(OnStarted));
            }
            base.SetVisibleCore(value);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            OnStarted();
        }

        /// <summary>
        /// Work that runs once after startup: the language prompt, optional auto-connect, then the
        /// saved command-line arguments.
        /// </summary>
        void OnStarted()
        {
            if (started) return;
            started = true;

            // An explicit --lang argument skips the prompt, because HandleArgs will set the
            // language a moment later.
            if (!Settings.Has("lang") && !pendingArgs.Exists(a => a == "--lang"))
                AskLanguage();

            // Auto-connect needs the setting, an engine that is off and a selected profile; any
            // argument starting with "--", --tray included, suppresses it.
            if (Settings.GetBool("autoconnect", false) && eng.State == VpnState.Off && Selected() != null
                && !pendingArgs.Exists(a => a.StartsWith("--")))
                Toggle();

            // The list is copied and cleared before handling, so a later call cannot process the
            // same arguments twice.
            string[] args = pendingArgs.ToArray();
            pendingArgs.Clear();
            HandleArgs(args);
        }

        /// <summary>
        /// Modal language chooser shown on first run. If it is closed without a choice, the current
        /// Lang.Ru value is saved as the language, so the prompt does not appear again.
        /// </summary>
        void AskLanguage()
        {
            using (var f = new Form
            {
                Text = "OVPN Client",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                BackColor = Theme.Card,
                ClientSize = new Size(S(380), S(190)),
                Font = Theme.F(10f)
            })
            {
                // The prompt is written in both languages because no language has been chosen yet.
                var lb = new Label { Text = "🌍 Dili saýlaň\nВыберите язык", Font = Theme.F(13f, FontStyle.Bold),
                                     TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = S(80) };
                var b1 = new FlatBtn("Türkmençe", true) { AutoSize = false, Size = new Size(S(150), S(48)), Location = new Point(S(30), S(105)), Font = Theme.F(11.5f, FontStyle.Bold) };
                var b2 = new FlatBtn("Русский", true) { AutoSize = false, Size = new Size(S(150), S(48)), Location = new Point(S(200), S(105)), Font = Theme.F(11.5f, FontStyle.Bold) };
                // Each button saves its language and closes the dialog; applying it happens after
                // ShowDialog returns.
                b1.Click += (s, e) => { Settings.Set("lang", "tm"); f.Close(); };
                b2.Click += (s, e) => { Settings.Set("lang", "ru"); f.Close(); };
                f.Controls.AddRange(new Control[] { b1, b2, lb });
                f.ShowDialog(this);
            }
            if (!Settings.Has("lang")) Settings.Set("lang", Lang.Ru ? "ru" : "tm");
            Lang.Apply();
            ApplyTexts();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimising hides the window into the tray unless "tray_min" is off; the null check
            // covers resizes that happen in BuildUi before the tray icon exists.
            if (WindowState == FormWindowState.Minimized && Settings.GetBool("tray_min", true) && tray != null)
                Hide();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-initiated close is turned into hiding, and only when "tray_close" is on;
            // ExitApp and other close reasons, such as system shutdown, go through normally.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && Settings.GetBool("tray_close", true))
            {
                e.Cancel = true;
                Hide();
                // The explanatory balloon appears only the first time, because the flag is saved
                // right after.
                if (!Settings.GetBool("tray_hint_shown", false))
                {
                    Settings.Set("tray_hint_shown", true);
                    tray.ShowBalloonTip(3000, "OVPN Client",
                        Lang.T("Programma traýda işleýär 🛡 Çykmak üçin traý ikonasyna sag basyň.",
                               "Приложение работает в трее 🛡 Для выхода нажмите правой кнопкой на значок."), ToolTipIcon.Info);
                }
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The engine is stopped and waited on, with 6000 as the limit, before the tray icon
            // goes away.
            eng.StopAndWait(6000);
            // Hiding the icon before disposing it removes it from the notification area right
            // away.
            tray.Visible = false;
            tray.Dispose();
            base.OnFormClosed(e);
        }

        // ---------- buýruk setiri (test/avtomatik ulanmak üçin) ----------
        public void HandleArgs(string[] args)
        {
            // Options that drive the scripted run collect into a plan; others, such as --show,
            // --lang and --show-log, act immediately.
            var t = new TestPlan();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Options that need a value are skipped when none follows and consume it
                // otherwise; for example "--lang ru --connect" calls SetLang("ru"), jumps past
                // "ru", then sets Connect.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    // --tray was already handled in the constructor.
                    case "--tray": break;
                    case "--show": ShowMain(); break;
                    case "--lang": if (next == null) break; SetLang(next); i++; break;
                    case "--import-file": if (next == null) break; t.Files.Add(next); i++; break;
                    case "--import-sub": if (next == null) break; t.Sub = next; i++; break;
                    case "--connect": t.Connect = true; break;
                    case "--shot": if (next == null) break; t.Shot = next; i++; break;
                    case "--shot-settings": if (next == null) break; t.ShotSettings = next; i++; break;
                    case "--test-out": if (next == null) break; t.Out = next; i++; break;
                    case "--show-log": ToggleLog(true); break;
                    // A value that does not parse leaves ExitAfter at 0, which means no automatic
                    // exit.
                    case "--exit-after": if (next == null) break; int.TryParse(next, out t.ExitAfter); i++; break;
                    // Any other argument is tried as an application link, then as the path of an
                    // existing file; anything else is ignored.
                    default:
                        string un, nm;
                        if (Sub.ParseAppLink(a, out un, out nm))
                        {
                            ShowMain();
                            ImportSub(un, nm);
                        }
                        else if (File.Exists(a))
                        {
                            ShowMain();
                            ImportFile(a);
                        }
                        break;
                }
            }
            // The scripted run starts only when at least one plan field is set.
            if (t.Active) RunTest(t);
        }

        /// <summary>
        /// Collects the scripted-run options that HandleArgs parsed from the command line.
        /// </summary>
        class TestPlan
        {
            public List<string> Files = new List<string>();
            public string Sub, Shot, ShotSettings, Out;
            public bool Connect;
            public int ExitAfter;
            /// <summary>
            /// True when any plan field is set; a plan holding only a zero or negative ExitAfter
            /// counts as empty.
            /// </summary>
            public bool Active { get { return Files.Count > 0 || Sub != null || Shot != null || ShotSettings != null || Connect || Out != null || ExitAfter > 0; } }
        }

        /// <summary>
        /// Runs the plan step by step on a background thread: file imports, subscription import,
        /// connecting with a 90-second wait, screenshots, disconnecting with a 20-second wait, then
        /// an optional delayed exit. UI work goes through UI(), and the fixed sleeps give that
        /// queued work time to finish.
        /// </summary>
        void RunTest(TestPlan t)
        {
            // Each result line is timestamped, and the whole list is rewritten to the output file
            // every time, so results so far survive if the process ends early.
            var log = new List<string>();
            Action<string> W = s =>
            {
                log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + s);
                if (t.Out != null) try { File.WriteAllLines(t.Out, log); } catch { }
            };
            new System.Threading.Thread(() =>
            {
                try
                {
                    // Imports are only queued, which is why a fixed 500 ms pause comes before
                    // counting the profiles.
                    foreach (var f in t.Files) UI(() => ImportFile(f));
                    if (t.Files.Count > 0) { System.Threading.Thread.Sleep(500); W("import-file: " + Store.All.Count + " profiles"); }

                    if (t.Sub != null)
                    {
                        bool ok = false;
                        var ev = new System.Threading.ManualResetEvent(false);
                        // The done callback records the result and signals the event; after a
                        // 30-second timeout, ok is still false and the step reports FAIL.
                        UI(() => ImportSub(t.Sub, null, r => { ok = r; ev.Set(); }));
                        ev.WaitOne(30000);
                        W("import-sub: " + (ok ? "OK" : "FAIL") + " profiles=" + Store.All.Count);
                    }
                    System.Threading.Thread.Sleep(800);

                    if (t.Connect)
                    {
                        // Toggle is called only when the engine is off, so this step cannot turn
                        // into a disconnect.
                        UI(() => { if (eng.State == VpnState.Off) Toggle(); });
                        DateTime dl = DateTime.Now.AddSeconds(90);
                        while (DateTime.Now < dl && eng.State != VpnState.Connected) System.Threading.Thread.Sleep(500);
                        W("state: " + eng.State + " ip=" + eng.LocalIp + " remote=" + eng.RemoteIp + " err=" + eng.LastError);
                        if (eng.State == VpnState.Connected)
                        {
                            // Four more seconds of connection let the byte counters grow before
                            // they are logged.
                            System.Threading.Thread.Sleep(4000);
                            W("bytes in=" + eng.BytesIn + " out=" + eng.BytesOut);
                            W("CONNECT_OK");
                        }
                        else W("CONNECT_FAIL\n" + eng.LastLines(40));
                    }

                    if (t.Shot != null)
                    {
                        System.Threading.Thread.Sleep(1200);
                        // The capture runs on the UI thread; the worker then waits 800 ms before
                        // logging the step.
                        UI(() => Shot(this, t.Shot));
                        System.Threading.Thread.Sleep(800);
                        W("shot: " + t.Shot);
                    }
                    if (t.ShotSettings != null)
                    {
                        UI(() =>
                        {
                            // A modeless settings window is placed 60 pixels from the main
                            // window's corner; 1.2 seconds after it appears, a timer captures it
                            // and closes it, while the worker waits 3 seconds.
                            var f = new SettingsForm(ovpnVersion);
                            f.StartPosition = FormStartPosition.Manual;
                            f.Location = new Point(Left + 60, Top + 60);
                            f.Shown += (s, e) =>
                            {
                                var tm = new System.Windows.Forms.Timer { Interval = 1200 };
                                tm.Tick += (a, b) => { tm.Stop(); Shot(f, t.ShotSettings); f.Close(); };
                                tm.Start();
                            };
                            f.Show(this);
                        });
                        System.Threading.Thread.Sleep(3000);
                        W("shot-settings: " + t.ShotSettings);
                    }
                    if (t.Connect)
                    {
                        // Stops the connection opened earlier and waits up to 20 seconds for the
                        // engine to reach Off.
                        UI(() => eng.Stop());
                        DateTime dl = DateTime.Now.AddSeconds(20);
                        while (DateTime.Now < dl && eng.State != VpnState.Off) System.Threading.Thread.Sleep(300);
                        W("after stop: " + eng.State);
                    }
                }
                catch (Exception e) { W("TEST ERROR " + e); }
                W("DONE");
                // The delay is in seconds; ExitApp is used so the window closes instead of hiding
                // in the tray.
                if (t.ExitAfter > 0)
                {
                    System.Threading.Thread.Sleep(t.ExitAfter * 1000);
                    UI(() => ExitApp());
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Saves a PNG of a form's on-screen rectangle. If the screen copy throws or looks like a
        /// single flat colour, the form renders itself with DrawToBitmap instead; any other failure
        /// is silently ignored.
        /// </summary>
        static void Shot(Form f, string path)
        {
            try
            {
                f.Activate();
                f.Refresh();
                var rect = new Rectangle(f.Location, f.Size);
                using (var bmp = new Bitmap(rect.Width, rect.Height))
                {
                    bool ok = false;
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                            g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
                        // A uniform result is treated as a failed capture, which triggers the
                        // DrawToBitmap fallback.
                        ok = !IsUniform(bmp);
                    }
                    catch { }
                    if (!ok) f.DrawToBitmap(bmp, new Rectangle(Point.Empty, rect.Size));
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares the centre pixel with nine samples along the diagonal at 10%–90% of the size;
        /// all nine must match. The 50% sample is the centre pixel itself, so it always matches; on
        /// 800×600 the samples run from (80,60) to (720,540).
        /// </summary>
        static bool IsUniform(Bitmap b)
        {
            Color c0 = b.GetPixel(b.Width / 2, b.Height / 2);
            int same = 0;
            for (int i = 1; i < 10; i++)
                if (b.GetPixel(b.Width * i / 10, b.Height * i / 10) == c0) same++;
            return same >= 9;
        }

        /// <summary>
        /// Draws a status dot into the lower-right corner of a 32×32 copy of the base icon: a white
        /// disc 15 pixels wide, then an 11-pixel coloured disc inside it that leaves a 2-pixel
        /// white ring. Any failure hands back the base icon unchanged.
        /// </summary>
        static Icon MakeDotIcon(Icon baseIcon, Color dot)
        {
            try
            {
                using (var src = new Icon(baseIcon, 32, 32))
                using (var bmp = src.ToBitmap())
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 17, 17, 15, 15);
                        using (var b = new SolidBrush(dot)) g.FillEllipse(b, 19, 19, 11, 11);
                        return Icon.FromHandle(bmp.GetHicon());
                    }
                }
            }
            catch { return baseIcon; }
        }
    }
}
