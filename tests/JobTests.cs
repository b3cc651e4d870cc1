/*
 * Drives the built AlteDex.exe end to end through Sandbox.AlteDex, each test with its own release
 * server and test root, and afterwards checks exit codes, registry values and files. The cases
 * cover automatic install with and without --helper-process, an unreachable server, updating a
 * running app and unknown app ids. They also cover self-update of the setup, the external
 * Crosshair setup, full uninstall and writing page screenshots.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EldeFen.Tests
{
    /// <summary>Die Aufgaben des Programms, je über AlteDex.exe gestartet wie vom Benutzer.</summary>
    public class JobTests : Sandbox
    {
        readonly ReleaseServer server = new ReleaseServer();

        public override void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }

        [Theory]
        [InlineData("")]
        [InlineData("--helper-process")]
        public void AutoInstall_PutsBothAppsWithSetupIntoLorvitorFolder(string flags)
        {
            server.AddApp(Apps.Tunewise, "1.2.0");
            server.AddApp(Apps.Uninstaller, "0.4.0");

            // Both cases run the same selection, once with --helper-process added, and must leave
            // the same installation behind.
            Assert.Equal(0, AlteDex(server.Url, "--auto --select tunewise,uninstaller --no-launch " + flags));

            Assert.Equal("1.2.0", Engine.InstalledVersion(Apps.Tunewise));
            Assert.Equal("0.4.0", Engine.InstalledVersion(Apps.Uninstaller));
            // The install location must lie under the test root's ProgramFiles\Lorvitor folder,
            // which shows that --test-root redirected the install.
            Assert.Equal(Path.Combine(Root, "ProgramFiles", "Lorvitor", "Tunewise"), Engine.ReadManaged(Apps.Tunewise, "InstallLocation"));
            Assert.True(File.Exists(Engine.InstalledSetup));
        }

        [Fact]
        public void AutoInstall_ServerDown_ExitsOne()
        {
            // With no server given, the run must exit with 1 and must not even create Engine.Root.
            Assert.Equal(1, AlteDex(null, "--auto --select tunewise --no-launch"));
            Assert.False(Directory.Exists(Engine.Root));
        }

        [Fact]
        public void Update_InstallsNewestReleaseOverTheApp()
        {
            server.AddApp(Apps.Tunewise, "1.2.0");
            Assert.Equal(0, AlteDex(server.Url, "--auto --select tunewise --no-launch"));
            // A newer release is published after the first install; numeric comparison makes
            // 1.10.0 newer than 1.2.0.
            server.AddApp(Apps.Tunewise, "1.10.0");

            // A short sleep process plays the running app that waits for its update; its id is
            // passed with --wait-pid.
            using (Process app = Process.Start("sleep", "2"))   // die App, die auf ihr Update wartet
                Assert.Equal(0, AlteDex(server.Url, "--update tunewise --wait-pid " + app.Id + " --auto --no-launch"));

            Assert.Equal("1.10.0", Engine.InstalledVersion(Apps.Tunewise));
            // AddApp writes the app name and version as the exe's text, so this proves the file
            // was replaced from the new zip.
            Assert.Equal("Tunewise 1.10.0", File.ReadAllText(Engine.AppExe(Apps.Tunewise)));
        }

        [Theory]
        [InlineData("--update nope")]
        [InlineData("--uninstall nope")]
        public void UnknownApp_ExitsTwo(string args)
        {
            // Unknown ids must exit with 2 before any server is needed, so no server is given.
            Assert.Equal(2, AlteDex(null, args));
        }

        [Fact]
        public void SelfUpdate_PlacesNewerSetupAndRestartsItWithTheSameChoice()
        {
            server.AddApp(Apps.Tunewise, "1.2.0");
            // A newer build of AlteDex.exe from Bin\newer is published as setup release 9.0.0
            // under the setup's file name.
            File.Copy(Path.Combine(Bin, "newer", "AlteDex.exe"), server.Add(Apps.SetupId, "9.0.0", Apps.SetupFile));

            Assert.Equal(0, AlteDex(server.Url, "--auto --select tunewise --no-launch"));

            Assert.Equal("9.0.0", Engine.FileVersion(Engine.InstalledSetup));
            // The app install is checked with Eventually because the restarted setup finishes it
            // after this run has already exited.
            Eventually(() => Engine.InstalledVersion(Apps.Tunewise) == "1.2.0");
        }

        [Fact]
        public void Crosshair_RunsItsCheckedSetupAndReadsTheVersion()
        {
            string exe = server.Add(Apps.CrosshairSetupId, "4.2.6", Apps.CrosshairSetupFile);
            // The external setup is compiled with mcs straight into its release folder, so the
            // server delivers it as the Crosshair release.
            using (Process mcs = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + exe + "\" \"" + ReleaseServer.Stub("CrosshairLorvitorSetup.cs") + "\"") { UseShellExecute = false }))
                mcs.WaitForExit();

            Assert.Equal(0, AlteDex(server.Url, "--auto --select crosshair"));

            Assert.Equal("4.2.6", Engine.CrosshairInstalledVersion());
        }

        [Theory]
        [InlineData("")]
        [InlineData("--helper-process")]
        public void Uninstall_RemovesAppRegistryShortcutsDataAndLorvitorFolder(string flags)
        {
            // Builds the state of an installed Tunewise by hand: app folder and exe, installed
            // setup, a registry entry with a version, the data folder and every shortcut path.
            Directory.CreateDirectory(Engine.AppDir(Apps.Tunewise));
            File.WriteAllText(Engine.AppExe(Apps.Tunewise), "");
            File.WriteAllText(Engine.InstalledSetup, "");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\AlteDexTest\Uninstall\" + Apps.Tunewise.RegKey))
                k.SetValue("DisplayVersion", "1.2.0");
            Directory.CreateDirectory(Engine.TunewiseDataDir());
            foreach (string lnk in Engine.ShortcutPaths(Apps.Tunewise))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                File.WriteAllText(lnk, "");
            }

            Assert.Equal(0, AlteDex(null, "--uninstall tunewise --auto --delete-data " + flags));

            // ReadManaged yields "" once the app's registry entry is gone.
            Assert.Equal("", Engine.ReadManaged(Apps.Tunewise, "DisplayVersion"));
            Assert.False(Directory.Exists(Engine.Root));
            Assert.False(Directory.Exists(Engine.TunewiseDataDir()));
            foreach (string lnk in Engine.ShortcutPaths(Apps.Tunewise)) Assert.False(File.Exists(lnk));
        }

        [Theory]
        [InlineData("", "noxsetup_0.png noxsetup_1.png noxsetup_2.png")]
        [InlineData("--uninstall tunewise ", "noxsetup_uninstall_tunewise.png")]
        public void Shots_WriteThePages(string args, string files)
        {
            string dir = Path.Combine(Root, "shots");

            Assert.Equal(0, AlteDex(null, args + "--shots \"" + dir + "\""));

            // Each named file must exist and be non-empty; the file name serves as the assertion
            // message.
            foreach (string f in files.Split(' ')) Assert.True(new FileInfo(Path.Combine(dir, f)).Length > 0, f);
        }
    }
}
