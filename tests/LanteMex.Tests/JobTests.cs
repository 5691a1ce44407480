/*
 * Drives the program through whole jobs, each test on its own Sandbox or Page so that home, data
 * and runtime folders sit under a fresh temporary root. Page tests send lines through the web
 * view's Play and check the text printed back to the console. The rest call Host, Setup,
 * SingleInstance, WindowPlacement, AutoBackup and Updater directly, and file checks follow. Calls
 * that could open a box run through Sandbox.Within, so a hang fails the test after thirty seconds
 * instead of blocking the run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanteMex.Tests
{
    /// One test for each job of ../shared/JOBS.md that can run here.
    public class JobTests
    {
        /// <summary>
        /// A backup in the form AutoBackup.IsSealedBackup accepts: kind, app, v 2, a password wrap
        /// only, and data with ct and iv. Its quotes are backslash-escaped so it can sit as a
        /// string inside the text field of a posted JSON message.
        /// </summary>
        private const string Sealed = "{\\\"kind\\\":\\\"lantemex-backup\\\",\\\"app\\\":\\\"lantemex\\\",\\\"v\\\":2," +
            "\\\"wraps\\\":{\\\"password\\\":{}},\\\"data\\\":{\\\"ct\\\":\\\"x\\\",\\\"iv\\\":\\\"y\\\"}}";

        [Fact]
        public void OpenTheWindow()
        {
            using (new Sandbox())
            using (var instance = new SingleInstance())
            {
                // A leftover runtime folder next to the real one, which the run is expected to
                // remove by the time it exits.
                string old = Path.Combine(Paths.RuntimeRoot, "0000000000000000");
                Directory.CreateDirectory(old);
                var output = new StringWriter();
                TextWriter console = Console.Out;
                // Output is captured so the watcher thread can see the page load. It is
                // synchronized because that thread reads the writer while the UI thread writes to
                // it.
                Console.SetOut(TextWriter.Synchronized(output));
                // Closing comes the way another copy asks for it: through the quit signal.
                new Thread(() =>
                {
                    while (!output.ToString().Contains("loaded https://lantemex.example/index.html")) Thread.Sleep(20);
                    ((EventWaitHandle)instance.QuitSignal).Set();
                }) { IsBackground = true }.Start();
                int code;
                // Host.Run blocks until the quit signal closes the window. The finally restores
                // the console even if Run throws, because later tests share it.
                try { code = Host.Run(instance); }
                finally { Console.SetOut(console); }
                // After a clean run the exit code is 0, the web files are unpacked under
                // RuntimeDir, and the stale folder is gone.
                Assert.Equal(0, code);
                Assert.True(File.Exists(Path.Combine(Paths.RuntimeDir, "web", "index.html")));
                Assert.False(Directory.Exists(old));
            }
        }

        [Fact]
        public void RememberTheWindow()
        {
            Rectangle closed;
            using (var page = new Page())
            {
                page.Form.Bounds = new Rectangle(30, 40, 900, 700);
                // Pumps messages so the form settles before its bounds are read; closed keeps the
                // bounds the form actually took, which may differ from those asked for.
                Application.DoEvents();
                closed = page.Form.Bounds;
                // Closing the form is what writes WindowFile.
                page.Form.Close();
                Assert.True(File.Exists(Paths.WindowFile));
                using (var next = new Form())
                {
                    WindowPlacement.Apply(next);
                    Assert.Equal(closed, next.Bounds);
                }
                // The file holds x, y, width, height and a last flag; with the flag at 1, Apply
                // maximizes the form.
                File.WriteAllText(Paths.WindowFile, "30 40 900 700 1");
                using (var next = new Form())
                {
                    WindowPlacement.Apply(next);
                    Assert.Equal(FormWindowState.Maximized, next.WindowState);
                }
            }
        }

        [Fact]
        public void DeviceKey()
        {
            using (var page = new Page())
            {
                // A key of 32 bytes, sent as base64 the way the page sends it.
                string key = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef"));
                Assert.Contains("{\"type\":\"device-set\",\"ok\":true}", page.Play("post {\"type\":\"device-set\",\"key\":\"" + key + "\"}", "message"));
                // The bytes on disk must differ from the key as sent, so the key is not stored as
                // it came.
                Assert.NotEqual(key, Convert.ToBase64String(File.ReadAllBytes(Paths.DeviceFile)));
                Assert.Contains("{\"type\":\"device\",\"key\":\"" + key + "\"}", page.Play("post {\"type\":\"device-get\"}", "message"));
                // Forgetting deletes the file, and the next device-get answers a null key.
                Assert.Contains("{\"type\":\"device-forgotten\",\"ok\":true}", page.Play("post {\"type\":\"device-forget\"}", "message"));
                Assert.False(File.Exists(Paths.DeviceFile));
                Assert.Contains("{\"type\":\"device\",\"key\":null}", page.Play("post {\"type\":\"device-get\"}", "message"));
            }
        }

        [Fact]
        public void AutomaticBackup()
        {
            using (var page = new Page())
            {
                string folder = Path.Combine(page.Root, "backups");
                Directory.CreateDirectory(folder);
                // Ties the data folder to the backup folder, so backup-write has a place to write.
                AutoBackup.Remember(Paths.DataDir, folder);
                // Eleven writes with names that pass IsOwnName, their last six digits running from
                // 000001 to 000011, which is one more than the number kept.
                for (int i = 1; i <= 11; i++)
                {
                    string name = "lantemex-auto-backup-2026-01-01-0000" + i.ToString("00") + ".json";
                    Assert.Contains("{\"type\":\"backup-written\",\"ok\":true}",
                        page.Play("post {\"type\":\"backup-write\",\"name\":\"" + name + "\",\"text\":\"" + Sealed + "\"}", "message"));
                }
                // Only ten files stay. The oldest, 000001, is moved to the Recycle Bin folder
                // under the page root and not just deleted.
                Assert.Equal(10, Directory.GetFiles(folder).Length);
                Assert.True(File.Exists(Path.Combine(page.Root, "Recycle Bin", "lantemex-auto-backup-2026-01-01-000001.json")));
                // A name outside the automatic-backup form is refused even though the text is a
                // sealed backup.
                Assert.Contains("\"ok\":false", page.Play("post {\"type\":\"backup-write\",\"name\":\"notes.json\",\"text\":\"" + Sealed + "\"}", "message"));
                // A well-formed name is refused when its text is not a sealed backup.
                Assert.Contains("\"ok\":false", page.Play("post {\"type\":\"backup-write\",\"name\":\"lantemex-auto-backup-2026-01-02-000000.json\",\"text\":\"{}\"}", "message"));
            }
        }

        [Fact]
        public void BackupsOff()
        {
            using (var page = new Page())
            {
                AutoBackup.Remember(Paths.DataDir, page.Root);
                // backup-off clears the remembered folder, so Folder answers null for the data
                // folder.
                Assert.Contains("{\"type\":\"backup-off\",\"ok\":true}", page.Play("post {\"type\":\"backup-off\"}", "message"));
                Assert.Null(AutoBackup.Folder(Paths.DataDir));
            }
        }

        [Fact]
        public void UpdateCheck()
        {
            // Page's name and value pairs point the update URL at the local server and set the
            // public key the manifest must verify against.
            using (var release = new Release())
            using (var page = new Page("LANTEMEX_UPDATE_URL", release.Url + "latest.txt", "LANTEMEX_UPDATE_KEY", Release.KeySwitch))
            {
                // A signed manifest offering version 1.4.0 with one windows file line: a size of
                // 10 and 64 lowercase hex characters pass Read's checks.
                release.Answer("latest.txt", 200, Release.Signed("QUAMEDOR-UPDATE 1\napp lantemex\nversion 1.4.0\nnote Faster\n" +
                    "windows LanteMex.exe 10 " + new string('a', 64) + "\n"));
                // The running copy reports 1.3.0. With a newer version on offer, the answer
                // carries current, latest and note in the manual state.
                Assert.Contains("\"state\":\"manual\",\"current\":\"1.3.0\",\"latest\":\"1.4.0\",\"note\":\"Faster\"",
                    page.Play("post {\"type\":\"update-check\"}", "message"));
                // Set goes through Sandbox.Set, so Dispose clears it. With the switch on, the same
                // check answers error.
                page.Set("LANTEMEX_UPDATE_OFF", "1");
                Assert.Contains("\"state\":\"error\"", page.Play("post {\"type\":\"update-check\"}", "message"));
            }
        }

        [Fact]
        public void UpdateInstallOnlyForTheInstalledCopy()
        {
            using (var page = new Page())
            {
                // The test process is not the copy at Paths.InstallExe, so install answers manual
                // with only the current version.
                Assert.Contains("{\"type\":\"update\",\"state\":\"manual\",\"current\":\"1.3.0\"}",
                    page.Play("post {\"type\":\"update-install\"}", "message"));
            }
        }

        [Fact]
        public void InstallOfferDeclinedIsRemembered()
        {
            using (new Sandbox())
            using (var instance = new SingleInstance())
            {
                Directory.CreateDirectory(Paths.Home);
                // DeclinedFile lists this process's own path, one per line, so OfferInstall must
                // decline without asking and copy nothing.
                File.WriteAllText(Paths.DeclinedFile, Paths.SelfExe + Environment.NewLine);
                Assert.False(Sandbox.Within(() => Setup.OfferInstall(instance)));
                Assert.False(File.Exists(Paths.InstallExe));
            }
        }

        [Fact]
        public void HandOffUpdatesAnOlderInstalledCopy()
        {
            using (new Sandbox())
            {
                Directory.CreateDirectory(Paths.InstallDir);
                // A file with no version information, which HandOffToInstalled treats as older and
                // replaces.
                File.WriteAllText(Paths.InstallExe, "an older copy without a version");
                // The copy made is this process's own file: under the tests, Mono itself.
                Assert.True(Sandbox.Within(() => Setup.HandOffToInstalled()));
                // Equal lengths show that the installed file is now a copy of SelfExe.
                Assert.Equal(new FileInfo(Paths.SelfExe).Length, new FileInfo(Paths.InstallExe).Length);
            }
        }

        [Fact]
        public void OneWindow()
        {
            using (new Sandbox())
            using (var first = new SingleInstance())
            {
                Assert.True(first.IsFirst);
                // The second SingleInstance is made on another thread through Within. Finding
                // itself not first, it calls ShowFirst to signal the first.
                var second = Sandbox.Within(() =>
                {
                    using (var other = new SingleInstance())
                    {
                        if (!other.IsFirst) other.ShowFirst();
                        return other.IsFirst;
                    }
                });
                Assert.False(second);
                // The first instance must see its ShowSignal set within five seconds.
                Assert.True(first.ShowSignal.WaitOne(5000));
            }
        }

        [Fact]
        public void PageKeptLocal()
        {
            using (var page = new Page())
            {
                // Navigation is cancelled for another host and for another port on the app host; a
                // frame over plain http is cancelled too.
                Assert.Contains("cancelled https://elsewhere.example/", page.Play("navigate https://elsewhere.example/", "cancelled"));
                Assert.Contains("cancelled https://lantemex.example:8443/index.html", page.Play("navigate https://lantemex.example:8443/index.html", "cancelled"));
                Assert.Contains("cancelled http://lantemex.example/index.html", page.Play("frame http://lantemex.example/index.html", "cancelled"));
                // Only the app's own https origin loads in a frame.
                Assert.Contains("loaded https://lantemex.example/index.html", page.Play("frame https://lantemex.example/index.html", "loaded"));
                // New windows are refused, even for the app's own page.
                Assert.Contains("window refused https://lantemex.example/index.html", page.Play("open https://lantemex.example/index.html", "window"));
                // Requests to other hosts answer 403 whatever the scheme: https, wss or ftp.
                Assert.Contains("response 403 https://elsewhere.example/a.js", page.Play("request https://elsewhere.example/a.js", "https"));
                Assert.Contains("response 403 wss://elsewhere.example/", page.Play("request wss://elsewhere.example/", "wss"));
                Assert.Contains("response 403 ftp://elsewhere.example/f", page.Play("request ftp://elsewhere.example/f", "ftp"));
                Assert.Contains("loaded https://lantemex.example/index.html", page.Play("request https://lantemex.example/index.html", "loaded"));
                // data: URLs are let through.
                Assert.Contains("allowed data:text/plain,x", page.Play("request data:text/plain,x", "data"));
            }
        }

        [Fact]
        public void Permissions()
        {
            using (var page = new Page())
            {
                // The camera is allowed only for the app origin; the microphone is denied even
                // there.
                Assert.Contains("permission Camera Allow", page.Play("permission Camera https://lantemex.example/index.html", "permission"));
                Assert.Contains("permission Camera Deny", page.Play("permission Camera https://elsewhere.example/", "permission"));
                Assert.Contains("permission Microphone Deny", page.Play("permission Microphone https://lantemex.example/index.html", "permission"));
            }
        }

        [Fact]
        public void DownloadsFromElsewhereCancelled()
        {
            using (var page = new Page())
            {
                // Downloads from another origin are cancelled, both plain and blob URLs; the
                // second word is the target path.
                Assert.Contains("download cancelled https://elsewhere.example/f.json",
                    page.Play("download https://elsewhere.example/f.json /tmp/f.json", "download"));
                Assert.Contains("download cancelled blob:https://elsewhere.example/1",
                    page.Play("download blob:https://elsewhere.example/1 /tmp/1", "download"));
            }
        }

        [Fact]
        public void ContextMenu()
        {
            using (var page = new Page())
            {
                // Items come as a space-separated list with - as the separator. Back and
                // inspectElement are dropped, and so are leading, trailing and doubled separators,
                // which leaves copy - paste. \r is stripped so the check holds for either newline.
                Assert.Contains("menu copy - paste\n", page.Play("menu - back - copy - - paste inspectElement -", "menu").Replace("\r", ""));
                // Reload and print are dropped as well. With nothing left to show, the menu is
                // reported as handled.
                Assert.Contains("menu handled", page.Play("menu reload - print", "menu"));
            }
            using (var page = new Page("LANTEMEX_DEVTOOLS", "1"))
            {
                // With LANTEMEX_DEVTOOLS set to 1, inspectElement is kept but print is still
                // dropped.
                Assert.Contains("menu copy - inspectElement\n", page.Play("menu copy - print inspectElement", "menu").Replace("\r", ""));
            }
        }

        [Fact]
        public void RendererFailureReloads()
        {
            using (var page = new Page())
            {
                // When the renderer process exits, the page is loaded again.
                Assert.Contains("loaded https://lantemex.example/index.html", page.Play("fail RenderProcessExited", "loaded"));
            }
        }

        [Fact]
        public void OldUpdatesCleaned()
        {
            using (new Sandbox())
            {
                Directory.CreateDirectory(Paths.UpdatesDir);
                string old = Path.Combine(Paths.UpdatesDir, "LanteMex.exe");
                string running = Path.Combine(Paths.UpdatesDir, "running.exe");
                File.WriteAllText(old, "old");
                File.WriteAllText(running, "running");
                // Removes the old file but keeps the one named as running. The delete may finish
                // after the call returns, so the loop polls for up to five seconds (100 × 50 ms).
                Updater.CleanLeftovers(Paths.UpdatesDir, running);
                for (int i = 0; i < 100 && File.Exists(old); i++) Thread.Sleep(50);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(running));
            }
        }
    }
}
