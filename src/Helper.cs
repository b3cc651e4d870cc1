/*
 * Carries out install, setup self-update and uninstall, either directly or in a second copy of the
 * program started with --helper arguments. Run decides which: unless a helper process is forced,
 * an administrator or a set TestRoot works in-process. Otherwise Run starts the executable, with
 * the runas verb when not elevated, and forwards the child's events. The child enters through
 * RunHelper, whose Report writes each event as a tab-separated line to a shared log file, and the
 * parent polls that file with Relay into its own Report. Work holds the actual sequence, and its
 * error text, or null on success, becomes the result on both sides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace EldeFen
{
    /// <summary>
    /// Installieren, Selbst-Update und Entfernen: im eigenen Prozess oder im (unter Windows erhöhten)
    /// Hilfsprozess „--helper &lt;action&gt; --apps &lt;ids&gt; --log &lt;datei&gt;“, dessen Ereignisse über die Logdatei kommen.
    /// </summary>
    static class Helper
    {
        /// <summary>Null bei Erfolg, sonst der Fehlertext.</summary>
        public static string Run(string action, List<string> ids, Report rep, bool helperProcess)
        {
            // A true helperProcess forces the child process even when the in-process path would be
            // allowed.
            if (!helperProcess && (Engine.IsAdmin() || Engine.TestRoot != null)) return Work(action, ids, rep);
            string log = Path.GetTempFileName();
            try
            {
                // Ids are joined with commas so RunHelper's split restores the list; the temp log
                // path is passed on so both processes use the same file.
                string args = "--helper " + action + " --apps \"" + string.Join(",", ids.ToArray()) + "\" --log \"" + log + "\"";
                if (Engine.TestRoot != null) args += " --test-root \"" + Engine.TestRoot + "\"";
                var psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args) { UseShellExecute = true };
                if (!Engine.IsAdmin()) psi.Verb = "runas";
                long pos = 0; string fail = null;
                using (Process p = Process.Start(psi))
                {
                    bool exited;
                    do
                    {
                        // Relay runs once more after the wait reports exit, so lines written just
                        // before the child ended are still forwarded.
                        exited = p.WaitForExit(200);
                        pos = Relay(log, pos, rep, ref fail);
                    } while (!exited);
                    // A zero exit code means success whatever the log says; otherwise the text of
                    // the last fail line is returned, or a generic message if none arrived.
                    return p.ExitCode == 0 ? null : fail ?? "Der Hilfsprozess ist fehlgeschlagen.";
                }
            }
            catch (Exception e) { return e.Message; }
            finally { Engine.TryDelete(log); }
        }

        /// <summary>Einstieg des Hilfsprozesses: 0 bei Erfolg, 1 bei Fehler.</summary>
        public static int RunHelper(string action, string apps, string log)
        {
            var rep = new Report
            {
                Progress = delegate (string id, double v, string text, string sub)
                {
                    Write(log, "progress", id, v.ToString(CultureInfo.InvariantCulture), text, sub);
                },
                Error = delegate (string id, string msg) { Write(log, "error", id, msg); },
                Done = delegate (string id, string version) { Write(log, "done", id, version); }
            };
            // A null or empty apps argument gives an empty list, and empty entries from doubled
            // commas are dropped.
            var ids = new List<string>((apps ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            string err = Work(action, ids, rep);
            if (err == null) return 0;
            Write(log, "fail", err);
            return 1;
        }

        static string Work(string action, List<string> ids, Report rep)
        {
            try
            {
                Engine.CleanupOld();
                // Uninstall needs no server contact; every other action fetches the app list
                // first, and a failed fetch ends the run with its error.
                if (action == "uninstall")
                {
                    foreach (string id in ids) Engine.UninstallApp(Apps.Find(id));
                    Engine.RemoveRootIfUnused();
                    return null;
                }
                string err;
                Dictionary<string, object> apps = Engine.FetchApps(out err);
                if (apps == null) return err;
                if (action == "setup")
                {
                    Release setup = Engine.ValidRelease(apps, Apps.SetupId, out err);
                    if (setup == null) return err;
                    Engine.EnsureSetupInstalled(setup, rep);
                    return null;
                }
                Engine.EnsureSetupInstalled(null, rep);   // damit die AlteDex.exe des UninstallString da ist
                string fail = null;
                foreach (string id in ids)
                {
                    // Each app is tried on its own: a failed release check or install is reported
                    // through rep.Error, the loop goes on, and only the last failure's message is
                    // returned.
                    try
                    {
                        Release r = Engine.ValidRelease(apps, id, out err);
                        if (r == null) throw new IOException(err);
                        Engine.InstallApp(Apps.Find(id), r, rep);
                    }
                    catch (Exception e) { rep.Error(id, e.Message); fail = e.Message; }
                }
                return fail;
            }
            catch (Exception e) { return e.Message; }
        }

        // Eine Zeile je Ereignis, Felder durch Tabulatoren getrennt.
        static void Write(string log, params string[] fields)
        {
            // Tabs and line breaks inside a field become spaces so that one event stays one line
            // with a fixed field count: "a\tb" is written as "a b", and a null field becomes
            // empty.
            for (int i = 0; i < fields.Length; i++) fields[i] = (fields[i] ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            byte[] line = Encoding.UTF8.GetBytes(string.Join("\t", fields) + "\n");
            using (var f = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) f.Write(line, 0, line.Length);
        }

        // Liest die neuen vollständigen Zeilen ab pos und reicht sie an rep weiter; gibt die neue Position zurück.
        static long Relay(string log, long pos, Report rep, ref string fail)
        {
            byte[] data; int n;
            using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = pos;
                data = new byte[f.Length - pos];
                n = f.Read(data, 0, data.Length);
            }
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                // Only lines ended by a newline are parsed; since a newline byte never occurs
                // inside a multi-byte UTF-8 character, decoding each complete line on its own is
                // enough.
                if (data[i] != '\n') continue;
                string[] p = Encoding.UTF8.GetString(data, start, i - start).Split('\t');
                start = i + 1;
                // Lines with an unknown tag or an unexpected field count are skipped; the progress
                // value is parsed with the invariant culture, matching how RunHelper formats it.
                if (p[0] == "progress" && p.Length == 5)
                    rep.Progress(p[1], double.Parse(p[2], CultureInfo.InvariantCulture), p[3], p[4]);
                else if (p[0] == "error" && p.Length == 3) rep.Error(p[1], p[2]);
                else if (p[0] == "done" && p.Length == 3) rep.Done(p[1], p[2]);
                else if (p[0] == "fail" && p.Length == 2) fail = p[1];
            }
            // A trailing incomplete line is not consumed: for "done\tx\t1\nprog", start is 9, so
            // the next call begins again at "prog".
            return pos + start;
        }
    }
}
