/*
 * Gives the tests their tools. Cli runs the built exe under Mono with a time limit; Pub writes an
 * update folder of blobs plus manifest.json; Host answers HTTP on a free loopback port with a
 * handler the test supplies; Window runs MainForm on its own UI thread and reaches its private
 * controls by reflection. Manifests from Pub name either local blob paths or Host urls, and Cli or
 * Window then consume them. Every wait goes through Cli.WaitFor, so a program that hangs fails its
 * test after 30 seconds instead of stalling the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The program's log and the window share static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalteDex.Tests
{
    /// <summary>Runs the built ZalteDex.exe under Mono, with the environment that `make test` sets.</summary>
    internal static class Cli
    {
        // The test folder, not the shadow copy that the runner loads ZalteDex.exe from.
        public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Engine.UpdaterExe); } }
        /// <summary>
        /// The game stub is taken from the same test folder as the updater.
        /// </summary>
        public static string GameExe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Engine.GameExe); } }

        public static string TempDir()
        {
            // A random name of 10 hex digits under the system temp folder gives each test a folder
            // of its own.
            string d = Path.Combine(Path.GetTempPath(), "zdx-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs exe with args and checks its exit code; returns what it printed.</summary>
        public static string Run(string exe, int expectedExit, params string[] args)
        {
            // Every argument is wrapped in double quotes, so a path containing spaces reaches the
            // program as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Both streams are read at once in the background; reading one to its end first
                // could block when the other pipe fills up.
                var output = p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEndAsync();
                // After 60 seconds the process is killed and the test fails.
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.True(false, "ZalteDex did not finish"); }
                // The returned text is stdout followed by stderr, so a check can match a message
                // written to either.
                string text = output.Result + err.Result;
                Assert.True(p.ExitCode == expectedExit, "exit " + p.ExitCode + ", expected " + expectedExit + ":\n" + text);
                return text;
            }
        }

        public static string Run(int expectedExit, params string[] args) { return Run(Exe, expectedExit, args); }

        /// <summary>
        /// Counts occurrences by splitting: "a X b X" split on "X" gives three pieces, so the count
        /// is two.
        /// </summary>
        public static int Count(string text, string part) { return text.Split(new[] { part }, StringSplitOptions.None).Length - 1; }

        public static void WaitFor(Func<bool> done, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 50 ms and fails once 30 seconds have passed.
            while (!done()) { Assert.True(sw.ElapsedMilliseconds < 30000, "timed out waiting for " + what); Thread.Sleep(50); }
        }
    }

    /// <summary>Publishes files as an update, the way stubs/server/publish.py does.</summary>
    internal class Pub
    {
        private readonly string dir;
        /// <summary>
        /// Each entry is a dictionary so that JavaScriptSerializer writes it as a JSON object with
        /// these keys.
        /// </summary>
        private readonly List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
        public int Version = 1;
        /// <summary>
        /// When set, Write adds it to the manifest as the updater field.
        /// </summary>
        public string Updater;

        public Pub(string dir) { this.dir = dir; Directory.CreateDirectory(Path.Combine(dir, "files")); }

        /// <summary>
        /// SHA-256 as 64 lowercase hex characters, the form that manifests and part file names use.
        /// </summary>
        public static string Sha(byte[] data) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        public static byte[] Gzip(byte[] data)
        {
            var ms = new MemoryStream();
            // Disposing the GZipStream writes the end of the gzip data, so ToArray after the using
            // block returns a complete stream; MemoryStream.ToArray still works after the stream
            // is closed.
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        /// <summary>Adds a file; without urls it is served from its blob's local path.</summary>
        public Pub Add(string path, byte[] data, bool gz = false, params string[] urls)
        {
            string sha = Sha(data);
            var e = new Dictionary<string, object> { { "path", path }, { "size", data.Length }, { "sha256", sha } };
            // Blobs are named by hash, so files with the same data share one blob, and the .gz
            // suffix marks the packed form.
            string blob = Path.Combine(dir, "files", sha + (gz ? ".gz" : ""));
            byte[] stored = gz ? Gzip(data) : data;
            File.WriteAllBytes(blob, stored);
            // size and sha256 stay those of the unpacked data, while gzsize gives the packed
            // length.
            if (gz) { e["gz"] = true; e["gzsize"] = stored.Length; }
            e["urls"] = urls.Length > 0 ? urls : new[] { blob };
            files.Add(e);
            return this;
        }

        public Pub AddGame() { return Add(Engine.GameExe, File.ReadAllBytes(Cli.GameExe), true); }

        public string Write()
        {
            var m = new Dictionary<string, object> { { "version", Version }, { "base", 0 }, { "files", files } };
            if (Updater != null) m["updater"] = Updater;
            string path = Path.Combine(dir, "manifest.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(m));
            return path;
        }
    }

    /// <summary>An update host on 127.0.0.1 whose answers the test writes.</summary>
    internal sealed class Host : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();

        public Host(Action<HttpListenerContext> handle)
        {
            // Binding to port 0 lets the system pick a free port, and the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends this loop
                    // thread.
                    try { c = listener.GetContext(); } catch { return; }
                    // Each request is recorded as the path, a space and the Range header, e.g.
                    // "/range bytes=1000-"; without a Range header the part after the space is
                    // empty.
                    lock (Requests) Requests.Add(c.Request.Url.AbsolutePath + " " + c.Request.Headers["Range"]);
                    // Handlers run on pool threads, so a slow one, such as the blocked handler in
                    // the cancel test, does not hold up other requests; handler errors are
                    // swallowed and the response is always closed.
                    ThreadPool.QueueUserWorkItem(_ => { try { handle(c); } catch { } try { c.Response.Close(); } catch { } });
                }
            }) { IsBackground = true }.Start();
        }

        public static void Send(HttpListenerResponse r, byte[] body, int status = 200, string type = "application/octet-stream")
        {
            r.StatusCode = status;
            r.ContentType = type;
            // The length is set before the body is written, so the client knows the full size from
            // the headers.
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>MainForm run as Main runs it, on a thread of its own, driven through its controls.</summary>
    internal sealed class Window : IDisposable
    {
        public readonly MainForm Form;
        private readonly Thread thread;

        public Window(Options o)
        {
            MainForm f = null;
            var made = new ManualResetEvent(false);
            // The form is built on the new thread, and Application.Run keeps its message loop
            // there until the form closes.
            thread = new Thread(() =>
            {
                f = new MainForm(o);
                f.Shown += (s, e) => made.Set();
                Application.Run(f);
            });
            // STA is the apartment that Windows Forms expects on its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The constructor returns only after the Shown event, so every test starts with a
            // visible form whose fields exist.
            Assert.True(made.WaitOne(30000), "the window did not open");
            Form = f;
        }

        public T Get<T>(string field)
        {
            // Controls are private fields of MainForm, read by name through reflection; with a
            // wrong name GetField returns null and the call throws.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>
        /// Invoke runs the delegate on the form's thread and waits for its result, since controls
        /// may only be touched on that thread.
        /// </summary>
        public T OnUi<T>(Func<T> f) { return (T)Form.Invoke(f); }
        /// <summary>
        /// PerformClick runs the click handler on the UI thread before Click returns; any work the
        /// handler starts may go on afterwards.
        /// </summary>
        public void Click(string button) { OnUi(() => { Get<Button>(button).PerformClick(); return 0; }); }
        public string Status { get { return OnUi(() => Get<Label>("lblStatus").Text); } }
        public bool Red { get { return OnUi(() => Get<Label>("lblStatus").ForeColor == System.Drawing.Color.Firebrick); } }
        /// <summary>
        /// The UI thread ends when Application.Run returns, which happens when the form closes.
        /// </summary>
        public bool Closed { get { return !thread.IsAlive; } }

        /// <summary>Waits until the work that a click or the start began has finished, or the window has closed.</summary>
        public void WaitIdle()
        {
            // If Invoke throws because the form is gone, the window counts as idle only once its
            // thread has ended.
            Cli.WaitFor(() => { try { return Closed || !OnUi(() => Get<bool>("busy")); } catch (Exception) { return Closed; } }, "the window's work");
        }

        public void Dispose()
        {
            // BeginInvoke avoids waiting on a thread that may already be closing; the join then
            // gives it 10 seconds to end.
            if (!Closed) try { Form.BeginInvoke(new Action(Form.Close)); } catch { }
            thread.Join(10000);
        }
    }
}
