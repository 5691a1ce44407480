/*
 * Picks one of several start-up paths from the arguments, the environment and the install state:
 * uninstall, hand off to an installed copy, defer to an instance that is already running, offer to
 * install, or run the app host. Native wraps the Win32 calls for window focus and flashing, dark
 * title bars, shell change notices and atomic file replacement. Paths works out every location
 * from environment overrides or a test root, so tests never touch the real profile or registry. Ui
 * is the single place that shows message boxes, and Setup and Main rely on its Ask result for
 * every yes/no choice.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanteMex
{
    static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// CharSet.Unicode makes the string fields marshal as UTF-16 pointers, which matches the
        /// Unicode SHFileOperation entry point declared below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        public const uint FO_DELETE = 3;
        public const ushort FOF_SILENT = 0x0004;
        public const ushort FOF_NOCONFIRMATION = 0x0010;
        public const ushort FOF_ALLOWUNDO = 0x0040;
        public const ushort FOF_NOERRORUI = 0x0400;
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        /// <summary>
        /// Passing ASFW_ANY to AllowSetForegroundWindow lets whichever process starts next bring
        /// its window to the front, rather than only one named process.
        /// </summary>
        public const int ASFW_ANY = -1;
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        public const int SW_RESTORE = 9;
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);

        public const int WM_DPICHANGED = 0x02E0;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }
        public const uint FLASHW_ALL = 3;
        public const uint FLASHW_TIMERNOFG = 12;
        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO info);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_CAPTION_COLOR = 35;
        /// <summary>
        /// Asks DWM for a dark caption using attribute 20 and falls back to 19 when the call
        /// returns a failing HRESULT, since older Windows 10 builds only know 19. The caption
        /// colour is a COLORREF in 0x00BBGGRR order, so pure red is 0x000000FF. A failure to set
        /// the colour is ignored because its HRESULT is never checked. A missing dwmapi or a
        /// missing entry point is swallowed, so the window keeps the default title bar.
        /// </summary>
        public static void DarkTitleBar(IntPtr hwnd, int captionBgr)
        {
            try
            {
                int dark = 1;
                if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionBgr, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        const int SHCNE_UPDATEITEM = 0x00002000;
        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0x0000;
        const uint SHCNF_PATHW = 0x0005;
        const uint SHCNF_FLUSHNOWAIT = 0x3000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHChangeNotify")]
        static extern void SHChangeNotifyPath(int eventId, uint flags, string item1, IntPtr item2);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        static extern void SHChangeNotifyIds(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Sends the item path as a Unicode string (SHCNF_PATHW). SHCNF_FLUSHNOWAIT makes the call
        /// return without waiting for the shell to process the notice.
        /// </summary>
        public static void ShellItemChanged(string path)
        {
            SHChangeNotifyPath(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, IntPtr.Zero);
        }

        /// <summary>
        /// An association-changed notice with no items makes the shell refresh its icons in
        /// general, and not just one item.
        /// </summary>
        public static void ShellIconsChanged()
        {
            SHChangeNotifyIds(SHCNE_ASSOCCHANGED, SHCNF_FLUSHNOWAIT, IntPtr.Zero, IntPtr.Zero);
        }

        const uint MOVEFILE_REPLACE_EXISTING = 0x1;
        const uint MOVEFILE_WRITE_THROUGH = 0x8;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string from, string to, uint flags);

        /// <summary>
        /// MoveFileEx with REPLACE_EXISTING overwrites the target, and WRITE_THROUGH returns only
        /// once the move reaches disk. A failure becomes an IOException that wraps the Win32 error,
        /// so callers can retry by catching IOException alone, as CopySelf does.
        /// </summary>
        public static void MoveReplacing(string from, string to)
        {
            if (!MoveFileEx(from, to, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
            {
                Win32Exception why = new Win32Exception(Marshal.GetLastWin32Error());
                throw new IOException(why.Message, why);
            }
        }

        /// <summary>
        /// FLASHW_ALL flashes both the caption and the taskbar button, and FLASHW_TIMERNOFG keeps
        /// it flashing until the window comes to the foreground. cbSize must hold the struct size
        /// or the call is rejected.
        /// </summary>
        public static void Flash(IntPtr hwnd)
        {
            FLASHWINFO info = new FLASHWINFO();
            info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
            info.hwnd = hwnd;
            info.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
            FlashWindowEx(ref info);
        }
    }

    static class Ui
    {
        public static void Info(string text)
        {
            MessageBox.Show(text, "LanteMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(string text)
        {
            MessageBox.Show(text, "LanteMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// When risky is true the dialog shows a warning icon and makes No the default button, so
        /// pressing Enter declines.
        /// </summary>
        public static bool Ask(string text, bool risky)
        {
            return MessageBox.Show(text, "LanteMex", MessageBoxButtons.YesNo,
                risky ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                risky ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }
    }

    static class Paths
    {
        public const string Host = "lantemex.example";
        public const string Origin = "https://lantemex.example";
        public const string StartPage = Origin + "/index.html";

        const string RealUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanteMex";
        public const string DeviceFileName = "lantemex-device.bin";
        public const string BackupFolderFileName = "lantemex-backup-folder.txt";

        /// <summary>
        /// Whatever Updater.SandboxRoot returns for LANTEMEX_TEST_ROOT. When it is non-null, it
        /// redirects LocalAppData, the Start menu, the Desktop and the uninstall key.
        /// </summary>
        public static string TestRoot
        {
            get { return Updater.SandboxRoot(Environment.GetEnvironmentVariable("LANTEMEX_TEST_ROOT")); }
        }

        static string LocalAppData
        {
            get
            {
                string test = TestRoot;
                return test != null ? Path.Combine(test, "LocalAppData")
                                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }
        /// <summary>
        /// A non-empty LANTEMEX_HOME wins. A relative value is resolved against the current
        /// directory by GetFullPath.
        /// </summary>
        public static string Home
        {
            get
            {
                string custom = Environment.GetEnvironmentVariable("LANTEMEX_HOME");
                return !string.IsNullOrEmpty(custom) ? Path.GetFullPath(custom)
                                                     : Path.Combine(LocalAppData, "LanteMex");
            }
        }
        /// <summary>
        /// LANTEMEX_DATA_DIR overrides the data folder on its own, so data can live outside Home.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string custom = Environment.GetEnvironmentVariable("LANTEMEX_DATA_DIR");
                return !string.IsNullOrEmpty(custom) ? Path.GetFullPath(custom)
                                                     : Path.Combine(Home, "data");
            }
        }
        public static string DeviceFile { get { return Path.Combine(DataDir, DeviceFileName); } }
        public static string BackupFolderFile { get { return Path.Combine(DataDir, BackupFolderFileName); } }
        public static string WindowFile { get { return Path.Combine(Home, "window.txt"); } }
        public static string DeclinedFile { get { return Path.Combine(Home, "install-declined.txt"); } }
        public static string RuntimeRoot { get { return Path.Combine(Home, "runtime"); } }
        /// <summary>
        /// Each build hash gets its own runtime folder under RuntimeRoot.
        /// </summary>
        public static string RuntimeDir { get { return Path.Combine(RuntimeRoot, BuildInfo.Hash); } }
        public static string UpdatesDir { get { return Path.Combine(Home, "updates"); } }

        /// <summary>
        /// Built from LocalAppData, not Home, so LANTEMEX_HOME does not move the install, but a
        /// test root does.
        /// </summary>
        public static string InstallDir { get { return Path.Combine(LocalAppData, "Programs", "LanteMex"); } }
        public static string InstallExe { get { return Path.Combine(InstallDir, "LanteMex.exe"); } }
        public static string StartMenuDir
        {
            get
            {
                string test = TestRoot;
                return test != null ? Path.Combine(test, "Start Menu", "Programs")
                                    : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            }
        }
        public static string DesktopDir
        {
            get
            {
                string test = TestRoot;
                return test != null ? Path.Combine(test, "Desktop")
                                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }
        /// <summary>
        /// Under a test root, each root gets its own registry branch. The root is upper-cased,
        /// hashed with SHA-256, and its first 8 bytes become 16 hex digits once the dashes from
        /// BitConverter.ToString are removed. Roots that differ only in letter case therefore share
        /// a key.
        /// </summary>
        public static string UninstallKey
        {
            get
            {
                string test = TestRoot;
                if (test == null) return RealUninstallKey;
                using (SHA256 sha = SHA256.Create())
                    return @"Software\LanteMexTests\" +
                        BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(test.ToUpperInvariant())), 0, 8).Replace("-", "") +
                        @"\Uninstall\LanteMex";
            }
        }

        /// <summary>
        /// The full path of this process's main module, which is the exe that Setup copies and
        /// compares.
        /// </summary>
        public static string SelfExe
        {
            get { using (Process self = Process.GetCurrentProcess()) return Path.GetFullPath(self.MainModule.FileName); }
        }

        /// <summary>
        /// False if either path is null or empty. Otherwise it compares full paths without case and
        /// without trailing backslashes, so "C:\Foo\" equals "c:\foo".
        /// </summary>
        public static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }

    static class Program
    {
        /// <summary>
        /// STAThread is needed for WinForms and for the WScript.Shell COM object that Setup uses
        /// for shortcuts.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Registered before any other work, so assembly loads that fail from here on go
            // through Embedded.Resolve.
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.Resolve;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Uninstall runs while holding the setup lock, so no install or update can run at the
            // same time. The exit code is 0 whether or not anything was removed.
            if (Has(args, "--uninstall"))
            {
                using (Setup.Hold()) Setup.Uninstall();
                return 0;
            }

            // Install handling is skipped for --portable, when LANTEMEX_NO_INSTALL is exactly "1",
            // or when this exe already runs from the install folder.
            bool installable = !Has(args, "--portable")
                && Environment.GetEnvironmentVariable("LANTEMEX_NO_INSTALL") != "1"
                && !Setup.RunningInstalled();

            // True means an installed copy was started, so this copy exits and lets it take over.
            if (installable && Setup.HandOffToInstalled())
                return 0;

            using (SingleInstance instance = new SingleInstance())
            {
                // A later instance only asks the first one to show itself and then exits.
                if (!instance.IsFirst)
                {
                    instance.ShowFirst();
                    return 0;
                }
                // True means the freshly installed copy was started. OfferInstall releases the
                // instance first, so the new copy can become the first instance.
                if (installable && Setup.OfferInstall(instance))
                    return 0;
                // Cleans up leftovers in the updates folder before the host starts.
                Updater.CleanLeftovers(Paths.UpdatesDir, Paths.SelfExe);
                return Host.Run(instance);
            }
        }

        /// <summary>
        /// Needs an exact match of the whole argument, ignoring case, so "--Portable" counts but
        /// "--portable=1" does not.
        /// </summary>
        static bool Has(string[] args, string flag)
        {
            foreach (string a in args)
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
