/*
 * Runs a one-time update check in a small splash window and tells its caller, through
 * StartMainForm and DialogResult, whether to open the main window. When the form is first shown,
 * StartAsync fetches update info, asks the user, downloads the package with progress shown in the
 * bar and labels, and launches a separate updater process. Any failed or skipped step falls back
 * to ContinueStartupAsync, except for mandatory updates, which close the window without the main
 * form. The _downloading and _startingUpdater flags are shared with the closing handler and the
 * fallback paths, so the order in which they are set matters.
 */
using System.Diagnostics;
using TelegramClient.Update;

namespace TelegramClient.Forms;

public sealed class StartupForm : Form
{
    /// <summary>
    /// Default manifest address, used only when the environment variable read in StartAsync is
    /// unset.
    /// </summary>
    private const string UpdateJsonUrl = "https://api.updates.example/update.json";

    private readonly Label _lblTitle;
    private readonly Label _lblStatus;
    private readonly Label _lblProgress;
    private readonly ProgressBar _progressBar;

    /// <summary>
    /// Set on the first Shown event, so the update check runs at most once for this form.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True only while DownloadUpdateAsync is running, because its finally block resets it; the
    /// closing handler reads it to decide whether to prompt.
    /// </summary>
    private bool _downloading;
    /// <summary>
    /// Set once the updater process has launched; from then on ContinueStartupAsync and the closing
    /// prompt do nothing, so the main form can't start alongside the updater.
    /// </summary>
    private bool _startingUpdater;

    /// <summary>
    /// Read by the caller after the form closes; only ContinueStartupAsync sets it to true.
    /// </summary>
    public bool StartMainForm { get; private set; }

    public StartupForm()
    {
        Text = "TelegramClient";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;

        ClientSize = new Size(440, 200);
        Font = new Font("Microsoft YaHei", 9F);

        _lblTitle = new Label
        {
            Text = "TelegramClient",
            AutoSize = true,
            Left = 30,
            Top = 30,
            Font = new Font("Microsoft YaHei", 16F, FontStyle.Bold)
        };

        _lblStatus = new Label
        {
            Text = "正在启动...",
            AutoSize = true,
            Left = 32,
            Top = 85
        };

        _progressBar = new ProgressBar
        {
            Left = 32,
            Top = 115,
            Width = 375,
            Height = 18,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30
        };

        _lblProgress = new Label
        {
            Text = string.Empty,
            AutoSize = true,
            Left = 32,
            Top = 145
        };

        Controls.Add(_lblTitle);
        Controls.Add(_lblStatus);
        Controls.Add(_progressBar);
        Controls.Add(_lblProgress);

        // The check starts from Shown rather than from the constructor, so the window already
        // exists as owner when the update dialogs appear.
        Shown += StartupForm_Shown;
        FormClosing += StartupForm_FormClosing;
    }

