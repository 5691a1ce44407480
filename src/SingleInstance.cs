using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace LanteMex
{
    /// One run per app's data folder, and a way to talk to the run already going.
    ///
    /// The shared objects are named under `Local\`, so there is one set per person
    /// signed in. The name comes from a hash of the data folder's path, upper-cased
    /// first, under `LanteMex-<hash>`.
    internal sealed class SingleInstance : IDisposable
    {
        /// `Local\` names an object private to the Windows session the app is running in —
        /// one per person signed in, not one per computer.
        private readonly EventWaitHandle show;
        private readonly EventWaitHandle quit;
        private readonly Mutex running;
        private bool owned;

        /// Opens (or creates) the run's shared objects and tries to be the one that stays.
        public SingleInstance()
        {
            // The constructor and CloseRunning both take this name, so a closing run and the run
            // it closes meet on the same objects.
            string name = BaseName();
            // AutoReset: one Set wakes one waiter and then resets, so each show request is used up
            // once.
            show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".show");
            quit = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".quit");
            running = new Mutex(false, name + ".run");
            try
            {
                // A zero timeout never blocks: a second run gets false at once and learns it is
                // not first.
                owned = running.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // A run before this one died without letting go of its mutex;
                // this run now holds it.
                owned = true;
            }
        }

        /// true when there was no run already going, and this one is the first one
        public bool IsFirst { get { return owned; } }

        /// Another run set this one so it shows its window
        public WaitHandle ShowSignal { get { return show; } }

        /// Another run set this one so it closes
        public WaitHandle QuitSignal { get { return quit; } }

        /// Brings a run already going to the front; everything after this is that run's job.
        public void ShowFirst()
        {
            // Lets the run already going take the focus.
            Native.AllowSetForegroundWindow(Native.ASFW_ANY);
            // Runs after AllowSetForegroundWindow, so the run that wakes on this signal may
            // already take the focus.
            show.Set();
        }

        /// Lets go of the mutex when this run holds it.
        public void Release()
        {
            // ReleaseMutex throws when the mutex is not held. The flag stops a second Release,
            // such as the one in Dispose, from calling it again.
            if (!owned) return;
            owned = false;
            running.ReleaseMutex();
        }

        /// Closes every handle this run is holding, mutex included.
        public void Dispose()
        {
            // Released before Close, so the next run finds a free mutex rather than an abandoned
            // one.
            Release();
            running.Close();
            show.Close();
            quit.Close();
        }

        /// Asks the running copies of the exe to close, through the quit signal and
        /// their main windows, and waits for them up to the timeout; true when all
        /// of them closed in time.
        public static bool CloseRunning(string exePath, int timeoutMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            string name = BaseName();
            EventWaitHandle quit;
            // TryOpenExisting never creates the event. With no run going, nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(name + ".quit", out quit))
            {
                using (quit) { quit.Set(); }
            }
            List<Process> found = ProcessesRunning(exePath);
            foreach (Process p in found)
            {
                try { p.CloseMainWindow(); }
                catch (InvalidOperationException) { }
            }
            bool closed = true;
            Mutex running;
            bool got;
            // Getting the mutex means its holder let go or died. It is released at once so a new
            // run can take it.
            if (Mutex.TryOpenExisting(name + ".run", out running))
            {
                using (running)
                {
                    // Left shares one deadline among this wait and every process wait, so the
                    // whole call stays near timeoutMs.
                    try { got = running.WaitOne(Left(until), false); }
                    catch (AbandonedMutexException) { got = true; }
                    if (got) running.ReleaseMutex();
                    else closed = false;
                }
            }
            foreach (Process p in found)
            {
                using (p)
                {
                    try
                    {
                        // Once the time is up, Left gives 0, and WaitForExit only checks whether
                        // the process has already gone.
                        if (!p.WaitForExit(Left(until))) closed = false;
                    }
                    catch (InvalidOperationException) { }
                }
            }
            return closed;
        }

        /// Other processes running the same exe file, and only those.
        private static List<Process> ProcessesRunning(string exePath)
        {
            var others = new List<Process>();
            int mine;
            // Leaves this process out, so a run never waits for itself.
            using (Process self = Process.GetCurrentProcess()) { mine = self.Id; }
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
            {
                bool ours = false;
                try { ours = p.Id != mine && Paths.Same(p.MainModule.FileName, exePath); }
                catch (Exception) { } // no rights on the copy, or it has gone — not ours
                // Only the kept processes stay undisposed. CloseRunning disposes each of them
                // after its wait.
                if (ours) others.Add(p);
                else p.Dispose();
            }
            return others;
        }

        private static int Left(DateTime until)
        {
            double left = (until - DateTime.UtcNow).TotalMilliseconds;
            // Clamped at 0, because -1 would mean an endless wait. For example, 1500.7 ms left
            // gives 1500.
            return left <= 0 ? 0 : (int)left;
        }

        /// `Local\LanteMex-<16 hex letters off the data folder's path>`.
        internal static string BaseName()
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Upper-cased, so paths that differ only in case share one name. 8 digest bytes
                // give 16 upper-case hex letters once BitConverter's dashes are removed.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Paths.DataDir.ToUpperInvariant()));
                return @"Local\LanteMex-" + BitConverter.ToString(digest, 0, 8).Replace("-", "");
            }
        }
    }
}
