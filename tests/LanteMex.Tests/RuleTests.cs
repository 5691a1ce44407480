/*
 * Checks one by one the rules the jobs depend on. These are manifest parsing and signature checks
 * in Updater.Read, numeric version comparison, download refusals against the local Release server,
 * the program version check, backup name and seal rules, window-file validation and refused page
 * messages. Each refusal surfaces as Updater.Refused, and the Refusal and Read helpers turn it
 * into its message, so a test compares the exact wording.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace LanteMex.Tests
{
    /// The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// A manifest body with every header line but no file line. Tests append or change lines
        /// and then sign the result.
        /// </summary>
        private const string Good = "QUAMEDOR-UPDATE 1\napp lantemex\nversion 1.4.0\ndate 2026-12-01\nnote Faster\n";
        /// <summary>
        /// 64 lowercase hex characters, the form a sha256 field must take.
        /// </summary>
        private static readonly string File64 = new string('a', 64);

        /// <summary>
        /// Fails the test unless act throws Refused, and returns the refusal's message.
        /// </summary>
        private static string Refusal(Action act)
        {
            return Assert.Throws<Updater.Refused>(act).Message;
        }

        private static string Read(byte[] bytes)
        {
            // Reads with the app name and the public half of the test key, the same key
            // Release.Signed signs with.
            return Refusal(() => Updater.Read(bytes, "lantemex", Release.Key.ExportParameters(false)));
        }

        [Fact]
        public void ManifestRefusals()
        {
            // A good manifest with one windows line parses to its version and file size.
            Updater.Manifest m = Updater.Read(Release.Signed(Good + "windows LanteMex.exe 10 " + File64 + "\n"), "lantemex", Release.Key.ExportParameters(false));
            Assert.Equal("1.4.0", m.Version);
            Assert.Equal(10, m.Windows.Size);

            byte[] signed = Release.Signed(Good);
            // Changing one byte of the text after it was signed turns version 1.4.0 into 9.4.0,
            // which must break the signature.
            signed[Good.IndexOf("1.4.0")] = (byte)'9';
            Assert.Equal("bad signature", Read(signed));
            // A carriage return is refused even when the text is signed with it.
            Assert.Equal("carriage return", Read(Release.Signed(Good.Replace("\n", "\r\n"))));
            Assert.Equal("no signature", Read(Encoding.UTF8.GetBytes(Good)));
            // Only format 1 of the header is accepted.
            Assert.Equal("not an update file", Read(Release.Signed("QUAMEDOR-UPDATE 2\napp lantemex\nversion 1.4.0\n")));
            Assert.Equal("another app", Read(Release.Signed(Good.Replace("app lantemex", "app other"))));
            // A key given twice is refused with a message naming that key.
            Assert.Equal("twice: version", Read(Release.Signed(Good + "version 1.5.0\n")));
            // A version with a suffix is refused.
            Assert.Equal("bad version", Read(Release.Signed(Good.Replace("1.4.0", "1.4.0-beta"))));
            // A note of 301 characters is over the limit.
            Assert.Equal("note too long", Read(Release.Signed(Good.Replace("Faster", new string('n', 301)))));
            // A windows line with three fields lacks its hash.
            Assert.Equal("bad file line", Read(Release.Signed(Good + "windows LanteMex.exe 10\n")));
            // A windows file must be an .exe.
            Assert.Equal("bad file name", Read(Release.Signed(Good + "windows LanteMex.msi 10 " + File64 + "\n")));
            // A size of zero is refused.
            Assert.Equal("bad size", Read(Release.Signed(Good + "windows LanteMex.exe 0 " + File64 + "\n")));
            // Uppercase hex is refused, so the sha256 must be lowercase.
            Assert.Equal("bad sha256", Read(Release.Signed(Good + "windows LanteMex.exe 10 " + File64.ToUpperInvariant() + "\n")));
            // An android line takes a fifth field, and x is refused there.
            Assert.Equal("bad versionCode", Read(Release.Signed(Good + "android LanteMex.apk 10 " + File64 + " x\n")));
        }

        [Fact]
        public void VersionsCompareAsNumbers()
        {
            Assert.Equal(1, Updater.CompareVersions("4.20", "4.9"));
            Assert.Equal(-1, Updater.CompareVersions("1.3.0", "1.3.1"));
            Assert.Equal(0, Updater.CompareVersions("1.3", "1.3.0.0"));
            Assert.Equal(0, Updater.CompareVersions("1.x", "1.0"));
        }

        [Fact]
        public void DownloadRefusals()
        {
            using (var box = new Sandbox())
            using (var release = new Release())
            {
                byte[] program = Encoding.ASCII.GetBytes("0123456789");
                string sha;
                // The lowercase hex SHA-256 of the ten bytes, in the form Read requires.
                using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(program)).Replace("-", "").ToLowerInvariant();
                // The file is served as LanteMex.exe next to latest.txt, so the download URL is
                // taken relative to the manifest Url.
                var m = new Updater.Manifest { Url = release.Url + "latest.txt" };
                var f = new Updater.FileEntry { Name = "LanteMex.exe", Size = program.Length, Sha256 = sha };
                string dir = Path.Combine(box.Root, "updates");

                release.Answer("LanteMex.exe", 200, program);
                // With the fourth argument true, the local server's plain http is accepted; with
                // it false, the same URL is refused as not https.
                Assert.Equal(program, File.ReadAllBytes(Updater.Download(m, f, dir, true)));

                Assert.Equal("not https", Refusal(() => Updater.Download(m, f, dir, false)));
                release.Answer("LanteMex.exe", 200, Encoding.ASCII.GetBytes("0123456789+"));
                // The size, the hash and the HTTP status are each checked against the file entry,
                // giving the refusals from here on.
                Assert.Equal("longer than stated", Refusal(() => Updater.Download(m, f, dir, true)));
                release.Answer("LanteMex.exe", 200, Encoding.ASCII.GetBytes("012345678"));
                Assert.Equal("shorter than stated", Refusal(() => Updater.Download(m, f, dir, true)));
                release.Answer("LanteMex.exe", 200, Encoding.ASCII.GetBytes("9876543210"));
                Assert.Equal("sha256 differs", Refusal(() => Updater.Download(m, f, dir, true)));
                release.Answer("LanteMex.exe", 404, new byte[0]);
                Assert.Equal("http 404", Refusal(() => Updater.Download(m, f, dir, true)));
                // The server waits 3000 ms before answering, so a 500 ms limit makes the download
                // too slow.
                release.Answer("LanteMex.exe", 200, program, 3000);
                Assert.Equal("too slow", Refusal(() => Updater.Download(m, f, dir, true, 500)));
                // No .part file is left behind after any of the refusals.
                Assert.Empty(Directory.GetFiles(dir, "*.part"));
            }
        }

        [Fact]
        public void ProgramVersionMustBeTheStatedOne()
        {
            using (var box = new Sandbox())
            {
                // LanteMex.exe itself, whose file version is 1.3.0.0.
                string exe = Path.Combine(box.Root, "LanteMex.exe");
                File.Copy(typeof(Updater).Assembly.Location, exe);
                Updater.CheckProgramVersion(exe, "1.3.0.0", "1.2.9");
                // A file no newer than the running version 1.3.0 is refused.
                Assert.Equal("not the version stated", Refusal(() => Updater.CheckProgramVersion(exe, "1.3.0.0", "1.3.0")));
                // A refused file is deleted, so it is copied again before the next case.
                Assert.False(File.Exists(exe));
                File.Copy(typeof(Updater).Assembly.Location, exe);
                // The file version must equal the stated one.
                Assert.Equal("not the version stated", Refusal(() => Updater.CheckProgramVersion(exe, "1.4.0", "1.2.9")));
                File.WriteAllText(exe, "no version");
                // A file with no version information is refused.
                Assert.Equal("not the version stated", Refusal(() => Updater.CheckProgramVersion(exe, "1.3.0.0", "1.2.9")));
            }
        }

        [Fact]
        public void BackupNamesAndSeals()
        {
            // The time must have six digits, and a name with a path or a null name is refused.
            Assert.True(AutoBackup.IsOwnName("lantemex-auto-backup-2026-12-10-235959.json"));
            Assert.False(AutoBackup.IsOwnName("lantemex-auto-backup-2026-12-10-2359.json"));
            Assert.False(AutoBackup.IsOwnName("../lantemex-auto-backup-2026-12-10-235959.json"));
            Assert.False(AutoBackup.IsOwnName(null));

            const string wraps = "\"wraps\":{\"password\":{}},\"data\":{\"ct\":\"x\",\"iv\":\"y\"}}";
            Assert.True(AutoBackup.IsSealedBackup("{\"kind\":\"lantemex-backup\",\"app\":\"lantemex\",\"v\":2," + wraps));
            Assert.False(AutoBackup.IsSealedBackup("{\"kind\":\"lantemex-backup\",\"app\":\"lantemex\",\"v\":1," + wraps));
            Assert.False(AutoBackup.IsSealedBackup("{\"kind\":\"other\",\"app\":\"lantemex\",\"v\":2," + wraps));
            // A device wrap next to the password wrap makes it unsealed.
            Assert.False(AutoBackup.IsSealedBackup("{\"kind\":\"lantemex-backup\",\"app\":\"lantemex\",\"v\":2," +
                "\"wraps\":{\"password\":{},\"device\":{}},\"data\":{\"ct\":\"x\",\"iv\":\"y\"}}"));
            // Data without an iv is refused.
            Assert.False(AutoBackup.IsSealedBackup("{\"kind\":\"lantemex-backup\",\"app\":\"lantemex\",\"v\":2," +
                "\"wraps\":{\"password\":{}},\"data\":{\"ct\":\"x\"}}"));
            // Text that is not JSON answers false and does not throw.
            Assert.False(AutoBackup.IsSealedBackup("not json"));
        }

        [Fact]
        public void WindowPlacementRefusesBadFiles()
        {
            using (new Sandbox())
            using (var first = new Form())
            {
                // With no file yet, Apply gives the default bounds, and every bad file must lead
                // back to them.
                WindowPlacement.Apply(first);
                Rectangle fallback = first.Bounds;
                Directory.CreateDirectory(Paths.Home);
                // Four fields, a field that is not a number, a width of 99 and a position of
                // 9000,9000 are each refused.
                foreach (string bad in new[] { "30 40 900 700", "30 40 900 seven 0", "30 40 99 700 0", "9000 9000 900 700 0" })
                {
                    File.WriteAllText(Paths.WindowFile, bad);
                    using (var form = new Form())
                    {
                        WindowPlacement.Apply(form);
                        Assert.Equal(fallback, form.Bounds);
                    }
                }
            }
        }

        [Fact]
        public void PageMessagesRefused()
        {
            using (var page = new Page())
            {
                // Keys that are too short or not base64 are both refused, and no file is written.
                Assert.Contains("{\"type\":\"device-set\",\"ok\":false}", page.Play("post {\"type\":\"device-set\",\"key\":\"AAAA\"}", "message"));
                Assert.Contains("{\"type\":\"device-set\",\"ok\":false}", page.Play("post {\"type\":\"device-set\",\"key\":\"not base64!\"}", "message"));
                Assert.False(File.Exists(Paths.DeviceFile));
                // A save with only a name and no text is refused.
                Assert.Contains("{\"type\":\"saved\",\"ok\":false}", page.Play("post {\"type\":\"save\",\"name\":\"a.json\"}", "message"));

                // A message from a document of another origin gets no answer.
                int before = page.Printed;
                // The event args have no public constructor, so reflection builds one whose source
                // is another origin.
                object message = Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "https://elsewhere.example/", "{\"type\":\"device-get\"}" }, null);
                // OnWebMessage is private, so it is invoked directly, with the page's core as the
                // sender.
                typeof(MainForm).GetMethod("OnWebMessage", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(page.Form, new object[] { page.Core, message });
                // An unchanged output length means nothing at all was written in answer.
                Assert.Equal(before, page.Printed);
            }
        }
    }
}
