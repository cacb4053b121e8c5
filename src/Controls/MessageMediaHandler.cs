/*
 * Opens, plays and downloads the media attached to chat messages, on behalf of an owner form.
 * Images go to one reused preview window. Voice and video go to a Telegram service created for
 * each request, and video plays in one reused player window. Documents are downloaded through the
 * session, and DownloadDocumentAsync records MediaFilePath, MediaFileId, name and size on the
 * MessageInfo. OpenDocumentFile and OpenDocumentFolder read that path later and treat an empty or
 * missing path as a file not yet downloaded. Failures in the voice, video, download and open paths
 * are caught and shown in message boxes parented to the owner.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using static TdLib.TdApi;
using File = TdLib.TdApi.File;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;

namespace TelegramClient.Controls;

public sealed class MessageMediaHandler
{
    /// <summary>
    /// Parent of every message box and of the video player window; a disposed owner makes OpenImage
    /// do nothing.
    /// </summary>
    private readonly Form _owner;
    /// <summary>
    /// One preview window shared by all OpenImage calls; it is set back to null when the user
    /// closes it.
    /// </summary>
    private ImagePreviewForm? _imagePreviewForm;
    private VideoPlayerForm? _videoPlayerForm;
    /// <summary>
    /// Replaced by a new service, bound to the given session, on every PlayVoice call;
    /// _videoService works the same way for PlayVideo.
    /// </summary>
    private TelegramVoiceService? _voiceService;
    private TelegramVideoService? _videoService;

    public MessageMediaHandler(Form owner)
    {
        // Rejecting a null owner here means every later message box and Show call has a parent.
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    public void OpenImage(string filePath)
    {
        // A disposed owner or a blank path drops the request without any message.
        if (_owner.IsDisposed)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }
        if (_imagePreviewForm is null || _imagePreviewForm.IsDisposed)
        {
            _imagePreviewForm = new ImagePreviewForm();
            // Clearing the field on close makes the next call build a new window instead of
            // reusing a closed one.
            _imagePreviewForm.FormClosed += (_, _) => _imagePreviewForm = null;
        }
        // When a window already exists, the new image replaces the old one and the window is
        // raised and focused.
        _imagePreviewForm.ShowImage(filePath);
        _imagePreviewForm.BringToFront();
        _imagePreviewForm.Activate();
    }

    /// <summary>
    /// As async void this returns no task, so the caller cannot await it and the outcome is only
    /// visible through the message boxes. A null message is ignored silently, while a missing
    /// session produces a warning.
    /// </summary>
    public async void PlayVoice(TelegramAccountSession? session, MessageInfo? message)
    {
        if (message is null)
        {
            return;
        }
        if (session is null)
        {
            MessageBox.Show(_owner, "当前没有登录 Telegram 账号。", "语音", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            _voiceService = new TelegramVoiceService(session);
            // The two outcomes are reported differently: a false result gives a warning, and a
            // thrown exception gives an error that includes its message text.
            bool success = await _voiceService.PlayAsync(message);
            if (!success)
            {
                MessageBox.Show(_owner, "语音播放失败。", "语音", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "播放语音失败：" + Environment.NewLine + ex.Message, "语音", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Also async void. The checks run in order: a message flagged as video, a session, a TDLib
    /// MessageVideo content with a file, then a known size. Only after all of them does the player
    /// window appear.
    /// </summary>
    public async void PlayVideo(TelegramAccountSession? session, MessageInfo? message)
    {
        if (message is null)
        {
            return;
        }
        if (!message.IsVideo)
        {
            return;
        }
        if (session is null)
        {
            MessageBox.Show(_owner, "当前没有登录 Telegram 账号。", "视频", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // IsVideo alone is not enough, because the file object is only reachable through
        // MessageVideo content; any other content is ignored silently.
        if (!(message.SourceMessage?.Content is MessageContent.MessageVideo messageVideo))
        {
            return;
        }
        Video? video = messageVideo.Video;
        if (video?.Video_ is null)
        {
            return;
        }
        File videoFile = video.Video_;
        int fileId = videoFile.Id;
        // Size is used when it is known, otherwise ExpectedSize. For example, Size 0 and
        // ExpectedSize 5242880 give 5242880; if both are 0 the user is warned and nothing opens.
        long totalSize = videoFile.Size > 0 ? videoFile.Size : videoFile.ExpectedSize;
        if (totalSize <= 0)
        {
            MessageBox.Show(_owner, "无法取得视频文件大小。", "视频", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // The player window is reused like the preview window; a live but hidden window is
            // shown again rather than recreated.
            if (_videoPlayerForm is null || _videoPlayerForm.IsDisposed)
            {
                _videoPlayerForm = new VideoPlayerForm();
            }
            if (!_videoPlayerForm.Visible)
            {
                _videoPlayerForm.Show(_owner);
            }
            _videoPlayerForm.BringToFront();
            _videoPlayerForm.Activate();
            // The loading state goes up before the await, so the window is already visible while
            // the file is prepared.
            _videoPlayerForm.ShowLoadingState("正在加载视频...");
            _videoService = new TelegramVideoService(session);
            string filePath = await _videoService.PrepareForStreamingAsync(message);
            // The user may close or hide the player while the file is being prepared; in that case
            // the result is dropped without a message.
            if (_videoPlayerForm is null || _videoPlayerForm.IsDisposed || !_videoPlayerForm.Visible)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _videoPlayerForm.HideLoadingState();
                MessageBox.Show(_owner, "无法取得视频文件。", "视频", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Besides the path, the player receives the session, the file id and the totalSize
            // computed earlier from the TDLib file.
            _videoPlayerForm.PlayTelegramVideo(session, fileId, filePath, totalSize);
            _videoPlayerForm.BringToFront();
            _videoPlayerForm.Activate();
        }
        catch (Exception ex)
        {
            // The window may already be disposed when the error arrives, so its loading state is
            // cleared only on a live window.
            if (_videoPlayerForm is not null && !_videoPlayerForm.IsDisposed)
            {
                _videoPlayerForm.HideLoadingState();
            }
            MessageBox.Show(_owner, "播放视频失败：" + Environment.NewLine + ex.Message, "视频", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns true once a local copy exists. A MediaFilePath that already exists on disk returns
    /// true without calling TDLib. A non-document message, a missing session or missing document
    /// content returns false without a message box.
    /// </summary>
    public async Task<bool> DownloadDocumentAsync(TelegramAccountSession? session, MessageInfo? message)
    {
        if (message is null || !message.IsDocument)
        {
            return false;
        }
        if (session is null)
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(message.MediaFilePath) && System.IO.File.Exists(message.MediaFilePath))
        {
            return true;
        }
        if (!(message.SourceMessage?.Content is MessageContent.MessageDocument messageDocument))
        {
            return false;
        }
        Document? document = messageDocument.Document;
        if (document?.Document_ is null)
        {
            return false;
        }
        File sourceFile = document.Document_;
        try
        {
            // Synchronous with Offset 0 and Limit 0 asks TDLib for the whole file and replies only
            // when the download ends, so this await covers the full transfer. 32 is the highest
            // download priority TDLib accepts.
            File downloadedFile = await session.ExecuteAsync<File>(new DownloadFile
            {
                FileId = sourceFile.Id,
                Priority = 32,
                Offset = 0,
                Limit = 0,
                Synchronous = true
            });
            // The returned file can still be incomplete, so download completion and an existing
            // local path are both required before the message is updated.
            if (downloadedFile.Local is null || !downloadedFile.Local.IsDownloadingCompleted)
            {
                return false;
            }
            string localPath = downloadedFile.Local.Path ?? "";
            if (string.IsNullOrWhiteSpace(localPath) || !System.IO.File.Exists(localPath))
            {
                return false;
            }
            // Storing the result on the MessageInfo lets later calls, and the two open methods,
            // find the file without downloading it again.
            message.MediaFileId = downloadedFile.Id;
            message.MediaFilePath = localPath;
            // Name and size are filled in only when absent, so values already on the message are
            // kept. Size falls back to ExpectedSize, as in PlayVideo.
            if (string.IsNullOrWhiteSpace(message.MediaFileName))
            {
                message.MediaFileName = document.FileName ?? "";
            }
            if (message.MediaFileSize <= 0)
            {
                message.MediaFileSize = downloadedFile.Size > 0
                    ? downloadedFile.Size
                    : downloadedFile.ExpectedSize;
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "文件下载失败：" + Environment.NewLine + ex.Message, "文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    public void OpenDocumentFile(MessageInfo? message)
    {
        // A null message, a blank path or a file that no longer exists all give the same
        // not-downloaded notice.
        string filePath = message?.MediaFilePath ?? "";
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
        {
            MessageBox.Show(_owner, "文件尚未下载。", "文件", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // explorer opens the file with its program; Mono's shell execute refuses a file that is
            // not executable instead of handing it to the desktop's opener.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{filePath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "无法打开文件：" + Environment.NewLine + ex.Message, "文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void OpenDocumentFolder(MessageInfo? message)
    {
        string filePath = message?.MediaFilePath ?? "";
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
        {
            MessageBox.Show(_owner, "文件尚未下载。", "文件", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The /select, switch makes explorer open the containing folder with the file
            // highlighted, rather than opening the file itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "无法打开文件夹：" + Environment.NewLine + ex.Message, "文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens a path through shell execution. A blank path is ignored silently; a missing file gives
    /// a warning.
    /// </summary>
    private void OpenLocalFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }
        if (!System.IO.File.Exists(filePath))
        {
            MessageBox.Show(_owner, "本地文件不存在。", "文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(_owner, "无法打开文件：" + Environment.NewLine + ex.Message, "文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
