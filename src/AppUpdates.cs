using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace LanteMex {
  // The update check and install the page asks for. These run on the thread
  // pool, so the window never waits on the network.
  internal sealed class AppUpdates {
    private readonly Action<string> post;
    // Only one at a time, and an install may ask to come after a check.
    private readonly object gate = new object();
    /// <summary>
    /// busy marks a run in progress and busyInstalling says whether it installs. An install asked
    /// for during a check sets installWaiting and runs right after the check. Any other request
    /// made while busy is dropped.
    /// </summary>
    private bool busy, busyInstalling, installWaiting;

    public AppUpdates(Action<string> post) { this.post = post; }

    // "update-install" installs; anything else only checks.
    public void Ask(string type) {
      bool install = type == "update-install";
      // With the off switch set, the page gets an error for whichever request it made, and nothing
      // is queued.
      if (Updater.TurnedOff(Environment.GetEnvironmentVariable(Updater.OffSwitch))) {
        Say("error", null, null, install ? "install" : "check"); return;
      }
      lock (gate) {
        if (busy) {
          if (install && !busyInstalling) installWaiting = true;
          return;
        }
        busy = true;
        busyInstalling = install;
      }
      System.Threading.ThreadPool.QueueUserWorkItem(delegate { Run(install); });
    }

    private void Run(bool install) {
      while (true) {
        try { if (install) Install(); else Check(); }
        catch (Exception) { Say("error", null, null, install ? "install" : "check"); }
        // busy stays set while a waiting install becomes the next pass, so no request can start in
        // between. busy clears only when nothing waits. A failed pass reports its error first and
        // still reaches this point.
        lock (gate) {
          if (!installWaiting) { busy = false; busyInstalling = false; break; }
          installWaiting = false; install = busyInstalling = true;
        }
      }
    }

    // Where to check and how to prove it, in one place.
    private static void Where(out string url, out System.Security.Cryptography.RSAParameters key, out bool allowHttp) {
      Updater.ForThisApp(out url, out key, out allowHttp);
    }

    // Only an installed copy can be replaced; any other copy is told to update
    // by hand. LANTEMEX_NO_INSTALL set to "1" turns installing off.
    private static bool CanInstall() {
      return Setup.RunningInstalled() && Environment.GetEnvironmentVariable("LANTEMEX_NO_INSTALL") != "1";
    }

    private static bool Newer(Updater.Manifest m) {
      // A manifest without a Windows entry never counts as newer, so it is reported as the latest.
      return m.Windows != null && Updater.CompareVersions(m.Version, BuildInfo.Version) > 0;
    }

    private void Check() {
      string url; System.Security.Cryptography.RSAParameters key; bool http;
      Where(out url, out key, out http);
      var m = Updater.Fetch(url, Updater.AppId, key, http);
      if (!Newer(m)) { Say("latest", BuildInfo.Version, null, null); return; }
      if (!CanInstall()) { Say("manual", m.Version, m.Note, null); return; }
      Say("available", m.Version, m.Note, null);
    }

    private void Install() {
      if (!CanInstall()) { Say("manual", null, null, null); return; }
      Say("downloading", null, null, null);
      string url; System.Security.Cryptography.RSAParameters key; bool http;
      Where(out url, out key, out http);
      var m = Updater.Fetch(url, Updater.AppId, key, http);
      // The manifest is fetched again rather than reused from a check, so only a version seen just
      // now is installed.
      if (!Newer(m)) { Say("latest", BuildInfo.Version, null, null); return; }
      string path = Updater.Download(m, m.Windows, Paths.UpdatesDir, http);
      // The file is only run if it is the program the manifest describes; the
      // signed manifest is what says so.
      Updater.CheckProgramVersion(path, m.Version, BuildInfo.Version);
      Say("ready", m.Version, m.Note, null);
      // The page has 1.5 s to show the ready state before setup takes over.
      System.Threading.Thread.Sleep(1500);
      // Setup is about to open its own window. Say that while this one is still
      // here to have it, or Windows takes the new window away from under the click.
      Native.AllowSetForegroundWindow(Native.ASFW_ANY);
      Updater.Start(path);
    }

    private void Say(string state, string latest, string note, string during) {
      var d = new Dictionary<string, object>(); d["type"] = "update"; d["state"] = state; d["current"] = BuildInfo.Version;
      if (latest != null) d["latest"] = latest;
      if (note != null) d["note"] = note;
      if (during != null) d["during"] = during;
      string json;
      // Say never throws. Run's catch calls it, and an exception there would escape the
      // thread-pool work item.
      try { json = new JavaScriptSerializer().Serialize(d); } catch (Exception) { return; }
      post(json);
    }
  }
}
