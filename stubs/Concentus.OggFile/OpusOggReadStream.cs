// Stand-in for the Concentus.OggFile package (not served here): reads the pages of an Ogg stream
// (RFC 3533), joins their segments into packets, skips the OpusHead and OpusTags headers
// (RFC 7845) and decodes each audio packet with Concentus to 48 kHz 16-bit PCM.
using System.IO;
using System.Text;
using Concentus.Structs;

namespace Concentus.Oggfile;

public sealed class OpusOggReadStream
{
    private const int SampleRate = 48000;

    private readonly IOpusDecoder _decoder;
    private readonly Stream _input;

    // Packets already cut out of the last page read; a packet still open at the end of a page
    // is kept in _partialPacket until the continuing page completes it.
    private readonly Queue<byte[]> _packets = new();
    private readonly MemoryStream _partialPacket = new();
    private bool _endOfStream;

    public OpusOggReadStream(IOpusDecoder decoder, Stream oggFileInput)
    {
        _decoder = decoder;
        _input = oggFileInput;
        SkipHeaderPackets();
    }

    public bool HasNextPacket => FillQueue();

    /// <summary>
    /// Decodes the next audio packet into interleaved samples (one frame per channel), or null
    /// when no packet is left.
    /// </summary>
    public short[]? DecodeNextPacket()
    {
        if (!FillQueue())
        {
            return null;
        }

        byte[] packet = _packets.Dequeue();
        if (packet.Length == 0)
        {
            return [];
        }

        int frameSize = OpusPacketInfo.GetNumSamples(packet, SampleRate);
        var pcm = new short[frameSize * _decoder.NumChannels];
        int decoded = _decoder.Decode(packet, pcm, frameSize, false);
        if (decoded < frameSize)
        {
            Array.Resize(ref pcm, decoded * _decoder.NumChannels);
        }
        return pcm;
    }

    public void Close()
    {
        _endOfStream = true;
        _packets.Clear();
        _input.Dispose();
    }

    private void SkipHeaderPackets()
    {
        while (FillQueue() && (StartsWith(_packets.Peek(), "OpusHead") || StartsWith(_packets.Peek(), "OpusTags")))
        {
            _packets.Dequeue();
        }
    }

    private static bool StartsWith(byte[] packet, string magic)
    {
        return packet.Length >= magic.Length && Encoding.ASCII.GetString(packet, 0, magic.Length) == magic;
    }

    /// <summary>
    /// Reads pages until at least one complete packet is queued; false at the end of the stream.
    /// </summary>
    private bool FillQueue()
    {
        while (_packets.Count == 0 && !_endOfStream)
        {
            if (!ReadPage())
            {
                _endOfStream = true;
            }
        }
        return _packets.Count > 0;
    }

    private bool ReadPage()
    {
        // Page header: "OggS", version, header type, granule position (8), serial number (4),
        // sequence number (4), CRC (4), segment count, then the lacing values.
        byte[] header = new byte[27];
        if (!ReadFully(header, header.Length) || Encoding.ASCII.GetString(header, 0, 4) != "OggS")
        {
            return false;
        }

        int segmentCount = header[26];
        byte[] lacing = new byte[segmentCount];
        if (!ReadFully(lacing, segmentCount))
        {
            return false;
        }

        foreach (byte segmentLength in lacing)
        {
            byte[] segment = new byte[segmentLength];
            if (!ReadFully(segment, segmentLength))
            {
                return false;
            }
            _partialPacket.Write(segment, 0, segmentLength);

            // A lacing value below 255 closes the packet; 255 means it goes on in the next
            // segment, possibly on the next page.
            if (segmentLength < 255)
            {
                _packets.Enqueue(_partialPacket.ToArray());
                _partialPacket.SetLength(0);
            }
        }
        return true;
    }

    private bool ReadFully(byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = _input.Read(buffer, total, count - total);
            if (read <= 0)
            {
                return false;
            }
            total += read;
        }
        return true;
    }
}
