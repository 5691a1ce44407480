/*
 * Hosts one WebView2 control that serves the app's pages from a local folder mapped to a virtual
 * https host, keeps navigation, network requests, permissions and downloads on that host, and
 * answers typed JSON messages sent by the page. Startup begins in OnShown: it registers waits on
 * the single-instance show and quit signals, then StartPage creates the WebView2 environment with
 * retries, Configure installs settings and handlers, and the start page is loaded. OnWebMessage
 * dispatches each message type to device-key storage, update requests, backup handling or file
 * saving, posting JSON replies back to the page. Callbacks from thread-pool or native threads
 * reach the UI thread through OnUiThread. The closing flag, set in OnFormClosing, stops startup
 * retries and renderer recovery once the window is going away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanteMex
{
    // WebView2 host for the completely local LanteMex app.
    internal sealed class MainForm : Form
    {
        // Removes the WebRTC constructors from every document, so the page has no
        // peer-to-peer network path.
        private const string NoWebRtc = "(function(){var w=window;" +
            "['RTCPeerConnection','webkitRTCPeerConnection','RTCDataChannel','RTCIceTransport'].forEach(function(n){" +
            "try{Object.defineProperty(w,n,{value:undefined,writable:false,enumerable:false,configurable:false});}catch(e){}});})();";

        /// <summary>
        /// Used for the form background, the WebView2 default background and, as a reversed-byte
        /// COLORREF, the title bar in OnHandleCreated; the bytes 0x0A, 0x0E and 0x18 there become
        /// 0x00180E0A.
        /// </summary>
        private static readonly Color PageColor = Color.FromArgb(0x0A, 0x0E, 0x18);

        // Native context menu entries that are taken out of the page's menu.
        private static readonly HashSet<string> DroppedMenuItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "back", "forward", "reload", "saveAs", "print", "createQrCode", "share", "webCapture",
            "openLinkInNewWindow", "saveLinkAs", "saveImageAs", "saveMediaAs", "copyLinkToHighlight",
            "inspectElement"
        };

        /// <summary>
        /// Passed to both Protect and Unprotect in Device, so changing it makes an existing device
        /// file unreadable, and device-get then answers with a null key through its catch.
        /// </summary>
        private static readonly byte[] DeviceEntropy = System.Text.Encoding.UTF8.GetBytes("LanteMex device key v1");

        /// <summary>
        /// Folder served under Paths.Host by the virtual host mapping.
        /// </summary>
        private readonly string webDir;
        /// <summary>
        /// WebView2 user data folder; the device file and the backup settings kept by AutoBackup
        /// also live here.
        /// </summary>
        private readonly string dataDir;
        /// <summary>
        /// Supplies the ShowSignal and QuitSignal wait handles watched from OnShown.
        /// </summary>
        private readonly SingleInstance instance;
        private WebView2 view;
        private CoreWebView2 core;
        /// <summary>
        /// Registered in OnShown and unregistered in OnFormClosed.
        /// </summary>
        private RegisteredWaitHandle showWait;
        private RegisteredWaitHandle quitWait;
        /// <summary>
        /// Set once in OnFormClosing and never cleared; StartPage checks it after each await, and
        /// OnProcessFailed checks it before recovering.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Last window state other than Minimized, so closing while minimized still records whether
        /// the window was maximized.
        /// </summary>
        private FormWindowState shownState;
        /// <summary>
        /// Read once per form; only the exact value "1" turns on dev tools and keeps Inspect in the
        /// context menu.
        /// </summary>
        private readonly bool devTools = Environment.GetEnvironmentVariable("LANTEMEX_DEVTOOLS") == "1";

        private readonly AppUpdates updates;

        public MainForm(string webDir, string dataDir, SingleInstance instance)
        {
            this.webDir = webDir;
            this.dataDir = dataDir;
            this.instance = instance;
            // AppUpdates reports through PostToPage, so its messages are marshalled to the UI
            // thread and are dropped while core is still null.
            this.updates = new AppUpdates(PostToPage);
            Text = "LanteMex";
            Icon = LoadIcon();
            BackColor = PageColor;
            AutoScaleMode = AutoScaleMode.None;
            // shownState defaults to Normal, so a maximized placement restored here has to be
            // recorded now.
            WindowPlacement.Apply(this);
            if (WindowState == FormWindowState.Maximized)
            {
                shownState = FormWindowState.Maximized;
            }
            // The control is created and docked before the first show; its CoreWebView2 is
            // attached later in StartPage.
            NewView();
        }

        private static Icon LoadIcon()
        {
            // Embedded.Open may yield null, in which case the executable's associated icon is used
            // instead.
            using (Stream stream = Embedded.Open("lantemex.ico"))
            {
                if (stream != null)
                {
                    return new Icon(stream);
                }
            }
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        // Build the WebView2 control. If it has to be replaced, the old one is removed and the
        // whole rendering process starts over in a clean state.
        private void NewView()
        {
            // On a retry the failed control is removed and disposed before a fresh one is docked;
            // core is only assigned after a successful start.
            if (view != null)
            {
                Controls.Remove(view);
                view.Dispose();
            }
            view = new WebView2();
            view.Dock = DockStyle.Fill;
            // Match the page so nothing but the page is ever seen, even before it has painted.
            view.DefaultBackgroundColor = PageColor;
            Controls.Add(view);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitleBar(Handle, 0x00180E0A); // #0A0E18, as COLORREF 0x00BBGGRR
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait, so each
            // signal brings the window forward again; the callback runs on the thread pool, hence
            // OnUiThread.
            showWait = ThreadPool.RegisterWaitForSingleObject(instance.ShowSignal,
                delegate(object state, bool timedOut) { OnUiThread(ComeForward); }, null, -1, false);
            // A quit signal closes the form through the normal closing path, so placement is saved
            // and the waits are unregistered.
            quitWait = ThreadPool.RegisterWaitForSingleObject(instance.QuitSignal,
                delegate(object state, bool timedOut) { OnUiThread(Close); }, null, -1, false);
            await StartPage();
        }

        private async System.Threading.Tasks.Task StartPage()
        {
            Exception lastError = null;
            // At most three attempts, 1500 ms apart; for example, two failures followed by a
            // success delay navigation by about 3 seconds.
            for (int attempt = 0; attempt < 3 && !closing; attempt++)
            {
                if (attempt > 0)
                {
                    await System.Threading.Tasks.Task.Delay(1500);
                    if (closing)
                    {
                        return;
                    }
                    NewView();
                }
                try
                {
                    // The profile is stored in dataDir rather than a default location beside the
                    // executable.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
                    await view.EnsureCoreWebView2Async(env);
                    lastError = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
            // The form may have been closed or disposed during an await, so nothing further
            // touches the control.
            if (closing || IsDisposed)
            {
                return;
            }
            if (lastError != null)
            {
                // Only the message from the last failed attempt is shown.
                Ui.Error("LanteMex could not open its page.\n\n" + lastError.Message);
                Close();
                return;
            }
            core = view.CoreWebView2;
            // Settings, filters and handlers are in place before Navigate, so the first request
            // and navigation already go through them.
            Configure();
            // Disable WebRTC in every document before the page's own script runs.
            try { await core.AddScriptToExecuteOnDocumentCreatedAsync(NoWebRtc); }
            catch (Exception) { }
            if (closing || IsDisposed)
            {
                return;
            }
            // Navigation is the last step, after the WebRTC script has been registered, so the
            // first document also gets it.
            core.Navigate(Paths.StartPage);
        }

        private void Configure()
        {
            CoreWebView2Settings settings = core.Settings;
            settings.AreDevToolsEnabled = devTools;
            // Browser shortcut keys such as reload or find are not handled by the control.
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            // The default menu stays on but is trimmed in OnContextMenuRequested.
            settings.AreDefaultContextMenusEnabled = true;
            settings.AreHostObjectsAllowed = false;
            // Required for OnWebMessage and for every PostWebMessageAsString reply.
            settings.IsWebMessageEnabled = true;
            // Runtimes that lack one of these settings are simply skipped.
            Try(delegate { settings.IsGeneralAutofillEnabled = false; });
            Try(delegate { settings.IsPasswordAutosaveEnabled = false; });
            Try(delegate { settings.IsSwipeNavigationEnabled = false; });
            Try(delegate { settings.IsReputationCheckingRequired = false; });

            core.SetVirtualHostNameToFolderMapping(Paths.Host, webDir,
                CoreWebView2HostResourceAccessKind.Allow);

            // Navigation stays on the app's own host, and a request for a new window is
            // refused outright.
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                // Top-level navigation and frame navigation both go through IsOurs, so an iframe
                // cannot load another address either.
                if (!IsOurs(e.Uri))
                {
                    e.Cancel = true;
                }
            };
            core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!IsOurs(e.Uri))
                {
                    e.Cancel = true;
                }
            };
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled without supplying a window means no new window is
                // opened.
                e.Handled = true;
            };
            core.PermissionRequested += OnPermissionRequested;
            core.DownloadStarting += OnDownloadStarting;
            core.WebMessageReceived += OnWebMessage;
            core.ContextMenuRequested += OnContextMenuRequested;
            core.ProcessFailed += OnProcessFailed;
            // Every request passes through OnWebResourceRequested.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
        }

        /// <summary>
        /// Only these exception types are swallowed; any other exception thrown by a setter
        /// propagates to the caller.
        /// </summary>
        private static void Try(Action set)
        {
            try { set(); }
            catch (NotImplementedException) { }
            catch (InvalidCastException) { }
            catch (COMException) { }
        }

        // True only for https addresses on the app's own host, on the default port and
        // without user info.
        private static bool IsOurs(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                return false;
            }
            return parsed.Scheme == Uri.UriSchemeHttps
                && string.Equals(parsed.Host, Paths.Host, StringComparison.OrdinalIgnoreCase)
                && parsed.Port == 443
                && string.IsNullOrEmpty(parsed.UserInfo);
        }

        // Only the camera may be granted, and only to the app's own pages.
        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Microphone, location and every other permission kind are denied, as is a camera
            // request from another origin.
            bool allow = e.PermissionKind == CoreWebView2PermissionKind.Camera && IsOurs(e.Uri);
            e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            // With SavesInProfile off, the decision is not remembered, so each later request comes
            // through this handler again.
            Try(delegate { e.SavesInProfile = false; });
        }

        // Network requests to anywhere but the app's own host are answered with 403.
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string uri = e.Request.Uri;
            if (IsOurs(uri))
            {
                return;
            }
            Uri parsed;
            // A URI that does not parse gets no response here and is left to WebView2.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                return;
            }
            string scheme = parsed.Scheme.ToLowerInvariant();
            // Only network schemes are blocked, so data: or blob: requests pass; http to the app's
            // own host is also blocked because IsOurs requires https.
            if (scheme == "http" || scheme == "https" || scheme == "ws" || scheme == "wss" || scheme == "ftp")
            {
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked by LanteMex", "");
            }
        }

        // Downloads from the app's own pages go through a save dialog; all others are cancelled.
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // The URI may be null; the empty fallback keeps StartsWith and Substring from
            // throwing.
            string requestUri = e.DownloadOperation.Uri ?? "";
            bool ours = IsOurs(requestUri)
                     || (requestUri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && IsOurs(requestUri.Substring(5)));
            // Own the decision before the native operation has observable state.
            e.Handled = true;
            if (!ours)
            {
                e.Cancel = true;
                return;
            }
            // The deferral holds the download until the dialog has answered; completing it in
            // finally releases the download even if the dialog throws.
            CoreWebView2Deferral deferral = e.GetDeferral();
            // The suggested path is read before the work moves to the UI thread.
            string suggested = e.ResultFilePath;
            OnUiThread(delegate
            {
                try
                {
                    string path = AskWhereToSave(suggested);
                    if (path == null)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        e.ResultFilePath = path;
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            });
        }

        // Messages from the page are JSON objects with a type.
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any origin other than the app's own host are ignored without a reply.
            if (!IsOurs(e.Source))
            {
                return;
            }
            string json;
            try
            {
                // Throws ArgumentException when the page posted a non-string value; such messages
                // are dropped.
                json = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            Dictionary<string, object> message;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The message budget also bounds the allocation this parser performs.
                ser.MaxJsonLength = 67108864;
                message = ser.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception)
            {
                return;
            }
            // A missing or non-string type becomes null and falls through to the final check,
            // which returns without replying.
            string type = message != null && message.ContainsKey("type") ? message["type"] as string : null;
            if (type == "device-get" || type == "device-set" || type == "device-forget")
            {
                // A missing or non-string key arrives as null; Device turns it into an empty
                // string, which fails the 32-byte check.
                Device(type, message.ContainsKey("key") ? message["key"] as string : null);
                return;
            }
            if (type == "update-check" || type == "update-install")
            {
                // Replies for update requests are sent by AppUpdates through PostToPage.
                updates.Ask(type);
                return;
            }
            if (type == "backup-folder")
            {
                string title = message.ContainsKey("title") ? message["title"] as string : null;
                // Example: a 250-character title keeps its first 200 characters.
                if (title != null && title.Length > 200)
                {
                    title = title.Substring(0, 200);
                }
                // The dialog is owned by this window's handle and starts in the folder AutoBackup
                // reports for dataDir.
                OnUiThread(delegate
                {
                    string folder = null;
                    try { folder = FolderDialog.Ask(Handle, title, AutoBackup.Folder(dataDir)); }
                    catch (Exception) { folder = null; }
                    // A folder that cannot be remembered is reported as a failure.
                    if (folder != null)
                    {
                        try { AutoBackup.Remember(dataDir, folder); }
                        catch (Exception) { folder = null; }
                    }
                    // JsonText escapes the folder path, so backslashes and quotes stay valid JSON.
                    PostToPage(folder == null
                        ? "{\"type\":\"backup-folder\",\"ok\":false}"
                        : "{\"type\":\"backup-folder\",\"ok\":true,\"name\":" + JsonText(folder) + "}");
                });
                return;
            }
            if (type == "backup-write")
            {
                // Either value may be null; both are handed as they are to AutoBackup.Write,
                // together with WriteWhole as the writer.
                string fileName = message.ContainsKey("name") ? message["name"] as string : null;
                string backup = message.ContainsKey("text") ? message["text"] as string : null;
                // The write runs off the UI thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    bool done;
                    try { done = AutoBackup.Write(dataDir, fileName, backup, WriteWhole); }
                    catch (Exception) { done = false; }
                    // The page learns the actual outcome of the write.
                    PostToPage(done ? "{\"type\":\"backup-written\",\"ok\":true}"
                                    : "{\"type\":\"backup-written\",\"ok\":false}");
                });
                return;
            }
            if (type == "backup-off")
            {
                // Unlike backup-write, this runs synchronously inside the message handler.
                bool done = true;
                try { AutoBackup.Forget(dataDir); } catch (Exception) { done = false; }
                PostToPage(done ? "{\"type\":\"backup-off\",\"ok\":true}"
                                : "{\"type\":\"backup-off\",\"ok\":false}");
                return;
            }
            if (type != "save")
            {
                return;
            }
            // The name is reduced by SafeFileName, but text is required; a missing text is
            // answered with a failed save reply.
            string name = SafeFileName(message.ContainsKey("name") ? message["name"] as string : null);
            string text = message.ContainsKey("text") ? message["text"] as string : null;
            if (text == null)
            {
                Reply(false);
                return;
            }
            OnUiThread(delegate
            {
                bool ok = false;
                try
                {
                    // The dialog opens in the Downloads folder with the reduced name prefilled.
                    string path = AskWhereToSave(Path.Combine(DownloadsFolder(), name));
                    if (path != null)
                    {
                        // Any exception from WriteWhole, after its retries, is caught below and
                        // reported as a failed save.
                        WriteWhole(path, text);
                        ok = true;
                    }
                }
                catch (Exception)
                {
                    ok = false;
                }
                // Runs on the UI thread, which Reply needs because it posts directly to core.
                Reply(ok);
            });
        }

        // The device key, exactly 32 raw bytes from the page's base64, is stored only wrapped
        // with DPAPI for the current user; raw bytes are cleared right after use. Forgetting
        // the device deletes the file.
        private string DeviceFile
        {
            // The device file lives in dataDir under the name from Paths.
            get { return Path.Combine(dataDir, Paths.DeviceFileName); }
        }

        /// <summary>
        /// Replies use a different type for each request: device-set answers device-set,
        /// device-forget answers device-forgotten, and device-get answers device with a key or
        /// null. Any exception gives the failure form of the matching reply. It is called from
        /// OnWebMessage on the UI thread, so it posts directly.
        /// </summary>
        private void Device(string type, string key)
        {
            string reply;
            try
            {
                if (type == "device-set")
                {
                    // Invalid base64 throws FormatException, which is caught below and reported as
                    // ok false.
                    byte[] raw = Convert.FromBase64String(key ?? "");
                    // 32 bytes corresponds to 44 base64 characters ending in one "=".
                    if (raw.Length != 32)
                    {
                        throw new ArgumentException("not a device key");
                    }
                    byte[] wrapped = System.Security.Cryptography.ProtectedData.Protect(
                        raw, DeviceEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    Array.Clear(raw, 0, raw.Length);
                    // Creates dataDir if it does not exist yet, so the write does not fail on a
                    // missing folder.
                    Directory.CreateDirectory(dataDir);
                    File.WriteAllBytes(DeviceFile, wrapped);
                    reply = "{\"type\":\"device-set\",\"ok\":true}";
                }
                else if (type == "device-forget")
                {
                    // Forgetting when no file exists still reports ok true.
                    if (File.Exists(DeviceFile))
                    {
                        File.Delete(DeviceFile);
                    }
                    reply = "{\"type\":\"device-forgotten\",\"ok\":true}";
                }
                else
                {
                    // The JSON literal null is sent when no key is stored; base64 text needs no
                    // escaping inside the quotes.
                    string body = "null";
                    if (File.Exists(DeviceFile))
                    {
                        byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(
                            File.ReadAllBytes(DeviceFile), DeviceEntropy,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        body = "\"" + Convert.ToBase64String(raw) + "\"";
                        Array.Clear(raw, 0, raw.Length);
                    }
                    reply = "{\"type\":\"device\",\"key\":" + body + "}";
                }
            }
            catch (Exception)
            {
                // device-forget falls to the last branch, as does any other type that reaches
                // Device.
                reply = type == "device-get" ? "{\"type\":\"device\",\"key\":null}"
                      : type == "device-set" ? "{\"type\":\"device-set\",\"ok\":false}"
                      : "{\"type\":\"device-forgotten\",\"ok\":false}";
            }
            try
            {
                // core is null until StartPage has finished starting.
                if (core != null)
                {
                    core.PostWebMessageAsString(reply);
                }
            }
            catch (Exception)
            {
            }
        }

        // Push a host-initiated message to the page, tolerating a window that is gone.
        private void PostToPage(string json)
        {
            // Callable from any thread; the post runs later on the UI thread and is skipped if the
            // window is gone.
            OnUiThread(delegate
            {
                try
                {
                    if (core != null)
                    {
                        core.PostWebMessageAsString(json);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Posts directly without marshalling, so it must run on the UI thread; both callers in
        /// OnWebMessage do.
        /// </summary>
        private void Reply(bool ok)
        {
            try
            {
                if (core != null)
                {
                    core.PostWebMessageAsString(ok ? "{\"type\":\"saved\",\"ok\":true}"
                                                   : "{\"type\":\"saved\",\"ok\":false}");
                }
            }
            catch (Exception)
            {
                // The window may be gone.
            }
        }

        private static string JsonText(string s)
        {
            // Serializing a string yields a quoted JSON string; for example, C:\B becomes "C:\\B",
            // and null is sent as "".
            return new JavaScriptSerializer().Serialize(s == null ? "" : s);
        }

        // A name from the page is never a path: it is reduced to a plain file name of at most
        // 120 characters, with invalid characters replaced and surrounding spaces and dots removed.
        private static string SafeFileName(string name)
        {
            // Example: "../notes/a<b.json." has < replaced, becomes "a_b.json." after GetFileName,
            // and then "a_b.json" after trimming.
            if (string.IsNullOrEmpty(name))
            {
                return "lantemex-backup.json";
            }
            // Path.GetFileName throws on characters a path can't hold, such as | or ".
            foreach (char bad in Path.GetInvalidPathChars())
            {
                name = name.Replace(bad, '_');
            }
            // Everything up to the last separator is dropped, so directory parts coming from the
            // page are discarded.
            name = Path.GetFileName(name.Replace('/', '\\'));
            foreach (char bad in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(bad, '_');
            }
            // A name made only of dots or spaces, such as "..", becomes empty here and falls back
            // to the default name.
            name = name.Trim(new char[] { ' ', '.' });
            if (name.Length == 0)
            {
                return "lantemex-backup.json";
            }
            if (name.Length <= 120)
            {
                return name;
            }
            // Truncation can cut into the extension; only the first 120 characters are kept.
            return name.Substring(0, 120);
        }

        private static string DownloadsFolder()
        {
            // Uses USERPROFILE\Downloads when that folder exists, otherwise the Documents folder.
            string profile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(profile))
            {
                string downloads = Path.Combine(profile, "Downloads");
                if (Directory.Exists(downloads))
                {
                    return downloads;
                }
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        // Every write the app makes goes through here: the visible download and the automatic
        // backup alike. The text goes to a temporary file beside the target first, which is
        // then moved over the target; a move that fails is retried a few times before giving up.
        private static void WriteWhole(string path, string text)
        {
            // A full path guarantees GetDirectoryName returns the target's folder even for a
            // relative path.
            string target = Path.GetFullPath(path);
            // The temporary name looks like ".backup.json.3f2a9c1b7d4e.tmp", with 12 hex
            // characters from a new GUID; it sits in the same folder, so the move stays on the
            // same volume.
            string work = Path.Combine(Path.GetDirectoryName(target),
                "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            byte[] bytes;
            try
            {
                // UTF-8 is written without a byte order mark; a null text throws here and reaches
                // the catch below.
                bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
                // CreateNew fails if the name already exists, and FileShare.None keeps others out
                // while it is written.
                using (FileStream output = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk, so the target is replaced only by
                    // fully written content.
                    output.Flush(true);
                }
                // Attempts 0 to 8 make nine tries with eight 125 ms pauses, about one second in
                // all, before the last IOException is rethrown; other exceptions are not retried.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        Native.MoveReplacing(work, target);
                        return;
                    }
                    catch (IOException)
                    {
                        if (attempt >= 8)
                        {
                            throw;
                        }
                        System.Threading.Thread.Sleep(125);
                    }
                }
            }
            catch (Exception)
            {
                // On any failure the temporary file is removed if it exists, and the original
                // exception goes on to the caller.
                try { if (File.Exists(work)) { File.Delete(work); } }
                catch (Exception) { }
                throw;
            }
        }

        // Ask the user where to save; null when the dialog is cancelled.
        private string AskWhereToSave(string suggested)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // suggested may be a full path, either the download's ResultFilePath or Downloads
                // joined with a name.
                string fileName = Path.GetFileName(suggested);
                string extension = Path.GetExtension(fileName);
                dialog.FileName = fileName;
                dialog.InitialDirectory = Path.GetDirectoryName(suggested);
                dialog.OverwritePrompt = true;
                dialog.AddExtension = true;
                // For .json names, AddExtension with DefaultExt appends .json when the user types
                // a name without an extension.
                if (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
                {
                    dialog.Filter = "LanteMex backup (*.json)|*.json|All files (*.*)|*.*";
                    dialog.DefaultExt = "json";
                }
                else
                {
                    dialog.Filter = "All files (*.*)|*.*";
                }
                // Owning the dialog with this form keeps it modal to the window.
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            // Walking backwards lets RemoveAt run without shifting items that have not been
            // visited yet.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                CoreWebView2ContextMenuItem item = items[i];
                if (DroppedMenuItems.Contains(item.Name) && !(devTools && item.Name == "inspectElement"))
                {
                    items.RemoveAt(i);
                }
            }
            // Removes separators at the start, at the end, or right after another separator.
            // Example: [Copy, sep, sep, Paste, sep] becomes [Copy, sep, Paste].
            for (int i = items.Count - 1; i >= 0; i--)
            {
                bool separator = items[i].Kind == CoreWebView2ContextMenuItemKind.Separator;
                bool redundant = i == 0 || i == items.Count - 1
                    || items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator;
                if (separator && redundant)
                {
                    items.RemoveAt(i);
                }
            }
            // Marking the event handled without showing a custom menu suppresses the native menu
            // entirely.
            if (items.Count == 0)
            {
                // Every remaining choice was withdrawn; leave no stray native menu behind.
                e.Handled = true;
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Failures that occur while the window is closing are ignored.
            if (closing)
            {
                return;
            }
            // A failed or hung renderer is recovered by reloading the page.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                // Reload reuses the same CoreWebView2; kinds other than those handled here get no
                // action.
                core.Reload();
                return;
            }
            // The browser process is what holds this window together.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Ui.Error("LanteMex's page stopped unexpectedly. Please open LanteMex again.");
                Close();
            }
        }

        // Make an already-running LanteMex the front window instead of starting a second one.
        private void ComeForward()
        {
            // A minimized window is restored first so that it can be shown.
            if (WindowState == FormWindowState.Minimized)
            {
                Native.ShowWindow(Handle, Native.SW_RESTORE);
            }
            if (!Visible)
            {
                Show();
            }
            Activate();
            Native.SetForegroundWindow(Handle);
            // If Windows refuses the foreground change, toggling TopMost raises the window above
            // the others, and Flash draws the user's attention to it.
            if (Native.GetForegroundWindow() != Handle)
            {
                TopMost = true;
                TopMost = false;
                Native.Flash(Handle);
            }
        }

        // Native events arrive off the UI thread while the window may be closing or closed.
        private void OnUiThread(MethodInvoker action)
        {
            try
            {
                // BeginInvoke queues the action without waiting; the catch covers a handle
                // destroyed between this check and the call.
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(action);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing is ignored, so shownState keeps the state from before the window was
            // minimized.
            if (WindowState != FormWindowState.Minimized)
            {
                shownState = WindowState;
            }
        }

        // When the monitor's scale changes, the window takes the rectangle Windows suggests.
        protected override void WndProc(ref Message m)
        {
            // lParam points to the suggested RECT for the new DPI; because AutoScaleMode is None,
            // this resize is the only adjustment. The base handler is skipped and the result of
            // zero marks the message as handled.
            if (m.Msg == Native.WM_DPICHANGED)
            {
                Native.RECT suggested = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                Native.SetWindowPos(Handle, IntPtr.Zero,
                    suggested.Left, suggested.Top,
                    suggested.Right - suggested.Left, suggested.Bottom - suggested.Top,
                    Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set before anything else so that pending startup and renderer recovery stop.
            closing = true;
            // Saves whether the last visible state was maximized, together with the current
            // placement.
            WindowPlacement.Save(this, shownState == FormWindowState.Maximized);
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both handles are null if the form closes before OnShown has registered them;
            // Unregister(null) stops further callbacks.
            if (showWait != null)
            {
                showWait.Unregister(null);
            }
            if (quitWait != null)
            {
                quitWait.Unregister(null);
            }
            base.OnFormClosed(e);
        }
    }
}
