// Stand-in for NAudio.WinMM's WaveOutEvent, whose output is Windows' winmm sound device: a player
// that pulls its provider on a background thread at the pace of the provider's WaveFormat and
// writes what it plays to a WAV file in the folder named by NAUDIO_WAVEOUT_DIR (default:
// telegramclient-sound in the temp folder), then raises PlaybackStopped.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave;

public sealed class WaveOutEvent : IWavePlayer
{
    private static int _fileCounter;

    // Like the real device, PlaybackStopped is raised on the context the player was made on.
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private readonly AutoResetEvent _wake = new(false);
    private IWaveProvider? _provider;
    private volatile PlaybackState _playbackState = PlaybackState.Stopped;

    public PlaybackState PlaybackState => _playbackState;

    public float Volume { get; set; } = 1f;

    public WaveFormat? OutputWaveFormat => _provider?.WaveFormat;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        _provider = waveProvider;
    }

    public void Play()
    {
        if (_provider is null)
        {
            throw new InvalidOperationException("Must call Init first");
        }
        if (_playbackState == PlaybackState.Stopped)
        {
            _playbackState = PlaybackState.Playing;
            var thread = new Thread(() => PlaybackThread(_provider)) { IsBackground = true };
            thread.Start();
        }
        else if (_playbackState == PlaybackState.Paused)
        {
            _playbackState = PlaybackState.Playing;
            _wake.Set();
        }
    }

    public void Pause()
    {
        if (_playbackState == PlaybackState.Playing)
        {
            _playbackState = PlaybackState.Paused;
            _wake.Set();
        }
    }

    public void Stop()
    {
        if (_playbackState != PlaybackState.Stopped)
        {
            _playbackState = PlaybackState.Stopped;
            _wake.Set();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void PlaybackThread(IWaveProvider provider)
    {
        Exception? error = null;
        try
        {
            WaveFormat format = provider.WaveFormat;
            string folder = Environment.GetEnvironmentVariable("NAUDIO_WAVEOUT_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Path.GetTempPath(), "telegramclient-sound");
            Directory.CreateDirectory(folder);
            string fileName = $"waveout-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _fileCounter)}.wav";

            using var writer = new WaveFileWriter(Path.Combine(folder, fileName), format);
            // 100 ms per pull, whole sample frames only.
            int bufferSize = format.AverageBytesPerSecond / 10;
            bufferSize -= bufferSize % format.BlockAlign;
            byte[] buffer = new byte[bufferSize];
            long bytesPlayed = 0;
            var clock = Stopwatch.StartNew();

            while (_playbackState != PlaybackState.Stopped)
            {
                if (_playbackState == PlaybackState.Paused)
                {
                    clock.Stop();
                    _wake.WaitOne();
                    clock.Start();
                    continue;
                }

                int read = provider.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }
                writer.Write(buffer, 0, read);
                bytesPlayed += read;

                // Waits until the clock has caught up with the audio handed out so far; Stop and
                // Pause cut the wait short.
                TimeSpan due = TimeSpan.FromSeconds((double)bytesPlayed / format.AverageBytesPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero)
                {
                    _wake.WaitOne(due);
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        _playbackState = PlaybackState.Stopped;
        var args = new StoppedEventArgs(error);
        if (_syncContext is null)
        {
            PlaybackStopped?.Invoke(this, args);
        }
        else
        {
            _syncContext.Post(_ => PlaybackStopped?.Invoke(this, args), null);
        }
    }
}
