/*
 * Drives each job of the updater end to end. Most tests publish an update with Pub into a
 * temporary folder, then either run the built exe through Cli.Run or open MainForm through Window.
 * Afterwards they compare the files in the game folder, and lines of output or log, against what
 * the job should leave. Network cases serve files from a Host on the loopback address, whose
 * handler picks an answer by file name. Installed and PublishV1 give tests a version 1 install to
 * start from, and the BelveRix stub writing launches.txt is how a test sees that the game was
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalteDex.Tests
{
    /// <summary>One test a job of the program, through the built exe or MainForm as Main joins them.</summary>
    public class JobTests
    {
        /// <summary>
        /// The config is stored plain in version 1; version 2 swaps language=ru for language=en so
        /// that exactly this file changes.
        /// </summary>
        private static readonly byte[] Config = Encoding.UTF8.GetBytes("[game]\nlanguage=ru\n");
        /// <summary>
        /// Data is the 5000-byte a.pak; tests overwrite it with Bytes(5000, 9), the same size with
        /// other bytes, to tell a trusted skip from a repair.
        /// </summary>
        private static readonly byte[] Data = Bytes(5000, 1);

        /// <summary>
        /// A Random with a fixed seed gives the same bytes on every call, so Bytes(n, s) can be
        /// published now and compared later; different seeds give different content of the same
        /// length.
        /// </summary>
        internal static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

        /// <summary>Version 1: the game (gz), a plain config, a gz data file and one that version 2 drops.</summary>
        private static string PublishV1(string dir)
        {
            // The gz flag stores a.pak packed as files/<sha>.gz while the manifest keeps the
            // unpacked size and hash, so an install must unpack it before it can compare bytes.
            return new Pub(dir).AddGame().Add("BelveRix/config.ini", Config).Add("BelveRix/data/a.pak", Data, true)
                .Add("BelveRix/data/old.pak", Bytes(100, 2)).Write();
        }

        internal static string[] Silent(string root, string manifest, params string[] more)
        {
            // Extra options go after the fixed ones, e.g. Silent(r, m, "--verify") gives --silent
            // --root r --manifest m --verify.
            return new[] { "--silent", "--root", root, "--manifest", manifest }.Concat(more).ToArray();
        }

        /// <summary>A first install of version 1 into tmp/game; returns the game folder.</summary>
        private static string Installed(string tmp)
        {
            string root = Path.Combine(tmp, "game");
            // The install must end with exit code 0, or Cli.Run fails the calling test right here.
            Cli.Run(0, Silent(root, PublishV1(Path.Combine(tmp, "v1"))));
            return root;
        }

        /// <summary>
        /// Splits the manifest-style path on '/' and joins the parts with the platform separator,
        /// so "BelveRix/data/a.pak" becomes root/BelveRix/data/a.pak.
        /// </summary>
        private static string InRoot(string root, string rel) { return Path.Combine(new[] { root }.Concat(rel.Split('/')).ToArray()); }

        [Fact]
        public void BadArgumentsEndWithExitCode1()
        {
            // An unknown option and an option without its value both end with exit code 1; the
            // second call also shows that "--SILENT" in upper case is accepted.
            Assert.Contains("Неизвестный аргумент: --bogus", Cli.Run(1, "--silent", "--bogus"));
            Assert.Contains("Не указано значение для --root", Cli.Run(1, "--SILENT", "--root"));
        }

        [Fact]
        public void FirstInstallPlacesCheckedFilesStateLogAndUpdater()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game"), m = PublishV1(Path.Combine(tmp, "v1"));
            // --shortcut asks for a shortcut; on Mono that step is logged as failed, and the
            // install still exits with 0.
            Cli.Run(0, Silent(root, m, "--shortcut"));
            // The game is published gzipped, so equal bytes show that it was unpacked before it
            // was placed.
            Assert.Equal(File.ReadAllBytes(Cli.GameExe), File.ReadAllBytes(InRoot(root, "BelveRix.exe")));
            Assert.Equal(Config, File.ReadAllBytes(InRoot(root, "BelveRix/config.ini")));
            Assert.Equal(Data, File.ReadAllBytes(InRoot(root, "BelveRix/data/a.pak")));
            // The state file holds the manifest text exactly as published, and later runs compare
            // against it to find the files that changed.
            Assert.Equal(File.ReadAllText(m), File.ReadAllText(InRoot(root, "BelveRix/update-state.json")));
            Assert.Equal(File.ReadAllBytes(Cli.Exe), File.ReadAllBytes(InRoot(root, Engine.UpdaterExe)));
            // .update holds the part files during downloads; after a finished install it is gone.
            Assert.False(Directory.Exists(InRoot(root, ".update")));
            string log = File.ReadAllText(InRoot(root, "BelveRix/update.log"));
            // The first line is written before the folder is known; Mono has no COM for the shortcut.
            Assert.Contains("аргументы: --silent", log);
            Assert.Contains("Не удалось создать ярлык", log);
        }

        [Fact]
        public void UpdateFetchesChangesOnceAndDeletesDroppedFiles()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp);
            // Same size, other bytes: a file the manifest did not change is trusted from the state.
            byte[] local = Bytes(5000, 9);
            File.WriteAllBytes(InRoot(root, "BelveRix/data/a.pak"), local);
            byte[] twin = Bytes(3000, 3), config = Encoding.UTF8.GetBytes("[game]\nlanguage=en\n");
            // Version 2 changes config.ini, keeps a.pak with the same hash, adds two files of
            // identical content and drops old.pak, so the plan is three files to fetch and one to
            // delete.
            string m = new Pub(Path.Combine(tmp, "v2")) { Version = 2 }.AddGame().Add("BelveRix/config.ini", config)
                .Add("BelveRix/data/a.pak", Data, true).Add("BelveRix/x/one.pak", twin).Add("BelveRix/x/two.pak", twin).Write();

            string output = Cli.Run(0, Silent(root, m));
            Assert.Contains("Нужно скачать файлов: 3 ", output);
            Assert.Contains("удалить: 1", output);
            // one.pak and two.pak share a hash, so only two downloads are expected: config.ini,
            // and the shared blob once.
            Assert.Equal(2, Cli.Count(output, "Скачан и проверен"));
            Assert.Equal(config, File.ReadAllBytes(InRoot(root, "BelveRix/config.ini")));
            Assert.Equal(twin, File.ReadAllBytes(InRoot(root, "BelveRix/x/one.pak")));
            Assert.Equal(twin, File.ReadAllBytes(InRoot(root, "BelveRix/x/two.pak")));
            // a.pak still holds the local bytes written above, because its manifest entry did not
            // change and it was not rehashed.
            Assert.Equal(local, File.ReadAllBytes(InRoot(root, "BelveRix/data/a.pak")));
            Assert.False(File.Exists(InRoot(root, "BelveRix/data/old.pak")));

            // A second run against the same manifest finds nothing to do.
            Assert.Contains("Изменений нет.", Cli.Run(0, Silent(root, m)));
        }

        [Fact]
        public void VerifyHashesEveryFileAndRepairsDamagedOnes()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp);
            // The overwrite keeps the length and changes the content, which only a full hash can
            // catch.
            File.WriteAllBytes(InRoot(root, "BelveRix/data/a.pak"), Bytes(5000, 9));
            string output = Cli.Run(0, Silent(root, Path.Combine(tmp, "v1", "manifest.json"), "--verify"));
            Assert.Contains("Повреждён: BelveRix/data/a.pak", output);
            // Exactly one file is reported as damaged; every other file matches its hash.
            Assert.Equal(1, Cli.Count(output, "Повреждён"));
            Assert.Equal(Data, File.ReadAllBytes(InRoot(root, "BelveRix/data/a.pak")));
        }

        [Fact]
        public void DownloadsOverHttpRetryResumeAndSwitchUrls()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game"), parts = Path.Combine(root, ".update");
            Directory.CreateDirectory(parts);
            // Six distinct 4000-byte bodies from seeds 10 to 15, one per name below, so body[i] is
            // what names[i] serves.
            byte[][] body = Enumerable.Range(0, 6).Select(i => Bytes(4000, 10 + i)).ToArray();
            // Each name is a server behaviour. html has a first url that answers with a web page;
            // retry fails once with 500; range honours Range; whole answers 416 to any Range;
            // norange ignores Range and sends the whole body with 200; badrange answers 206 but
            // always from byte 0.
            string[] names = { "html", "retry", "range", "whole", "norange", "badrange" };
            int failures = 0;
            string manifest = null;
            using (var host = new Host(c =>
            {
                // The handler keys on the path without its leading slash, e.g. /retry gives retry.
                string name = c.Request.Url.AbsolutePath.Substring(1);
                string range = c.Request.Headers["Range"];
                // manifest is read when it is requested, which is after the test has assigned it
                // below.
                if (name == "manifest.json") { Host.Send(c.Response, File.ReadAllBytes(manifest), 200, "application/json"); return; }
                if (name == "page") { Host.Send(c.Response, Encoding.UTF8.GetBytes("<html>quota</html>"), 200, "text/html"); return; }
                int i = Array.IndexOf(names, name);
                // Interlocked keeps the count right when requests arrive on several pool threads,
                // so only the first request for retry gets the 500.
                if (name == "retry" && Interlocked.Increment(ref failures) == 1) { Host.Send(c.Response, new byte[0], 500); return; }
                if (name == "whole" && range != null) { Host.Send(c.Response, new byte[0], 416); return; }
                if ((name == "range" || name == "badrange") && range != null)
                {
                    // For range the start comes from the header: "bytes=1000-" loses its first six
                    // characters and the trailing dash, giving 1000. badrange always starts at 0,
                    // so its Content-Range does not match the range that was asked for.
                    long from = name == "range" ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-3999/4000");
                    // The 206 body is the tail from the start offset, e.g. 3000 bytes for a
                    // request from 1000.
                    Host.Send(c.Response, body[i].Skip((int)from).ToArray(), 206);
                    return;
                }
                Host.Send(c.Response, body[i]);
            }))
            {
                var pub = new Pub(Path.Combine(tmp, "v1"));
                for (int i = 0; i < names.Length; i++)
                    pub.Add("BelveRix/" + names[i] + ".pak", body[i], false, (i == 0 ? new[] { host.Url + "page" } : new string[0]).Concat(new[] { host.Url + names[i] }).ToArray());
                manifest = pub.Write();
                // Parts left by an earlier run: a third of "range", "norange" and "badrange"
                // (norange's of other bytes), and the whole of "whole".
                foreach (int i in new[] { 2, 4, 5 })
                    File.WriteAllBytes(Path.Combine(parts, Pub.Sha(body[i]) + ".part"), (i == 4 ? Bytes(4000, 99) : body[i]).Take(1000).ToArray());
                // whole's part already holds all 4000 bytes, so a request for more gets 416 and
                // the updater must accept the part as complete.
                File.WriteAllBytes(Path.Combine(parts, Pub.Sha(body[3]) + ".part"), body[3]);

                // --retry-delay is read into RetryDelayMs, so the wait before retrying after the
                // 500 is only 10 ms.
                string output = Cli.Run(0, Silent(root, host.Url + "manifest.json", "--retry-delay", "10"));
                // Every file must end with its exact body whatever path it took, including
                // norange, whose stale part had other bytes.
                for (int i = 0; i < names.Length; i++) Assert.Equal(body[i], File.ReadAllBytes(InRoot(root, "BelveRix/" + names[i] + ".pak")));
                Assert.Contains("сервер вернул веб-страницу вместо файла", output);
                Assert.Contains("сервер ответил HTTP 500", output);
                Assert.Contains("Докачка BelveRix/range.pak с 1000 байт", output);
                Assert.Contains("BelveRix/whole.pak: уже скачан целиком", output);
                Assert.Contains("BelveRix/norange.pak: сервер не поддерживает докачку", output);
                Assert.Contains("сервер вернул не тот диапазон", output);
                // Requests is filled from the listener thread, so it is read under the same lock;
                // this entry proves the resume really asked for the bytes from 1000.
                lock (host.Requests) Assert.Contains("/range bytes=1000-", host.Requests);
            }
        }

        [Fact]
        public void AbortedDownloadResumesFromItsPart()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game");
            // 300000 bytes is large enough that an abort after 100000 leaves a partial download.
            byte[] big = Bytes(300000, 5);
            string m = new Pub(Path.Combine(tmp, "v1")).AddGame().Add("BelveRix/data/big.pak", big).Write();
            // --debug-abort-after stops the run after that many bytes with exit code 3 and leaves
            // the part file on disk.
            Cli.Run(3, Silent(root, m, "--debug-abort-after", "100000"));
            Assert.Single(Directory.GetFiles(Path.Combine(root, ".update"), "*.part"));
            Assert.Contains("Докачка BelveRix/data/big.pak с ", Cli.Run(0, Silent(root, m)));
            Assert.Equal(big, File.ReadAllBytes(InRoot(root, "BelveRix/data/big.pak")));
        }

        [Fact]
        public void CtrlCInTheConsoleEndsWithExitCode2()
        {
            string root = Path.Combine(Cli.TempDir(), "game");
            // sleep stands in for a running game, so the updater, given --pid, sits waiting on it
            // until Ctrl+C arrives.
            using (Process game = Process.Start("sleep", "60"))
            {
                // A terminal of its own, so that Ctrl+C reaches the updater as from a keyboard; Mono
                // hears it only on a terminal it knows (TERM), and the shell gives its place to mono.
                string cmd = "exec mono '" + Cli.Exe + "' --silent --root '" + root + "' --manifest none.json --pid " + game.Id;
                // script -qec runs the command quietly on a new pseudo-terminal, returns the
                // child's exit code and sends its transcript to /dev/null; stdin is redirected so
                // the test can type into that terminal.
                var psi = new ProcessStartInfo("script", "-qec \"" + cmd + "\" /dev/null") { UseShellExecute = false, RedirectStandardInput = true };
                psi.EnvironmentVariables["TERM"] = "xterm";
                using (Process p = Process.Start(psi))
                {
                    string log = InRoot(root, "BelveRix/update.log");
                    // Waiting for the log line makes the interrupt land during the wait on the
                    // process rather than during start-up.
                    Cli.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Жду завершения процесса"), "the wait for the game");
                    p.StandardInput.Write("\u0003");
                    p.StandardInput.Flush();
                    Assert.True(p.WaitForExit(30000));
                    Assert.Equal(2, p.ExitCode);
                }
                game.Kill();
            }
        }

        [Fact]
        public void CancelInTheWindowStopsAndKeepsWhatWasFetched()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game");
            Directory.CreateDirectory(Path.Combine(root, "BelveRix"));
            // The game folder and a one-byte game exe are made by hand, because the manifest below
            // lists only slow.pak.
            File.WriteAllBytes(Path.Combine(root, Engine.GameExe), new byte[1]);
            byte[] data = Bytes(4000, 6);
            var release = new ManualResetEvent(false);
            using (var host = new Host(c =>
            {
                // The handler promises 4000 bytes, sends the first 1000 and then holds the
                // response open until release is set, so the download stalls at a known amount.
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, 1000);
                c.Response.OutputStream.Flush();
                release.WaitOne(30000);
            }))
            {
                string m = new Pub(Path.Combine(tmp, "v2")).Add("BelveRix/slow.pak", data, false, host.Url + "slow").Write();
                string part = Path.Combine(root, ".update", Pub.Sha(data) + ".part");
                // Auto starts the work as soon as the window opens, so no click is needed before
                // the progress check.
                using (var w = new Window(new Options { Root = root, Manifest = m, Auto = true }))
                {
                    // The detail label starts showing the downloaded amount once the first bytes
                    // arrive, which is the moment to cancel.
                    Cli.WaitFor(() => w.OnUi(() => w.Get<Label>("lblDetail").Text).StartsWith("Скачано"), "the first bytes");
                    w.Click("btnCancel");
                    w.WaitIdle();
                    Assert.Equal("Отменено. Скачанное сохранено — можно продолжить позже.", w.Status);
                    // The part keeps exactly the 1000 bytes the host sent, ready to resume.
                    Assert.Equal(1000, new FileInfo(part).Length);
                }
                // The blocked handler is released only after the window is closed, so the host can
                // shut down.
                release.Set();
            }
        }

        [Fact]
        public void UpdaterCopyFollowsTheManifest()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp), copy = InRoot(root, Engine.UpdaterExe);
            byte[] self = File.ReadAllBytes(Cli.Exe);
            // newer and newest are the running exe with one extra byte each, so they differ from
            // it and from each other.
            byte[] newer = self.Concat(new byte[] { 1 }).ToArray(), newest = self.Concat(new byte[] { 2 }).ToArray();

            // A published hash: the copy in the game folder becomes BelveRixSetup.exe beside the manifest.
            string v2 = Path.Combine(tmp, "v2");
            // No file entry names the updater here; only the manifest's updater field points at
            // it, by hash.
            string m = new Pub(v2) { Version = 2, Updater = Pub.Sha(newer) }.AddGame().Write();
            File.WriteAllBytes(Path.Combine(v2, "BelveRixSetup.exe"), newer);
            Cli.Run(0, Silent(root, m));
            Assert.Equal(newer, File.ReadAllBytes(copy));

            // Listed as a file: the running copy is replaced and kept as .old until the next run.
            m = new Pub(Path.Combine(tmp, "v3")) { Version = 3 }.AddGame().Add(Engine.UpdaterExe, newest).Write();
            // Cli.Run(copy, ...) runs the copy in the game folder itself, so that copy has to
            // replace its own exe while it is running.
            Cli.Run(copy, 0, Silent(root, m));
            Assert.Equal(newest, File.ReadAllBytes(copy));
            Assert.True(File.Exists(copy + ".old"));
            // A further run with nothing changed deletes the .old left by the previous one.
            Cli.Run(copy, 0, Silent(root, m));
            Assert.False(File.Exists(copy + ".old"));
        }

        [Fact]
        public void UpdateWaitsForTheGameProcess()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game");
            string m = new Pub(Path.Combine(tmp, "v1")).AddGame().Write();
            // sleep 2 is a short-lived process that the updater must wait for.
            using (Process game = Process.Start("sleep", "2"))
            {
                string output = Cli.Run(0, Silent(root, m, "--pid", game.Id.ToString()));
                Assert.True(game.HasExited);
                int ended = output.IndexOf("Процесс " + game.Id + " завершён.");
                // IndexOf gives -1 when the line is missing, which falls outside the range;
                // otherwise the process must be reported as ended before the download plan is
                // printed.
                Assert.InRange(ended, 0, output.IndexOf("Нужно скачать файлов"));
            }
        }

        [Fact]
        public void LaunchStartsTheGameAndFailsWithoutIt()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game"), launches = Path.Combine(root, "launches.txt");
            // --launch starts the game after installing, and the BelveRix stub writes launches.txt
            // into its working folder.
            Cli.Run(0, Silent(root, PublishV1(Path.Combine(tmp, "v1")), "--launch"));
            Cli.WaitFor(() => File.Exists(launches), "the game");
            // The line starts with the working folder, which shows that the game ran with the game
            // folder as its current directory.
            Assert.StartsWith(root, File.ReadAllText(launches));

            string bare = Path.Combine(tmp, "bare");
            string m = new Pub(Path.Combine(tmp, "nogame")).Add("BelveRix/config.ini", Config).Write();
            // The manifest lists no game exe, so after installing into bare there is nothing to
            // launch, and the run ends with exit 1 naming the missing path.
            Assert.Contains("Не найден " + Path.Combine(bare, Engine.GameExe), Cli.Run(1, Silent(bare, m, "--launch")));
        }

        [Fact]
        public void UpdateWindowWithAutoUpdatesLaunchesAndExits()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp);
            // Version 2 keeps the game and config but drops a.pak, which the window must delete.
            string m = new Pub(Path.Combine(tmp, "v2")) { Version = 2 }.AddGame().Add("BelveRix/config.ini", Config).Write();
            // Without --silent the window opens; --auto makes it update, launch and close, so Run
            // gets exit 0 without any clicks.
            Cli.Run(0, "--root", root, "--manifest", m, "--auto");
            Assert.StartsWith("{\"version\":2", File.ReadAllText(InRoot(root, "BelveRix/update-state.json")));
            Assert.False(File.Exists(InRoot(root, "BelveRix/data/a.pak")));
            Cli.WaitFor(() => File.Exists(Path.Combine(root, "launches.txt")), "the game");
        }

        [Fact]
        public void WindowRetriesAManifestThatCouldNotBeLoaded()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp), later = Path.Combine(tmp, "later");
            // The manifest path points into a folder that does not exist yet, so the first load
            // fails; a RetryDelayMs of 1 keeps any retry wait short.
            using (var w = new Window(new Options { Root = root, Manifest = Path.Combine(later, "manifest.json"), RetryDelayMs = 1 }))
            {
                w.WaitIdle();
                Assert.True(w.Red);
                Assert.StartsWith("Не удалось получить сведения об обновлении", w.Status);
                Assert.Equal("Повторить", w.OnUi(() => w.Get<Button>("btnMain").Text));
                // Publishing at that path now lets the retry succeed.
                new Pub(later) { Version = 2 }.AddGame().Write();
                w.Click("btnMain");
                w.WaitIdle();
                Assert.Equal("Доступно обновление до версии 2.", w.Status);
                Assert.False(w.Red);
            }
        }

        [Fact]
        public void VerifyButtonRepairsAndKeepsTheWindowOpen()
        {
            string tmp = Cli.TempDir(), root = Installed(tmp);
            File.WriteAllBytes(InRoot(root, "BelveRix/data/a.pak"), Bytes(5000, 9));
            using (var w = new Window(new Options { Root = root, Manifest = Path.Combine(tmp, "v1", "manifest.json") }))
            {
                w.WaitIdle();
                Assert.Equal("Установлена последняя версия.", w.Status);
                // The verify button hashes every file even though the state says the install is
                // current.
                w.Click("btnVerify");
                w.WaitIdle();
                Assert.Equal("Проверка завершена: исправлено файлов — 1.", w.Status);
                // Unlike an install, a verify leaves the window open.
                Assert.False(w.Closed);
            }
            Assert.Equal(Data, File.ReadAllBytes(InRoot(root, "BelveRix/data/a.pak")));
        }

        [Fact]
        public void InstallWindowWantsAFullPathThenInstallsAndLaunches()
        {
            string tmp = Cli.TempDir(), root = Path.Combine(tmp, "game");
            // Root points to a folder without an install, so the window offers to install and lets
            // the folder be chosen in txtDir.
            using (var w = new Window(new Options { Root = Path.Combine(tmp, "elsewhere"), Manifest = PublishV1(Path.Combine(tmp, "v1")) }))
            {
                w.WaitIdle();
                Assert.Equal("Выберите папку и нажмите «Установить».", w.Status);
                w.OnUi(() => w.Get<TextBox>("txtDir").Text = "game");
                w.Click("btnMain");
                // Click returns only after the handler has run on the UI thread, so the rejection
                // of the relative path is visible at once, without WaitIdle.
                Assert.True(w.Red);
                Assert.Equal("Укажите полный путь к папке установки.", w.Status);
                w.OnUi(() => w.Get<TextBox>("txtDir").Text = root);
                w.Click("btnMain");
                // After a successful install the window launches the game and closes itself, which
                // ends its thread.
                Cli.WaitFor(() => w.Closed, "the window to close");
                Assert.Equal(0, w.Form.ExitCode);
            }
            Assert.True(Engine.IsGameDir(root));
            Cli.WaitFor(() => File.Exists(Path.Combine(root, "launches.txt")), "the game");
        }

        [Fact]
        public void SnapshotWritesAPngAndCloses()
        {
            string tmp = Cli.TempDir(), png = Path.Combine(tmp, "window.png");
            Cli.Run(0, "--root", Path.Combine(tmp, "game"), "--manifest", PublishV1(Path.Combine(tmp, "v1")), "--debug-snapshot", png);
            // A PNG file begins with the byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4).ToArray());
        }
    }
}
