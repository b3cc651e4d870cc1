/*
 * A Windows Forms wizard with three pages: choose apps, install, done. It loads release data from
 * a server on a background thread, then fills one card per app with install, update or status
 * text. Installing runs on a second thread. Managed apps go through a helper process, which may
 * first replace the setup itself and restart it, and the crosshair app is installed by downloading
 * and opening its own setup. Worker threads report back only through Report callbacks and Ui(),
 * which post to the UI thread. Option flags can run the form hidden, pick apps in advance, start
 * without a click, or save screenshots with demo data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EldeFen
{
    // ===== Oberfläche =====

    class SetupForm : Form
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Holds the four controls that make up one install row. BuildRows creates one per selected
        /// id, and SetRow updates it.
        /// </summary>
        sealed class Row
        {
            public Label Name, Status, Detail;
            public LorvitorProgress Bar;
        }

        /// <summary>
        /// The crosshair card and its row use this key. It is not in Apps.Managed, so Apps.Find
        /// does not resolve it and it goes through InstallCrosshair instead of the helper.
        /// </summary>
        const string CrosshairId = "crosshair";
        /// <summary>
        /// Sidebar captions. The index of each one matches the index in pages and the value of step
        /// that ShowStep receives.
        /// </summary>
        static readonly string[] Steps = { "Auswahl", "Installation", "Fertig" };
        readonly Options opts;
        /// <summary>
        /// True when an app id to update was passed in. The selection page is then skipped, and
        /// installing starts as soon as the form is shown.
        /// </summary>
        readonly bool updateMode;
        int step;
        readonly List<Panel> pages = new List<Panel>();
        readonly List<Label> stepLabels = new List<Label>();
        readonly Dictionary<string, AppCard> cards = new Dictionary<string, AppCard>();
        readonly Dictionary<string, Row> rows = new Dictionary<string, Row>();
        readonly Dictionary<string, LorvitorCheck> launchChecks = new Dictionary<string, LorvitorCheck>();
        /// <summary>
        /// Created empty here. BuildRows clears and refills it for each install run.
        /// </summary>
        Panel installPage;
        Dictionary<string, object> server;                 // null solange nicht geladen
        /// <summary>
        /// Filled on the UI thread by LoadServer and, in update mode, by the install thread under a
        /// lock. Keys are release ids, and for managed apps these are also the card ids.
        /// </summary>
        readonly Dictionary<string, Release> releases = new Dictionary<string, Release>();
        /// <summary>
        /// Stays empty when the server gives no crosshair version, and the card then says
        /// "neueste".
        /// </summary>
        string crosshairLatest = "";
        /// <summary>
        /// Set once the first server answer arrives, even a failed one. Until then UpdateInfo keeps
        /// the Install button disabled.
        /// </summary>
        bool loaded;
        /// <summary>
        /// While this is true, FormClosing refuses to close the window. Finished and
        /// RestartWithNewSetup reset it before they call Close.
        /// </summary>
        bool installing;
        /// <summary>
        /// Volatile because the UI thread writes it and the worker reads it through
        /// Report.Cancelled. The worker only checks it between steps.
        /// </summary>
        volatile bool cancelRequested;
        readonly Dictionary<string, string> installedNow = new Dictionary<string, string>();   // id -> Version ("" = Crosshair: Setup wurde geöffnet)
        /// <summary>
        /// Ids that got an Error callback. The worker uses it so it does not report a second error
        /// for an app the helper already failed.
        /// </summary>
        readonly Dictionary<string, bool> errored = new Dictionary<string, bool>();
        /// <summary>
        /// Warning text from creating shortcuts. ShowDone adds it as a note.
        /// </summary>
        readonly List<string> failures = new List<string>();

        /// <summary>
        /// True in auto or screenshot mode. The form is then moved off-screen and made transparent,
        /// and it does not take focus when shown.
        /// </summary>
        readonly bool hidden;
        protected override bool ShowWithoutActivation { get { return hidden; } }

        public SetupForm(Options o)
        {
            // Options are read once at construction. Only the two shortcut checkboxes can change
            // later, through the UI.
            opts = o; updateMode = o.Update != null;
            hidden = o.Auto || o.Shots != null;
            if (hidden) Hide(this);
            // The DPI scale is fixed before any layout call. For example, 144 DPI gives 1.5. The
            // window is fixed-size with AutoScaleMode.None, so all sizes come from this value.
            using (Graphics g = CreateGraphics()) Theme.Scale = g.DpiX / 96f;
            Text = updateMode ? "Lorvitor Setup – Update" : "Lorvitor Setup";
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Theme.S(800f), Theme.S(520f));
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Segoe UI", 10f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildSidebar();
            title = MakeLabel("", 20f, FontStyle.Bold, Theme.Text);
            title.SetBounds(Theme.S(250f), Theme.S(28), Theme.S(520f), Theme.S(44f));
            Controls.Add(title);

            // The pages are added in the order 0, 1, 2. ShowStep depends on that order, because it
            // shows the page whose index equals the step.
            pages.Add(BuildSelect());
            installPage = new Panel(); pages.Add(installPage);
            donePage = BuildDone(); pages.Add(donePage);
            foreach (Panel p in pages) { p.SetBounds(Theme.S(250f), Theme.S(82), Theme.S(518f), Theme.S(350f)); p.BackColor = Theme.Bg; Controls.Add(p); }

            Panel bottom = new Panel { BackColor = Theme.Border };
            bottom.SetBounds(Theme.S(218f), Theme.S(448f), Theme.S(582f), 1);
            Controls.Add(bottom);

            cancel = new LorvitorButton("Abbrechen", false) { Location = new Point(Theme.S(250f), Theme.S(466)) };
            cancel.Click += delegate { Close(); };
            back = new LorvitorButton("Zurück", false) { Location = new Point(Theme.S(492f), Theme.S(466)), Visible = false };
            next = new LorvitorButton("Installieren", true) { Location = new Point(Theme.S(636f), Theme.S(466)) };
            next.Click += delegate { NextClicked(); };
            // Closing during an install is always cancelled. The first attempt asks for
            // confirmation and sets cancelRequested, and later attempts only swallow the close
            // until Finished clears installing.
            FormClosing += delegate (object s, FormClosingEventArgs e)
            {
                if (!installing) return;
                e.Cancel = true;
                if (!cancelRequested &&
                    MessageBox.Show(this, "Installation abbrechen?", "Lorvitor Setup", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    cancelRequested = true;
                    generalStatus.Text = "Breche ab, sobald der aktuelle Schritt fertig ist …";
                }
            };
            Controls.AddRange(new Control[] { cancel, back, next });

            // The checkboxes exist only after BuildSelect, so the option defaults are applied
            // here, after the pages are built.
            optDesktop.Checked = o.Desktop; optStart.Checked = o.StartMenu;
            ShowStep(0);
            // Screenshot mode returns here, so it never contacts the server or installs anything.
            if (o.Shots != null) { Shown += delegate { RunShots(); }; return; }

            // Update mode does not load the server here. InstallWorker then finds server still
            // null and fetches the release data itself.
            if (updateMode) Shown += delegate { StartInstall(); }; // Update ohne Auswahl
            else
            {
                // Server-Abruf im Hintergrund; die GUI zeigt „Suche …", bis die Karten gefüllt sind
                new Thread(LoadServer) { IsBackground = true }.Start();
            }
        }

        // ---- Dunkle Titelleiste (DWM) ----
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = 1;
            // The HRESULT is ignored and any exception is swallowed, so a system that rejects the
            // call keeps its normal frame. This runs again each time the handle is recreated.
            try { DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
        }

        // ---- Aufbau ----
        Label MakeLabel(string text, float size, FontStyle style, Color color)
        {
            // UseMnemonic is off so that an ampersand in app names or messages is shown as
            // written. AutoSize is off so callers set the bounds.
            return new Label { UseMnemonic = false, Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent, AutoSize = false };
        }
        Label AddText(Panel p, string text, int y, int height, Color color, float size)
        {
            Label l = MakeLabel(text, size, FontStyle.Regular, color);
            // Fills the full page width at a scaled y, for example the info text at 298 below the
            // checkbox row at 258.
            l.SetBounds(0, Theme.S(y), Theme.S(518f), Theme.S(height));
            p.Controls.Add(l);
            return l;
        }
        /// <summary>
        /// title, info and generalStatus are null until the build methods run. generalStatus exists
        /// only after the first BuildRows, which is why SetRow and the Report callbacks test it for
        /// null.
        /// </summary>
        Label title, info, generalStatus;
        LorvitorButton next, back, cancel;
        LorvitorCheck optDesktop, optStart;
        Label doneText;
        Panel donePage;

        void BuildSidebar()
        {
            Panel side = new Panel { BackColor = Theme.Side }; side.SetBounds(0, 0, Theme.S(218f), Theme.S(520f)); Controls.Add(side);
            Panel div = new Panel { BackColor = Theme.Border }; div.SetBounds(Theme.S(217f), 0, 1, Theme.S(520f)); side.Controls.Add(div);
            LogoBox logo = new LogoBox();
            logo.SetBounds(Theme.S(26), Theme.S(28), Theme.S(52), Theme.S(52));
            side.Controls.Add(logo);

            Label lorvitor = MakeLabel("Lorvitor", 14, FontStyle.Bold, Theme.Text);
            lorvitor.AutoSize = true; lorvitor.Location = new Point(Theme.S(24f), Theme.S(90));
            side.Controls.Add(lorvitor);
            Label setup = MakeLabel("Setup", 14, FontStyle.Bold, Theme.AccentH);
            setup.AutoSize = true;
            // The width is measured unscaled from the already scaled font, so "Setup" sits right
            // after "Lorvitor" whatever the DPI.
            int lorvitorWidth = TextRenderer.MeasureText("Lorvitor", lorvitor.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            // The start is the scaled left margin of "Lorvitor", then its measured width, then a
            // scaled gap of 4.
            setup.Location = new Point(Theme.S(24f) + lorvitorWidth + Theme.S(4f), Theme.S(90));
            side.Controls.Add(setup);

            Label ver = MakeLabel("Version " + Engine.SelfVersion(), 9.5f, FontStyle.Regular, Theme.Dim);
            ver.SetBounds(Theme.S(27f), Theme.S(118), Theme.S(170f), Theme.S(20f));
            side.Controls.Add(ver);
            for (int i = 0; i < Steps.Length; i++)
            {
                Label st = MakeLabel("", 10, FontStyle.Regular, Theme.Dim);
                // The step captions are placed 36 units apart, at 168, 204 and 240.
                st.SetBounds(Theme.S(26f), Theme.S(168 + i * 36), Theme.S(185f), Theme.S(28f));
                st.TextAlign = ContentAlignment.MiddleLeft;
                side.Controls.Add(st);
                stepLabels.Add(st);
            }
            Label signed = MakeLabel("Signiert & geprüft", 8.5f, FontStyle.Regular, Theme.Dim);
            signed.SetBounds(Theme.S(26f), Theme.S(486), Theme.S(185f), Theme.S(20f));
            side.Controls.Add(signed);
        }

        Panel BuildSelect()
        {
            Panel p = new Panel();
            // The cards are 74 tall and placed at 0, 84 and 168, leaving a 10-unit gap. Each id
            // registered here must match the ids that FillCard, StartInstall and SelectedManaged
            // look up.
            AddCard(p, CrosshairId, "Crosshair Lorvitor", "Fadenkreuz-Overlay für jedes Spiel – mit Designer und Community", 0);
            AddCard(p, Apps.Tunewise.Id, Apps.Tunewise.Name, Apps.Tunewise.Description, 84);
            AddCard(p, Apps.Uninstaller.Id, Apps.Uninstaller.Name, Apps.Uninstaller.Description, 168);

            optDesktop = new LorvitorCheck("Verknüpfung auf dem Desktop", true);
            optDesktop.SetBounds(0, Theme.S(258f), Theme.S(250f), Theme.S(32f));
            p.Controls.Add(optDesktop);
            optStart = new LorvitorCheck("Eintrag im Startmenü", true);
            optStart.SetBounds(Theme.S(262f), Theme.S(258f), Theme.S(250f), Theme.S(32f));
            p.Controls.Add(optStart);

            info = AddText(p, "Suche die neuesten Versionen …", 298, 50, Theme.Dim, 9.5f);

            return p;
        }

        void AddCard(Panel p, string id, string name, string desc, int y)
        {
            AppCard card = new AppCard();
            card.Title = name; card.Description = desc;
            card.SetBounds(0, Theme.S(y), Theme.S(518f), Theme.S(74f));
            // Every card starts in a waiting state with both flags false, so nothing can be
            // selected until LoadServer calls FillCard.
            card.SetState(false, false, "Suche …", Theme.Dim);
            // Each change of selection recomputes the download size and the Install button state.
            card.CheckedChanged += delegate { UpdateInfo(); };
            p.Controls.Add(card);
            cards[id] = card;
        }

        Panel BuildDone()
        {
            Panel p = new Panel();
            Panel box = new Panel { BackColor = Theme.Card };
            box.Padding = new Padding(Theme.S(14f));
            box.SetBounds(0, 0, Theme.S(518f), Theme.S(230f));
            doneText = MakeLabel("", 10, FontStyle.Regular, Theme.Text);
            doneText.BackColor = Theme.Card;
            doneText.Dock = DockStyle.Fill;
            box.Controls.Add(doneText);
            p.Controls.Add(box);
            int y = 244;
            // There is one hidden launch checkbox per managed app, starting under the summary box
            // at 244 and 34 apart. ShowDone shows only the ones for apps that were installed.
            foreach (AppDef def in Apps.Managed)
            {
                LorvitorCheck cb = new LorvitorCheck(def.Name + " jetzt starten", false);
                cb.SetBounds(0, Theme.S(y), Theme.S(518f), Theme.S(32f));
                cb.Visible = false;
                p.Controls.Add(cb);
                launchChecks[def.Id] = cb;
                y += 34;
            }
            return p;
        }

        // ---- Ablauf ----
        void ShowStep(int s)
        {
            step = s;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == s;
            // In update mode, page 1 is titled "Update". Pages 0 and 2 keep the same titles in
            // both modes.
            title.Text = s == 0 ? "Was möchtest du installieren?" : (s == 1 ? (updateMode ? "Update" : "Installation") : "Fertig");
            for (int i = 0; i < stepLabels.Count; i++)
            {
                // On the last page every caption counts as done. For example, s = 1 gives ✓
                // Auswahl, ● Installation and ○ Fertig, while s = 2 gives three ticks with the
                // last one still bold in the accent color.
                Label l = stepLabels[i]; bool done = i < s || s == 2;
                l.Text = (done ? "✓   " : (i == s ? "●   " : "○   ")) + Steps[i];
                l.ForeColor = i == s ? Theme.AccentH : (done ? Theme.Green : Theme.Dim);
                l.Font = new Font("Segoe UI", 10f, i == s ? FontStyle.Bold : FontStyle.Regular);
            }
            next.Text = s == 2 ? "Fertig" : "Installieren";
            // The main button is hidden during installation, so NextClicked is never called with
            // step 1.
            next.Visible = s != 1;
            cancel.Visible = s != 2;
            UpdateInfo();
        }

        /// <summary>
        /// Runs on a background thread. All network and validation work happens here, and only the
        /// results are posted to the UI thread.
        /// </summary>
        void LoadServer()
        {
            string err;
            Dictionary<string, object> apps = Engine.FetchApps(out err);
            Dictionary<string, Release> rel = new Dictionary<string, Release>();
            var errs = new Dictionary<string, string>();
            string cross = "";
            if (apps != null)
            {
                string reason; Release r;
                // Validates the two managed apps, the setup itself and the crosshair setup. A
                // failed id keeps its reason so its card can show it.
                foreach (string id in new[] { Apps.Tunewise.Id, Apps.Uninstaller.Id, Apps.SetupId, Apps.CrosshairSetupId })
                {
                    r = Engine.ValidRelease(apps, id, out reason);
                    if (r != null) rel[id] = r; else errs[id] = reason;
                }
                var c = apps.ContainsKey(CrosshairId) ? apps[CrosshairId] as Dictionary<string, object> : null;
                cross = Engine.Str(c, "version");
            }
            Ui(delegate
            {
                // Assigning server, even to null, together with loaded tells UpdateInfo that the
                // server answer has arrived.
                server = apps;
                foreach (var k in rel) releases[k.Key] = k.Value;
                crosshairLatest = cross;
                loaded = true;
                if (apps == null)
                {
                    foreach (AppCard card in cards.Values) card.SetState(false, false, "nicht erreichbar", Theme.Red);
                    info.Text = err; info.ForeColor = Theme.Red;
                    // An auto run with no server answer ends with exit code 1 and no UI left open.
                    if (opts.Auto) { Environment.ExitCode = 1; Close(); }
                    return;
                }
                FillCard(CrosshairId, null, errs);
                FillCard(Apps.Tunewise.Id, Apps.Tunewise, errs);
                FillCard(Apps.Uninstaller.Id, Apps.Uninstaller, errs);
                if (opts.Select != null)
                {
                    // A preset selection changes only cards that can be selected. Cards that are
                    // installed or unavailable keep their state.
                    foreach (KeyValuePair<string, AppCard> pair in cards)
                        if (pair.Value.Selectable) pair.Value.Checked = opts.Select.Contains(pair.Key);
                }
                UpdateInfo();

                if (opts.Auto || opts.Go)
                {
                    // Auto or go mode installs right after loading, using the card defaults or the
                    // preset selection.
                    if (!updateMode) StartInstall(); // Update-Modus startet eigenständig in Shown
                }
            });
        }

        void FillCard(string id, AppDef a, Dictionary<string, string> errs)
        {
            AppCard card = cards[id];
            // A null AppDef marks the crosshair card. Its installed version comes from a separate
            // probe, and once installed it is never offered again.
            if (a == null)
            {
                string installed = Engine.CrosshairInstalledVersion();
                if (installed.Length > 0) card.SetState(false, false, "installiert ✓ " + installed + "\naktualisiert sich selbst", Theme.Green);
                else if (releases.ContainsKey(Apps.CrosshairSetupId))
                    card.SetState(true, true, "Version " + (crosshairLatest.Length > 0 ? crosshairLatest : "neueste") + "\neigenes Setup, ca. 50 MB", Theme.Muted);
                else card.SetState(false, false, errs.ContainsKey(Apps.CrosshairSetupId) ? errs[Apps.CrosshairSetupId] : "noch nicht verfügbar", Theme.Dim);
                return;
            }
            // An empty installed version means not installed. Example: installed 1.8.0 with
            // release 1.9.0 gives a positive Compare, so the card offers "Update 1.8.0 → 1.9.0".
            string v = Engine.InstalledVersion(a);
            Release r = releases.ContainsKey(a.Id) ? releases[a.Id] : null;
            if (r == null) { card.SetState(false, false, errs.ContainsKey(a.Id) ? errs[a.Id] : "noch nicht verfügbar", Theme.Dim); return; }
            if (v.Length == 0)
            {
                card.SetState(true, true, "Version " + r.Version + "\n" + Mb(r.Size), Theme.Muted);
                return;
            }
            if (Engine.Compare(r.Version, v) > 0)
                card.SetState(true, true, "Update\n" + v + " → " + r.Version, Theme.AccentH);
            else
                card.SetState(false, false, "installiert ✓ " + v, Theme.Green);
        }

        /// <summary>
        /// Whole mebibytes, rounded. For example, 59768832 bytes is exactly 57, giving "57 MB".
        /// </summary>
        static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0") + " MB"; }

        /// <summary>
        /// Returns checked managed ids in Apps.Managed order. The crosshair card is never included.
        /// </summary>
        List<string> SelectedManaged()
        {
            var ids = new List<string>();
            foreach (AppDef def in Apps.Managed) if (cards[def.Id].Checked) ids.Add(def.Id);
            return ids;
        }

        void UpdateInfo()
        {
            // Does nothing outside the selection page. The null check covers calls made during
            // construction, before BuildSelect has assigned info.
            if (step != 0 || info == null) return;
            bool any = false; long total = 0;
            foreach (KeyValuePair<string, AppCard> pair in cards)
            {
                if (!pair.Value.Checked) continue; any = true;
                // A checked card with no release under its own id adds nothing, except the
                // crosshair card, which adds a fixed estimate. In screenshot mode, 59768832 +
                // 60817408 bytes gives "Download ca. 115 MB".
                if (releases.ContainsKey(pair.Key)) total += releases[pair.Key].Size;
                else if (pair.Key == CrosshairId) total += 54525952;
            }
            next.Enabled = loaded && any;
            // Before an answer, or after a failed fetch, the info text is left alone, so the
            // "searching" or error message stays.
            if (!loaded || server == null) return;
            if (!any) { info.Text = "Wähle mindestens ein Programm aus."; info.ForeColor = Theme.Dim; return; }
            string t = "Download ca. " + Mb(total) + " · immer die neueste Version, signiert und geprüft.";
            if (SelectedManaged().Count > 0) t += "\nFür „Programme\\Lorvitor“ fragt Windows einmal nach Adminrechten.";
            info.Text = t; info.ForeColor = Theme.Muted;
        }

        void NextClicked()
        {
            if (!next.Enabled) return;
            if (step == 0) { StartInstall(); return; }
            if (step == 2) { Finish(); }
        }

        // ---- Installation ----
        void BuildRows(List<string> ids)
        {
            // Rows from an earlier run are discarded, so rows holds only the current ids. Rows are
            // 96 apart, so with three apps the last detail line ends above generalStatus at 310.
            installPage.Controls.Clear(); rows.Clear();
            int y = 0;
            foreach (string id in ids)
            {
                Row r = new Row();
                string name = id == CrosshairId ? "Crosshair Lorvitor" : Apps.Find(id).Name;
                r.Name = MakeLabel(name, 11, FontStyle.Bold, Theme.Text);
                r.Name.SetBounds(0, Theme.S(y), Theme.S(518f), Theme.S(24f));
                r.Status = MakeLabel("Wartet …", 10, FontStyle.Regular, Theme.Muted);
                r.Status.SetBounds(0, Theme.S(y + 26), Theme.S(518f), Theme.S(22f));
                r.Bar = new LorvitorProgress();
                r.Bar.SetBounds(0, Theme.S(y + 52), Theme.S(518f), Theme.S(10f));
                r.Detail = MakeLabel("", 9, FontStyle.Regular, Theme.Dim);
                r.Detail.SetBounds(0, Theme.S(y + 66), Theme.S(518f), Theme.S(20f));
                installPage.Controls.AddRange(new Control[] { r.Name, r.Status, r.Bar, r.Detail });
                rows[id] = r;
                y += 96;
            }
            generalStatus = MakeLabel("", 9.5f, FontStyle.Regular, Theme.Dim);
            generalStatus.SetBounds(0, Theme.S(310f), Theme.S(518f), Theme.S(40f));
            installPage.Controls.Add(generalStatus);
        }

        void SetRow(string id, double value, string text, string sub, Color color)
        {
            // Unknown ids, including the empty id used for general steps, send only a non-empty
            // text to the general status line.
            Row r; if (!rows.TryGetValue(id, out r))
            {
                if (generalStatus != null && text.Length > 0) generalStatus.Text = text; return;
            }
            // A null or empty text leaves the status and its color unchanged. A null sub leaves
            // the detail unchanged. A negative value leaves the progress bar unchanged.
            if (text != null && text.Length > 0) { r.Status.Text = text; r.Status.ForeColor = color; }
            if (sub != null) r.Detail.Text = sub;
            if (value >= 0) r.Bar.Value = value;
        }

        void Ui(MethodInvoker m)
        {
            // Posts asynchronously and only while the window has a live handle. Updates that
            // arrive after the form is closed are dropped, and any exception from posting is
            // swallowed.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); } catch { }
        }

        Report MakeReport()
        {
            // The Report is handed to the helper and download code, which may call it from non-UI
            // threads. Each callback posts its UI work through Ui, and the shared dictionaries are
            // written under locks.
            return new Report
            {
                Progress = delegate (string id, double v, string text, string sub)
                {
                    Ui(delegate { SetRow(id, v, text, sub, Theme.Text); });
                },
                Error = delegate (string id, string msg)
                {
                    // The error is recorded before the UI update is posted, so the worker's later
                    // errored check sees it even if the post is still waiting.
                    lock (errored) errored[id] = true;
                    Ui(delegate
                    {
                        if (rows.ContainsKey(id)) SetRow(id, -1, "Nicht installiert", msg, Theme.Red);
                        else if (generalStatus != null) { generalStatus.Text = msg; generalStatus.ForeColor = Theme.Red; }
                    });
                },
                Done = delegate (string id, string version)
                {
                    // A version counts as success for the final ok check and for ShowDone. An
                    // empty string is stored only for a crosshair setup that was opened but not
                    // awaited.
                    lock (installedNow) installedNow[id] = version;
                    Ui(delegate
                    {
                        SetRow(id, 1, (id == CrosshairId ? "Crosshair Lorvitor" : Apps.Find(id).Name) + " " + version + " installiert ✓", "", Theme.Green);
                    });
                },
                Cancelled = delegate { return cancelRequested; }
            };
        }

        /// <summary>
        /// Update mode installs only the given id. Otherwise the crosshair id comes first in the
        /// list, followed by the managed ids, though the worker handles the crosshair last.
        /// </summary>
        void StartInstall()
        {
            var ids = new List<string>();
            if (updateMode) ids.Add(opts.Update);
            else
            {
                if (cards[CrosshairId].Checked) ids.Add(CrosshairId);
                ids.AddRange(SelectedManaged());
            }
            // With nothing selected, an auto run exits with code 1, and an interactive run stays
            // on the selection page.
            if (ids.Count == 0) { if (opts.Auto) { Environment.ExitCode = 1; Close(); } return; }

            BuildRows(ids);
            ShowStep(1);
            // Set before the thread starts, so a close request right after this point is already
            // caught by FormClosing.
            installing = true;
            new Thread(delegate () { InstallWorker(ids); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Steps run in order on a background thread: wait for the running app, fetch data if
        /// needed, update the setup itself, install managed apps, create shortcuts, then the
        /// crosshair. Any exception ends the run as a general failure.
        /// </summary>
        void InstallWorker(List<string> ids)
        {
            Report rep = MakeReport();
            var managed = new List<string>();
            foreach (string id in ids) if (Apps.Find(id) != null) managed.Add(id);
            bool shortcutDesktop = opts.Desktop, shortcutStart = opts.StartMenu;
            // Invoke is synchronous, so the current checkbox values are copied before work starts.
            // The option values serve only as initial defaults.
            Invoke((MethodInvoker)delegate
            {
                shortcutDesktop = optDesktop.Checked;
                shortcutStart = optStart.Checked;
            });

            try
            {
                if (updateMode && opts.WaitPid > 0)
                {
                    rep.Progress(opts.Update, 0, "Warte, bis " + Apps.Find(opts.Update).Name + " geschlossen ist …", "");
                    // Passes the process id and a limit of 60000. If the wait fails, the update
                    // stops with a message asking the user to close the app.
                    if (!Engine.WaitForPid(opts.WaitPid, 60000))
                    {
                        rep.Error(opts.Update, Apps.Find(opts.Update).Name + " ist noch offen – bitte schließen und das Update erneut starten.");
                        Finished(false);
                        return;
                    }
                }
                // Happens only when LoadServer did not run, as in update mode. Only the setup and
                // crosshair-setup releases are kept from this fetch.
                if (server == null)
                {
                    string err;
                    Dictionary<string, object> a = Engine.FetchApps(out err);
                    if (a == null) { rep.Error("", err); Finished(false); return; }
                    Release r;
                    string reason;
                    r = Engine.ValidRelease(a, Apps.SetupId, out reason); if (r != null) lock (releases) releases[Apps.SetupId] = r;
                    r = Engine.ValidRelease(a, Apps.CrosshairSetupId, out reason); if (r != null) lock (releases) releases[Apps.CrosshairSetupId] = r;
                    server = a;
                }

                Release self = releases.ContainsKey(Apps.SetupId) ? releases[Apps.SetupId] : null;
                // The setup replaces itself only when managed apps are going to be installed,
                // self-update is not turned off, and the server has a newer setup than the running
                // one.
                if (managed.Count > 0 && !opts.NoSelfUpdate && self != null &&
                    Engine.Compare(self.Version, Engine.SelfVersion()) > 0)
                {
                    rep.Progress("", -1, "Hole zuerst die neue Lorvitor Setup " + self.Version + " …", "");
                    string err = Helper.Run("setup", new List<string>(), rep, opts.HelperProcess);
                    // Success needs both a helper run with no error and an installed setup file
                    // whose version is at least the release version. Otherwise this run ends with
                    // an error.
                    if (err == null && Engine.Compare(Engine.FileVersion(Engine.InstalledSetup), self.Version) >= 0)
                    {
                        RestartWithNewSetup(ids);
                        return;
                    }
                    rep.Error("", err ?? "Lorvitor Setup konnte nicht aktualisiert werden.");
                    Finished(false);
                    return;
                }

                if (managed.Count > 0)
                {
                    rep.Progress("", -1,
                        Engine.TestRoot == null && !Engine.IsAdmin()
                            ? "Windows fragt jetzt nach Administratorrechten …"
                            : "",
                        "");
                    string err = Helper.Run("install", managed, rep, opts.HelperProcess);
                    // Any managed app that the helper neither finished nor failed gets the
                    // helper's error, or a generic one, so every row ends up in a final state.
                    foreach (string id in managed) if (!installedNow.ContainsKey(id) && !errored.ContainsKey(id))
                            rep.Error(id, err ?? "Nicht installiert.");
                    Ui(delegate
                    {
                        // Clears progress text on the general line but keeps a red error message.
                        if (generalStatus != null && generalStatus.ForeColor != Theme.Red) generalStatus.Text = "";
                    });
                    // Shortcuts are only handled for fresh installs, not in update mode. An
                    // unchecked option deletes the existing link, and any error text returned is
                    // collected for the done page.
                    if (!updateMode)
                        foreach (string id in managed) if (installedNow.ContainsKey(id))
                            {
                                AppDef def = Apps.Find(id);
                                string[] links = Engine.ShortcutPaths(def);
                                string fehl = "";
                                if (shortcutDesktop) fehl += Engine.Shortcut(links[0], Engine.AppExe(def), def.Name);
                                else Engine.TryDelete(links[0]);
                                if (shortcutStart) fehl += Engine.Shortcut(links[1], Engine.AppExe(def), def.Name);
                                else Engine.TryDelete(links[1]);
                                if (fehl.Length > 0) lock (failures) failures.Add(fehl);
                            }
                }

                // Skipped after a cancel, which leaves the crosshair missing from installedNow and
                // makes ok false.
                if (ids.Contains(CrosshairId) && !cancelRequested) InstallCrosshair(rep);

                // ok means every requested id, including the crosshair, reached Done or was marked
                // as an opened setup.
                bool ok = true; foreach (string id in ids) if (!installedNow.ContainsKey(id)) ok = false;
                Finished(ok);
            }
            catch (Exception e) { rep.Error("", e.Message); Finished(false); }
        }

        void InstallCrosshair(Report rep)
        {
            Release r = releases.ContainsKey(Apps.CrosshairSetupId) ? releases[Apps.CrosshairSetupId] : null;
            // Without a validated crosshair setup release, only this row fails. The managed
            // results stand.
            if (r == null) { rep.Error(CrosshairId, "Das Crosshair-Lorvitor-Setup ist auf dem Server nicht freigeschaltet."); return; }
            string setup = Path.Combine(Engine.DownloadsDir(), Apps.CrosshairSetupFile);
            try
            {
                Engine.Download(r, setup, rep, "Crosshair Lorvitor Setup");
            }
            catch (Exception e) { rep.Error(CrosshairId, e.Message); return; }

            // With admin rights and no test root the setup is opened through explorer,
            // so it does not run elevated, and no result is awaited.
            if (Engine.IsAdmin() && Engine.TestRoot == null)
            {
                using (Process.Start("explorer.exe", "\"" + setup + "\"")) { }
                rep.Progress(CrosshairId, 1, "Crosshair-Lorvitor-Setup geöffnet – bitte dort fertig installieren.", "");
                lock (installedNow) installedNow[CrosshairId] = "";
                return;
            }
            // In this branch the process is waited for. The bar stays at 0.9 until the installed
            // version is checked afterwards.
            rep.Progress(CrosshairId, 0.9, "Crosshair-Lorvitor-Setup ist offen – bitte dort fertig installieren …", "Prüfsumme und Signatur korrekt ✓");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(setup);
                psi.UseShellExecute = true;
                // With a test root, the crosshair setup is pointed at a subfolder of that root and
                // run unattended, with no launch and no shortcuts.
                if (Engine.TestRoot != null)
                    psi.Arguments = "--test-root \"" + Path.Combine(Engine.TestRoot, CrosshairId) + "\" --dir \"" +
                                    Path.Combine(Engine.TestRoot, CrosshairId, "app") + "\" --auto --no-launch --no-desktop --no-startmenu";
                using (Process p = Process.Start(psi)) p.WaitForExit();
            }
            catch (Exception e) { rep.Error(CrosshairId, "Crosshair-Lorvitor-Setup ließ sich nicht starten (" + e.Message + ")."); return; }
            // The outcome is judged by the installed version after the process exits, not by its
            // exit code.
            string v = Engine.CrosshairInstalledVersion();
            if (v.Length > 0) rep.Done(CrosshairId, v);
            else rep.Error(CrosshairId, "Crosshair Lorvitor wurde nicht installiert (Setup abgebrochen?).");
        }

        void RestartWithNewSetup(List<string> ids)
        {
            // Adds --no-self-update so the new setup does not replace itself again. Example:
            // pass-through "--auto", ids crosshair and one app, desktop unchecked gives "--auto
            // --no-self-update --select crosshair,<id> --go --no-desktop". Trim removes the
            // leading space when there is no pass-through.
            string args = string.Join(" ", opts.PassThrough.ToArray()) + " --no-self-update";
            if (updateMode) args += " --update " + opts.Update;
            else args += " --select " + string.Join(",", ids.ToArray()) + " --go" +
                      (optDesktop.Checked ? "" : " --no-desktop") +
                      (optStart.Checked ? "" : " --no-startmenu");
            Process.Start(new ProcessStartInfo(Engine.InstalledSetup, args.Trim()) { UseShellExecute = true }).Dispose();
            // installing is cleared first, so FormClosing does not block this close.
            Ui(delegate { installing = false; Close(); });
        }

        void Finished(bool ok)
        {
            // Always runs on the UI thread, because every worker exit path calls this method from
            // the background thread.
            Ui(delegate
            {
                installing = false;
                if (updateMode && ok)
                {
                    if (opts.Launch) Launch(Apps.Find(opts.Update));
                    SetRow(opts.Update, 1, null, "Startet neu …", Theme.Green);
                    System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
                    // The short delay in auto mode closes almost at once. The interactive delay
                    // leaves the green row visible briefly.
                    tm.Interval = opts.Auto ? 50 : 1500;
                    tm.Tick += delegate { tm.Stop(); Close(); };
                    tm.Start();
                    return;
                }
                if (opts.Auto)
                {
                    // In auto mode the exit code is the only result, with 0 when every id
                    // succeeded and 1 otherwise.
                    Environment.ExitCode = ok ? 0 : 1;
                    Close();
                    return;
                }
                // Failed updates, and runs where nothing at all was installed, stay on the install
                // page, where the rows show the errors and Cancel becomes Close.
                if (updateMode || (!ok && installedNow.Count == 0))
                {
                    cancel.Text = "Schließen"; cancel.Visible = true; next.Visible = false;
                    return;
                }
                // A partial success still goes to the done page, which lists both successes and
                // failures.
                ShowDone(ok);
            });
        }

        void ShowDone(bool ok)
        {
            ShowStep(2);
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in installedNow)
            {
                // An empty crosshair version means the setup was only opened, so the text says
                // that instead of naming a version.
                if (pair.Key == CrosshairId) lines.Add("✓  Crosshair Lorvitor " + pair.Value + (pair.Value.Length > 0 ? " – aktualisiert sich ab jetzt selbst." : " – Setup geöffnet."));
                else lines.Add("✓  " + Apps.Find(pair.Key).Name + " " + pair.Value + "  →  " + Engine.AppDir(Apps.Find(pair.Key)));
            }
            foreach (KeyValuePair<string, Row> pair in rows)
                if (!installedNow.ContainsKey(pair.Key)) lines.Add("✗  " + pair.Value.Name.Text + ": " + pair.Value.Detail.Text);
            string text = string.Join("\n", lines.ToArray());
            if (installedNow.ContainsKey(Apps.Tunewise.Id) || installedNow.ContainsKey(Apps.Uninstaller.Id))
                text += "\n\nTunewise und Lorvitor Uninstaller fragen beim Start, wenn es ein Update gibt.\nEntfernen geht wie gewohnt unter „Einstellungen → Apps“.";
            if (failures.Count > 0) text += "\n\nHinweis: " + string.Join(" ", failures.ToArray());
            doneText.Text = text;

            foreach (AppDef def in Apps.Managed)
            {
                bool done = installedNow.ContainsKey(def.Id);
                launchChecks[def.Id].Visible = done;
                // Launch boxes appear only for apps actually installed, and are ticked in advance
                // when the launch option was given.
                launchChecks[def.Id].Checked = done && opts.Launch;
            }
        }

        void Launch(AppDef def)
        {
            // Uses the shell with the app folder as working directory. A Win32Exception is ignored
            // without a message, while other errors show a dialog.
            try { Process.Start(new ProcessStartInfo(Engine.AppExe(def)) { WorkingDirectory = Engine.AppDir(def), UseShellExecute = true }).Dispose(); }
            catch (Exception e) { if (!(e is System.ComponentModel.Win32Exception)) MessageBox.Show(this, def.Name + " konnte nicht gestartet werden: " + e.Message); }
        }

        void Finish()
        {
            foreach (AppDef def in Apps.Managed)
                if (launchChecks[def.Id].Visible && launchChecks[def.Id].Checked) Launch(def);
            Close();
        }

        public static void Hide(Form f)
        {
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.Manual;
            // Manual positioning makes the off-screen location stick. Together with zero opacity
            // and no taskbar button, the form runs unseen.
            f.Location = new Point(-20000, -20000);
            f.Opacity = 0;
        }

        public static void SaveImage(Form f, string path)
        {
            // Processes pending messages first so that layout and paint changes from ShowStep are
            // drawn before capturing.
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
            {
                // The bitmap covers the whole window, including the title bar and frame.
                f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
                bmp.Save(path);
            }
        }

        /// <summary>
        /// Fills the three pages with fixed demo data and saves each one. A non-null empty server
        /// dictionary and loaded = true let UpdateInfo write its text as if the server had
        /// answered.
        /// </summary>
        void RunShots()
        {
            Directory.CreateDirectory(opts.Shots);
            loaded = true;
            server = new Dictionary<string, object>();
            cards[CrosshairId].SetState(false, false, "installiert ✓ 4.2.6\naktualisiert sich selbst", Theme.Green);
            cards[Apps.Tunewise.Id].SetState(true, true, "Update\n1.8.0 → 1.9.0", Theme.AccentH);
            cards[Apps.Uninstaller.Id].SetState(true, true, "Version 0.4.0\n58 MB", Theme.Muted);
            releases[Apps.Tunewise.Id] = new Release { Size = 59768832 };
            releases[Apps.Uninstaller.Id] = new Release { Size = 60817408 };
            UpdateInfo();
            Shot(0);

            BuildRows(new List<string> { Apps.Tunewise.Id, Apps.Uninstaller.Id });
            ShowStep(1);
            SetRow(Apps.Tunewise.Id, 1, "Tunewise 1.9.0 installiert ✓", "", Theme.Green);
            SetRow(Apps.Uninstaller.Id, 0.46, "Lade Lorvitor Uninstaller 0.4.0 …", "26.7 von 58.0 MB", Theme.Text);
            Shot(1);

            // These entries go straight into installedNow without a Done callback, so ShowDone has
            // two successes to list.
            installedNow[Apps.Tunewise.Id] = "1.9.0";
            installedNow[Apps.Uninstaller.Id] = "0.4.0";
            ShowDone(true);
            Shot(2);
            Close();
        }

        /// <summary>
        /// Saves each page to the screenshot folder as a PNG named by its step index.
        /// </summary>
        void Shot(int i) { SaveImage(this, Path.Combine(opts.Shots, "noxsetup_" + i + ".png")); }
    }
}
