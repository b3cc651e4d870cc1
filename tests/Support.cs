/*
 * Provides the shared test scaffolding. Sandbox gives each test a fresh temporary root and empty
 * test registry keys, sets Engine.TestRoot for in-process calls, and runs AlteDex.exe under mono
 * with the same root. ReleaseServer starts the python release server on a free loopback port over
 * a private releases folder, where Add and AddApp place release files. Because the static TestRoot
 * and the registry keys are shared, parallel test runs are switched off for the whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

// Alle Läufe teilen sich HKCU\Software\AlteDexTest und Engine.TestRoot.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeFen.Tests
{
    /// <summary>Eigener Testordner und leere Test-Registry je Test; startet AlteDex.exe unter Mono.</summary>
    public abstract class Sandbox : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps the roots of successive tests apart.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "altedex-" + Guid.NewGuid().ToString("N"));

        protected Sandbox()
        {
            // The false argument makes a missing key no error, so the very first test also starts
            // cleanly.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AlteDexTest", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CrosshairAlteDexTest", false);
            Directory.CreateDirectory(Root);
            // Setting the static root lets test code call Engine methods on the same folders the
            // child process gets through --test-root.
            Engine.TestRoot = Root;
        }

        public virtual void Dispose()
        {
            Engine.TestRoot = null;
            Engine.DeleteDir(Root);
        }

        /// <summary>AlteDex.exe mit --test-root und den Argumenten; gibt den Exit-Code zurück.</summary>
        protected int AlteDex(string server, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "AlteDex.exe") + "\" --test-root \"" + Root + "\" " + args)
            {
                UseShellExecute = false
            };
            // A null server gives a fixed loopback address that the server-down test expects to be
            // unreachable.
            psi.EnvironmentVariables["LORVITOR_SERVER"] = server ?? "http://127.0.0.1:1";
            using (Process p = Process.Start(psi))
            {
                // A run longer than 120 seconds is killed and reported as a TimeoutException
                // carrying the arguments.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("AlteDex " + args); }
                return p.ExitCode;
            }
        }

        protected static void Eventually(Func<bool> condition)
        {
            // Polls every 100 ms up to 600 times, about a minute, and then asserts once more, so
            // any failure comes from that final check.
            for (int i = 0; i < 600 && !condition(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }
    }

    /// <summary>stubs/server.py auf einem freien Port, mit eigenem Freigabeordner.</summary>
    sealed class ReleaseServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "releases-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly Process proc;

        public ReleaseServer()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // python can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Directory.CreateDirectory(Dir);
            proc = Process.Start(new ProcessStartInfo("python3", "\"" + Stub("server.py") + "\" --port " + port + " --releases \"" + Dir + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            proc.StandardOutput.ReadLine();   // „serving …“ steht da, sobald der Port offen ist
            Url = "http://127.0.0.1:" + port;
        }

        public static string Stub(string name)
        {
            // Walks up from the test binary's folder through each parent until a stubs folder
            // holds the file, and throws FileNotFoundException if none does.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
            throw new FileNotFoundException(name);
        }

        public string Add(string id, string version, string file)
        {
            // Releases are laid out as Dir\id\version\file; only the folder is created here, and
            // the caller writes the file to the returned path.
            string dir = Path.Combine(Dir, id, version);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, file);
        }

        /// <summary>Eine App-Freigabe: ein Zip mit der EXE der App.</summary>
        public void AddApp(AppDef a, string version)
        {
            // The folder name joins id and version so each release packs its own content; the
            // exe's text "Name version" lets tests read back which release is installed.
            string content = Path.Combine(Dir, "content-" + a.Id + version);
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, a.Exe), a.Name + " " + version);
            ZipFile.CreateFromDirectory(content, Add(a.Id, version, a.File));
        }

        public void Dispose()
        {
            // Kill can throw if the process has already ended; this is ignored so the releases
            // folder is still deleted.
            try { proc.Kill(); } catch { }
            proc.Dispose();
            Engine.DeleteDir(Dir);
        }
    }
}
