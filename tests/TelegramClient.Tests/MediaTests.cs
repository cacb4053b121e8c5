/*
 * Tests the client's media paths end to end: photos, videos, voice notes, documents and stickers,
 * each taken from a chat loaded through a session signed in with StandIn. Every test builds and
 * disposes its own manager and session, and the tests that create forms or controls run inside
 * MainWindow.OnUiThreadAsync. Sound is checked by setting NAUDIO_WAVEOUT_DIR to a fresh temporary
 * directory and reading the lengths of the WAV files found there. Video and document bytes are
 * compared with the files in the TdLibStandIn folder beside the test assembly.
 */
using NAudio.Wave;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;

namespace TelegramClient.Tests;

public class MediaTests
{
    /// <summary>
    /// Alice's chat as MainForm shows it: the chat list, then the chat's history.
    /// </summary>
    private static async Task<IReadOnlyList<MessageInfo>> LoadChatAsync(TelegramAccountSession session, string title)
    {
        // Single throws if no chat, or more than one, has that title.
        List<ChatInfo> chats = await session.LoadChatsAsync();
        // A new TelegramChatService for each call, so no chat state from an earlier load is
        // carried over.
        return await new TelegramChatService(session).LoadChatAsync(chats.Single(c => c.Title == title).ChatId);
    }

    private static byte[] StandInFile(string name)
    {
        return System.IO.File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TdLibStandIn", name));
    }

