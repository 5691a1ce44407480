/*
 * Installs the running exe for the current user: it copies the file into InstallDir, writes an
 * uninstall entry under HKCU, and creates Start-menu and Desktop shortcuts. It also updates an
 * older installed copy and removes everything again on uninstall. HandOffToInstalled and
 * OfferInstall take a named mutex (SetupLock) themselves, and Main calls Uninstall while holding
 * it, so launches at the same moment do not interleave their copy and registry work. If copying or
 * registry writing fails, the install is rolled back; a shortcut failure is only reported.
 * Shortcuts are handled through late-bound WScript.Shell COM calls. A declined install is
 * remembered per exe path in a text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace LanteMex
{
    static class Setup
    {
        /// <summary>
        /// After two minutes of waiting, setup goes ahead without owning the lock.
        /// </summary>
        const int SetupWaitMs = 120000;

        static string Description { get { return Brand.Description; } }

        static string Link(string dir, string name)
        {
            return Path.Combine(dir, name + ".lnk");
        }

        static string StartMenuLink { get { return Link(Paths.StartMenuDir, "LanteMex"); } }
        static string DesktopLink { get { return Link(Paths.DesktopDir, "LanteMex"); } }

        sealed class SetupLock : IDisposable
        {
            readonly Mutex mutex;
            readonly bool owned;

            /// <summary>
            /// Waits for the machine-wide setup mutex. On a timeout, owned stays false and the
            /// caller still goes ahead. An abandoned mutex counts as acquired, because WaitOne gave
            /// this thread ownership even though it threw.
            /// </summary>
            public SetupLock()
            {
                mutex = new Mutex(false, SingleInstance.BaseName() + ".setup");
                try { owned = mutex.WaitOne(SetupWaitMs, false); }
                catch (AbandonedMutexException) { owned = true; }
            }

            /// <summary>
            /// Releases the mutex only if it was acquired, because ReleaseMutex throws when the
            /// calling thread does not own it.
            /// </summary>
            public void Dispose()
            {
                if (owned) mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        public static bool RunningInstalled()
        {
            return Paths.Same(Path.GetDirectoryName(Paths.SelfExe), Paths.InstallDir);
        }

        public static IDisposable Hold()
        {
            return new SetupLock();
        }

        public static bool HandOffToInstalled()
        {
            using (Hold())
            {
                if (!File.Exists(Paths.InstallExe)) return false;

                Version installed = FileVersionOf(Paths.InstallExe);
                if (installed == null || installed < Mine()) Update();
                return StartInstalled();
            }
        }

        /// <summary>
        /// Does nothing if a copy is already installed, or if the install was declined for this
        /// exact exe path. A No answer is recorded so the question is not asked again from this
        /// path.
        /// </summary>
        public static bool OfferInstall(SingleInstance instance)
        {
            using (Hold())
            {
                if (File.Exists(Paths.InstallExe) || Declined()) return false;

                if (!Ui.Ask("Install LanteMex on this PC? It adds LanteMex to your Start menu and Desktop.", false))
                {
                    RememberDeclined();
                    return false;
                }

                if (!Install()) return false;
                instance.Release();
                return StartInstalled();
            }
        }

        static bool Install()
        {
            try { CopySelf(); WriteUninstallEntry(); }
            catch (Exception why)
            {
                // Rollback: removes the uninstall key, the copied exe and the install folder if it
                // is now empty, so a failed install leaves no half-registered program.
                try { Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false); } catch (Exception) { }
                DeleteFile(Paths.InstallExe);
                RemoveIfEmpty(Paths.InstallDir);
                Ui.Error("LanteMex could not be installed, so it will run from here.\n\n" + Why(why));
                return false;
            }

            // Each shortcut is tried on its own. Every failed location is named in the message,
            // but only the first error's text is shown, for example "its Start-menu and Desktop
            // shortcut".
            List<string> missed = new List<string>();
            string detail = null;
            foreach (KeyValuePair<string, string> spot in new[] { new KeyValuePair<string, string>(StartMenuLink, "Start-menu"), new KeyValuePair<string, string>(DesktopLink, "Desktop") })
            {
                try { MakeShortcut(spot.Key); }
                catch (Exception why) { missed.Add(spot.Value); if (detail == null) detail = Why(why); }
            }

            TellShellIconsChanged();

            if (missed.Count > 0)
                Ui.Error("LanteMex is installed, but its " + string.Join(" and ", missed.ToArray()) + " shortcut could not be made.\n\n" + detail);
            return true;
        }

        /// <summary>
        /// Reflection calls into COM wrap the real error in TargetInvocationException, so this
        /// unwraps it to show the underlying message.
        /// </summary>
        static string Why(Exception e)
        {
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        /// <summary>
        /// Gives the running installed copy up to 15 seconds to close. If it stays open, the old
        /// version is left in place, and HandOffToInstalled still starts it.
        /// </summary>
        static void Update()
        {
            if (!SingleInstance.CloseRunning(Paths.InstallExe, 15000))
            {
                Ui.Error("LanteMex could not be updated because it is still open.\n\nClose LanteMex, then open this file again.");
                return;
            }
            try { CopySelf(); WriteUninstallEntry(); }
            catch (Exception why)
            {
                Ui.Error("LanteMex could not be updated.\n\n" + why.Message);
                return;
            }
            TellShellIconsChanged();
        }

        /// <summary>
        /// Refreshes the icons of the items that exist. Any failure is ignored, because a stale
        /// icon is only cosmetic.
        /// </summary>
        static void TellShellIconsChanged()
        {
            try
            {
                foreach (string item in new[] { Paths.InstallExe, StartMenuLink, DesktopLink })
                    if (File.Exists(item)) Native.ShellItemChanged(item);
                Native.ShellIconsChanged();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts the installed exe directly with the install folder as its working directory,
        /// after allowing any process to take the foreground so its window can come to the front.
        /// Returns false on any start failure.
        /// </summary>
        static bool StartInstalled()
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(Paths.InstallExe);
                start.UseShellExecute = false;
                start.WorkingDirectory = Paths.InstallDir;
                Native.AllowSetForegroundWindow(Native.ASFW_ANY);
                Process.Start(start).Dispose();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes a copy next to the target under the name ".new-&lt;pid&gt;", so processes copying
        /// at the same moment do not collide. Because the copy is in the same folder, the final
        /// move is a rename that replaces the old exe in one step. The move is tried up to 41
        /// times, 250 ms apart (about 10 seconds), because an exiting copy may still lock the
        /// target. On any failure the temp file is deleted and the error is rethrown.
        /// </summary>
        static void CopySelf()
        {
            Directory.CreateDirectory(Paths.InstallDir);
            int pid;
            using (Process me = Process.GetCurrentProcess()) pid = me.Id;
            string temp = Paths.InstallExe + ".new-" + pid.ToString(CultureInfo.InvariantCulture);
            try
            {
                File.WriteAllBytes(temp, File.ReadAllBytes(Paths.SelfExe));
                for (int tries = 0; ; tries++)
                {
                    try { Native.MoveReplacing(temp, Paths.InstallExe); break; }
                    catch (IOException) { if (tries >= 40) throw; Thread.Sleep(250); }
                }
            }
            catch (Exception) { DeleteFile(temp); throw; }
        }

        static void WriteUninstallEntry()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey))
            {
                key.SetValue("DisplayName", "LanteMex");
                key.SetValue("DisplayIcon", Paths.InstallExe + ",0");
                key.SetValue("DisplayVersion", BuildInfo.Version);
                key.SetValue("Publisher", Brand.Publisher);
                key.SetValue("Comments", Description);
                key.SetValue("InstallLocation", Paths.InstallDir);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                key.SetValue("UninstallString", "\"" + Paths.InstallExe + "\" --uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size in whole KB, never less than 1. For example, 300 bytes gives 0, which
                // becomes 1, and 5,242,880 bytes gives 5120.
                int kb = (int)Math.Max(1L, new FileInfo(Paths.InstallExe).Length / 1024L);
                key.SetValue("EstimatedSize", kb, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Steps run in this order: confirm, close the running copy, remove the shortcuts and the
        /// registry entry, optionally delete the data, clear the runtime, updates and state files,
        /// and finally remove the install folder.
        /// </summary>
        public static void Uninstall()
        {
            if (!Ui.Ask("Remove LanteMex from this PC?", false)) return;

            if (!SingleInstance.CloseRunning(Paths.InstallExe, 15000))
            {
                Ui.Error("LanteMex is still open. Close it, then try again.");
                return;
            }

            RemoveShortcut(StartMenuLink);
            RemoveShortcut(DesktopLink);
            Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false);

            bool dataDeleted = false;
            bool dataFailed = false;
            // Saved data counts as present only if the EBWebView profile folder exists. Otherwise
            // the user is not asked and the device file is kept.
            string profileDir = Path.Combine(Paths.DataDir, "EBWebView");
            string wherePath = profileDir;
            if (Directory.Exists(profileDir) && Ui.Ask(
                    "Also delete your saved codes on this PC?\n\nThey cannot be brought back unless you exported a backup. Choose No to keep them for when LanteMex is installed again.",
                    true))
            {
                bool folderGone = DeleteFolder(profileDir);
                bool deviceGone = DeleteFileNow(Paths.DeviceFile);
                DeleteFileNow(Paths.BackupFolderFile);
                // Data counts as deleted only if both the profile folder and the device file are
                // gone; the result for the backup-folder file is not considered. wherePath names
                // whichever part remained: the folder if it stayed, or the device file if only
                // that stayed.
                dataDeleted = folderGone && deviceGone;
                dataFailed = !dataDeleted;
                if (folderGone && !deviceGone) wherePath = Paths.DeviceFile;
                RemoveIfEmpty(Paths.DataDir);
            }
            DeleteFolder(Paths.RuntimeRoot);
            DeleteFolder(Paths.UpdatesDir);
            DeleteFile(Paths.WindowFile);
            DeleteFile(Paths.DeclinedFile);
            RemoveIfEmpty(Paths.Home);

            // A running exe cannot delete its own folder, so an uninstall started from the install
            // folder hands the deletion to a cmd process that outlives this one.
            if (RunningInstalled()) DeleteFolderAfterExit(Paths.InstallDir);
            else DeleteFolder(Paths.InstallDir);

            if (dataFailed)
                Ui.Error("LanteMex has been removed, but some saved data could not be deleted:\n" + wherePath);
            else if (dataDeleted)
                Ui.Info("LanteMex has been removed, with your saved codes.");
            else
                Ui.Info("LanteMex has been removed. Your saved codes are still on this PC; installing LanteMex again brings them back.");
        }

        /// <summary>
        /// Runs cmd with /d (skip AutoRun) and /q (echo off) for up to 60 rounds. In each round,
        /// "ping -n 2" waits about a second, then rd removes the folder, and the loop exits as soon
        /// as the folder is gone, giving about a minute for this process to exit. The temp folder
        /// is the working directory, so cmd does not hold the folder it deletes.
        /// </summary>
        static void DeleteFolderAfterExit(string dir)
        {
            string quoted = "\"" + dir + "\"";
            string script = "/d /q /c for /l %i in (1,1,60) do @(ping -n 2 127.0.0.1 >nul & rd /s /q " + quoted
                + " 2>nul & if not exist " + quoted + " exit 0)";
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), script);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WorkingDirectory = Path.GetTempPath();
            Process.Start(start).Dispose();
        }

        /// <summary>
        /// CreateShortcut loads an existing .lnk, so saving over it keeps any icon the user chose.
        /// Only a missing icon, or one pointing at the installed exe, is set to the exe's first
        /// icon.
        /// </summary>
        static void MakeShortcut(string lnk)
        {
            WithShortcut(lnk, delegate(object link)
            {
                Set(link, "TargetPath", Paths.InstallExe);
                Set(link, "WorkingDirectory", Paths.InstallDir);
                if (!HasOwnIcon(Get(link, "IconLocation"))) Set(link, "IconLocation", Paths.InstallExe + ",0");
                Set(link, "Description", Description);
                Save(link);
            });
        }

        /// <summary>
        /// Strips a trailing ",index" and any quotes, then expands environment variables. It
        /// returns true only when the icon names some file other than the installed exe:
        /// "%SystemRoot%\x.dll,3" gives true, while "\"...\LanteMex.exe\",0" gives false. Errors
        /// give false.
        /// </summary>
        static bool HasOwnIcon(string iconLocation)
        {
            if (string.IsNullOrEmpty(iconLocation)) return false;
            int comma = iconLocation.LastIndexOf(',');
            string file = (comma >= 0 ? iconLocation.Substring(0, comma) : iconLocation).Trim().Trim('"');
            if (file.Length == 0) return false;
            try { return !Paths.Same(Environment.ExpandEnvironmentVariables(file), Paths.InstallExe); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes the link only if it targets the installed exe, so a user's shortcut to something
        /// else is kept. An empty or unreadable target is retried up to 20 times, 250 ms apart. The
        /// loop ends as soon as the file is gone.
        /// </summary>
        static void RemoveShortcut(string lnk)
        {
            for (int tries = 0; tries < 20 && File.Exists(lnk); tries++)
            {
                if (tries > 0) Thread.Sleep(250);
                string target = ReadTarget(lnk);
                if (string.IsNullOrEmpty(target)) continue;
                if (!Paths.Same(target, Paths.InstallExe)) return;
                DeleteFile(lnk);
            }
        }

        static string ReadTarget(string lnk)
        {
            try
            {
                string target = null;
                WithShortcut(lnk, delegate(object link) { target = (string)link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null); });
                return target;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Binds WScript.Shell late, and throws if the ProgID is not registered. Both COM objects
        /// are released even when the callback throws.
        /// </summary>
        static void WithShortcut(string lnk, Action<object> use)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(t);
            try
            {
                object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                try { use(link); }
                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); }
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        static void Set(object target, string property, object value)
        {
            target.GetType().InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, target, new object[] { value });
        }

        static string Get(object target, string property)
        {
            return target.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, target, null) as string;
        }

        static void Save(object link)
        {
            link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }

        static Version Mine()
        {
            return new Version(BuildInfo.FileVersion);
        }

        /// <summary>
        /// Returns null if the file is missing or its version string cannot be parsed, and
        /// HandOffToInstalled treats null as older.
        /// </summary>
        static Version FileVersionOf(string exe)
        {
            try
            {
                string value = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                return string.IsNullOrEmpty(value) ? null : new Version(value);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Matches each line against the current exe path, so declining for one copy does not stop
        /// the offer for a copy in another folder. A read error counts as not declined.
        /// </summary>
        static bool Declined()
        {
            try
            {
                if (!File.Exists(Paths.DeclinedFile)) return false;
                foreach (string line in File.ReadAllLines(Paths.DeclinedFile))
                    if (Paths.Same(line.Trim(), Paths.SelfExe)) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A failure is ignored, which only means the offer appears again next time.
        /// </summary>
        static void RememberDeclined()
        {
            try
            {
                Directory.CreateDirectory(Paths.Home);
                File.AppendAllText(Paths.DeclinedFile, Paths.SelfExe + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Up to 20 tries, 500 ms apart, cover locks held by processes that are just exiting.
        /// Returns true when the folder is gone or was never there.
        /// </summary>
        static bool DeleteFolder(string dir)
        {
            for (int tries = 0; tries < 20; tries++)
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(500);
            }
            return !Directory.Exists(dir);
        }

        static void DeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Up to 10 attempts, 300 ms apart. A file that is already missing counts as deleted.
        /// </summary>
        static bool DeleteFileNow(string path)
        {
            for (int tries = 0; tries < 10 && File.Exists(path); tries++)
            {
                if (tries > 0) Thread.Sleep(300);
                DeleteFile(path);
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Removes the folder only when it holds no entries. Errors are ignored, so a busy folder
        /// simply stays.
        /// </summary>
        static void RemoveIfEmpty(string dir)
        {
            try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
