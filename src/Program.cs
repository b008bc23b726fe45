/*
 * Updater entry point. It parses command-line options, reads a JSON manifest of files to fetch,
 * and logs to a file, either with no window (--silent) or through MainForm. Main parses the
 * arguments first, then sets process-wide HTTP settings and branches. RunSilent drives an Engine
 * through a fixed call sequence and maps the way it ends to an exit code. Log holds lines in
 * memory until a log file is assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalteDex {

/// <summary>Параметры запуска.</summary>
internal class Options {
    public const string DefaultManifest = "https://updates.example/update/manifest.json";

    public string Manifest = DefaultManifest;
    public int Pid;
    public string Root;
    public bool Silent;
    public bool Verify;        // полная проверка хешей c диска
    public bool Auto;
    public bool NoLaunch;
    public bool Launch;        // открыть игру после обновления
    public bool Shortcut;      // создать ярлык на рабочем столе (при установке)
    public int RetryDelayMs = 2000;
    public long DebugAbortAfter;
    public string DebugSnapshot;

    /// <summary>
    /// Scans left to right with case-insensitive option names. Value options consume the following
    /// argument, and a repeated option keeps its last value. Unknown names throw ArgumentException,
    /// and bad numbers throw from int.Parse or long.Parse; Main reports both kinds.
    /// </summary>
    public static Options Parse(string[] args) {
        Options o = new Options();
        for (int i = 0; i < args.Length; i++) {
            switch (args[i].ToLowerInvariant()) {
                case "--manifest": o.Manifest = Next(args, ref i); break;
                case "--pid": o.Pid = int.Parse(Next(args, ref i)); break;
                case "--root": o.Root = Next(args, ref i); break;
                case "--silent": o.Silent = true; break;
                case "--verify": o.Verify = true; break;
                case "--auto": o.Auto = true; break;
                case "--no-launch": o.NoLaunch = true; break;
                case "--launch": o.Launch = true; break;
                case "--shortcut": o.Shortcut = true; break;
                case "--retry-delay": o.RetryDelayMs = int.Parse(Next(args, ref i)); break;
                case "--debug-abort-after": o.DebugAbortAfter = long.Parse(Next(args, ref i)); break;
                case "--debug-snapshot": o.DebugSnapshot = Next(args, ref i); break;
                default: throw new ArgumentException("Неизвестный аргумент: " + args[i]);
            }
        }
        return o;
    }

    /// <summary>
    /// Advances i past the value so the loop skips it. For ["--pid"], i=0 and 1 &gt;= 1, so it
    /// throws naming "--pid".
    /// </summary>
    private static string Next(string[] args, ref int i) {
        if (i + 1 >= args.Length) throw new ArgumentException("Не указано значение для " + args[i]);
        return args[++i];
    }
}

/// <summary>Обычная ошибка обновления — текст показывается пользователю.</summary>
internal class UpdateException : Exception {
    public UpdateException(string m) : base(m) { }
}

/// <summary>Хост отдал HTML-страницу вместо ожидаемых данных.</summary>
internal class HtmlPageException : Exception {
    public HtmlPageException(string m) : base(m) { }
}

/// <summary>Служебный обрыв для тестирования возобновления закачки (--debug-abort-after).</summary>
internal class DebugAbortException : Exception {
    public DebugAbortException() : base("debug abort") { }
}

/// <summary>Одна запись файла из манифеста.</summary>
internal class ManifestFile {
    public string Path;
    public long Size;
    public string Sha256;
    public bool Gz;
    public long GzSize;
    public long DlSize;            // сколько скачивать
    public List<string> Urls = new List<string>();
}

/// <summary>Манифест обновления.</summary>
internal class Manifest {
    public int Version;
    public int Base;
    public string Updater;
    public string Raw;
    public List<ManifestFile> Files = new List<ManifestFile>();

    private static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$");

    /// <summary>
    /// Any deserializer failure is rewrapped as UpdateException so its text reaches the user.
    /// MaxJsonLength is raised because the serializer's default limit would reject a large
    /// manifest. The top level must be a JSON object.
    /// </summary>
    public static Manifest Parse(string json) {
        JavaScriptSerializer ser = new JavaScriptSerializer();
        ser.MaxJsonLength = Int32.MaxValue;
        Dictionary<string, object> root;
        try { root = ser.DeserializeObject(json) as Dictionary<string, object>; }
        catch (Exception e) { throw new UpdateException("Манифест повреждён: " + e.Message); }
        if (root == null) throw new UpdateException("Манифест повреждён: ожидается JSON-объект.");

        Manifest m = new Manifest();
        m.Raw = json;
        // A missing or non-numeric value gives 0.
        m.Version = (int)Num(root, "version", 0);
        m.Base = (int)Num(root, "base", 0);
        m.Updater = Str(root, "updater");

        IList filesArr = Get(root, "files") as IList;
        if (filesArr == null) throw new UpdateException("Манифест повреждён: нет списка files.");
        // Paths are compared case-insensitively after backslashes become slashes, so "Data\a.bin"
        // and "data/A.bin" count as the same path and are rejected.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object item in filesArr) {
            Dictionary<string, object> f = item as Dictionary<string, object>;
            if (f == null) throw new UpdateException("Манифест повреждён: элемент files не объект.");
            ManifestFile mf = new ManifestFile();
            mf.Path = (Str(f, "path") ?? "").Replace('\\', '/');
            // A missing size becomes -1, so the completeness check below rejects the record.
            mf.Size = Num(f, "size", -1);
            // Lowercased before the regex, so uppercase hex passes. Anything that is not exactly
            // 64 hex digits fails.
            mf.Sha256 = (Str(f, "sha256") ?? "").ToLowerInvariant();
            // Only a JSON boolean true enables gz; the string "true" gives false.
            mf.Gz = (Get(f, "gz") is bool) && (bool)Get(f, "gz");
            mf.GzSize = Num(f, "gzsize", 0);
            IList urls = Get(f, "urls") as IList;
            // Non-string and empty entries are dropped. The record fails only if no URL remains.
            if (urls != null) foreach (object u in urls) if (u is string && ((string)u).Length > 0) mf.Urls.Add((string)u);
            // The path is validated here, before the size, hash and URL check below; a missing
            // path is passed as "".
            Engine.CheckRelPath(mf.Path);
            if (mf.Size < 0 || !HexSha.IsMatch(mf.Sha256) || mf.Urls.Count == 0)
                throw new UpdateException("Манифест повреждён: неполная запись для " + mf.Path);
            if (!seen.Add(mf.Path)) throw new UpdateException("Манифест повреждён: путь повторяется: " + mf.Path);
            m.Files.Add(mf);
        }
        return m;
    }

    private static object Get(Dictionary<string, object> d, string key) {
        object v;
        return d.TryGetValue(key, out v) ? v : null;
    }
    private static string Str(Dictionary<string, object> d, string key) { return Get(d, key) as string; }
    /// <summary>
    /// Strings and booleans give the default even when they hold digits, such as "123".
    /// Convert.ToInt64 rounds decimals half to even (1.5 gives 2, 2.5 gives 2), and overflow gives
    /// the default.
    /// </summary>
    private static long Num(Dictionary<string, object> d, string key, long def) {
        object v = Get(d, key);
        if (v == null || v is string || v is bool) return def;
        try { return Convert.ToInt64(v); } catch { return def; }
    }
}

/// <summary>Снимок состояния для интерфейса.</summary>
internal class ProgressInfo {
    public string Phase;
    public long Done, Total;
    public double Speed;          // байт/с (когда актуально)
}

/// <summary>Итоги обновления.</summary>
internal class UpdateResult {
    public int Fetched, Deleted;
}

/// <summary>Лог обновления.</summary>
internal static class Log {
    private static readonly object Lock = new object();
    private static readonly List<string> pending = new List<string>();
    private static string path;
    public static Action<string> Sink;   // при тихом запуске дублируем в консоль

    /// <summary>
    /// Assigning the same path again, ignoring case, does nothing, so buffered lines are flushed
    /// only once. A file over 2 MiB (2097152 bytes) is renamed to ".1", replacing any earlier ".1".
    /// Then the lines buffered before a path was known are appended. IO errors are swallowed, and
    /// the buffer is cleared even when the append failed.
    /// </summary>
    public static void SetFile(string file) {
        lock (Lock) {
            if (String.Equals(path, file, StringComparison.OrdinalIgnoreCase)) return;
            path = file;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                FileInfo fi = new FileInfo(file);
                if (fi.Exists && fi.Length > 2L * 1024 * 1024) {
                    string old = file + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(file, old);
                }
                if (pending.Count > 0) File.AppendAllText(file, String.Join("", pending), Encoding.UTF8);
            } catch { }
            pending.Clear();
        }
    }

    /// <summary>
    /// Lines are buffered while no file is set. The sink is copied to a local and called outside
    /// the lock, so console output never holds the lock.
    /// </summary>
    public static void Write(string msg) {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg;
        lock (Lock) {
            if (path == null) pending.Add(line + Environment.NewLine);
            else { try { File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8); } catch { } }
        }
        Action<string> sink = Sink;
        if (sink != null) sink(line);
    }
}

/// <summary>Человекочитаемые размеры и время.</summary>
internal static class Fmt {
    /// <summary>
    /// Negative sizes show as zero. For example, 1572864 bytes gives "1.5 МБ", and 1024 MB or more
    /// switches to ГБ.
    /// </summary>
    public static string Size(long b) {
        if (b < 0) b = 0;
        double mb = b / 1048576.0;
        return mb >= 1024 ? (mb / 1024).ToString("0.00") + " ГБ" : mb.ToString("0.0") + " МБ";
    }
    /// <summary>
    /// Seconds are rounded up first: 59.2 gives "1 мин 00 с", and 3725 gives "1 ч 02 мин".
    /// </summary>
    public static string Time(double sec) {
        if (Double.IsNaN(sec) || Double.IsInfinity(sec) || sec < 0) return "—";
        long s = (long)Math.Ceiling(sec);
        if (s < 60) return s + " с";
        if (s < 3600) return (s / 60) + " мин " + (s % 60).ToString("00") + " с";
        return (s / 3600) + " ч " + ((s % 3600) / 60).ToString("00") + " мин";
    }
}

/// <summary>Точка входа.</summary>
internal static class Program {
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int nStdHandle);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    /// <summary>Версия апдейтера (три компонента: xx.yy.zz).</summary>
    public static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);
    [STAThread]
    private static int Main(string[] args) {
        Options opt;
        try { opt = Options.Parse(args); }
        catch (Exception e) {
            // The parsed options are not available here, so the raw arguments are searched for
            // --silent to pick console or dialog output.
            if (args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase))) {
                AttachToConsole();
                Console.Error.WriteLine(e.Message);
            } else {
                MessageBox.Show(e.Message, "BelveRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }

        // These settings are process-wide and apply to every later web request. TLS 1.2 is used,
        // request bodies are sent without waiting for a 100-Continue reply, and up to 8
        // connections per host are allowed.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.DefaultConnectionLimit = 8;

        // No log file is assigned yet, so this line waits in memory until Log.SetFile is called.
        Log.Write("ZalteDex " + Version + ", аргументы: " + String.Join(" ", args));

        if (opt.Silent) return RunSilent(opt);

        // Must run before any window is created. Failures are ignored.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        MainForm f = new MainForm(opt);
        Application.Run(f);
        // The exit code is read from the form after its message loop ends.
        return f.ExitCode;
    }

    private static void AttachToConsole() {
        // -11 is the standard output handle. With no valid handle, the process attaches to the
        // parent's console (-1); a redirected stdout keeps its handle and is used as is.
        IntPtr h = GetStdHandle(-11);
        if (h == IntPtr.Zero || h == (IntPtr)(-1)) AttachConsole(-1);
    }

    /// <summary>Без окна, вывод в консоль.</summary>
    private static int RunSilent(Options opt) {
        AttachToConsole();
        // Set after attaching, so log lines also go to the console; console write errors are
        // ignored.
        Log.Sink = delegate(string line) { try { Console.WriteLine(line); } catch { } };
        Engine eng = new Engine(opt);

        // Setting Cancel keeps the process alive after Ctrl+C and asks the engine to stop instead.
        // The catch below maps OperationCanceledException to exit code 2.
        Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) {
            e.Cancel = true;
            eng.Cancel();
        };

        Stopwatch clock = Stopwatch.StartNew();
        // Starting at -10000 lets the first report print at once.
        long lastPrint = -10000;
        eng.ProgressChanged = delegate(ProgressInfo p) {
            long now = clock.ElapsedMilliseconds;
            // At most one line per second, except that a report with Done >= Total always prints
            // so the final total appears. A report 400 ms after the last printed one is skipped
            // unless it is complete.
            if (now - lastPrint < 1000 && p.Done < p.Total) return;   // ≤ 1 строка в секунду
            lastPrint = now;
            try { Console.WriteLine("    " + p.Phase + ": " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total)); }
            catch { }
        };

        try {
            // --root wins. Otherwise the updater's own folder is used if it passes IsGameDir, else
            // the default install folder. A root that fails IsGameDir puts the run in install
            // mode.
            string root = opt.Root ?? (Engine.IsGameDir(Engine.SelfDir) ? Engine.SelfDir : Engine.DefaultInstallDir);
            bool firstInstall = !Engine.IsGameDir(root);
            eng.SetRoot(root);
            if (firstInstall) Log.Write("Режим установки.");
            // The engine calls follow this fixed order.
            eng.WaitForPid();
            eng.CleanupOld();
            eng.LoadState();
            eng.LoadManifest();
            eng.Update(opt.Verify);
            if (firstInstall) eng.FinishInstall(opt.Shortcut);
            if (opt.Launch) eng.LaunchGame();
            Log.Write("Готово.");
            return 0;
        } catch (OperationCanceledException) {
            Log.Write("Отменено.");
            return 2;
        } catch (DebugAbortException) {
            Log.Write("Тестовый обрыв закачки (--debug-abort-after).");
            return 3;
        } catch (Exception e) {
            Log.Write("ОШИБКА: " + Engine.Describe(e));
            // An UpdateException logs only its described message; any other exception also logs
            // its full text with stack trace.
            if (!(e is UpdateException)) Log.Write(e.ToString());
            return 1;
        }
    }
}

}
