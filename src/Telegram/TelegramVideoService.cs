using TdLib;
using TelegramClient.Models;
using static TdLib.TdApi;
using File = TdLib.TdApi.File;

namespace TelegramClient.Telegram;

/// <summary>
/// Starts the download of a message's video and hands back its local path as soon as playback
/// can begin, so the player streams the file while TDLib keeps writing it.
/// </summary>
public sealed class TelegramVideoService
{
    private static readonly TimeSpan FirstPartTimeout = TimeSpan.FromSeconds(30);

    private readonly TelegramAccountSession _session;

    public TelegramVideoService(TelegramAccountSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Returns the local path once the file exists with its first part downloaded, or "" when the
    /// message holds no video, TDLib refuses the download or no data arrives in time.
    /// </summary>
    public async Task<string> PrepareForStreamingAsync(MessageInfo message)
    {
        if (!(message.SourceMessage?.Content is MessageContent.MessageVideo messageVideo) || messageVideo.Video?.Video_ is null)
        {
            return "";
        }
        int fileId = messageVideo.Video.Video_.Id;

        var firstPart = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFileUpdated(File file)
        {
            if (file.Id == fileId && HasFirstPart(file))
            {
                firstPart.TrySetResult(file.Local.Path);
            }
        }

        // Subscribed before the request, so an update that comes before its answer is not missed.
        _session.FileUpdated += OnFileUpdated;
        try
        {
            File file = await _session.ExecuteAsync(new DownloadFile
            {
                FileId = fileId,
                Priority = 32,
                Offset = 0,
                Limit = 0,
                Synchronous = false
            });
            if (HasFirstPart(file))
            {
                return file.Local.Path;
            }
            Task finished = await Task.WhenAny(firstPart.Task, Task.Delay(FirstPartTimeout));
            return finished == firstPart.Task ? firstPart.Task.Result : "";
        }
        catch (TdException)
        {
            return "";
        }
        finally
        {
            _session.FileUpdated -= OnFileUpdated;
        }
    }

    private static bool HasFirstPart(File file)
    {
        LocalFile? local = file.Local;
        return local is not null
            && !string.IsNullOrEmpty(local.Path)
            && System.IO.File.Exists(local.Path)
            && (local.IsDownloadingCompleted || (local.DownloadOffset == 0 && local.DownloadedPrefixSize > 0));
    }
}