    /// <summary>
    /// StartAsync handles failures of the check flow in its own try/catch, so they don't escape
    /// this async void handler.
    /// </summary>
    private async void StartupForm_Shown(object? sender, EventArgs e)
    {
        if (_started)
        {
            return;
        }

        _started = true;

        await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            SetCheckingState();

            using var updateService = new UpdateService();

            // ConfigureAwait(true) keeps each continuation on the UI thread, which every later
            // step needs because it sets labels and shows dialogs.
            UpdateCheckResult result = await updateService
                .CheckAsync(Environment.GetEnvironmentVariable("TELEGRAMCLIENT_UPDATE_URL") ?? UpdateJsonUrl)
                .ConfigureAwait(true);

            if (!result.Success)
            {
                // 网络失败、update.json 拉取失败属于预期情况
                await ContinueStartupAsync().ConfigureAwait(true);
                return;
            }

            if (!result.HasUpdate || result.UpdateInfo == null)
            {
                await ContinueStartupAsync().ConfigureAwait(true);
                return;
            }

            // For a mandatory update AskUpdate only informs the user and returns true, so a
            // mandatory update always goes on to the download.
            bool wantUpdate = AskUpdate(result);

            if (!wantUpdate)
            {
                if (result.UpdateInfo.Mandatory)
                {
                    MessageBox.Show(
                        this,
                        "该版本为必须更新版本，更新完成后才能继续使用。",
                        "需要更新",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    CloseWithoutMainForm();
                    return;
                }

                await ContinueStartupAsync().ConfigureAwait(true);
                return;
            }

            // A null result means DownloadUpdateAsync has already shown its own error dialog, so
            // this branch only chooses between exiting and continuing.
            UpdateDownloadResult? downloadResult = await DownloadUpdateAsync(result.UpdateInfo)
                .ConfigureAwait(true);

            if (downloadResult == null || !downloadResult.Success)
            {
                if (result.UpdateInfo.Mandatory)
                {
                    CloseWithoutMainForm();
                    return;
                }

                await ContinueStartupAsync().ConfigureAwait(true);
                return;
            }

            // FilePath is taken as non-null because the download reported success.
            bool updaterStarted = StartUpdater(
                downloadResult.FilePath!,
                result.UpdateInfo.Version);

            if (!updaterStarted)
            {
                if (result.UpdateInfo.Mandatory)
                {
                    CloseWithoutMainForm();
                    return;
                }

                await ContinueStartupAsync().ConfigureAwait(true);
                return;
            }

            // 更新器已经启动成功，关键：不要进入主程序。
            _startingUpdater = true;
            StartMainForm = false;
            DialogResult = DialogResult.Cancel;

            // _startingUpdater is set before Close, so the closing handler returns early instead
            // of prompting.
            Close();
        }
        catch (Exception)
        {
            // 网络失败、update.json 拉取失败属于预期情况，此处不记录日志。

            if (_startingUpdater)
            {
                // An exception raised after the updater was launched must still end without the
                // main form, or both programs would run at once.
                CloseWithoutMainForm();
                return;
            }

            await ContinueStartupAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Builds one message from the version fields, replacing blank notes with a placeholder. A
    /// mandatory update gets an OK-only warning and true, however the dialog is dismissed.
    /// Otherwise the answer is a Yes/No choice with Yes as the default.
    /// </summary>
    private bool AskUpdate(UpdateCheckResult result)
    {
        UpdateInfo info = result.UpdateInfo!;

        string notes = string.IsNullOrWhiteSpace(info.Notes)
            ? "暂无更新说明。"
            : info.Notes.Trim();

        string message =
            $"发现新版本 {info.Version}\r\n\r\n" +
            $"当前版本：{result.CurrentVersion}\r\n" +
            $"最新版本：{result.LatestVersion}\r\n\r\n" +
            $"更新内容：\r\n{notes}\r\n\r\n";

        if (info.Mandatory)
        {
            message += "该版本为必须更新版本，请更新后继续使用。";

            MessageBox.Show(
                this,
                message,
                "必须更新",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);

            return true;
        }

        message += "是否立即下载更新？";

        DialogResult dialogResult = MessageBox.Show(
            this,
            message,
            "发现新版本",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);

        return dialogResult == DialogResult.Yes;
    }

    private async Task<UpdateDownloadResult?> DownloadUpdateAsync(UpdateInfo updateInfo)
    {
        // Raised before any await, so a close attempted during the download is already prompted
        // for.
        _downloading = true;

        try
        {
            SetDownloadingState();

            // Progress<T> captures the UI synchronization context here, so
            // UpdateDownloadProgressChanged runs on the UI thread and may touch controls directly.
            Progress<UpdateDownloadProgress> progress = new Progress<UpdateDownloadProgress>(
                UpdateDownloadProgressChanged);

            using var downloadService = new UpdateDownloadService();

            UpdateDownloadResult result = await downloadService
                .DownloadAsync(
                    updateInfo,
                    progress)
                .ConfigureAwait(true);

            if (!result.Success)
            {
                MessageBox.Show(
                    this,
                    result.ErrorMessage ?? "更新包下载失败。",
                    "更新失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // The user has already seen the error text, so callers signal nothing further.
                return null;
            }

            // Switches to a full continuous bar, because the last progress report may have been
            // below 100 or the bar may still be in marquee mode.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 100;

            _lblStatus.Text = "更新包下载完成";
            _lblProgress.Text = "更新包校验完成";

            return result;
        }
        finally
        {
            // Runs on success, failure and exceptions alike, so the closing prompt stops once the
            // download is no longer active.
            _downloading = false;
        }
    }

    private void UpdateDownloadProgressChanged(UpdateDownloadProgress progress)
    {
        // Clamps the reported value into the bar's 0–100 range, so 120 shows as 100 and -5 as 0;
        // an unknown percentage falls back to marquee mode.
        if (progress.Percentage.HasValue)
        {
            int percentage = Math.Max(
                0,
                Math.Min(100, progress.Percentage.Value));

            if (_progressBar.Style != ProgressBarStyle.Continuous)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
            }

            _progressBar.Value = percentage;
            _lblStatus.Text = $"正在下载更新... {percentage}%";
        }
        else
        {
            if (_progressBar.Style != ProgressBarStyle.Marquee)
            {
                _progressBar.Style = ProgressBarStyle.Marquee;
            }

            _lblStatus.Text = "正在下载更新...";
        }

        // Byte counts update on every report, whether or not a percentage is known.
        _lblProgress.Text = GetDownloadText(
            progress.DownloadedBytes,
            progress.TotalBytes);
    }

    /// <summary>
    /// Checks that the updater executable sits in the app directory and that the package exists,
    /// then resolves the running executable's path and launches the updater with paired arguments.
    /// Each failure shows an error dialog and returns false, leaving the mandatory-or-continue
    /// choice to StartAsync.
    /// </summary>
    private bool StartUpdater(string zipPath, string expectedVersion)
    {
        try
        {
            _lblStatus.Text = "正在启动更新程序...";
            _lblProgress.Text = string.Empty;

            // Pumps pending messages so the new status text is painted before the file checks and
            // the process start block the UI thread.
            Application.DoEvents();

            string appDir = Path.GetFullPath(AppContext.BaseDirectory);
            string updaterPath = Path.Combine(appDir, "TelegramUpdater.exe");

            if (!File.Exists(updaterPath))
            {
                MessageBox.Show(
                    this,
                    "没有找到更新程序：\r\n\r\n" +
                    updaterPath +
                    "\r\n\r\n请确认 TelegramUpdater.exe 已复制到主程序目录。",
                    "无法安装更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            if (!File.Exists(zipPath))
            {
                MessageBox.Show(
                    this,
                    "没有找到已经下载的更新包：\r\n\r\n" + zipPath,
                    "无法安装更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Tries the entry assembly's location first, then the main module's file name; if
            // neither yields a value, the empty string is caught by the next check.
            string currentExePath =
                System.Reflection.Assembly.GetEntryAssembly()?.Location
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? string.Empty;

            if (string.IsNullOrWhiteSpace(currentExePath))
            {
                MessageBox.Show(
                    this,
                    "无法获取当前主程序路径。",
                    "无法安装更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            // Only the file name is passed, because the directory goes separately as --app.
            string exeName = Path.GetFileName(currentExePath);
            int pid = Environment.ProcessId;

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = appDir,
                UseShellExecute = true
            };

            // ArgumentList quotes each value on its own, so paths containing spaces stay single
            // arguments.
            startInfo.ArgumentList.Add("--pid");
            startInfo.ArgumentList.Add(pid.ToString());

            startInfo.ArgumentList.Add("--zip");
            // Passed as a full path so it resolves no matter which working directory the updater
            // uses.
            startInfo.ArgumentList.Add(Path.GetFullPath(zipPath));

            startInfo.ArgumentList.Add("--app");
            startInfo.ArgumentList.Add(appDir);

            startInfo.ArgumentList.Add("--exe");
            startInfo.ArgumentList.Add(exeName);

            startInfo.ArgumentList.Add("--version");
            startInfo.ArgumentList.Add(expectedVersion);

            Process? process = Process.Start(startInfo);

            // Process.Start can return null without throwing, so this case needs its own check.
            if (process == null)
            {
                MessageBox.Show(
                    this,
                    "更新程序启动失败。",
                    "无法安装更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "启动更新程序失败：\r\n\r\n" + ex.Message,
                "无法安装更新",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return false;
        }
    }

    /// <summary>
    /// Resets the view for the check phase; SetDownloadingState differs only in its status text.
    /// </summary>
    private void SetCheckingState()
    {
        _lblStatus.Text = "正在检查软件更新...";
        _lblProgress.Text = string.Empty;

        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;
    }

    private void SetDownloadingState()
    {
        _lblStatus.Text = "正在准备下载更新...";
        _lblProgress.Text = string.Empty;

        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;
    }

    /// <summary>
    /// Returns without closing once the updater has launched, so a late fallback can't set
    /// StartMainForm to true.
    /// </summary>
    private async Task ContinueStartupAsync()
    {
        if (_startingUpdater)
        {
            return;
        }

        _lblStatus.Text = "正在启动主程序...";
        _lblProgress.Text = string.Empty;

        _progressBar.Style = ProgressBarStyle.Marquee;

        // The short pause keeps the status text visible before the window closes.
        await Task.Delay(300).ConfigureAwait(true);

        StartMainForm = true;
        DialogResult = DialogResult.OK;

        Close();
    }

    private void CloseWithoutMainForm()
    {
        StartMainForm = false;
        DialogResult = DialogResult.Cancel;

        Close();
    }

    /// <summary>
    /// Formats progress such as 1536 of 1048576 bytes as "1.50 KB / 1.00 MB"; a missing or
    /// non-positive total shows only the downloaded amount.
    /// </summary>
    private static string GetDownloadText(
        long downloadedBytes,
        long? totalBytes)
    {
        string downloaded = FormatBytes(downloadedBytes);

        if (!totalBytes.HasValue || totalBytes.Value <= 0)
        {
            return downloaded;
        }

        string total = FormatBytes(totalBytes.Value);

        return downloaded + " / " + total;
    }

    /// <summary>
    /// Uses 1024-based steps with two decimals: 1536 gives "1.50 KB", 5368709120 gives "5.00 GB",
    /// and anything under 1024 is shown as whole bytes, such as "512 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double kb = 1024d;
        const double mb = kb * 1024d;
        const double gb = mb * 1024d;

        if (bytes >= gb)
        {
            return $"{bytes / gb:0.00} GB";
        }

        if (bytes >= mb)
        {
            return $"{bytes / mb:0.00} MB";
        }

        if (bytes >= kb)
        {
            return $"{bytes / kb:0.00} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Prompts only while a download is running and no updater has launched; No is the default
    /// button, so an accidental Enter keeps the window open.
    /// </summary>
    private void StartupForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_startingUpdater)
        {
            return;
        }

        if (!_downloading)
        {
            return;
        }

        DialogResult result = MessageBox.Show(
            this,
            "更新正在下载中，确定退出程序吗？",
            "正在下载更新",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        // Whatever ended the download while the prompt was open (the updater hand-off, a refused or
        // failed package) has already decided what the window does next, and its own Close() was
        // dropped under the prompt; so only a download still running keeps the window.
        if (result != DialogResult.Yes && _downloading)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Detaches the two handlers wired in the constructor and disposes the four controls before
    /// base disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Shown -= StartupForm_Shown;
            FormClosing -= StartupForm_FormClosing;

            _lblTitle.Dispose();
            _lblStatus.Dispose();
            _lblProgress.Dispose();
            _progressBar.Dispose();
        }

        base.Dispose(disposing);
    }
}
