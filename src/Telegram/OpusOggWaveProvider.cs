/*
 * Plays an Ogg Opus file through NAudio as 16-bit mono PCM at 48 kHz. The file is decoded one
 * packet at a time, and only when Read needs more bytes. Decoded samples wait in _pcmBuffer with a
 * read position, so one packet can be handed out across several Read calls. Read returns fewer
 * bytes than requested once the stream runs out of packets, and zero after Dispose.
 */
using System.IO;
using Concentus;
using Concentus.Oggfile;
using NAudio.Wave;

namespace TelegramClient.Telegram;

public sealed class OpusOggWaveProvider : IWaveProvider, IDisposable
{
    private const int SampleRate = 48000;
    private const int Channels = 1;

    private readonly FileStream _fileStream;
    private readonly OpusOggReadStream _oggStream;

    private byte[] _pcmBuffer = Array.Empty<byte>();
    private int _pcmBufferPosition;
    private bool _disposed;

    public OpusOggWaveProvider(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("文件路径不能为空。", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("找不到 Opus 文件。", filePath);
        }

        // This must match the decoder's rate and channel count below, because the decoder produces
        // 16-bit samples that are passed through unchanged.
        WaveFormat = new WaveFormat(SampleRate, 16, Channels);

        // FileShare.Read lets other readers open the file while it plays.
        _fileStream = File.Open(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        );

        var decoder = OpusCodecFactory.CreateDecoder(
            SampleRate,
            Channels,
            null
        );

        _oggStream = new OpusOggReadStream(
            decoder,
            _fileStream
        );
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        if (_disposed)
        {
            return 0;
        }

        int totalBytesCopied = 0;

        while (totalBytesCopied < count)
        {
            // Bytes left over from the last decoded packet; for example, a 960-sample packet fills
            // 1920 bytes, and a 1000-byte request leaves 920 of them here.
            int pcmBytesAvailable = _pcmBuffer.Length - _pcmBufferPosition;

            if (pcmBytesAvailable > 0)
            {
                int bytesToCopy = Math.Min(
                    pcmBytesAvailable,
                    count - totalBytesCopied
                );

                Buffer.BlockCopy(
                    _pcmBuffer,
                    _pcmBufferPosition,
                    buffer,
                    offset + totalBytesCopied,
                    bytesToCopy
                );

                _pcmBufferPosition += bytesToCopy;
                totalBytesCopied += bytesToCopy;
                // Loops back so the remaining count is checked before another packet is decoded.
                continue;
            }

            // At the end of the stream the loop stops with whatever was copied, which may be less
            // than count.
            if (!_oggStream.HasNextPacket)
            {
                break;
            }

            var pcmSamples = _oggStream.DecodeNextPacket();

            // An empty decode is skipped when more packets follow; otherwise reading ends.
            if (pcmSamples == null || pcmSamples.Length == 0)
            {
                if (_oggStream.HasNextPacket)
                {
                    continue;
                }

                break;
            }

            // Each packet gets a fresh buffer of two bytes per sample, and the shorts' raw bytes
            // are copied into it.
            _pcmBuffer = new byte[pcmSamples.Length * sizeof(short)];
            Buffer.BlockCopy(
                pcmSamples,
                0,
                _pcmBuffer,
                0,
                _pcmBuffer.Length
            );

            _pcmBufferPosition = 0;
        }

        return totalBytesCopied;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            // A failure while closing is ignored so the file stream below is still released.
            _oggStream.Close();
        }
        catch
        {
        }

        _fileStream.Dispose();

        // An empty buffer with a zero position matches the state before any read.
        _pcmBuffer = Array.Empty<byte>();
        _pcmBufferPosition = 0;
    }
}
