/*
 * Test fixtures that share process-wide state. Sandbox points the program's root, home and data
 * folder at a fresh temporary folder through environment variables, and clears them on Dispose.
 * Page builds on it to open MainForm, drive the web view with lines and read what gets printed.
 * Release serves chosen answers over loopback HTTP and signs manifests with a key made once per
 * test run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share the process's environment and console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteMex.Tests
{
    /// A fresh folder per test, holding the program's test root, home and data folder.
    class Sandbox : IDisposable
    {
        /// <summary>
        /// A GUID name keeps each test's root apart from the others.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lantemex-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The names set here, so Dispose can clear each one.
        /// </summary>
        private readonly List<string> set = new List<string>();

        public Sandbox()
        {
            Directory.CreateDirectory(Root);
            Set("LANTEMEX_TEST_ROOT", Root);
            Set("LANTEMEX_HOME", Path.Combine(Root, "home"));
            Set("LANTEMEX_DATA_DIR", Path.Combine(Root, "data"));
        }

        public void Set(string name, string value)
        {
            set.Add(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public virtual void Dispose()
        {
            // Setting a variable to null removes it. A failed delete is ignored, so Dispose does
            // not throw.
            foreach (string name in set) Environment.SetEnvironmentVariable(name, null);
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        /// Runs a job that shows a box only when it goes wrong, so that a fault fails the
        /// test instead of waiting on the box.
        public static T Within<T>(Func<T> job)
        {
            T result = default(T);
            Exception error = null;
            // The job's exception is caught on its own thread and rethrown on the caller's, so it
            // fails the test.
            var thread = new Thread(() => { try { result = job(); } catch (Exception e) { error = e; } }) { IsBackground = true };
            thread.Start();
            // Thirty seconds, after which the test fails instead of waiting on a box.
            Assert.True(thread.Join(30000), "the job waits on a box");
            if (error != null) throw error;
            return result;
        }
    }

    /// MainForm opened on the WebView2 stand-in, with the page's lines played to it and what
    /// the stand-in prints collected.
    sealed class Page : Sandbox
    {
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly SingleInstance instance;
        public readonly MainForm Form;

        public Page(params string[] env)
        {
            // env is read as name and value pairs; a last entry without a partner is ignored.
            for (int i = 0; i + 1 < env.Length; i += 2) Set(env[i], env[i + 1]);
            // Synchronized because the web view's events and the reading loop both touch the
            // writer.
            Console.SetOut(TextWriter.Synchronized(output));
            instance = new SingleInstance();
            // Embedded.Unpack returns a folder whose web subfolder holds the page files.
            Form = new MainForm(Path.Combine(Embedded.Unpack(), "web"), Paths.DataDir, instance);
            Form.Show();
            // Waits from position 0 for the first load, so every Page starts with the page loaded.
            Wait("loaded https://lantemex.example/index.html", 0);
        }

        /// <summary>
        /// The first control on the form is the WebView2.
        /// </summary>
        public CoreWebView2 Core { get { return ((WebView2)Form.Controls[0]).CoreWebView2; } }

        /// <summary>
        /// The length of all the captured text, used as the mark where the next Play starts
        /// reading.
        /// </summary>
        public int Printed { get { return output.ToString().Length; } }

        /// Plays one line and answers what was printed after it, once that holds `until`.
        public string Play(string line, string until)
        {
            int from = Printed;
            Core.Play(line);
            return Wait(until, from);
        }

        public string Wait(string until, int from)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                Application.DoEvents();
                // Only text after from is searched, so an earlier match cannot satisfy a later
                // wait.
                string seen = output.ToString().Substring(from);
                if (seen.Contains(until)) return seen;
                // The wait gives up after 20 seconds and reports what was seen, to show what came
                // instead.
                if (DateTime.UtcNow > deadline) throw new TimeoutException("waited for " + until + ", saw: " + seen);
                Thread.Sleep(10);
            }
        }

        public override void Dispose()
        {
            // A test may already have closed the form. The console is restored before the base
            // class clears the variables and deletes the root.
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            instance.Dispose();
            Console.SetOut(console);
            base.Dispose();
        }
    }

    /// A release server on 127.0.0.1 and a signing key of the test's own.
    sealed class Release : IDisposable
    {
        /// <summary>
        /// One 2048-bit key per test run, shared by every Release and by the helpers in RuleTests.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerResponse>> answers = new Dictionary<string, Action<HttpListenerResponse>>();
        public readonly string Url;

        public Release()
        {
            // Port 0 lets the system pick a free port, which is read and then released for
            // HttpListener to bind.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static string KeySwitch
        {
            get
            {
                // The public key as base64 modulus and exponent joined by a comma, the form passed
                // in LANTEMEX_UPDATE_KEY.
                RSAParameters p = Key.ExportParameters(false);
                return Convert.ToBase64String(p.Modulus) + "," + Convert.ToBase64String(p.Exponent);
            }
        }

        /// The lines, then their signature line.
        public static byte[] Signed(string lines)
        {
            byte[] body = Encoding.UTF8.GetBytes(lines);
            // Signs the exact UTF-8 bytes of lines with SHA-256 and then appends the sig line, so
            // changing any byte of lines afterwards breaks the signature.
            return Encoding.UTF8.GetBytes(lines + "sig " + Convert.ToBase64String(Key.SignData(body, "SHA256")) + "\n");
        }

        public void Answer(string name, int status, byte[] body, int delayMs = 0)
        {
            // Replaces any earlier answer for the same name. The delay runs on the pool thread
            // that serves the request.
            answers[name] = response =>
            {
                Thread.Sleep(delayMs);
                response.StatusCode = status;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            };
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, which ends the loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        Action<HttpListenerResponse> answer;
                        // The path without its leading slash is the key; a name with no answer
                        // gets a 404.
                        if (answers.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out answer)) answer(context.Response);
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception) { }
                });
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
