/*
 * Brings a game folder in line with a remote manifest. It picks and checks the target folder,
 * waits for running game processes and loads the last installed manifest as local state. It then
 * fetches the remote manifest and plans which files to download or delete by comparing sizes and
 * SHA-256 hashes. Each distinct content blob is downloaded into a hidden .update folder with
 * resume, retries and verification, then swapped into place before the new state is written.
 * SetRoot must run first because Root feeds every path, and LoadManifest must set Remote before
 * Update; status and progress go out through two delegates, and a volatile flag set by Cancel is
 * checked inside every long loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalteDex
{
    // ------------------------------------------------------------------ engine
    class Engine
    {
        /// <summary>
        /// GameExe plus a BelveRix subfolder is what IsGameDir treats as a game folder; UpdaterExe
        /// is the root-level relative path that marks the updater itself, which Plan never deletes.
        /// </summary>
        public const string GameExe    = "BelveRix.exe";
        public const string UpdaterExe = "ZalteDex.exe";
        public const string DefaultInstallDir = @"C:\Games\BelveRix";
        /// <summary>
        /// Each URL of a blob gets this many tries in DownloadBlob, with the pause growing as
        /// RetryDelayMs times the attempt number.
        /// </summary>
        const int Attempts = 5;                // попытки одного файла
        /// <summary>
        /// Phase labels passed to Report; switching from one phase to the other clears the speed
        /// samples.
        /// </summary>
        public const string PhaseDownload = "Скачивание";
        public const string PhaseVerify   = "Проверка";

        /// <summary>
        /// Remote is the target; Local is what the state file says is installed, and a null Local
        /// makes Plan hash every file whose size already matches.
        /// </summary>
        public readonly Options Opt;
        public Manifest Remote;                // чем должно быть
        public Manifest Local;                 // чем стало (null = не установлено / нет состояния)
        public UpdateResult LastResult;
        /// <summary>
        /// Either delegate may be left null; Status and Report read them into a local before
        /// invoking.
        /// </summary>
        public Action<string> StatusChanged;
        public Action<ProgressInfo> ProgressChanged;

        public string Root { get; private set; }        // корень игры
        private readonly string selfPath;               // полный путь к самому себе
        /// <summary>
        /// Guards activeRequest, which CreateRequest sets on the worker side and Cancel reads from
        /// another thread.
        /// </summary>
        private readonly object reqLock = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Each entry is a pair of elapsed milliseconds and bytes done, kept over roughly the last
        /// five seconds to compute speed.
        /// </summary>
        private readonly Queue<long[]> samples = new Queue<long[]>();       // для скорости
        /// <summary>
        /// Volatile so that a flag set by Cancel on another thread is seen by the download, hash
        /// and wait loops.
        /// </summary>
        private volatile bool cancel;
        private WebRequest activeRequest;
        /// <summary>
        /// Starts far in the past so the very first Report call passes the 200 ms throttle.
        /// </summary>
        private long lastReportMs = -10000;
        /// <summary>
        /// dlTotal is the expected byte count of the whole download; dlDone grows only after a blob
        /// finishes, and Copy adds the current blob's part length on top for live progress.
        /// </summary>
        private long dlTotal, dlDone;
        /// <summary>
        /// Bytes written during the current Update call, compared against DebugAbortAfter in Copy.
        /// </summary>
        private long sessionBytes;
        private string curPhase;

        public Engine(Options opt)
        {
            Opt = opt;
            // Full path of the running assembly, compared with targets so the running exe is
            // renamed rather than overwritten and is never deleted.
            selfPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>папка, где лежит сам апдейтер</summary>
        public static string SelfDir { get { return Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)); } }

        public static bool IsGameDir(string dir)
        {
            // Any exception, such as one from an invalid path, counts as not a game folder.
            try { return File.Exists(Path.Combine(dir, GameExe)) && Directory.Exists(Path.Combine(dir, "BelveRix")); }
            catch { return false; }
        }

        /// <summary>
        /// Staging folder for .part files and verified blobs named by hash; CheckRelPath rejects
        /// manifest paths whose first segment is .update.
        /// </summary>
        string UpdateDir { get { return Path.Combine(Root, ".update"); } }
        /// <summary>
        /// The state file lives in the BelveRix subfolder, which PruneDirs never removes.
        /// </summary>
        string StatePath { get { return Path.Combine(Root, "BelveRix", "update-state.json"); } }

        // ------------------------------------------------------------------ steps

        /// <summary>папка указана пользователем — проверяем, можно ли туда писать</summary>
        public void SetRoot(string root)
        {
            string full;
            // Surrounding spaces are trimmed before the path is made absolute; format errors
            // become an UpdateException with the system message.
            try { full = Path.GetFullPath(root.Trim()); }
            catch (Exception e) { throw new UpdateException("Неверный путь к папке: " + e.Message); }
            // Rejects a bare drive: for "D:\" both sides trim to "D:" and match, while "D:\Games"
            // gives "D:" against "D:\Games" and passes.
            string r = Path.GetPathRoot(full).TrimEnd('\\');
            if (string.Equals(r, full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Выберите папку, а не корень диска (например, " + DefaultInstallDir + ").");
            // Root is kept without a trailing backslash; the prefix checks elsewhere append "\"
            // themselves.
            Root = full.TrimEnd('\\');
            // Creating the BelveRix subfolder both tests write access and provides the home for
            // the log and state file.
            try { Directory.CreateDirectory(Path.Combine(Root, "BelveRix")); }
            catch (UnauthorizedAccessException)
            {
                throw new UpdateException("Нет прав на запись в папку " + Root + ". Выберите другую, например " + DefaultInstallDir + ".");
            }
            // The log is pointed at the game folder only after that folder is known to exist.
            Log.SetFile(Path.Combine(Root, "BelveRix", "update.log"));
            Log.Write("Папка игры: " + Root);
        }

        /// <summary>если апдейтер подняли из игры — ждём, пока игра закроется, чтобы подменить её файлы.</summary>
        public void WaitForPid()
        {
            // A Pid of zero or less means the updater was not started by the game, so there is
            // nothing to wait for.
            if (Opt.Pid <= 0) return;
            Process p;
            try { p = Process.GetProcessById(Opt.Pid); }
            catch (ArgumentException) { return; } // уже закрылась
            using (p)
            {
                // Polls every 250 ms so a cancel request is noticed while the game is still open.
                Status("Ожидание закрытия игры…");
                Log.Write("Жду завершения процесса " + Opt.Pid);
                while (!p.WaitForExit(250)) CheckCancel();
            }
            Log.Write("Процесс " + Opt.Pid + " завершён.");
            // After the launching process exits, other game processes from this folder get up to
            // 15 seconds more.
            WaitForGameProcesses(15000);
        }

        /// <summary>ждём, пока закроются остальные процессы игры из этой папки</summary>
        void WaitForGameProcesses(int ms)
        {
            if (Root == null) return;
            // The updater's own process id is excluded from the scan.
            int me = Process.GetCurrentProcess().Id;
            Stopwatch sw = Stopwatch.StartNew();
            bool logged = false;
            while (sw.ElapsedMilliseconds < ms)
            {
                bool running = false;
                // Only processes whose executable lies under Root count; reading MainModule can
                // throw for some processes, and such a process is then ignored.
                foreach (Process p in Process.GetProcessesByName("BelveRix"))
                    using (p) try { if (p.Id != me && p.MainModule.FileName.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase)) running = true; }
                              catch { }
                // Returns as soon as none are left; on timeout it only logs, and Place's Retry
                // then waits out file locks.
                if (!running) return;
                if (!logged) { Log.Write("Жду закрытия остальных процессов игры…"); logged = true; }
                CheckCancel();
                Thread.Sleep(250);
            }
            Log.Write("Процессы игры ещё работают — продолжаю, файлы будут подменяться с повторами.");
        }

        /// <summary>удалить остатки прошлого обновления (старый .old)</summary>
        public void CleanupOld()
        {
            // selfPath.old is what Place leaves when it replaces the running exe; the copy in the
            // game folder is checked too because the updater may run from elsewhere.
            List<string> olds = new List<string> { selfPath + ".old" };
            if (Root != null) olds.Add(Path.Combine(Root, UpdaterExe + ".old"));
            foreach (string p in olds)
            {
                try { if (File.Exists(p)) { DeleteIfExists(p); Log.Write("Удалён старый апдейтер: " + p); } }
                catch (Exception e) { Log.Write("Не удалось удалить " + p + ": " + e.Message); }
            }
        }

        /// <summary>состояние от прошлой установки (файловый кэш)</summary>
        public void LoadState()
        {
            Local = null;
            // A missing state file leaves Local null, so Plan hashes every file that has the right
            // size.
            if (!File.Exists(StatePath)) { Log.Write("Состояние не найдено — будет сверка по файлам."); return; }
            try
            {
                // Local is assigned only if Parse succeeds, so a corrupt state file also leaves it
                // null.
                Local = Manifest.Parse(File.ReadAllText(StatePath, Encoding.UTF8));
                Log.Write("Установлена версия " + Local.Version);
            }
            catch (Exception e)
            {
                Log.Write("Состояние повреждено (" + e.Message + ") — будет сверка по файлам.");
            }
        }

        public void LoadManifest()
        {
            Status("Загрузка сведений об обновлении…");
            Log.Write("Манифест: " + Opt.Manifest);
            Exception last = null;
            // Up to three tries, pausing RetryDelayMs and then twice that; there is no pause after
            // the last failure.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // An UpdateException is rethrown at once without retrying; any other error is
                // logged and retried.
                try
                {
                    Remote = Manifest.Parse(ReadText(Opt.Manifest));
                    Log.Write("Версия в манифесте: " + Remote.Version + " (base " + Remote.Base + ", файлов " + Remote.Files.Count + ")");
                    return;
                }
                catch (UpdateException) { throw; }
                catch (Exception e)
                {
                    // Cancel aborts the active request, which surfaces here as an ordinary error,
                    // so the flag turns it into a cancellation.
                    if (cancel) throw new OperationCanceledException();
                    last = e;
                    Log.Write("Не удалось получить манифест (попытка " + attempt + " из 3): " + Describe(last));
                    if (attempt < 3) SleepCancellable(Opt.RetryDelayMs * attempt);
                }
            }
            // last holds the error of the third attempt.
            throw new UpdateException("Не удалось получить сведения об обновлении (" + Describe(last) + "). Проверьте подключение к интернету.");
        }

        public UpdateResult Update(bool verify)
        {
            if (Remote == null) throw new UpdateException("Манифест не загружен.");
            // Reset so the DebugAbortAfter limit counts bytes of this call only.
            sessionBytes = 0;
            UpdateResult res = new UpdateResult();
            Log.Write((verify ? "Проверка файлов" : "Обновление") + ": установлена " + (Local != null ? Local.Version.ToString() : "—") + ", новая " + Remote.Version);

            List<string> toDelete;
            // Plan returns the entries to fetch in manifest order and fills toDelete with relative
            // paths of files to remove.
            List<ManifestFile> fetch = Plan(verify, out toDelete);
            res.Fetched = fetch.Count;
            res.Deleted = toDelete.Count;

            // Even with nothing to change, the updater check, state write and staging cleanup
            // below still run.
            if (fetch.Count == 0 && toDelete.Count == 0) Log.Write("Изменений нет.");
            else
            {
                Log.Write("Нужно скачать файлов: " + fetch.Count + " (" + Fmt.Size(fetch.Sum(f => f.Size)) + "), удалить: " + toDelete.Count);
                // Apply runs even when nothing is fetched, so deletions still happen.
                if (fetch.Count > 0) Download(fetch);
                Apply(fetch, toDelete);
            }
            // The state is written only after every file has been placed, so an exception in
            // Download or Apply leaves the old state and the next run plans again.
            UpdateUpdater();
            WriteState();
            // Staged blobs and leftover .part files are removed only after a run that got this
            // far.
            CleanupUpdateDir();
            Status(verify
                ? (fetch.Count == 0 ? "Проверка завершена: все файлы в порядке." : "Проверка завершена: исправлено файлов — " + fetch.Count + ".")
                : "Установлена версия " + Remote.Version + ".");
            LastResult = res;
            return res;
        }

        /// <summary>
        /// Only a root-level entry named exactly like the updater, ignoring case, counts.
        /// </summary>
        static bool IsUpdaterPath(string rel) { return string.Equals(rel, UpdaterExe, StringComparison.OrdinalIgnoreCase); }

        /// <summary>обновить копию апдейтера в папке игры, если манифест указывает его хеш</summary>
        void UpdateUpdater()
        {
            // The manifest's updater hash is lowered to match Hex output; anything other than 64
            // characters means no hash was given.
            string want = (Remote.Updater ?? "").ToLowerInvariant();
            // When the manifest lists the updater as a regular file, Apply already handles it.
            if (want.Length != 64 || Remote.Files.Any(f => IsUpdaterPath(f.Path))) return; // нет хеша или апдейтер пришёл обычным файлом
            string dst = Path.Combine(Root, UpdaterExe);
            // Failures other than cancellation or the debug abort are only logged, so the file
            // update still counts as done.
            try
            {
                // Nothing to do if the copy in the game folder already has the wanted hash.
                if (File.Exists(dst) && HashFile(dst, null) == want) return;
                // If the running exe already has the wanted hash it is copied in; otherwise the
                // setup exe next to the manifest is downloaded, verified, and its blob is moved
                // into place.
                bool inFile     = HashFile(selfPath, null) == want;
                string src      = selfPath;
                if (!inFile)
                {
                    string url = SetupUrl();
                    Log.Write("Новый апдейтер: " + url);
                    Directory.CreateDirectory(UpdateDir);
                    // A size of -1 makes Finish skip the size check, so only the hash decides.
                    ManifestFile f = new ManifestFile { Path = UpdaterExe, Sha256 = want, Size = -1 };
                    f.Urls.Add(url);
                    // Progress counters restart for this single download; SetEstimate grows
                    // dlTotal from the server's length.
                    dlTotal = 0; dlDone = 0;
                    Status("Обновление апдейтера…");
                    DownloadBlob(f);
                    src = ReadyPath(f);
                }
                Place(src, dst, !inFile, UpdaterExe);
                Log.Write("Апдейтер в папке игры обновлён (" + want.Substring(0, 12) + "…)");
            }
            catch (OperationCanceledException) { throw; }
            catch (DebugAbortException) { throw; }
            catch (Exception e) { Log.Write("Не удалось обновить апдейтер: " + Describe(e)); }
        }

        string SetupUrl()
        {
            Uri u;
            if (!Uri.TryCreate(Opt.Manifest, UriKind.Absolute, out u)) u = new Uri(Path.GetFullPath(Opt.Manifest));
            return new Uri(u, "BelveRixSetup.exe").AbsoluteUri;
        }

        // ---------------------------------------------------------------- plan

        List<ManifestFile> Plan(bool verify, out List<string> toDelete)
        {
            Status(verify ? "Проверка файлов…" : "Сверка файлов…");
            // Previously installed entries by relative path, compared without case as Windows
            // paths are.
            Dictionary<string, ManifestFile> was = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            if (Local != null) foreach (ManifestFile f in Local.Files) was[f.Path] = f;

            List<ManifestFile> need = new List<ManifestFile>();
            List<ManifestFile> toVerify = new List<ManifestFile>();
            foreach (ManifestFile f in Remote.Files)
            {
                FileInfo fi = new FileInfo(FullPath(f.Path));
                // A missing file or wrong size is fetched without hashing; otherwise it is hashed
                // in verify mode, when state does not know it, or when its recorded hash differs.
                // A size-matching file whose state hash equals the manifest is trusted unread.
                if (!fi.Exists || fi.Length != f.Size)                                   need.Add(f);
                else if (verify || !was.ContainsKey(f.Path) || was[f.Path].Sha256 != f.Sha256) toVerify.Add(f);
                // иначе файл считаем целым — доверяем состоянию
            }

            if (toVerify.Count > 0)
            {
                // done is advanced by the hash callback chunk by chunk, giving byte-level progress
                // across all files.
                long total = toVerify.Sum(f => f.Size), done = 0;
                int i = 0;
                foreach (ManifestFile f in toVerify)
                {
                    i++;
                    Status((verify ? "Проверка файлов" : "Сверка файлов") + " (" + i + " из " + toVerify.Count + "): " + Path.GetFileName(f.Path));
                    // After each file, done is set to the planned sum so progress cannot drift if
                    // the file's bytes differ from its listed size.
                    long soFar = done;
                    string h = HashFile(FullPath(f.Path), n => { done += n; Report(PhaseVerify, done, total, false); });
                    done = soFar + f.Size;
                    // Hashed files that differ join the fetch list after the size-mismatched ones.
                    if (h != f.Sha256) { need.Add(f); Log.Write((verify ? "Повреждён: " : "Отличается: ") + f.Path); }
                }
                // Forced so the bar shows 100% even if the last update was throttled.
                Report(PhaseVerify, total, total, true);
                // порядок скачивания — как в манифесте
                Dictionary<ManifestFile, int> order = Remote.Files.Select((f, idx) => new { f, idx }).ToDictionary(x => x.f, x => x.idx);
                need.Sort((a, b) => order[a].CompareTo(order[b]));
            }

            toDelete = new List<string>();
            if (Local != null)
            {
                // Any file known from the previous state but absent from the new manifest is a
                // candidate for deletion.
                HashSet<string> keep = new HashSet<string>(Remote.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                foreach (ManifestFile f in Local.Files)
                {
                    if (keep.Contains(f.Path)) continue;
                    string p = FullPath(f.Path);
                    // The updater is never deleted even when dropped from the manifest, and only
                    // files still on disk are listed.
                    if (IsUpdaterPath(f.Path) || PathEq(p, selfPath)) Log.Write("Апдейтер не удаляю: " + f.Path);
                    else if (File.Exists(p)) toDelete.Add(f.Path);
                }
            }
            return need;
        }

        // ---------------------------------------------------------------- download

        void Download(List<ManifestFile> fetch)
        {
            Directory.CreateDirectory(UpdateDir);
            // Hiding the staging folder is best effort; a failure is ignored.
            try { File.SetAttributes(UpdateDir, FileAttributes.Hidden | FileAttributes.Directory); } catch { }

            List<ManifestFile> need = new List<ManifestFile>();
            HashSet<string> seen = new HashSet<string>();
            foreach (ManifestFile f in fetch)
            {
                // Entries with the same hash are fetched once; Apply later fills every path from
                // that one blob.
                if (!seen.Add(f.Sha256)) continue; // одинаковое содержимое — один раз
                string ready = ReadyPath(f);
                if (File.Exists(ready))
                {
                    // A verified blob left by an interrupted run is reused; a stale or damaged one
                    // is removed and fetched again.
                    if (new FileInfo(ready).Length == f.Size && HashFile(ready, null) == f.Sha256) { Log.Write("Уже скачан: " + f.Path); continue; }
                    DeleteIfExists(ready);
                }
                // Initial estimate is the compressed size when known, else the full size;
                // SetEstimate corrects it from the server's reply.
                f.DlSize = f.Gz ? (f.GzSize > 0 ? f.GzSize : f.Size) : f.Size; // для общего прогресса уточняется по ответу сервера
                need.Add(f);
            }
            if (need.Count == 0) return;

            // Space is checked before any byte is written.
            CheckDiskSpace(need);
            dlTotal = need.Sum(b => b.DlSize);
            dlDone = 0;
            for (int i = 0; i < need.Count; i++)
            {
                CheckCancel();
                ManifestFile b = need[i];
                Status("Скачивание (" + (i + 1) + " из " + need.Count + "): " + Path.GetFileName(b.Path));
                DownloadBlob(b);
                // dlDone advances by DlSize, which SetEstimate may have corrected, so done and
                // total stay consistent.
                dlDone += b.DlSize;
                Report(PhaseDownload, dlDone, dlTotal, true);
            }
        }

        /// <summary>хватит ли места до начала скачивания (иначе ошибка «диск полон» посреди закачки)</summary>
        void CheckDiskSpace(List<ManifestFile> need)
        {
            // Starts with a 64 MiB margin; a gzip blob needs room for both its compressed part and
            // the unpacked result during Finish. For 100 MB unpacked, 40 MB compressed and 10 MB
            // already in the part: 64 + 100 + 40 - 10 = 194 MB.
            long required = 64L * 1024 * 1024;
            foreach (ManifestFile f in need)
            {
                required += f.Size + (f.Gz ? f.DlSize : 0); // результат + сжатая часть
                FileInfo part = new FileInfo(PartPath(f));
                if (part.Exists) required -= part.Length; // докачиваемое уже на месте
            }
            try
            {
                // DriveInfo rejects roots such as network shares with ArgumentException, and the
                // check is then skipped.
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Root));
                if (di.AvailableFreeSpace < required)
                    throw new UpdateException("Недостаточно места на диске " + di.Name + ": нужно " + Fmt.Size(required) + ", свободно " + Fmt.Size(di.AvailableFreeSpace) + ".");
            }
            catch (ArgumentException) { }
        }

        void DownloadBlob(ManifestFile b)
        {
            Exception last = null;
            // URLs are tried in order, each up to Attempts times.
            for (int u = 0; u < b.Urls.Count; u++)
            {
                string url = b.Urls[u];
                for (int attempt = 1; attempt <= Attempts; attempt++)
                {
                    CheckCancel();
                    // Success needs both the transfer and the verification; a checksum failure in
                    // Finish deletes the part and is retried like a network error, starting from
                    // zero.
                    try { DownloadTo(url, b); Finish(b); return; }
                    catch (OperationCanceledException) { throw; }
                    catch (DebugAbortException) { throw; }
                    catch (HtmlPageException e)
                    {
                        last = e;
                        Log.Write(b.Path + ": " + e.Message + " (" + HostOf(url) + ")" + (u + 1 < b.Urls.Count ? " — пробую другой адрес." : ""));
                        // An HTML page will not change on retry, so the loop moves on to the next
                        // URL.
                        break; // страница — ретраи не помогают, идём на следующий адрес
                    }
                    catch (Exception e)
                    {
                        // A request aborted by Cancel shows up as an ordinary error and is turned
                        // into a cancellation here.
                        if (cancel) throw new OperationCanceledException();
                        last = e;
                        Log.Write("Ошибка закачки " + b.Path + " (" + HostOf(url) + ", попытка " + attempt + " из " + Attempts + "): " + Describe(e));
                        if (attempt < Attempts) SleepCancellable(Opt.RetryDelayMs * attempt);
                    }
                }
            }
            // Reached only after every URL has run out of attempts or returned a page.
            throw new UpdateException("Не удалось скачать " + b.Path + ": " + Describe(last));
        }

        void DownloadTo(string url, ManifestFile b)
        {
            string part = PartPath(b);
            // The resume offset is whatever the part file already holds.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Local files and plain paths are copied with the same resume logic as HTTP.
            string local = LocalPathOf(url);
            if (local != null)
            {
                using (FileStream src = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A part longer than the source cannot be a prefix of it, so the copy restarts
                    // from zero and Create truncates the part.
                    if (offset > src.Length) offset = 0;
                    if (offset > 0) Log.Write("Докачка " + b.Path + " с " + offset + " байт");
                    src.Seek(offset, SeekOrigin.Begin);
                    SetEstimate(b, src.Length);
                    using (FileStream dst = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                        Copy(src, dst, b, offset);
                }
                return;
            }

            HttpWebRequest req = CreateRequest(url);
            // Asks the server for the bytes from the offset onward.
            if (offset > 0) req.AddRange(offset);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e)
            {
                if (cancel) throw new OperationCanceledException();
                HttpWebResponse r = e.Response as HttpWebResponse;
                if (r == null) throw;
                int code = (int)r.StatusCode;
                bool html = IsHtml(r);
                r.Close();
                // A 416 with an existing part means the part already covers the file; Finish then
                // verifies it and deletes it on mismatch.
                if (code == 416 && offset > 0) { Log.Write(b.Path + ": уже скачан целиком (" + offset + " байт)"); return; }
                // HtmlPageException tells DownloadBlob to skip the remaining retries for this URL.
                if (html) throw HtmlError(url);
                throw new IOException("сервер ответил HTTP " + code);
            }
            using (resp)
            {
                if (IsHtml(resp)) throw HtmlError(url);
                // Resume only on a 206 reply whose Content-Range starts exactly at the offset; a
                // wrong start deletes the part and fails the attempt. A plain 200 reply resets the
                // offset to zero, and Create truncates the part.
                bool doResume = offset > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (doResume)
                {
                    long from = ContentRangeStart(resp.Headers["Content-Range"]);
                    if (from != offset) { DeleteIfExists(part); throw new IOException("сервер вернул не тот диапазон (" + resp.Headers["Content-Range"] + ")"); }
                    Log.Write("Докачка " + b.Path + " с " + offset + " байт");
                }
                else if (offset > 0) { Log.Write(b.Path + ": сервер не поддерживает докачку, качаю заново."); offset = 0; }
                // The blob's size becomes the bytes already held plus those still coming.
                if (resp.ContentLength > 0) SetEstimate(b, offset + resp.ContentLength);
                long copied;
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(part, doResume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                    copied = Copy(src, dst, b, offset);
                // A short body fails the attempt, but the part is kept so the next try resumes
                // from where it stopped.
                if (resp.ContentLength > 0 && copied != resp.ContentLength)
                    throw new IOException("соединение оборвалось (получено " + copied + " из " + resp.ContentLength + " байт)");
            }
        }

        /// <summary>
        /// partLen starts at the bytes already in the part, so reported progress is dlDone plus the
        /// whole part so far.
        /// </summary>
        long Copy(Stream src, Stream dst, ManifestFile b, long partLen)
        {
            byte[] buf = new byte[256 * 1024];
            long got = 0;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                if (cancel) throw new OperationCanceledException();
                dst.Write(buf, 0, n);
                got      += n;
                partLen  += n;
                sessionBytes += n;
                Report(PhaseDownload, dlDone + partLen, dlTotal, false);
                // Test hook that stops the run once the session has written the configured number
                // of bytes.
                if (Opt.DebugAbortAfter > 0 && sessionBytes >= Opt.DebugAbortAfter) throw new DebugAbortException();
            }
            return got;
        }

        void SetEstimate(ManifestFile b, long size)
        {
            // Ignores unknown or unchanged sizes; otherwise dlTotal moves by the difference, for
            // example an estimate of 40 MB and a server length of 42 MB add 2 MB.
            if (size <= 0 || size == b.DlSize) return;
            dlTotal += size - b.DlSize;
            b.DlSize = size;
        }

        /// <summary>готовый файл: проверить по контрольной сумме и положить в .update</summary>
        void Finish(ManifestFile b)
        {
            // A gzip blob is unpacked into ready.tmp; for a plain blob the part itself is later
            // renamed to ready.
            string part = PartPath(b), ready = ReadyPath(b), tmp = ready + ".tmp";
            Status("Проверка " + Path.GetFileName(b.Path) + "…");
            string got;
            long size;
            try
            {
                if (b.Gz)
                {
                    using (FileStream gz = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    using (GZipStream un = new GZipStream(gz, CompressionMode.Decompress))
                    using (FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                    {
                        byte[] buf = new byte[1 << 20];
                        size = 0;
                        int n;
                        while ((n = un.Read(buf, 0, buf.Length)) > 0)
                        {
                            sha.TransformBlock(buf, 0, n, null, 0);
                            dst.Write(buf, 0, n);
                            size += n;
                            // Reading stops once output exceeds the expected size; the size check
                            // below then rejects the blob.
                            if (size > b.Size) break; // длиннее ожидаемого — дальше не читаем, проверка размера отбросит
                            CheckCancel();
                        }
                        // A zero-length final block completes the hash over everything fed to
                        // TransformBlock.
                        sha.TransformFinalBlock(buf, 0, 0);
                        got = Hex(sha.Hash);
                    }
                }
                else
                {
                    size = new FileInfo(part).Length;
                    got  = HashFile(part, null);
                    // The part itself becomes the file to rename.
                    tmp  = part;
                }
            }
            catch (InvalidDataException e)
            {
                // Corrupt gzip data removes both files so the next attempt starts fresh.
                DeleteIfExists(tmp);
                DeleteIfExists(part);
                throw new IOException("архив повреждён (" + e.Message + ")");
            }
            // The size check applies only when a size is known (not negative); the hash must
            // always match.
            if ((b.Size >= 0 && size != b.Size) || got != b.Sha256)
            {
                DeleteIfExists(tmp);
                DeleteIfExists(part);
                throw new IOException("контрольная сумма не совпала (размер " + size + " вместо " + b.Size + ")");
            }
            // Any previous ready file is removed first, then the verified file takes its name.
            DeleteIfExists(ready);
            File.Move(tmp, ready);
            // A gzip part is no longer needed after unpacking; a plain part was already moved.
            if (b.Gz) DeleteIfExists(part);
            Log.Write("Скачан и проверен: " + b.Path);
        }

        // ---------------------------------------------------------------- apply

        void Apply(List<ManifestFile> fetch, List<string> toDelete)
        {
            Status("Установка файлов…");
            Log.Write("Подмена файлов…");
            // Counts entries per hash; each placement decrements it, and only the last entry moves
            // the shared blob while earlier ones copy it. With two paths sharing a hash, the first
            // copies (count 1) and the second moves (count 0).
            Dictionary<string, int> copies = new Dictionary<string, int>();
            foreach (ManifestFile f in fetch) { int c; copies.TryGetValue(f.Sha256, out c); copies[f.Sha256] = c + 1; }

            foreach (ManifestFile f in fetch)
            {
                copies[f.Sha256]--;
                Place(ReadyPath(f), FullPath(f.Path), copies[f.Sha256] == 0, f.Path);
                Log.Write("Обновлён: " + f.Path);
            }

            foreach (string rel in toDelete)
            {
                string full = FullPath(rel);
                // A deletion is retried while the file is locked.
                Retry(rel, () => DeleteIfExists(full));
                Log.Write("Удалён: " + rel);
                // Parent folders left empty by the deletion are removed.
                PruneDirs(Path.GetDirectoryName(full));
            }
        }

        void Place(string src, string dst, bool move, string rel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // The new content is staged as dst.gsnew beside the destination, so the final swap is
            // a rename within one folder.
            string tmp = dst + ".gsnew";
            Retry(rel, () =>
            {
                DeleteIfExists(tmp);
                if (move) File.Move(src, tmp); else File.Copy(src, tmp, true);
            });
            // Checks whether the destination is the running updater itself.
            bool self = PathEq(dst, selfPath);
            Retry(rel, () =>
            {
                // With no existing file a rename is enough.
                if (!File.Exists(dst)) File.Move(tmp, dst);
                else if (self)
                {
                    // запущенный exe нельзя перезаписать, но его можно переименовать
                    string old = dst + ".old";
                    DeleteIfExists(old);
                    // The renamed exe is removed by CleanupOld on a later run.
                    File.Move(dst, old);
                    File.Move(tmp, dst);
                    Log.Write("Апдейтер обновлён, старый переименован в " + Path.GetFileName(old));
                }
                else
                {
                    // Clears read-only and similar attributes that would block the replace; where
                    // File.Replace is unsupported it falls back to delete then move.
                    File.SetAttributes(dst, FileAttributes.Normal);
                    try { File.Replace(tmp, dst, null, true); }
                    catch (PlatformNotSupportedException) { File.Delete(dst); File.Move(tmp, dst); }
                }
            });
        }

        /// <summary>файл запущен или открыт антивирусом — ждём, пока отпустит</summary>
        void Retry(string rel, Action a)
        {
            // Retries only IO and access errors, up to 41 tries 500 ms apart, about 20 seconds,
            // logging only the first failure.
            for (int i = 0; ; i++)
            {
                try { a(); return; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    if (i >= 40) throw new UpdateException("Не удалось записать " + rel + ": " + e.Message + " Закройте игру и попробуйте снова.");
                    if (i == 0) Log.Write("Файл занят, жду: " + rel + " (" + e.Message + ")");
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>пустые папки, оставшиеся после удалённых файлов</summary>
        void PruneDirs(string dir)
        {
            // The BelveRix folder is where the loop stops.
            string save = Path.Combine(Root, "BelveRix");
            // Climbs from the emptied folder up toward Root. It never removes Root itself or the
            // BelveRix folder that holds the state and log, and it stops at the first non-empty
            // or undeletable folder.
            while (dir != null && dir.Length > Root.Length + 1 && dir.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase) && !PathEq(dir, save))
            {
                try
                {
                    // Any remaining entry, or any error, ends the climb.
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) return;
                    Directory.Delete(dir);
                }
                catch { return; }
                dir = Path.GetDirectoryName(dir);
            }
        }

        void WriteState()
        {
            string tmp = StatePath + ".tmp";
            // The raw manifest text is written without a BOM to a temp file, then swapped in, so
            // the state file is never half-written.
            File.WriteAllText(tmp, Remote.Raw, new UTF8Encoding(false));
            if (File.Exists(StatePath)) File.Replace(tmp, StatePath, null, true);
            else File.Move(tmp, StatePath);
            Local = Remote; // состояние записано — эта версия теперь установлена
            Log.Write("Записано состояние: версия " + Remote.Version);
        }

        void CleanupUpdateDir()
        {
            // The recursive delete's failure is only logged.
            try { if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, true); }
            catch (Exception e) { Log.Write("Не удалось очистить .update: " + e.Message); }
        }

        // ------------------------------------------------------------- install

        public void FinishInstall(bool shortcut)
        {
            // The updater is managed when the manifest lists it as a file or gives its hash; then
            // UpdateUpdater owns it, and here only a missing copy is placed.
            bool managed = Remote != null && (Remote.Files.Any(f => IsUpdaterPath(f.Path)) || (Remote.Updater ?? "").Length == 64);
            string dst = Path.Combine(Root, UpdaterExe);

            // Skipped when running from the game folder itself; an unmanaged copy is also replaced
            // when its hash differs from the running exe.
            if (!PathEq(dst, selfPath) && (!File.Exists(dst) || (!managed && HashFile(dst, null) != HashFile(selfPath, null))))
            { Retry(UpdaterExe, () => File.Copy(selfPath, dst, true)); Log.Write("Апдейтер скопирован в папку игры."); }

            if (shortcut)
            {
                // ярлык — удобство: ошибка не прерывает установку
                try { CreateShortcut(); }
                catch (Exception e) { Log.Write("Не удалось создать ярлык: " + e.Message); }
            }
        }

        void CreateShortcut()
        {
            // WScript.Shell через позднее связывание
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BelveRix.lnk");
            string target = Path.Combine(Root, GameExe);
            // Late-bound COM; if the ProgID is missing, CreateInstance throws and FinishInstall
            // logs it.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try
            {
                object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Root });
                // The icon is taken from index 0 of the game exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "BelveRix" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                // COM objects are released explicitly rather than left to the finalizer.
                Marshal.FinalReleaseComObject(lnk);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
            Log.Write("Ярлык создан: " + link);
        }

        public void LaunchGame()
        {
            string exe = Path.Combine(Root, GameExe);
            if (!File.Exists(exe)) throw new UpdateException("Не найден " + exe);
            Log.Write("Запуск игры: " + exe);
            // Started through the shell with the game folder as working directory.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Root, UseShellExecute = true });
        }

        /// <summary>прервать текущую операцию и активный запрос</summary>
        public void Cancel()
        {
            // The flag is set before aborting so the error raised by the abort is recognised as a
            // cancellation.
            cancel = true;
            lock (reqLock) { if (activeRequest != null) try { activeRequest.Abort(); } catch { } }
        }

        /// <summary>
        /// The flag stays set after a cancellation until this is called, so every later operation
        /// would throw at once.
        /// </summary>
        public void ResetCancel() { cancel = false; }

        void CheckCancel() { if (cancel) throw new OperationCanceledException(); }

        /// <summary>
        /// Sleeps in 50 ms slices so a cancel request is noticed quickly.
        /// </summary>
        void SleepCancellable(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { CheckCancel(); Thread.Sleep(50); }
        }

        void Status(string s) { Action<string> a = StatusChanged; if (a != null) a(s); }

        void Report(string phase, long done, long total, bool force)
        {
            // Unforced calls come at most every 200 ms, and a change of phase clears the samples.
            long now = clock.ElapsedMilliseconds;
            if (phase != curPhase) { curPhase = phase; samples.Clear(); }
            if (!force && now - lastReportMs < 200) return;
            lastReportMs = now;
            samples.Enqueue(new[] { now, done });
            while (samples.Count > 2 && now - samples.Peek()[0] > 5000) samples.Dequeue();
            long[] first = samples.Peek();
            double sec = (now - first[0]) / 1000.0;
            double spd = sec >= 0.5 ? Math.Max(0, (done - first[1]) / sec) : 0;
            Action<ProgressInfo> a = ProgressChanged;
            if (a != null) a(new ProgressInfo { Phase = phase, Done = done, Total = total, Speed = spd });
        }

        // ---------------------------------------------------------------- net

        HttpWebRequest CreateRequest(string url)
        {
            // No new request is started after a cancel.
            CheckCancel();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "ZalteDex/" + Program.Version;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            req.AutomaticDecompression = DecompressionMethods.None; // блоб уже gzip — не распаковывать дважды
            if (req.RequestUri.IsLoopback) req.Proxy = null;         // тест на 127.0.0.1: не гонять через прокси из настроек
            // Recorded so Cancel can abort it.
            lock (reqLock) activeRequest = req;
            return req;
        }

        /// <summary>манифест — текстом; локальный источник (тест) читается как файл</summary>
        string ReadText(string url)
        {
            string local = LocalPathOf(url);
            if (local != null) return File.ReadAllText(local, Encoding.UTF8);
            HttpWebRequest req = CreateRequest(url);
            // Cache bypass so a changed manifest is seen immediately.
            req.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (IsHtml(resp)) throw new IOException("сервер вернул веб-страницу вместо манифеста");
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true))
                    return sr.ReadToEnd();
            }
        }

        /// <summary>локальный путь, если url указывает на файловую систему</summary>
        static string LocalPathOf(string url)
        {
            Uri u;
            // Absolute file URIs map to their local path and other absolute URLs return null; a
            // non-absolute string is treated as a path relative to the current directory.
            if (Uri.TryCreate(url, UriKind.Absolute, out u)) return u.IsFile ? u.LocalPath : null;
            return Path.GetFullPath(url);
        }

        /// <summary>
        /// A page is detected from the content type alone.
        /// </summary>
        static bool IsHtml(WebResponse r) { string t = r.ContentType ?? ""; return t.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0; }

        static Exception HtmlError(string url)
        {
            // The message depends only on whether the URL text contains "google".
            return new HtmlPageException(url.IndexOf("google", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Google Диск ограничил скачивание, попробуйте позже"
                : "сервер вернул веб-страницу вместо файла");
        }

        static long ContentRangeStart(string header)
        {
            if (header == null) return -1;
            // For "bytes 1000-1999/5000" this returns 1000; a missing header or no match gives -1,
            // which never equals a positive offset.
            Match m = Regex.Match(header, @"bytes\s+(\d+)-");
            return m.Success ? long.Parse(m.Groups[1].Value) : -1;
        }

        static string HostOf(string url)
        {
            // File URIs and non-absolute strings are labelled as a file in log messages.
            Uri u; return Uri.TryCreate(url, UriKind.Absolute, out u) ? (u.IsFile ? "файл" : u.Host) : "файл";
        }

        /// <summary>
        /// The part name adds .gz for compressed blobs; the ready name is the bare hash, so
        /// identical content shares one file.
        /// </summary>
        string PartPath(ManifestFile b) { return Path.Combine(UpdateDir, b.Sha256 + (b.Gz ? ".gz" : "") + ".part"); }
        string ReadyPath(ManifestFile b) { return Path.Combine(UpdateDir, b.Sha256); }

        public static void CheckRelPath(string rel)
        {
            // Paths must be non-empty, slash-separated, without a leading slash, colon or invalid
            // characters; no segment may be empty, "." or "..", and the first may not be .update,
            // so "a//b" and "../x" are rejected.
            bool bad = string.IsNullOrEmpty(rel) || rel.StartsWith("/") || rel.IndexOf(':') >= 0
                    || rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
            if (!bad)
            {
                string[] parts = rel.Split('/');
                bad = parts.Any(p => p.Length == 0 || p == "." || p == "..") || parts[0].Equals(".update", StringComparison.OrdinalIgnoreCase);
            }
            if (bad) throw new UpdateException("Манифест повреждён: недопустимый путь \"" + rel + "\"");
        }

        /// <summary>
        /// Every manifest path is checked before it is combined with Root.
        /// </summary>
        string FullPath(string rel) { CheckRelPath(rel); return Path.Combine(Root, rel.Replace('/', '\\')); }

        /// <summary>
        /// Opens with shared access so files held by other processes can still be hashed; onBytes
        /// reports each chunk for progress, and each chunk checks for cancellation.
        /// </summary>
        string HashFile(string path, Action<int> onBytes)
        {
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan))
            {
                byte[] buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (onBytes != null) onBytes(n);
                    CheckCancel();
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Lowercase hex without dashes, 64 characters for SHA-256, the form every hash comparison
        /// here uses.
        /// </summary>
        static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Attributes are cleared first so read-only files can be deleted.
        /// </summary>
        static void DeleteIfExists(string path)
        {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing backslashes before a
        /// case-insensitive compare.
        /// </summary>
        static bool PathEq(string a, string b) { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Turns an exception into a user-facing message, prefixing network and access errors with
        /// their kind.
        /// </summary>
        public static string Describe(Exception ex)
        {
            if (ex == null) return "неизвестная ошибка";
            if (ex is UpdateException || ex is HtmlPageException) return ex.Message;
            if (ex is WebException) return "ошибка сети: " + ex.Message;
            if (ex is UnauthorizedAccessException) return "нет доступа: " + ex.Message;
            return ex.Message;
        }
    }
}
