/*
 * Does the machine-side work of installing, updating and removing the managed apps and the setup
 * executable itself. Every path hangs off Root, and setting TestRoot redirects those paths and
 * both registry bases into a test area. An install runs FetchApps, then ValidRelease to check one
 * manifest row and its Ed25519 signature, then Download to stream and hash the file, then
 * InstallApp to unpack, swap folders and register. Removal runs WaitClosed, deletes the folder and
 * calls Unregister; RemoveRootIfUnused then clears the whole root once no managed app remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace EldeFen
{
    internal static class Engine
    {
        public const string UserAgent = "AlteDex";

        public static string TestRoot;   // Testmodus: alles an einen Ort legen, Registry unter CurrentUser statt HKLM

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existing, string newName, int flags);

        // ---------- Pfade ----------
        public static string Root {
            // Staging, the app folders and the installed setup all derive from Root, so changing
            // it moves all of them together.
            get { return TestRoot != null
                    ? Path.Combine(TestRoot, "ProgramFiles", "Lorvitor")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lorvitor"); }
        }
        public static string Staging { get { return Path.Combine(Root, "_staging"); } }
        public static string InstalledSetup { get { return Path.Combine(Root, "AlteDex.exe"); } }
        public static string AppDir(AppDef a) { return Path.Combine(Root, a.Folder); }
        public static string AppExe(AppDef a) { return Path.Combine(AppDir(a), a.Exe); }
        public static string DesktopDir()
        {
            return TestRoot != null ? Path.Combine(TestRoot, "Desktop")
                                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
        public static string ProgramsDir()
        {
            return TestRoot != null ? Path.Combine(TestRoot, "Startmenue")
                                    : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        }
        public static string DownloadsDir()
        {
            return TestRoot != null ? Path.Combine(TestRoot, "downloads")
                                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvitor", "downloads");
        }
        public static string TunewiseDataDir()   // %LocalAppData%\Tunewise
        {
            return TestRoot != null ? Path.Combine(TestRoot, "TunewiseData")
                                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tunewise");
        }

        /// <summary>
        /// Any failure while querying the token counts as not an administrator.
        /// </summary>
        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // ---------- Version der Setup-EXE ----------
        public static string SelfVersion()
        {
            // Falls back to "0.0.0" when the assembly carries no informational version, so Compare
            // ranks it below any published version.
            object[] attr = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            return attr.Length > 0 ? ((AssemblyInformationalVersionAttribute)attr[0]).InformationalVersion : "0.0.0";
        }

        public static string FileVersion(string path)
        {
            // An empty result means the file is missing or its version could not be read;
            // EnsureSetupInstalled treats that as nothing installed.
            try { return File.Exists(path) ? (FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "") : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Compares only the first three dot-separated parts as numbers, and missing or non-numeric
        /// parts count as 0. Example: "1.10.0" against "1.9.5" gives 10 against 9 at the second
        /// part, so the result is positive. "2.0" equals "2.0.0", and any fourth part is ignored.
        /// </summary>
        public static int Compare(string a, string b)
        {
            string[] aa = (a ?? "").Split('.'), bb = (b ?? "").Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < aa.Length) int.TryParse(aa[i], out x);
                if (i < bb.Length) int.TryParse(bb[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        // ---------- Registry ----------
        static RegistryKey ManagedBase(bool write)
        {
            if (TestRoot != null)   // der Test fasst die echte Registry nicht an
                return write ? Registry.CurrentUser.CreateSubKey(@"Software\AlteDexTest\Uninstall")
                             : Registry.CurrentUser.OpenSubKey(@"Software\AlteDexTest\Uninstall");
            // Opening the 64-bit view explicitly makes a 32-bit process read the same Uninstall
            // key that 64-bit tools see.
            RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return write ? r.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                         : r.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        }

        public static string ReadManaged(AppDef a, string name)
        {
            try
            {
                // A missing base key, a missing app key or any read error all yield "", and
                // surrounding whitespace and quotes are stripped from the value.
                using (RegistryKey b = ManagedBase(false))
                using (RegistryKey k = b == null ? null : b.OpenSubKey(a.RegKey))
                    return k == null ? "" : Convert.ToString(k.GetValue(name, "")).Trim().Trim('"');
            }
            catch { return ""; }
        }

        // Eine Version zählt nur als installiert, wenn die EXE tatsächlich da ist.
        public static string InstalledVersion(AppDef a)
        {
            string v = ReadManaged(a, "DisplayVersion");
            return v.Length > 0 && File.Exists(AppExe(a)) ? v : "";
        }

        /// <summary>
        /// Writes the uninstall entry. InstallApp calls it only after the new folder is in place,
        /// so EstimatedSize measures the installed files.
        /// </summary>
        static void Register(AppDef a, string version)
        {
            string dir = AppDir(a), exe = AppExe(a);
            using (RegistryKey b = ManagedBase(true))
            using (RegistryKey k = b.CreateSubKey(a.RegKey))
            {
                k.SetValue("DisplayName", a.Name);
                k.SetValue("DisplayVersion", version);
                k.SetValue("Publisher", "Lorvitor");
                k.SetValue("DisplayIcon", "\"" + exe + "\",0");
                k.SetValue("InstallLocation", dir);
                // Points at the copy at InstalledSetup, not at whichever executable is currently
                // running.
                k.SetValue("UninstallString", "\"" + InstalledSetup + "\" --uninstall " + a.Id);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // The size is stored in KiB and clamped to the int range because the value is a
                // DWORD; for example, 52,428,800 bytes are stored as 51200.
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, DirSize(dir) / 1024L), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        static void Unregister(AppDef a)
        {
            try
            {
                // Passing false makes a missing key no error, and any other failure is swallowed
                // as well.
                using (RegistryKey b = ManagedBase(true)) b.DeleteSubKeyTree(a.RegKey, false);
            }
            catch { }
        }

        /// <summary>
        /// Unlike the managed apps, the crosshair product is read from the current user's hive in
        /// both modes.
        /// </summary>
        static string CrosshairKey { get { return TestRoot != null ? @"Software\CrosshairAlteDexTest\Uninstall" : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CrosshairLorvitor"; } }
        public static string CrosshairInstalledVersion()
        {
            try
            {
                using (RegistryKey r = Registry.CurrentUser.OpenSubKey(CrosshairKey))
                {
                    if (r == null) return "";
                    string v = Convert.ToString(r.GetValue("DisplayVersion", "")).Trim();
                    string loc = Convert.ToString(r.GetValue("InstallLocation", "")).Trim().Trim('"');
                    // As in InstalledVersion, a registry version counts only when the expected
                    // executable exists under InstallLocation.
                    return v.Length > 0 && File.Exists(Path.Combine(loc, "Crosshair Lorvitor.exe")) ? v : "";
                }
            }
            catch { return ""; }
        }

        // ---------- Koordination ----------
        public static Dictionary<string, object> FetchApps(out string err)
        {
            err = "";
            try
            {
                // Trailing slashes are trimmed so the path joins with exactly one slash.
                string url = Updater.ManifestUrl.TrimEnd('/') + "/v1/apps";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = UserAgent + "/" + SelfVersion();
                req.Timeout = 15000;
                string text;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
                // Returns the raw parsed object; ValidRelease expects a top-level "apps"
                // dictionary keyed by app id.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            }
            catch (Exception e)
            {
                // Any failure, including a malformed JSON body, returns null and puts a
                // user-facing message in err.
                err = "Keine Verbindung zum Server (" + e.Message + ").";
                return null;
            }
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Missing keys and null values become "". Numbers are formatted with the invariant
            // culture so that "size" parses regardless of locale.
            return d != null && d.TryGetValue(k, out v) && v != null
                ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Requires exactly three numeric parts: "1.2.345" passes, while "1.2" and "1.2.3-beta"
        /// fail.
        /// </summary>
        static readonly Regex VersionRe = new Regex(@"^\d{1,4}\.\d{1,4}\.\d{1,6}$");
        /// <summary>
        /// Accepts lowercase hex only, which matches the lowercase hash that Download computes.
        /// </summary>
        static readonly Regex ShaRe = new Regex(@"^[0-9a-f]{64}$");

        // Die Freigabezeile muss zur erwarteten Download-Adresse passen und korrekt signiert sein.
        public static Release ValidRelease(Dictionary<string, object> apps, string id, out string err)
        {
            err = "";
            // A missing or wrongly typed level collapses to null and is reported as not yet
            // available, rather than as a signature failure.
            var all = apps != null && apps.ContainsKey("apps") ? apps["apps"] as Dictionary<string, object> : null;
            var row = all != null && all.ContainsKey(id) ? all[id] as Dictionary<string, object> : null;
            if (row == null) { err = "noch nicht verfügbar"; return null; }
            Release r = new Release();
            r.Id = Str(row, "id"); r.Version = Str(row, "version"); r.Url = Str(row, "url");
            r.Sha = Str(row, "sha256"); r.Notes = Str(row, "notes");
            // A missing or non-numeric size leaves Size at 0, which fails the check below.
            long.TryParse(Str(row, "size"), out r.Size);
            string sig = Str(row, "sig");
            // The URL must equal one rebuilt from the id, the version and the FileFor name. For
            // example, version 1.2.3 of "tunewise" must be
            // <manifest>/dl/tunewise/1.2.3/Tunewise.zip.
            string expectUrl = Updater.ManifestUrl.TrimEnd('/') + "/dl/" + id + "/" + r.Version + "/" + Apps.FileFor(id);
            // 128 hex characters decode to 64 bytes, the size of an Ed25519 signature.
            bool ok = r.Id == id && VersionRe.IsMatch(r.Version) && ShaRe.IsMatch(r.Sha)
                      && r.Url == expectUrl && r.Size > 0 && sig.Length == 128;
            if (ok)
            {
                // The signed text binds the id, version, hash and URL with "|" separators, so
                // changing any of these fields in the row breaks verification.
                string msg = "lorvitor-app|" + id + "|" + r.Version + "|" + r.Sha + "|" + r.Url;
                // Hex decoding errors and exceptions thrown during verification both count as
                // invalid.
                try { ok = Ed25519.Verify(Ed25519.FromHex(Apps.AppSigningKeyHex), Encoding.UTF8.GetBytes(msg), Ed25519.FromHex(sig)); }
                catch { ok = false; }
            }
            if (!ok) { err = "Freigabe nicht korrekt signiert – gesperrt"; return null; }
            return r;
        }

        // Ein Weg für alle: auf die Platte, Prüfsumme gegen die signierte Zeile, dann erst der Blick nach drinnen.
        public static void Download(Release r, string target, Report rep, string label)
        {
            // Data is written to a side file, and the target is replaced only after the hash
            // matches. The finally block removes the side file on every path, including cancel and
            // error.
            string tmp = target + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            TryDelete(tmp);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(r.Url);
            req.UserAgent = UserAgent + "/" + SelfVersion();
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    using (WebResponse resp = req.GetResponse())
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        // Content-Length is preferred; when the server sends none, the signed size
                        // drives the progress figures.
                        long total = resp.ContentLength > 0 ? resp.ContentLength : r.Size;
                        byte[] buf = new byte[65536];
                        long done = 0; int read, last = Environment.TickCount - 101;   // erster Block sofort, auch bei negativem Zähler
                        while ((read = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Checked before each write, so a cancel takes effect within one 64
                            // KiB block.
                            if (rep.Cancelled()) throw new OperationCanceledException();
                            f.Write(buf, 0, read);
                            // Hashing each buffer as it is written avoids a second pass over the
                            // file.
                            sha.TransformBlock(buf, 0, read, null, 0);
                            done += read;
                            if (Environment.TickCount - last > 100)
                            {
                                last = Environment.TickCount;
                                // The crosshair setup reports under "crosshair" instead of its
                                // release id. The fraction is scaled to 0.85 so that InstallApp's
                                // later steps at 0.88, 0.93 and 1 continue from it; 30 MB of 60 MB
                                // reports 0.425.
                                rep.Progress(r.Id == Apps.CrosshairSetupId ? "crosshair" : r.Id,
                                    total > 0 ? 0.85 * done / total : 0,
                                    "Lade " + label + " " + r.Version + " …",
                                    (done / 1048576.0).ToString("0.0") + " von " + (total / 1048576.0).ToString("0.0") + " MB");
                            }
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    // A mismatch throws before the move, so the target keeps whatever it held
                    // before.
                    if (got != r.Sha) throw new IOException("Die heruntergeladene Datei passt nicht zur Signatur – sie wurde verworfen. Bitte erneut versuchen.");
                }
                // File.Move refuses to overwrite an existing file, so the old target is deleted
                // first.
                TryDelete(target);
                File.Move(tmp, target);
            }
            finally { TryDelete(tmp); }
        }

        // ---------- App ----------
        public static void InstallApp(AppDef a, Release r, Report rep)
        {
            // The package is downloaded into staging, unpacked to "<Folder>.new", checked for its
            // executable, then swapped with the live folder. The previous folder survives as
            // ".old" only until the move succeeds.
            Directory.CreateDirectory(Staging);
            string zip = Path.Combine(Staging, a.File);
            Download(r, zip, rep, a.Name);

            rep.Progress(a.Id, 0.88, "Entpacke " + a.Name + " …", "Prüfsumme und Signatur korrekt ✓");
            string ext = Path.Combine(Staging, a.Folder + ".new");
            DeleteDir(ext);
            // ExtractToDirectory fails on files that already exist, hence the DeleteDir just
            // above.
            ZipFile.ExtractToDirectory(zip, ext);
            TryDelete(zip);

            // einzelner Oberordner mit allem darin
            string src = ext;
            // Archives that wrap everything in one top folder are unwrapped: no files and exactly
            // one directory at the top make that directory the source.
            if (Directory.GetFiles(src).Length == 0 && Directory.GetDirectories(src).Length == 1)
                src = Directory.GetDirectories(src)[0];
            if (!File.Exists(Path.Combine(src, a.Exe)))
            {
                DeleteDir(ext);
                throw new IOException("Das Paket ist unvollständig (" + a.Exe + " fehlt).");
            }

            rep.Progress(a.Id, 0.93, "Installiere " + a.Name + " …", "");
            // Throws after 15 seconds if an instance started from this folder is still running.
            WaitClosed(a, 15000);
            string dir = AppDir(a), old = dir + ".old";
            DeleteDir(old);
            // Renaming fails while files inside are in use. That failure is reported as the app
            // still running and leaves the old install where it was.
            if (Directory.Exists(dir))
                try { Directory.Move(dir, old); }
                catch (IOException) { DeleteDir(ext); throw new IOException(a.Name + " läuft noch – bitte schließen und erneut versuchen."); }
            // src may be the inner top folder, so ext is deleted afterwards to remove the empty
            // shell left behind.
            Directory.Move(src, dir);
            DeleteDir(old);
            DeleteDir(ext);
            Register(a, r.Version);
            rep.Progress(a.Id, 1, a.Name + " " + r.Version + " installiert ✓", "");
            rep.Done(a.Id, r.Version);
        }

        // Setup aktualisiert sich selbst: die neue EXE wird daneben abgelegt und dann gegen die alte getauscht.
        public static void EnsureSetupInstalled(Release server, Report rep)
        {
            // Puts at InstalledSetup either the server's newer build or a copy of the running
            // executable, whichever version is higher. It does nothing when the installed file
            // already reaches that version. Example: own 1.4.0, server 1.5.0, installed 1.4.0
            // leads to a download of 1.5.0; with no server row and 1.4.0 installed, it returns at
            // once.
            Directory.CreateDirectory(Root);
            string installed = InstalledSetup, me = Assembly.GetExecutingAssembly().Location;
            string have = FileVersion(installed);
            string own = SelfVersion();
            bool newer = server != null && Compare(server.Version, own) > 0;
            string target = newer ? server.Version : own;
            // An empty have means the file is missing or unreadable, which forces installation.
            if (have.Length > 0 && Compare(have, target) >= 0) return;   // installierte Kopie ist aktuell

            string staged = installed + ".new";
            if (newer)
            {
                rep.Progress(Apps.SetupId, -1, "Aktualisiere AlteDex auf " + server.Version + " …", "");
                Download(server, staged, rep, "AlteDex");
            }
            else
            {
                // Skips copying a file onto itself when this process already runs from
                // InstalledSetup.
                if (SamePath(me, installed)) return;   // läuft schon von der eigentlichen Stelle
                File.Copy(me, staged, true);
            }
            // File.Move will not overwrite, so the current file is moved aside to ".old" first. If
            // the final delete fails, CleanupOld retries on a later run.
            string old = installed + ".old";
            TryDelete(old);
            if (File.Exists(installed)) File.Move(installed, old);
            File.Move(staged, installed);
            TryDelete(old);
        }

        // .old wird räumen, wer später wieder hinschaut.
        public static void CleanupOld()
        {
            TryDelete(InstalledSetup + ".old");
        }

        // ---------- Deinstallation ----------
        public static void UninstallApp(AppDef a)
        {
            // Deletion starts only after no instance from this folder is running. Access errors
            // during deletion are reported with the same "still running" message.
            WaitClosed(a, 15000);
            string dir = AppDir(a);
            if (Directory.Exists(dir))
                try { Directory.Delete(dir, true); }
                catch (IOException) { throw new IOException(a.Name + " läuft noch – bitte schließen und erneut versuchen."); }
                catch (UnauthorizedAccessException) { throw new IOException(a.Name + " läuft noch – bitte schließen und erneut versuchen."); }
            // Runs even when the folder was already absent, so a leftover registry entry is
            // removed as well.
            Unregister(a);
        }

        // Sobald nichts mehr verwaltet ist, verschwindet der Ordner – samt Setup.
        public static void RemoveRootIfUnused()
        {
            // Root is kept while any managed app still has a folder or a registry version.
            foreach (AppDef a in Apps.Managed)
                if (Directory.Exists(AppDir(a)) || ReadManaged(a, "DisplayVersion").Length > 0) return;
            DeleteDir(Staging);
            foreach (string f in new string[] { InstalledSetup + ".old", InstalledSetup + ".new", InstalledSetup })
                if (File.Exists(f)) { try { File.Delete(f); } catch { MoveFileEx(f, null, 4); } }
            // The non-recursive delete fails if anything remains in Root, and the same MoveFileEx
            // fallback is then used.
            try { Directory.Delete(Root, false); } catch { MoveFileEx(Root, null, 4); }
        }

        // ---------- Prozesse ----------
        // Andere Programme mit demselben Namen bleiben unberührt: nur was aus dem Zielordner stammt zählt.
        public static List<Process> RunningInstances(AppDef a)
        {
            List<Process> list = new List<Process>();
            string exe = AppExe(a);
            foreach (Process p in Process.GetProcessesByName(a.ProcessName))
            {
                // Matching processes are returned undisposed and the caller must dispose them;
                // non-matching ones are disposed here.
                try { if (SamePath(p.MainModule.FileName, exe)) { list.Add(p); continue; } }
                catch { /* fremd oder elevated */ }
                p.Dispose();
            }
            return list;
        }
        public static bool IsRunning(AppDef a)
        {
            List<Process> list = RunningInstances(a);
            // Only the count is needed, so every returned handle is released at once.
            foreach (Process p in list) p.Dispose();
            return list.Count > 0;
        }

        static void WaitClosed(AppDef a, int ms)
        {
            // Polls every 300 ms and, after ms milliseconds, throws the same "still running"
            // message that the callers use.
            int limit = Environment.TickCount + ms;
            while (IsRunning(a))
            {
                if (Environment.TickCount > limit)
                    throw new IOException(a.Name + " läuft noch – bitte schließen und erneut versuchen.");
                System.Threading.Thread.Sleep(300);
            }
        }

        // ---------- Helfer ----------
        public static bool WaitForPid(int pid, int ms)
        {
            // Returns true when the process exits or no longer exists, and false on timeout or any
            // other error. GetProcessById throws ArgumentException when no process has that id.
            try
            {
                // Unter Mono kehrt WaitForExit bei fremden Prozessen sofort zurück: in kurzen Schritten nachsehen.
                using (Process p = Process.GetProcessById(pid))
                    for (int limit = Environment.TickCount + ms; !p.WaitForExit(200); System.Threading.Thread.Sleep(200))
                        if (Environment.TickCount > limit) return false;
                return true;
            }
            catch (ArgumentException) { return true; }   // war schon weg
            catch { return false; }
        }

        // Verknüpfungen über WScript.Shell.
        public static string Shortcut(string lnk, string target, string description)
        {
            // Both COM objects are released in finally, even after a failure. An empty return
            // means success; a failure message ends in a space so several messages can be joined.
            object shell = null, link = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sh = shell;
                link = sh.CreateShortcut(lnk);
                dynamic l = link;
                l.TargetPath = target;
                l.WorkingDirectory = Path.GetDirectoryName(target);
                l.IconLocation = target + ",0";
                l.Description = description;
                l.Save();
                return "";
            }
            catch (Exception e)
            {
                return "Verknüpfung „" + Path.GetFileNameWithoutExtension(lnk) + "“ fehlgeschlagen (" + e.Message + "). ";
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        // Desktop und Startmenü.
        public static string[] ShortcutPaths(AppDef a)
        {
            // Both paths are built from the display name, so UninstallFlow can delete them by
            // computing the same paths again.
            return new string[] { Path.Combine(DesktopDir(), a.Name + ".lnk"), Path.Combine(ProgramsDir(), a.Name + ".lnk") };
        }

        public static bool SamePath(string a, string b)
        {
            // Compares full paths case-insensitively after trimming trailing backslashes, so
            // "C:\X\" matches "c:\x"; invalid paths compare unequal.
            try { return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        public static void TryDelete(string path)
        {
            // Errors are ignored, so callers cannot tell whether the file is actually gone.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        public static void DeleteDir(string dir)
        {
            // Errors are ignored, so a partly deleted tree can remain.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        static long DirSize(string dir)
        {
            long s = 0;
            // Any error stops the sum and returns what was counted so far.
            try { foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) s += new FileInfo(f).Length; }
            catch { }
            return s;
        }
    }
}