    private static string NewSoundDirectory()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call names an unused
        // directory and files from earlier runs are never counted.
        string directory = Path.Combine(Path.GetTempPath(), "telegramclient-tests-sound-" + Guid.NewGuid().ToString("N"));
        // The variable holds for the whole process, so it must be set before the playback it
        // should capture starts. The directory is not created here, and WaitForPlayedAsync allows
        // for it not existing yet.
        Environment.SetEnvironmentVariable("NAUDIO_WAVEOUT_DIR", directory);
        return directory;
    }

    /// <summary>
    /// The lengths of the first count WAV files the sound device finishes, oldest first.
    /// </summary>
    private static async Task<TimeSpan[]> WaitForPlayedAsync(string directory, int count)
    {
        // 200 passes with a 100 ms pause between them, so about 20 seconds or more pass before the
        // timeout.
        for (int i = 0; i < 200; i++)
        {
            var lengths = new List<TimeSpan>();
            // The files are sorted by full path, and that is the order of the returned lengths.
            foreach (string path in Directory.Exists(directory) ? Directory.GetFiles(directory, "*.wav").OrderBy(p => p).ToArray() : [])
            {
                // A file still being written can fail to open or parse; it is skipped on this pass
                // and read again on the next.
                try
                {
                    using var reader = new WaveFileReader(path);
                    // The header is complete, with its sizes, only once playback has ended.
                    if (reader.TotalTime > TimeSpan.Zero)
                    {
                        // The list is rebuilt on every pass, so each finished file is counted once
                        // per pass, never added up across passes.
                        lengths.Add(reader.TotalTime);
                    }
                }
                catch (Exception ex) when (ex is IOException or FormatException)
                {
                }
            }
            // More than count lengths can come back, which Assert.Single in a caller would reject.
            if (lengths.Count >= count)
            {
                return lengths.ToArray();
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("The sound device did not finish playing.");
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until the buffer is full; a
    /// read of 0 means the stream ended and fails the test.
    /// </summary>
    private static void ReadFully(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            Assert.True(read > 0, "The stream ended early.");
            total += read;
        }
    }

    [Fact]
    public Task PhotoOpensInOnePreviewWindowUntilItIsClosed()
    {
        return MainWindow.OnUiThreadAsync(async () =>
        {
            using var manager = StandIn.NewManager();
            TelegramAccountSession session = await StandIn.SignInAsync(manager);
            MessageInfo photo = (await LoadChatAsync(session, "Bob Miller")).First(m => m.IsPhoto);
            using var owner = new Form();
            var handler = new MessageMediaHandler(owner);

            handler.OpenImage(photo.MediaFilePath!);
            // A second open of the same path must not add a window: exactly one ImagePreviewForm
            // is expected afterwards.
            handler.OpenImage(photo.MediaFilePath!);
            ImagePreviewForm preview = Assert.Single(Application.OpenForms.OfType<ImagePreviewForm>());
            Assert.True(preview.Visible);
            preview.Close();
            // Once the preview is closed, opening again must create a new form, which the NotSame
            // check confirms.
            handler.OpenImage(photo.MediaFilePath!);
            ImagePreviewForm reopened = Assert.Single(Application.OpenForms.OfType<ImagePreviewForm>());
            reopened.Close();

            Assert.NotSame(preview, reopened);
        });
    }

    [Fact]
    public async Task VideoIsStreamedWhileItDownloadsAndWaitsWhereThePlayerSeeksAhead()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        MessageInfo video = (await LoadChatAsync(session, "Carlos Mendes")).First(m => m.IsVideo);
        // The cast throws if the message is not a video; the TdLib file gives the id and the full
        // size the stream needs.
        TdLib.TdApi.File file = ((MessageContent.MessageVideo)video.SourceMessage!.Content).Video.Video_;
        byte[] original = StandInFile("video.mp4");

        string filePath = await new TelegramVideoService(session).PrepareForStreamingAsync(video);
        // Length comes from file.Size, so it is known before the download finishes.
        using var stream = new TelegramVideoStream(session, file.Id, filePath, file.Size);
        int started = 0, completed = 0;
        stream.BufferingStarted += () => started++;
        stream.BufferingCompleted += () => completed++;
        var tail = new byte[1000];
        var whole = new byte[stream.Length];
        // Read off the test's thread, as LibVLC reads: a read blocks until its bytes are there.
        await Task.Run(() =>
        {
            // Players read the end of an MP4 first when its index is kept there.
            stream.Seek(-tail.Length, SeekOrigin.End);
            // Reading the tail first must start and complete buffering exactly once, as the next
            // line checks.
            ReadFully(stream, tail);
            Assert.Equal((1, 1), (started, completed));
            stream.Position = 0;
            ReadFully(stream, whole);
            // At the end of the stream Read must answer 0 bytes.
            Assert.Equal(0, stream.Read(tail, 0, tail.Length));
        });

        // Skip keeps the last 1000 bytes: for a 5000-byte file these are bytes 4000 to 4999.
        Assert.Equal(original.Skip(original.Length - tail.Length), tail);
        Assert.Equal(original, whole);
    }

    [Fact]
    public async Task VideoPreparationAnswersEmptyWhenTdLibRefusesTheFile()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        // Only IsVideo and a file id are set; the test expects an empty path back rather than an
        // exception.
        var video = new MessageInfo
        {
            IsVideo = true,
            SourceMessage = new TdLib.TdApi.Message
            {
                Content = new MessageContent.MessageVideo { Video = new Video { Video_ = new TdLib.TdApi.File { Id = 999999 } } }
            }
        };

        string filePath = await new TelegramVideoService(session).PrepareForStreamingAsync(video);

        Assert.Equal("", filePath);
    }

    [Fact]
    public async Task VoiceNotePlaysOnTheSoundDeviceForItsWholeLength()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        MessageInfo voice = (await LoadChatAsync(session, "Carlos Mendes")).First(m => m.IsVoiceNote);
        string soundDirectory = NewSoundDirectory();

        Assert.True(await new TelegramVoiceService(session).PlayAsync(voice));
        // Assert.Single requires exactly one finished WAV file.
        TimeSpan played = Assert.Single(await WaitForPlayedAsync(soundDirectory, 1));

        // MediaDuration is in seconds: a 3-second note must play for 3.0 to 4.0 seconds.
        Assert.InRange(played.TotalSeconds, voice.MediaDuration, voice.MediaDuration + 1);
    }

    [Fact]
    public async Task NewVoiceClickStopsTheEarlierPlayback()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        MessageInfo voice = (await LoadChatAsync(session, "Carlos Mendes")).First(m => m.IsVoiceNote);
        string soundDirectory = NewSoundDirectory();

        Assert.True(await new TelegramVoiceService(session).PlayAsync(voice));
        // Lets the first playback run for about a second.
        await Task.Delay(1000);
        // The second play uses a separate service instance, yet the first recording must end
        // early, so stopping reaches playback started by another instance.
        Assert.True(await new TelegramVoiceService(session).PlayAsync(voice));
        TimeSpan[] played = await WaitForPlayedAsync(soundDirectory, 2);

        // The first recording is cut off after the one-second pause, so it must last 0.5 to 2
        // seconds.
        Assert.InRange(played[0].TotalSeconds, 0.5, 2);
        Assert.InRange(played[1].TotalSeconds, voice.MediaDuration, voice.MediaDuration + 1);
    }

    [Fact]
    public Task DocumentDownloadFillsTheMessageSoTheNextClickOpensIt()
    {
        return MainWindow.OnUiThreadAsync(async () =>
        {
            using var manager = StandIn.NewManager();
            TelegramAccountSession session = await StandIn.SignInAsync(manager);
            MessageInfo document = (await LoadChatAsync(session, "Carlos Mendes")).First(m => m.IsDocument);
            using var owner = new Form();
            Assert.False(document.IsMediaDownloaded);

            // The download must update this same MessageInfo object, as the following checks read
            // it.
            Assert.True(await new MessageMediaHandler(owner).DownloadDocumentAsync(session, document));

            Assert.True(document.IsMediaDownloaded);
            Assert.Equal(StandInFile("document.pdf"), System.IO.File.ReadAllBytes(document.MediaFilePath!));
        });
    }

    [Fact]
    public Task StickerBubblePlaysItsTgsFile()
    {
        return MainWindow.OnUiThreadAsync(async () =>
        {
            using var manager = StandIn.NewManager();
            TelegramAccountSession session = await StandIn.SignInAsync(manager);
            MessageInfo sticker = (await LoadChatAsync(session, "Bob Miller")).First(m => m.IsSticker);

            using var bubble = new MessageBubbleControl(sticker);

            // Exactly one TgsAnimationControl must be among all of the bubble's descendants.
            TgsAnimationControl animation = Descendants(bubble).OfType<TgsAnimationControl>().Single();
            Assert.NotNull(animation.Controls.OfType<PictureBox>().Single().Image);
        });
    }

    [Fact]
    public Task BrokenTgsStickerFallsBackToAText()
    {
        return MainWindow.OnUiThreadAsync(() =>
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tgs");
            // The .tgs file holds plain text, not gzip data.
            System.IO.File.WriteAllText(path, "not gzip");
            // Text gives the bubble something to show in place of the animation.
            var sticker = new MessageInfo { IsSticker = true, Text = "⭐", MediaFilePath = path };

            using var bubble = new MessageBubbleControl(sticker);

            Assert.Empty(Descendants(bubble).OfType<TgsAnimationControl>());
            // The lambda is not async, so it returns a completed task.
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Depth first: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
    {
        return control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
    }
}
