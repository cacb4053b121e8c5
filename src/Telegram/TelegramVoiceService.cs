using NAudio.Wave;
using TelegramClient.Models;
using static TdLib.TdApi;
using File = TdLib.TdApi.File;

namespace TelegramClient.Telegram;

/// <summary>
/// Downloads a voice note and plays its Ogg/Opus audio through the sound device.
/// </summary>
public sealed class TelegramVoiceService
{
    // A new service is built for every click, so the playing device is kept here for the next
    // click to stop.
    private static WaveOutEvent? _currentOutput;

    private readonly TelegramAccountSession _session;

    public TelegramVoiceService(TelegramAccountSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Returns true once playback has started; false when the message holds no voice note or its
    /// file could not be downloaded.
    /// </summary>
    public async Task<bool> PlayAsync(MessageInfo message)
    {
        if (!message.IsVoiceNote || !(message.SourceMessage?.Content is MessageContent.MessageVoiceNote voiceNote) || voiceNote.VoiceNote?.Voice is null)
        {
            return false;
        }

        // TDLib answers at once for a file already on disk.
        File file = await _session.ExecuteAsync(new DownloadFile
        {
            FileId = voiceNote.VoiceNote.Voice.Id,
            Priority = 32,
            Offset = 0,
            Limit = 0,
            Synchronous = true
        });
        if (file.Local is null || !file.Local.IsDownloadingCompleted || !System.IO.File.Exists(file.Local.Path))
        {
            return false;
        }

        _currentOutput?.Stop();

        var provider = new OpusOggWaveProvider(file.Local.Path);
        var output = new WaveOutEvent();
        // Nobody else holds the player, so it releases the device and the file itself when the
        // note ends or a later click stops it.
        output.PlaybackStopped += (_, _) =>
        {
            output.Dispose();
            provider.Dispose();
            if (_currentOutput == output)
            {
                _currentOutput = null;
            }
        };
        output.Init(provider);
        output.Play();
        _currentOutput = output;
        return true;
    }
}
