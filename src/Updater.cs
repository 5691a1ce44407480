using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanteMex
{
    /// The update check: reads a signed release manifest and downloads the files
    /// it names, checked against their stated size and SHA-256.
    internal static class Updater
    {
        /// <summary>
        /// Versions have 1 to 4 parts of 1 to 4 digits each, such as 4.20. \z rather than $, so a
        /// trailing newline does not match.
        /// </summary>
        private static readonly Regex VersionText = new Regex(@"^[0-9]{1,4}(\.[0-9]{1,4}){1,3}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The first character must be a letter or digit, so no name starts with a dot. Slashes are
        /// not allowed, so a name cannot leave its folder. At most 100 characters.
        /// </summary>
        private static readonly Regex NameText = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,99}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lower-case only, the same form Hex produces, so the two compare as plain strings.
        /// </summary>
        private static readonly Regex HexText = new Regex(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// At most 10 digits always fits in a long, so the parse that follows cannot overflow.
        /// </summary>
        private static readonly Regex DigitsText = new Regex(@"^[0-9]{1,10}\z", RegexOptions.CultureInvariant);
        private static readonly Regex Base64Text = new Regex(@"^[A-Za-z0-9+/]+={0,2}\z", RegexOptions.CultureInvariant);

        public const string AppId = "lantemex";
        public const string ReleaseUrl = "https://updates.example/codes/latest.txt";
        /// The release key's public modulus and exponent, in base64 the way
        /// RSAParameters wants them.
        public const string ReleaseModulus =
            "tAymjmnD82lWzCoPcKJMYduUxTMTB0Nzfs4lv1FHtXjp" +
            "+BJ+aMmRhh47cSvjsjnUhTJV6svFenn+C1LYDZtZ/X8GhvGxWmzEJUSnmDMaG1e5yQ5E1FJaxNqRaCqSlUB0S7Ruvp" +
            "UepyJ4BE52PjOjA4GVFD9gL+ZixEQBTievnUfHle+IZT4TwmYquYgA5Rqorie/Hm4oe52Iyx3PQ/QZ2ymEUJLcGSxgSc" +
            "JjfaLOiePnTqh3eApybqA4xkr7puEsqoaIva9YH+FX/wgnMVgGsNz8Z8/vY0y5RRudaYubCizYHXj4KjarK+YP" +
            "9k0MS3pGQzr3zBXQbP5pv6MoBoOrXuQgFP3OAlhz3y8asUxKLTr43IoT6mzesftVF2ZjerY9Lu2jOxGS+UBgzu9MlgVg" +
            "nUO5DDYRxPqv+CyQH+B4EZsCV9i0fKpnS2ywJDYVAdyoN32Xi02B4tjXudw+15aLB1JHGGY3jpogYPCGYMnYIFLJzlD5" +
            "g4QvF7nJ7WlLfkcd";
        public const string ReleaseExponent = "AQAB";
        public const string UrlSwitch = "LANTEMEX_UPDATE_URL";
        public const string KeySwitch = "LANTEMEX_UPDATE_KEY";
        public const string OffSwitch = "LANTEMEX_UPDATE_OFF";

        /// The biggest a manifest can be.
        public const int MaxManifestBytes = 16 * 1024;
        /// The biggest any update file can be.
        public const long MaxFileBytes = 200 * 1024 * 1024;
        /// The longest release note accepted.
        private const int MaxNote = 300;
        /// Names a test root; while it is set, the address and key switches are
        /// honored and plain http is allowed.
        public const string TestRootSwitch = "LANTEMEX_TEST_ROOT";
        /// Time budgets for the check and the download.
        private const int CheckTimeoutMs = 15 * 1000;
        /// <summary>
        /// Each connect or read may take at most DownloadStepMs; DownloadLimitMs bounds the whole
        /// download.
        /// </summary>
        private const int DownloadStepMs = 15 * 1000;
        private const int DownloadLimitMs = 300 * 1000;

        public sealed class Manifest
        {
            public string App, Version, Date, Note;
            public FileEntry Windows, Android;
            /// Where the manifest was read from; the file lines' names are joined to it.
            public string Url;
        }

        /// One file the release offers: name, byte count the stream has to add up to,
        /// hash it has to match, _versionCode_ only on the Android line.
        public sealed class FileEntry
        {
            public string Name;
            public long Size;
            public string Sha256;
            /// <summary>
            /// Stays 0 unless the file is on the Android line.
            /// </summary>
            public long VersionCode;
        }

        /// Anything the check or the download refuses.
        public sealed class Refused : Exception
        {
            public Refused(string why) : base(why) { }
        }

        /// The offline switch, true only for the one value that means it.
        public static bool TurnedOff(string offSwitch) { return offSwitch == "1"; }

        /// Modulus and exponent, both in base64.
        public static RSAParameters KeyFrom(string modulusBase64, string exponentBase64)
        {
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String(modulusBase64),
                Exponent = Convert.FromBase64String(exponentBase64)
            };
        }

        public static RSAParameters ReleaseKey()
        {
            return KeyFrom(ReleaseModulus, ReleaseExponent);
        }

        /// Where the check is looking and what key it checks with: the release's own
        /// address and key over https, or, when a test root is named, whatever the
        /// test switches give, with http allowed.
        public static void Source(
            string testRoot,
            string urlSwitch, string keySwitch,
            out string url, out RSAParameters key, out bool allowHttp)
        {
            url = ReleaseUrl;
            key = ReleaseKey();
            allowHttp = false;
            // Without a test root, the address and key switches are ignored entirely.
            if (string.IsNullOrEmpty(testRoot)) return;
            allowHttp = true;
            if (!string.IsNullOrEmpty(urlSwitch)) url = urlSwitch;
            if (!string.IsNullOrEmpty(keySwitch))
            {
                // The test key is written as "modulus,exponent", both in base64.
                string[] part = keySwitch.Split(',');
                if (part.Length != 2) throw new Refused("bad test key");
                key = KeyFrom(part[0].Trim(), part[1].Trim());
            }
        }

        /// The test root's full path, or null when there is none or its value is
        /// not a path at all.
        public static string SandboxRoot(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // GetFullPath throws on malformed paths, and the test root then counts as unset.
            try { return Path.GetFullPath(value); }
            catch (Exception) { return null; }
        }

        /// The configured source for this app's own release tree.
        public static void ForThisApp(
            out string url, out RSAParameters key, out bool allowHttp)
        {
            Source(SandboxRoot(Environment.GetEnvironmentVariable(TestRootSwitch)),
                Environment.GetEnvironmentVariable(UrlSwitch),
                Environment.GetEnvironmentVariable(KeySwitch),
                out url, out key, out allowHttp);
        }

        /// Checks the signature, then every line, and returns what the manifest says.
        public static Manifest Read(byte[] bytes, string app, RSAParameters key)
        {
            // The size is checked before any decoding work.
            if (bytes == null || bytes.Length > MaxManifestBytes) throw new Refused("too big");
            string text;
            // throwOnInvalid: bytes that are not valid UTF-8 throw ArgumentException instead of
            // becoming replacement characters.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { throw new Refused("not UTF-8"); }
            // With no CR in the text, every line ends in a plain \n, and the signed bytes are
            // split the same way they were signed.
            if (text.IndexOf('\r') >= 0) throw new Refused("carriage return");
            // The last "\nsig " line carries the signature. Everything before it, up to and
            // including its leading newline, is what was signed.
            int at = text.LastIndexOf("\nsig ", StringComparison.Ordinal);
            if (at < 0) throw new Refused("no signature");
            // at + 1 keeps that newline inside the signed part.
            string signed = text.Substring(0, at + 1);
            // at + 5 skips "\nsig ". In "…\nsig QUJD\n", sigText starts as "QUJD\n".
            string sigText = text.Substring(at + 5);
            // Only one trailing newline is removed. Anything more fails the base64 test.
            if (sigText.EndsWith("\n", StringComparison.Ordinal))
                sigText = sigText.Substring(0, sigText.Length - 1);
            if (!Base64Text.IsMatch(sigText)) throw new Refused("signature not base64");
            byte[] sig;
            try { sig = Convert.FromBase64String(sigText); }
            catch (FormatException) { throw new Refused("signature not base64"); }
            // The re-encoding must give back the same text, so only the canonical base64 form of a
            // signature is accepted.
            if (!string.Equals(Convert.ToBase64String(sig), sigText, StringComparison.Ordinal))
                throw new Refused("signature not base64");
            // Strict decoding means re-encoding as UTF-8 gives back exactly the bytes that were
            // signed.
            if (!Verify(Encoding.UTF8.GetBytes(signed), sig, key)) throw new Refused("bad signature");
            // The final newline is dropped so the split yields no empty last line. An empty line
            // anywhere else fails as "bad line".
            string[] lines = signed.Substring(0, signed.Length - 1).Split('\n');
            // Split always returns at least one element, so lines[0] exists. It must be exactly
            // the fixed header line.
            if (lines[0] != "QUAMEDOR-UPDATE 1") throw new Refused("not an update file");
            var seen = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                int space = line.IndexOf(' ');
                // A space at 0 means an empty name; -1 means no value at all.
                if (space <= 0) throw new Refused("bad line");
                string name = line.Substring(0, space);
                // Duplicates are refused, so a second line cannot override the first.
                if (seen.ContainsKey(name)) throw new Refused("twice: " + name);
                // The value is everything after the first space and may hold more spaces.
                seen[name] = line.Substring(space + 1);
            }
            // A missing app line gives null, which never equals app.
            if (Get(seen, "app") != app) throw new Refused("another app");
            string version = Get(seen, "version");
            if (version == null || !VersionText.IsMatch(version)) throw new Refused("bad version");
            var m = new Manifest();
            m.App = app;
            m.Version = version;
            // Date and note are optional. Date is not checked further.
            m.Date = Get(seen, "date") ?? "";
            m.Note = Get(seen, "note") ?? "";
            if (m.Note.Length > MaxNote) throw new Refused("note too long");
            // A missing platform line leaves that entry null, and Download refuses a null entry.
            m.Windows = FileLine(Get(seen, "windows"), ".exe", false);
            m.Android = FileLine(Get(seen, "android"), ".apk", true);
            return m;
        }

        private static string Get(Dictionary<string, string> seen, string name)
        {
            string value;
            return seen.TryGetValue(name, out value) ? value : null;
        }

        /// `name size sha256`, with `versionCode` after them when withCode is set.
        private static FileEntry FileLine(string value, string ext, bool withCode)
        {
            if (value == null) return null;
            string[] part = value.Split(' ');
            // Split on single spaces: a doubled space makes an empty part, and the count no longer
            // fits.
            if (part.Length != (withCode ? 4 : 3)) throw new Refused("bad file line");
            if (!NameText.IsMatch(part[0])
                || !part[0].ToLowerInvariant().EndsWith(ext, StringComparison.Ordinal))
                throw new Refused("bad file name");
            long size;
            // NumberStyles.None refuses signs and spaces. The size must be 1 to 209715200 bytes.
            if (!DigitsText.IsMatch(part[1])
                || !long.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                || size < 1 || size > MaxFileBytes)
                throw new Refused("bad size");
            if (!HexText.IsMatch(part[2])) throw new Refused("bad sha256");
            var f = new FileEntry();
            f.Name = part[0];
            f.Size = size;
            f.Sha256 = part[2];
            if (withCode)
            {
                long code;
                if (!DigitsText.IsMatch(part[3])
                    || !long.TryParse(part[3], NumberStyles.None, CultureInfo.InvariantCulture, out code)
                    || code < 1 || code > int.MaxValue)
                    throw new Refused("bad versionCode");
                f.VersionCode = code;
            }
            return f;
        }

        /// RSA with SHA-256 over the signed part; a malformed key or signature is false.
        private static bool Verify(byte[] data, byte[] sig, RSAParameters key)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The imported key is not stored in any key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    byte[] digest;
                    using (SHA256 sha = SHA256.Create()) { digest = sha.ComputeHash(data); }
                    // RSACryptoServiceProvider verifies PKCS#1 v1.5 signatures over the SHA-256
                    // digest.
                    return rsa.VerifyHash(digest, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// Compares dotted versions part by part as numbers, so 4.20 is newer than 4.9;
        /// a missing or unreadable part counts as 0.
        public static int CompareVersions(string a, string b)
        {
            // null counts as "", which splits to one part that reads as 0.
            string[] left = (a ?? "").Split('.');
            string[] right = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                // "4.20" against "4.9" compares 20 with 9 and gives 1. "1.0" against "1" gives 0.
                long x = i < left.Length ? Part(left[i]) : 0;
                long y = i < right.Length ? Part(right[i]) : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        private static long Part(string s)
        {
            long value;
            // NumberStyles.None: "-1", " 3" and values that overflow all read as 0.
            return long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// Shared time base used by the manifest and file deadlines.
        private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

        /// <summary>
        /// Stopwatch time is monotonic, so a wall-clock change cannot stretch or cut a deadline.
        /// </summary>
        private static long NowMs() { return SinceStart.ElapsedMilliseconds; }

        /// Fetches and reads the manifest within the check's usual time budget.
        public static Manifest Fetch(string url, string app, RSAParameters key, bool allowHttp)
        {
            return Fetch(url, app, key, allowHttp, CheckTimeoutMs);
        }

        /// Fetches and reads the manifest; checkMs is the whole job's time budget.
        public static Manifest Fetch(
            string url, string app, RSAParameters key, bool allowHttp, int checkMs)
        {
            // The deadline starts before connecting, so connecting counts toward checkMs.
            long until = NowMs() + checkMs;
            var bytes = new MemoryStream();
            var deadline = new Deadline(until);
            try
            {
                using (HttpWebResponse response = Open(url, checkMs, until, deadline, allowHttp))
                using (Stream stream = response.GetResponseStream())
                {
                    var buffer = new byte[4096];
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        bytes.Write(buffer, 0, n);
                        // Checked after each write, so at most MaxManifestBytes + 4096 bytes are
                        // ever held.
                        if (bytes.Length > MaxManifestBytes) throw new Refused("too big");
                        // This catches a slow trickle between reads. A read that blocks is ended
                        // when Deadline aborts the request.
                        if (NowMs() > until) throw new Refused("too slow");
                    }
                }
            }
            catch (WebException e)
            {
                // Timeouts become Refused. Every other network error is rethrown as it was.
                if (TimedOut(e, deadline)) throw new Refused("too slow");
                throw;
            }
            catch (IOException e)
            {
                if (TimedOut(e, deadline)) throw new Refused("too slow");
                throw;
            }
            finally
            {
                deadline.Dispose();
            }
            // Parsing runs after the deadline is disposed, so only the fetch is timed.
            Manifest m = Read(bytes.ToArray(), app, key);
            m.Url = url;
            return m;
        }

        /// Whether this exception came from the deadline or from a network timeout.
        private static bool TimedOut(Exception e, Deadline deadline)
        {
            // An abort by Deadline shows up as a cancelled request, not a timeout, so the Passed
            // flag decides that case.
            if (deadline.Passed) return true;
            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                var we = ex as WebException;
                if (we != null && we.Status == WebExceptionStatus.Timeout) return true;
                var se = ex as System.Net.Sockets.SocketException;
                if (se != null && se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                    return true;
            }
            return false;
        }

        /// The file's name joined to the address the manifest was read from.
        public static string FileUrl(string manifestUrl, string name)
        {
            // Resolved relative to the manifest: a manifest at …/codes/latest.txt and the name
            // a.exe give …/codes/a.exe.
            return new Uri(new Uri(manifestUrl), name).AbsoluteUri;
        }

        /// Downloads one file the manifest names within the usual time budget.
        public static string Download(
            Manifest m, FileEntry f, string dir, bool allowHttp)
        {
            return Download(m, f, dir, allowHttp, DownloadLimitMs);
        }

        /// Downloads one file through a `.part` name and a rename, checking its size
        /// and SHA-256; downloadMs is the whole job's time budget.
        public static string Download(
            Manifest m, FileEntry f, string dir, bool allowHttp, int downloadMs)
        {
            if (m == null || f == null) throw new Refused("no file for this computer");
            Directory.CreateDirectory(dir);
            // NameText allows no separators and no leading dot, so path stays inside dir.
            string path = Path.Combine(dir, f.Name);
            // Written under .part first, so an interrupted download never sits under the final
            // name.
            string temp = path + ".part";
            long until = NowMs() + downloadMs;
            var deadline = new Deadline(until);
            bool kept = false;
            try
            {
                using (HttpWebResponse response = Open(
                    FileUrl(m.Url, f.Name), DownloadStepMs, until, deadline, allowHttp))
                {
                    // A file the header says is longer than stated is refused before
                    // any of it is read.
                    if (response.ContentLength > f.Size) throw new Refused("longer than stated");
                    using (Stream stream = response.GetResponseStream())
                    using (var output = new FileStream(
                        temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (SHA256 hash = SHA256.Create())
                    {
                        var buffer = new byte[65536];
                        long total = 0;
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += n;
                            // Checked before writing, so no more than f.Size bytes ever reach the
                            // disk.
                            if (total > f.Size) throw new Refused("longer than stated");
                            if (NowMs() > until) throw new Refused("too slow");
                            hash.TransformBlock(buffer, 0, n, null, 0);
                            output.Write(buffer, 0, n);
                        }
                        // Hash can only be read after TransformFinalBlock.
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        if (total != f.Size) throw new Refused("shorter than stated");
                        // Hex gives lower case, the only form HexText lets into f.Sha256.
                        if (Hex(hash.Hash) != f.Sha256) throw new Refused("sha256 differs");
                    }
                }
                // File.Move fails when the target exists, so an older copy is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                kept = true;
                return path;
            }
            catch (WebException e)
            {
                if (TimedOut(e, deadline)) throw new Refused("too slow");
                throw;
            }
            catch (IOException e)
            {
                if (TimedOut(e, deadline)) throw new Refused("too slow");
                throw;
            }
            finally
            {
                deadline.Dispose();
                // The timer is stopped first. On any failure the .part file is removed, and after
                // success nothing is left to remove.
                if (!kept) TryDelete(temp);
            }
        }

        /// Deletes the downloaded program and refuses it unless its file version is
        /// the stated one and newer than the current one.
        public static void CheckProgramVersion(string exe, string stated, string current)
        {
            string found = null;
            // GetVersionInfo throws for a missing file. That counts as having no version.
            try { found = FileVersionInfo.GetVersionInfo(exe).FileVersion; }
            catch (Exception) { found = null; }
            // The file version must be plain numeric, equal to stated and strictly newer than
            // current. Stated 4.20 over current 4.9 passes; over current 4.20 it is refused.
            if (string.IsNullOrEmpty(found)
                || !VersionText.IsMatch(found)
                || CompareVersions(found, stated) != 0
                || CompareVersions(found, current) <= 0)
            {
                // The file is deleted before refusing, so a refused program is not left behind.
                TryDelete(exe);
                throw new Refused("not the version stated");
            }
        }

        /// Only https, or http when allowHttp is set — any other scheme or any answer
        /// other than 200 comes out Refused; `until` bounds both timeouts.
        private static HttpWebResponse Open(
            string url, int stepMs, long until, Deadline deadline, bool allowHttp)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) throw new Refused("bad address");
            bool https = uri.Scheme == Uri.UriSchemeHttps;
            // Uri.Scheme is always lower case. http passes only with allowHttp.
            if (!https && (!allowHttp || uri.Scheme != Uri.UriSchemeHttp))
                throw new Refused("not https");
            // WebRequest's timeout counts connecting, and read timeout each transfer:
            // neither may go past what is left of the whole job.
            long left = until - NowMs();
            // When no time is left, the request is never sent.
            if (left <= 0) throw new Refused("too slow");
            // stepMs 15000 with 4000 ms left gives 4000. The value is never below 1.
            int step = (int)Math.Max(1, Math.Min(stepMs, left));
            // This setting is process-wide and affects every later request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.Timeout = step;
            request.ReadWriteTimeout = step;
            // A redirect is not followed. Its non-200 status ends as Refused below.
            request.AllowAutoRedirect = false;
            // Without decompression, ContentLength and the counted bytes describe the same stream.
            request.AutomaticDecompression = DecompressionMethods.None;
            // No cached answers.
            request.CachePolicy =
                new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // Registered before GetResponse, so Deadline can abort even the connect.
            deadline.Watch(request);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e)
            {
                // Error statuses arrive as a WebException carrying the response. It is closed
                // before refusing.
                var http = e.Response as HttpWebResponse;
                // No response means a network failure, rethrown so TimedOut can judge it.
                if (http == null) throw;
                int code = (int)http.StatusCode;
                http.Close();
                throw new Refused("http " + code.ToString(CultureInfo.InvariantCulture));
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                int code = (int)response.StatusCode;
                response.Close();
                throw new Refused("http " + code.ToString(CultureInfo.InvariantCulture));
            }
            return response;
        }

        /// Lower-case hex of a digest, for comparing with a manifest's SHA-256.
        private static string Hex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// Starts the downloaded program from its own folder.
        public static void Start(string exe)
        {
            var info = new ProcessStartInfo(exe);
            // The exe is started directly, not through the shell.
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            // The handle is freed at once. The new program is not waited for.
            using (Process.Start(info)) { }
        }

        /// Deletes the files in dir other than keep, retrying in the background while
        /// they are still in use, then the folder once it is empty.
        public static void CleanLeftovers(string dir, string keep)
        {
            var found = new List<KeyValuePair<string, DateTime>>();
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    // keep is compared by full path, ignoring case, and is never deleted.
                    if (string.IsNullOrEmpty(keep)
                        || !string.Equals(Path.GetFullPath(f), Path.GetFullPath(keep),
                               StringComparison.OrdinalIgnoreCase))
                        found.Add(new KeyValuePair<string, DateTime>(f, File.GetLastWriteTimeUtc(f)));
                }
            }
            catch (Exception) { return; }
            if (found.Count == 0) return;
            // A background thread does not keep the process alive.
            new Thread(() =>
            {
                // Up to 30 rounds with 2 s between them: an immediate try, then about 58 s of
                // retries.
                for (int waits = 0; waits < 30 && found.Count > 0; waits++)
                {
                    if (waits > 0) Thread.Sleep(2000);
                    // Walking backwards lets RemoveAt run without skipping entries.
                    for (int j = found.Count - 1; j >= 0; j--)
                    {
                        string f = found[j].Key;
                        try
                        {
                            if (!File.Exists(f) || File.GetLastWriteTimeUtc(f) != found[j].Value)
                            {
                                found.RemoveAt(j); // gone, or another update took the name on
                                continue;
                            }
                            File.Delete(f);
                            found.RemoveAt(j);
                        }
                        catch (Exception) { } // the copy still has it open — next round
                    }
                }
                try
                {
                    // The folder is deleted only when it is empty.
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                        Directory.Delete(dir);
                }
                catch (Exception) { } // an update landed files since the check
            }) { IsBackground = true }.Start();
        }

        /// Aborts the request being watched once the job's time is up.
        private sealed class Deadline : IDisposable
        {
            private readonly Timer alarm;
            /// <summary>
            /// volatile, because the caller's thread writes these fields and the timer's thread
            /// reads them.
            /// </summary>
            private volatile HttpWebRequest current;
            private volatile bool passed;

            public Deadline(long until)
            {
                // The due time is clamped to 0, so a past deadline rings at once. Period -1 makes
                // it ring only once.
                alarm = new Timer(unused => Ring(), null, Math.Max(0L, until - NowMs()), -1L);
            }

            public bool Passed { get { return passed; } }

            public void Watch(HttpWebRequest r)
            {
                current = r;
                // current is set before passed is checked, and Ring sets passed before reading
                // current. Either Ring sees the request or this check does, so no watched request
                // outlives the deadline.
                if (passed)
                {
                    r.Abort();
                    throw new Refused("too slow");
                }
            }

            private void Ring()
            {
                passed = true;
                HttpWebRequest r = current;
                if (r == null) return;
                try { r.Abort(); }
                catch (Exception) { }
            }

            public void Dispose()
            {
                // Stops the timer. A Ring already running may still finish.
                alarm.Dispose();
            }
        }
    }
}
