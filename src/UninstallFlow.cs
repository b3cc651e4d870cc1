/*
 * Removes one managed app according to the command-line options. It resolves the id, optionally
 * asks for confirmation, waits for the app to close, and hands file and registry removal to
 * Helper.Run; it then deletes the shortcuts and, if requested, the data folder. It returns 0 on
 * success, 1 on cancel or failure, and 2 for an unknown id. UninstallDialog is the confirmation
 * form; when ShotTo is set it renders itself to an image and closes instead of waiting for input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EldeFen
{
    /// <summary>Dialog-Entfernung (aus der gestarteten App heraus, -Uninstall &lt;id&gt;, oder per -Auto in Quick/Full).</summary>
    static class UninstallFlow
    {
        public static int Run(Options o)
        {
            var app = Apps.Find(o.Uninstall);
            // The separate code 2 lets callers tell an unknown id apart from a cancelled or failed
            // removal.
            if (app == null) return 2;
            bool deleteData = o.DeleteData;

            // The dialog appears only in interactive runs; with Auto or FromApp, the DeleteData
            // option alone decides whether data is removed.
            if (!o.Auto && !o.FromApp && o.Shots == null)
            {
                using (var dlg = new UninstallDialog(app))
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return 1;
                    deleteData = dlg.DeleteData;
                }
            }

            // Screenshot mode shows the dialog without activating it, saves the image and returns
            // without uninstalling anything.
            if (o.Shots != null)
            {
                Directory.CreateDirectory(o.Shots);
                using (var dlg = new UninstallDialog(app))
                {
                    dlg.ShotTo = Path.Combine(o.Shots, "noxsetup_uninstall_" + app.Id + ".png");
                    dlg.ShowDialog();
                }
                return 0;
            }

            // When launched from the app, waits up to 60 seconds for that process to exit. The
            // result is ignored, because the running check below still applies.
            if (o.FromApp && o.WaitPid > 0) Engine.WaitForPid(o.WaitPid, 60000);

            // Schließen-Hinweis, falls die App noch offen ist (nicht im unbeaufsichtigten Modus)
            while (Engine.IsRunning(app))
            {
                // In Auto mode a running app aborts with 1 instead of prompting. Interactively the
                // loop repeats until the app is closed or the user cancels.
                if (o.Auto) return 1;
                var ans = MessageBox.Show(app.Name + " läuft noch. Bitte schließen und dann OK klicken.",
                    "Lorvitor Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (ans != DialogResult.OK) return 1;
            }

            var r = new Report();
            // A non-null return is an error message; shortcuts are removed only after success.
            string err = Helper.Run("uninstall", new List<string> { app.Id }, r, o.HelperProcess);
            if (err != null)
            {
                if (!o.Auto)
                    MessageBox.Show(err, "Lorvitor Setup – " + app.Name + " entfernen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            // Verknüpfungen entfernen
            foreach (var sc in Engine.ShortcutPaths(app)) Engine.TryDelete(sc);

            // Only the Tunewise entry gets the data checkbox, so DeleteData from the dialog is
            // false for every other app.
            if (deleteData && app == Apps.Tunewise) Engine.DeleteDir(Engine.TunewiseDataDir());

            if (!o.Auto && !o.FromApp)
                MessageBox.Show(app.Name + " wurde entfernt.", "Lorvitor Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }

    /// <summary>„Entfernen?“-Dialog (dunkles Design).</summary>
    class UninstallDialog : Form
    {
        /// <summary>
        /// Stays null for apps without the checkbox, and DeleteData then reports false.
        /// </summary>
        readonly LorvitorCheck data;
        string shotTo;
        public string ShotTo
        {
            get { return shotTo; }
            // Setting a path hides the form through SetupForm.Hide, and ShowWithoutActivation
            // keeps it from taking focus.
            set { shotTo = value; if (value != null) SetupForm.Hide(this); }
        }
        protected override bool ShowWithoutActivation { get { return shotTo != null; } }

        public bool DeleteData { get { return data != null && data.Checked; } }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Errors from the DWM call are ignored, so the dialog still opens where the call is
            // unavailable.
            try { int d = 1; DwmSetWindowAttribute(Handle, 20, ref d, 4); } catch { }
        }
        public UninstallDialog(AppDef a)
        {
            // The DPI scale is set on Theme before any Theme.S call, so every control below is
            // laid out at the right size.
            using (var sg = CreateGraphics()) Theme.Scale = sg.DpiX / 96f;
            Text = "Lorvitor Setup – " + a.Name + " entfernen";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Segoe UI", 10f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            int w = Theme.S(480);

            var lblTitle = new Label(); lblTitle.Text = a.Name + " entfernen?";
            lblTitle.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblTitle.SetBounds(Theme.S(24), Theme.S(20), w - Theme.S(48), Theme.S(36)); Controls.Add(lblTitle);

            string msg = a == Apps.Tunewise
                ? "Tipp: Mach Tweaks vorher in Tunewise unter „Activity & Backups“ rückgängig – nach dem Entfernen geht das nicht mehr.\n\nDie Programmdateien in „Programme\\Lorvitor“ werden gelöscht."
                : "Die Programmdateien in „Programme\\Lorvitor“ werden gelöscht.\n\nDeine Quarantäne (C:\\ProgramData\\Lorvitor) bleibt erhalten – damit kannst du frühere Deinstallationen weiterhin rückgängig machen.";
            var lblMsg = new Label(); lblMsg.UseMnemonic = false; lblMsg.Text = msg;
            lblMsg.ForeColor = Theme.Muted;
            lblMsg.SetBounds(Theme.S(24), Theme.S(62), w - Theme.S(48), Theme.S(100)); Controls.Add(lblMsg);

            // top is in unscaled units; adding 48 for the checkbox pushes the buttons and the
            // client height down together.
            int top = 168;
            if (a == Apps.Tunewise)
            {
                data = new LorvitorCheck("Auch meine Tunewise-Daten löschen (Einstellungen, Backups, Verlauf)", false);
                data.SetBounds(Theme.S(24), Theme.S(top), w - Theme.S(48), Theme.S(40)); Controls.Add(data); top += 48;
            }

            var bCancel = new LorvitorButton("Abbrechen", false); bCancel.Location = new Point(w - Theme.S(296), Theme.S(top + 8));
            bCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            var bRemove = new LorvitorButton("Entfernen", true); bRemove.Location = new Point(w - Theme.S(154), Theme.S(top + 8));
            bRemove.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(bCancel); Controls.Add(bRemove);

            ClientSize = new Size(w, Theme.S(top + 66));
            // In screenshot mode the form saves itself and closes as soon as it is shown, so
            // ShowDialog returns and Run returns 0.
            Shown += delegate
            {
                if (shotTo == null) return;
                SetupForm.SaveImage(this, shotTo); Close();
            };
        }
    }
}
