/*
 * Turns command-line switches into an Options object and then picks one run mode: helper mode when
 * --helper is given, the uninstall flow, or the setup window. Switches that change install
 * behaviour are also kept in PassThrough as command-line text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
namespace EldeFen {
 /// <summary>
 /// Desktop, StartMenu and Launch start true and only the matching --no-* switch turns them off.
 /// </summary>
 class Options {
  public bool Desktop = true; public bool StartMenu = true; public bool Launch = true; public bool Auto;
  public string Update; public string Uninstall; public bool Go;
  public List<string> Select; public string Shots;
  public List<string> PassThrough = new List<string>();
  public bool FromApp; public bool DeleteData;
  public bool HelperProcess; public int WaitPid; public bool NoSelfUpdate;
 }

 static class Program {
  [STAThread]
  static int Main(string[] args) {
   // Any exception from setting TLS 1.2 is swallowed, so startup goes on.
   try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
   var o = new Options(); string helperSource = null, helperApps = null, helperLog = null;
   for (int i = 0; i < args.Length; i++) {
    string a = args[i].ToLowerInvariant();
    // A value switch given last gets "", so "--update" alone sets Update to "".
    string next = (i + 1 < args.Length) ? args[i + 1] : "";
    // The root is made absolute and quoted before it goes into PassThrough.
    if (a == "--test-root") { Engine.TestRoot = System.IO.Path.GetFullPath(next); i++;
     o.PassThrough.Add("--test-root \"" + Engine.TestRoot + "\""); }
    else if (a == "--helper") { helperSource = next; i++; }
    else if (a == "--apps") { helperApps = next; i++; }
    else if (a == "--log") { helperLog = next; i++; }
    else if (a == "--update") { o.Update = next.ToLowerInvariant(); i++; }
    else if (a == "--uninstall") { o.Uninstall = next.ToLowerInvariant(); i++; }
    else if (a == "--wait-pid") { int.TryParse(next, out o.WaitPid); i++; }
    else if (a == "--select") { o.Select = new List<string>(next.ToLowerInvariant().Split(',')); i++; }
    else if (a == "--shots") { o.Shots = next; i++; }
    else if (a == "--go") o.Go = true;
    else if (a == "--auto") { o.Auto = true; o.PassThrough.Add(a); }
    else if (a == "--from-app") o.FromApp = true;
    else if (a == "--delete-data") o.DeleteData = true;
    else if (a == "--no-launch") { o.Launch = false; o.PassThrough.Add(a); }
    else if (a == "--no-desktop") { o.Desktop = false; o.PassThrough.Add(a); }
    else if (a == "--no-startmenu") { o.StartMenu = false; o.PassThrough.Add(a); }
    else if (a == "--helper-process") { o.HelperProcess = true; o.PassThrough.Add(a); }
    else if (a == "--no-self-update") o.NoSelfUpdate = true;
   }
   // Helper mode returns here, before visual styles are set, so no other option affects it.
   if (helperSource != null) return Helper.RunHelper(helperSource, helperApps, helperLog);
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   if (o.Uninstall != null) return UninstallFlow.Run(o);
   // Exit code 2 means Apps.Find returned null for the --update id, and no window is shown.
   if (o.Update != null && Apps.Find(o.Update) == null) return 2;
   Application.Run(new SetupForm(o));
   // This returns whatever Environment.ExitCode was set to while the form ran.
   return Environment.ExitCode;
  }
 }
}
