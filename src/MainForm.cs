/*
 * Runs the game's installer and updater window. Install mode is chosen when the start folder is
 * not a game folder. Every background step goes through RunWork: it sets busy, runs the work on a
 * worker thread, and posts the outcome through Ui to Finished, which then runs the success
 * continuation or reports the error or cancellation. Engine status, progress and Log lines arrive
 * from worker threads and reach the controls only through Ui. Prepare loads the manifest when the
 * window is shown, and the prepared flag decides whether the main button repeats Prepare or starts
 * StartUpdate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZalteDex
{
    internal class MainForm : Form
    {
        private readonly Options opt;
        private readonly Engine eng;
        private readonly string startRoot;
        /// <summary>
        /// True while no game folder has been chosen yet; cleared only after a successful update or
        /// install.
        /// </summary>
        private bool installMode;
        /// <summary>
        /// Set for the whole life of a worker; it disables the buttons and turns a close into a
        /// cancel.
        /// </summary>
        private bool busy;
        private bool prepared;
        /// <summary>
        /// Set when the window is closed during work, so Finished closes the form once the worker
        /// returns.
        /// </summary>
        private bool closeRequested;
        public int ExitCode;

        private Label lblVersions, lblStatus, lblDetail;
        private ProgressBar bar;
        private TextBox txtLog, txtDir;
        private Button btnMain, btnVerify, btnCancel, btnBrowse;
        private CheckBox chkShortcut;
        private Panel pnlInstall;

        public MainForm(Options o)
        {
            opt = o;
            eng = new Engine(o);
            startRoot = o.Root ?? Engine.SelfDir;
            // Computed before BuildUi, because the title, the panel visibility, the layout offsets
            // and the button text all read it.
            installMode = !Engine.IsGameDir(startRoot);

            BuildUi();

            // These callbacks fire on worker threads, so each one is wrapped in Ui and never
            // touches a control directly.
            eng.StatusChanged = s => Ui(() => SetStatus(s, false));
            eng.ProgressChanged = p => Ui(() => ShowProgress(p));
            Log.Sink = line => Ui(() => AppendLog(line));
        }

        private void BuildUi()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = installMode ? "Установка BelveRix" : "Обновление BelveRix";
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var head = new Label { Text = "BelveRix", Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(13, 10) };
            lblVersions = new Label { Location = new Point(16, 48), Size = new Size(528, 20), Text = "Установленная версия: …" };

            int y = 76;
            pnlInstall = new Panel { Location = new Point(16, y), Size = new Size(528, 74), Visible = installMode };
            txtDir = new TextBox { Location = new Point(0, 20), Size = new Size(428, 23), Text = opt.Root ?? Engine.DefaultInstallDir };
            btnBrowse = new Button { Text = "Обзор…", Location = new Point(436, 19), Size = new Size(92, 25) };
            btnBrowse.Click += (s, e) => Browse();
            chkShortcut = new CheckBox { Text = "Создать ярлык на рабочем столе", Checked = true, AutoSize = true, Location = new Point(0, 50) };
            pnlInstall.Controls.Add(new Label { Text = "Папка установки:", AutoSize = true, Location = new Point(0, 0) });
            pnlInstall.Controls.Add(txtDir);
            pnlInstall.Controls.Add(btnBrowse);
            pnlInstall.Controls.Add(chkShortcut);
            // The install panel is 74 high plus an 8 gap, so the rows below move down by 82 only
            // in install mode, e.g. y goes from 76 to 158.
            if (installMode) y += 82;

            lblStatus = new Label { Location = new Point(16, y), Size = new Size(528, 20), AutoEllipsis = true };
            bar = new ProgressBar { Location = new Point(16, y + 24), Size = new Size(528, 18), Maximum = 1000 };
            lblDetail = new Label { Location = new Point(16, y + 46), Size = new Size(528, 20), ForeColor = SystemColors.GrayText };
            txtLog = new TextBox
            {
                Location = new Point(16, y + 70),
                Size = new Size(528, 100),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 8F),
                BackColor = SystemColors.Window,
                WordWrap = false
            };

            // The log ends at y + 170, so the buttons sit 12 below it, and the client height adds
            // 44 under them.
            int by = y + 182;
            // Stays disabled until the first Finished calls UpdateButtons after Prepare.
            btnMain = new Button { Location = new Point(204, by), Size = new Size(104, 30), Text = installMode ? "Установить" : "Обновить", Enabled = false };
            btnVerify = new Button { Location = new Point(316, by), Size = new Size(132, 30), Text = "Проверить файлы", Enabled = false };
            btnCancel = new Button { Location = new Point(456, by), Size = new Size(88, 30), Text = "Отмена" };
            // Before prepared (for example after a failed Prepare, labelled "Повторить") a click
            // repeats Prepare; afterwards it always calls StartUpdate(false), even when the button
            // reads "Играть".
            btnMain.Click += (s, e) => { if (prepared) StartUpdate(false); else Prepare(); };
            btnVerify.Click += (s, e) => StartUpdate(true);
            btnCancel.Click += (s, e) => CancelOrClose();

            Controls.AddRange(new Control[] { head, lblVersions, pnlInstall, lblStatus, bar, lblDetail, txtLog, btnMain, btnVerify, btnCancel });
            ClientSize = new Size(560, by + 44);
            AcceptButton = btnMain;
            ResumeLayout(false);
            PerformLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs only after the form is shown, so its window handle exists and Ui does not drop
            // the worker's callbacks.
            Prepare();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close during work is refused and turned into a cancel; Finished performs the real
            // close once the worker has stopped.
            if (busy)
            {
                e.Cancel = true;
                closeRequested = true;
                eng.Cancel();
                SetStatus("Отмена…", false);
                return;
            }
            // Detaches the log so later Log.Write calls no longer post to this form.
            Log.Sink = null;
            base.OnFormClosing(e);
        }

        private void Prepare()
        {
            SetStatus("Загрузка сведений об обновлении…", false);
            RunWork(() =>
            {
                // Ждём, пока уйдёт родительская лаунчер-программа: файлы в ней заняты
                if (!installMode)
                {
                    eng.SetRoot(startRoot);
                    eng.WaitForPid();
                }
                eng.CleanupOld();
                if (!installMode) eng.LoadState();
                eng.LoadManifest();
            }, () =>
            {
                prepared = true;
                ShowVersions();
                // A debug snapshot run posts Snapshot and skips the automatic start, so the
                // picture shows the prepared state.
                if (opt.DebugSnapshot != null)
                {
                    BeginInvoke(new Action(Snapshot));
                    return;
                }
                // An update run started with a process id or the Auto option updates and launches
                // without a click.
                if (!installMode && (opt.Pid > 0 || opt.Auto))
                    StartUpdate(false);
            });
        }

        private void ShowVersions()
        {
            // With no local state the text is "не установлена" in install mode and "неизвестна"
            // otherwise.
            var local = eng.Local != null ? eng.Local.Version.ToString() : (installMode ? "не установлена" : "неизвестна");
            lblVersions.Text = "Установленная версия: " + local + "        Новая версия: " + eng.Remote.Version;

            if (installMode)
            {
                SetStatus("Выберите папку и нажмите «Установить».", false);
                btnMain.Text = "Установить";
            }
            else if (eng.Local != null && eng.Local.Version == eng.Remote.Version)
            {
                SetStatus("Установлена последняя версия.", false);
                btnMain.Text = "Играть";
            }
            else
            {
                SetStatus("Доступно обновление до версии " + eng.Remote.Version + ".", false);
                btnMain.Text = "Обновить";
            }
        }

        private void StartUpdate(bool verify)
        {
            string newRoot = null;
            bool wasInstall = installMode;
            bool shortcut = chkShortcut.Checked;  // читаем в UI-потоке, не в фоновом
            if (wasInstall)
            {
                newRoot = txtDir.Text.Trim();
                // The folder is checked on the UI thread before any work starts; a relative path
                // such as "Games\BelveRix" is rejected with a red status.
                if (newRoot.Length == 0 || !Path.IsPathRooted(newRoot))
                {
                    SetStatus("Укажите полный путь к папке установки.", true);
                    return;
                }
            }
            bar.Value = 0;
            lblDetail.Text = "";
            RunWork(() =>
            {
                if (wasInstall)
                {
                    // In install mode the engine is switched to the chosen folder on the worker,
                    // then cleanup and state loading run before Update, and FinishInstall gets the
                    // shortcut flag captured earlier.
                    eng.SetRoot(newRoot);
                    eng.CleanupOld();
                    eng.LoadState();
                }
                eng.Update(verify);
                if (wasInstall) eng.FinishInstall(shortcut);
            }, () =>
            {
                // After success the form behaves as an updater, and both version labels show the
                // remote version.
                installMode = false;
                bar.Value = bar.Maximum;
                lblVersions.Text = "Установленная версия: " + eng.Remote.Version + "        Новая версия: " + eng.Remote.Version;
                btnMain.Text = "Играть";
                // A verify run or a NoLaunch run stops here; otherwise the game is launched and
                // the window closes with ExitCode 0.
                if (verify || opt.NoLaunch) return;
                SetStatus("Запуск игры…", false);
                eng.LaunchGame();
                ExitCode = 0;
                Close();
            });
        }

        private void CancelOrClose()
        {
            if (!busy) { Close(); return; }
            // Cancelling does not close the window; the worker ends and Finished reports the
            // cancellation.
            eng.Cancel();
            SetStatus("Отмена…", false);
        }

        private void RunWork(Action work, Action ok)
        {
            busy = true;
            UpdateButtons();
            var t = new Thread(() =>
            {
                Exception err = null;
                // Any exception is caught on the worker and handed to Finished, so a failure never
                // ends the thread unhandled.
                try { work(); }
                catch (Exception ex) { err = ex; }
                Ui(() => Finished(err, ok));
            });
            // As a background thread it does not keep the process alive after the form closes.
            t.IsBackground = true;
            t.Name = "UpdateWorker";
            t.Start();
        }

        private void Finished(Exception err, Action ok)
        {
            // busy is cleared before Close so that OnFormClosing lets this close through instead
            // of cancelling it again.
            busy = false;
            if (closeRequested) { Close(); return; }
            if (err == null)
            {
                // The success continuation can also throw (for example while launching the game),
                // and that error is shown like a worker failure.
                try { ok(); }
                catch (Exception ex) { ShowError(ex); }
            }
            else if (err is OperationCanceledException)
            {
                // The engine's cancel state is reset so that a later Prepare or update does not
                // start out cancelled.
                eng.ResetCancel();
                SetStatus("Отменено. Скачанное сохранено — можно продолжить позже.", false);
                Log.Write("Отменено пользователем.");
            }
            else
            {
                ShowError(err);
            }
            UpdateButtons();
        }

        private void ShowError(Exception ex)
        {
            Log.Write("ОШИБКА: " + Engine.Describe(ex));
            // For an UpdateException only its description is logged; any other exception also logs
            // its full text with stack trace.
            if (!(ex is UpdateException)) Log.Write(ex.ToString());
            SetStatus(Engine.Describe(ex), true);
            // Before preparation has succeeded, the main button offers a retry, which maps to
            // Prepare.
            if (!prepared) btnMain.Text = "Повторить";
        }

        private void UpdateButtons()
        {
            btnMain.Enabled = !busy;
            btnVerify.Enabled = !busy && prepared;
            // The verify button is hidden in install mode because there are no installed files to
            // check yet.
            btnVerify.Visible = !installMode;
            pnlInstall.Enabled = !busy && installMode;
        }

        private void SetStatus(string s, bool error)
        {
            lblStatus.Text = s;
            lblStatus.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
        }

        private void ShowProgress(ProgressInfo p)
        {
            // Done is clamped to Total, and the bar runs from 0 to 1000, e.g. 250 of 1000 bytes
            // gives 250; a zero Total shows 0 instead of dividing by zero.
            long done = Math.Min(p.Done, p.Total);
            bar.Value = p.Total > 0 ? (int)(done * 1000 / p.Total) : 0;
            string d = (p.Phase == Engine.PhaseDownload ? "Скачано " : "Проверено ") + Fmt.Size(done) + " из " + Fmt.Size(p.Total);
            if (p.Speed > 0)
            {
                d += "    " + Fmt.Size((long)p.Speed) + "/с";
                // The remaining time is the bytes still left divided by the current speed, shown
                // only while something remains.
                if (p.Total > done) d += "    осталось " + Fmt.Time((p.Total - done) / p.Speed);
            }
            lblDetail.Text = d;
        }

        private void AppendLog(string line)
        {
            // Once the log passes 30000 characters, its first 15000 are dropped, so the box stays
            // bounded during long runs.
            if (txtLog.TextLength > 30000) txtLog.Text = txtLog.Text.Substring(15000);
            txtLog.AppendText(line + Environment.NewLine);
        }

        private void Browse()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Папка для установки BelveRix";
                dlg.ShowNewFolderButton = true;
                // An existing folder typed in the box opens preselected; otherwise the dialog's
                // default is used.
                if (Directory.Exists(txtDir.Text)) dlg.SelectedPath = txtDir.Text;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string p = dlg.SelectedPath;
                // A chosen non-empty folder that is neither a game folder nor already named
                // BelveRix gets a BelveRix subfolder, so files are not spilled among unrelated
                // ones.
                if (!Engine.IsGameDir(p) && !p.TrimEnd('\\').EndsWith("BelveRix", StringComparison.OrdinalIgnoreCase)
                    && Directory.EnumerateFileSystemEntries(p).Any())
                    p = Path.Combine(p, "BelveRix");
                txtDir.Text = p;
            }
        }

        // ---- служебные режимы ----

        private void Snapshot()
        {
            // Renders the whole window into a PNG at the DebugSnapshot path; a failure is only
            // logged, and the form closes either way.
            try
            {
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
                    bmp.Save(opt.DebugSnapshot, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex) { Log.Write("Снимок окна не сохранён: " + ex.Message); }
            Close();
        }

        // ---- обновления из фонового потока ----

        private void Ui(Action a)
        {
            // Calls are dropped once the form is disposed or has no handle; BeginInvoke posts them
            // without waiting, and an InvalidOperationException from a handle lost between the
            // check and the post is ignored.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }
    }
}
