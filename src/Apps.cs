/*
 * Defines the catalogue of managed apps and the plain data holders passed between the download,
 * install and progress code. Find looks an id up in Managed. FileFor extends that lookup to the
 * two setup ids that are not in Managed, giving the file name that a release URL must end with.
 * Report bundles callbacks whose defaults do nothing, so callers set only the ones they need.
 */
using System;
using System.IO;

namespace EldeFen
{
    class AppDef
    {
        public string Id, Name, Description, File, Folder, Exe, RegKey, ProcessName;
    }

    class Release
    {
        public string Id, Version, Url, Sha, Notes;
        public long Size;
    }

    class Report
    {
        /// <summary>
        /// Receives an id, a fraction (0 to 1, or -1 before a setup download), a status line and a
        /// detail line.
        /// </summary>
        public Action<string, double, string, string> Progress = delegate { };
        public Action<string, string> Error = delegate { };
        public Action<string, string> Done = delegate { };
        /// <summary>
        /// Polled once per downloaded block; returning true makes Download throw
        /// OperationCanceledException.
        /// </summary>
        public Func<bool> Cancelled = delegate { return false; };
    }

    /// <summary>Die von diesem Setup verwalteten Apps.</summary>
    static class Apps
    {
        public const string CrosshairSetupId = "crosshair-setup";
        public const string CrosshairSetupFile = "CrosshairLorvitorSetup.exe";
        public const string SetupId = "setup";
        public const string SetupFile = "LorvitorSetup.exe";
        /// <summary>Öffentlicher Ed25519-Schlüssel, mit dem jede Freigabezeile signiert ist (Schlüsselpaar des Ersatz-Servers in stubs/).</summary>
        public const string AppSigningKeyHex = "099134e8e5f99642f65b45b687ea549e73818c0ed1fa70e6c862f2ddaeefd786";

        public static readonly AppDef Tunewise = new AppDef
        {
            Id = "tunewise", Name = "Tunewise", File = "Tunewise.zip", Folder = "Tunewise",
            Exe = "Tunewise.exe", RegKey = "LorvitorTunewise", ProcessName = "Tunewise",
            Description = "PC-Optimierer – jede Änderung mit Backup, jederzeit rückgängig"
        };
        public static readonly AppDef Uninstaller = new AppDef
        {
            Id = "uninstaller", Name = "Lorvitor Uninstaller", File = "LorvitorUninstaller.zip", Folder = "LorvitorUninstaller",
            Exe = "Lorvitor.exe", RegKey = "LorvitorUninstaller", ProcessName = "Lorvitor",
            Description = "Programme restlos entfernen – mit Quarantäne zum Rückgängigmachen"
        };
        /// <summary>
        /// Only these entries are seen by Find and RemoveRootIfUnused; the setup ids are handled
        /// separately in FileFor.
        /// </summary>
        public static readonly AppDef[] Managed = { Tunewise, Uninstaller };

        public static AppDef Find(string id)
        {
            foreach (var a in Managed) if (a.Id == id) return a;
            return null;
        }

        /// <summary>
        /// Returns null for any id that is neither a managed app nor one of the two setup ids.
        /// </summary>
        public static string FileFor(string id)
        {
            var a = Find(id);
            if (a != null) return a.File;
            if (id == SetupId) return SetupFile;
            if (id == CrosshairSetupId) return CrosshairSetupFile;
            return null;
        }
    }
}
