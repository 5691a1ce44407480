// Stand-in for Microsoft's WebView2 (the Edge renderer), which can't run here. It renders no
// HTML and runs no script: it holds only the types and members LanteMex calls, prints what the
// page is shown on standard output, and plays the page's and the browser's side from lines on
// standard input (see Play).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing in this stub, while WebView2 loads its loader DLL from the given folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            // Returns a fixed string whether or not a runtime is installed, unlike WebView2, which
            // returns the installed runtime's version and throws WebView2RuntimeNotFoundException
            // when none is found.
            return "0.0.0.0 stand-in";
        }

        // The browser's profile lives in userDataFolder/EBWebView.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(Path.Combine(userDataFolder, "EBWebView"));
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            // The content stream and the headers are dropped in this stub, so only the status code
            // and reason phrase reach a handler; WebView2 serves the stream with those headers.
            return new CoreWebView2WebResourceResponse { StatusCode = statusCode, ReasonPhrase = reasonPhrase };
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri) { PermissionKind = kind; Uri = uri; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public string Uri { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { done(); }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal Action Done;
        internal CoreWebView2Deferral Deferral;
        internal CoreWebView2DownloadStartingEventArgs(string uri, string file)
        {
            DownloadOperation = new CoreWebView2DownloadOperation(uri);
            ResultFilePath = file;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(Done); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string text) { Source = source; this.text = text; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return text; }
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string name)
        {
            Name = name;
            Kind = name == "-" ? CoreWebView2ContextMenuItemKind.Separator : CoreWebView2ContextMenuItemKind.Command;
        }
        public string Name { get; private set; }
        public CoreWebView2ContextMenuItemKind Kind { get; private set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs(IList<CoreWebView2ContextMenuItem> items) { MenuItems = items; }
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2
    {
        // Lines from standard input go to the newest view once its first document has loaded.
        private static CoreWebView2 current;
        private static Thread reader;

        private readonly Control view;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> scripts = new List<string>();
        private bool filtered;

        internal CoreWebView2(Control view, CoreWebView2Environment environment)
        {
            this.view = view;
            Environment = environment;
            Settings = new CoreWebView2Settings();
            current = this;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored in this stub, unlike WebView2, which uses it to limit
            // which documents may reach the mapped host.
            folders[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            // The URI pattern and the context are ignored in this stub. Once any filter is added,
            // every played request raises WebResourceRequested, whereas WebView2 raises it only
            // for requests that match a filter.
            filtered = true;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is stored but never run, since this stub runs no script; WebView2 runs
            // each added script in every new document before that document's own scripts.
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Print("message " + webMessageAsString);
        }

        public void Navigate(string uri)
        {
            // NavigationStarting is raised synchronously here, before Navigate returns, while in
            // WebView2 Navigate returns at once and the event follows later.
            if (Starting(NavigationStarting, uri)) Load(uri, true);
        }

        public void Reload()
        {
            if (Source != null) Load(Source, true);
        }

        private bool Starting(EventHandler<CoreWebView2NavigationStartingEventArgs> handler, string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            if (handler != null) handler(this, e);
            if (e.Cancel) Print("cancelled " + uri);
            return !e.Cancel;
        }

        // A document is loaded from the folder its host is mapped to; one that becomes the
        // current document is shown, and opens the way for the lines on standard input.
        private void Load(string uri, bool document)
        {
            string file = MappedFile(uri);
            Print((file != null && File.Exists(file) ? "loaded " : "not found ") + uri);
            if (!document) return;
            Source = uri;
            view.Invalidate();
            if (reader != null) return;
            reader = new Thread(ReadLines) { IsBackground = true };
            reader.Start();
        }

        private string MappedFile(string uri)
        {
            Uri parsed;
            string folder;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed) || !folders.TryGetValue(parsed.Host, out folder)) return null;
            return Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/'));
        }

        private static void ReadLines()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                CoreWebView2 core = current;
                string played = line;
                try { core.view.BeginInvoke((MethodInvoker)delegate { core.Play(played); }); }
                catch (InvalidOperationException) { }
            }
        }

        private static void Print(string text)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }

        /// Plays one line of the page's or the browser's side, as the page would cause it:
        /// post TEXT, navigate URL, frame URL, request URL, open URL, permission KIND URL,
        /// download URL FILE, menu NAME... (- for a separator), fail KIND.
        public void Play(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            CoreWebView2PermissionKind permission;
            CoreWebView2ProcessFailedKind failure;
            if (verb == "post")
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, rest));
            }
            else if (verb == "navigate" && words.Length == 1)
            {
                Navigate(rest);
            }
            else if (verb == "frame" && words.Length == 1)
            {
                if (Starting(FrameNavigationStarting, rest)) Load(rest, false);
            }
            else if (verb == "request" && words.Length == 1)
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(rest);
                if (filtered) WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) Print("response " + e.Response.StatusCode + " " + rest);
                else if (MappedFile(rest) != null) Load(rest, false);
                else Print("allowed " + rest);
            }
            else if (verb == "open" && words.Length == 1)
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs(rest);
                NewWindowRequested?.Invoke(this, e);
                Print((e.Handled ? "window refused " : "window opened ") + rest);
            }
            else if (verb == "permission" && words.Length == 2 && Named(words[0], out permission))
            {
                var e = new CoreWebView2PermissionRequestedEventArgs(permission, words[1]);
                PermissionRequested?.Invoke(this, e);
                Print("permission " + words[0] + " " + e.State);
            }
            else if (verb == "download" && words.Length == 2)
            {
                var e = new CoreWebView2DownloadStartingEventArgs(words[0], words[1]);
                e.Done = delegate { Print(e.Cancel ? "download cancelled " + words[0] : "download to " + e.ResultFilePath); };
                DownloadStarting?.Invoke(this, e);
                if (e.Deferral == null) e.Done();
            }
            else if (verb == "menu")
            {
                var items = new List<CoreWebView2ContextMenuItem>();
                foreach (string name in words) items.Add(new CoreWebView2ContextMenuItem(name));
                var e = new CoreWebView2ContextMenuRequestedEventArgs(items);
                ContextMenuRequested?.Invoke(this, e);
                var left = new List<string> { "menu" };
                foreach (CoreWebView2ContextMenuItem item in items) left.Add(item.Name);
                Print(e.Handled ? "menu handled" : string.Join(" ", left));
            }
            else if (verb == "fail" && words.Length == 1 && Named(words[0], out failure))
            {
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(failure));
            }
            else
            {
                Print("unknown " + line);
            }
        }

        private static bool Named<T>(string name, out T value) where T : struct
        {
            return Enum.TryParse(name, false, out value) && Enum.IsDefined(typeof(T), value);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // Painted in its background colour, with the current document's address on it.
    public class WebView2 : Control
    {
        private Color background = Color.White;

        public Color DefaultBackgroundColor
        {
            get { return background; }
            set { background = value; Invalidate(); }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(background);
            if (CoreWebView2 != null && CoreWebView2.Source != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, new Point(16, 16), Color.Gainsboro);
        }
    }
}
