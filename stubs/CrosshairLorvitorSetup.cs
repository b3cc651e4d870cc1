// Stand-in for the separate Crosshair Lorvitor setup (another program, not part of this project).
// Compile: mcs -out:CrosshairLorvitorSetup.exe stubs/CrosshairLorvitorSetup.cs
// Run as SetupForm.InstallCrosshair runs it: --test-root R --dir D --auto --no-launch --no-desktop --no-startmenu.
// It puts "Crosshair Lorvitor.exe" into D and writes DisplayVersion and InstallLocation under the key that
// Engine.CrosshairInstalledVersion reads.
using System;
using System.IO;
using Microsoft.Win32;

static class CrosshairLorvitorSetup
{
    const string Version = "4.2.6";

    static int Main(string[] args)
    {
        string testRoot = null, dir = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--test-root") testRoot = args[i + 1];
            else if (args[i] == "--dir") dir = args[i + 1];
        }
        if (dir == null)
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crosshair Lorvitor");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Crosshair Lorvitor.exe"), "Crosshair Lorvitor " + Version);
        string key = testRoot != null ? @"Software\CrosshairAlteDexTest\Uninstall"
                                      : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CrosshairLorvitor";
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
        {
            k.SetValue("DisplayVersion", Version);
            k.SetValue("InstallLocation", dir);
        }
        return 0;
    }
}
