// Stands in for the speech-to-text model (a Whisper-compatible service) the JalraFen server would
// send recordings to: it "hears" only the recording's length, read from the WAV, Ogg or WebM headers
// (else estimated from the size), and answers that length and size as the segment's text.
using System.Buffers.Binary;
using System.Globalization;
using JalraFen.Contracts.Ai;

namespace JalraFen.ServerStub;

public static class SpeechToTextStandIn
{
    /// <summary>Bytes per second assumed when the headers tell nothing (a 128 kbit/s recording).</summary>
    private const double EstimatedBytesPerSecond = 16_000;

    /// <summary>One segment from <paramref name="offset"/> to its end; times count from the recording's start.</summary>
    public static TranscriptionDto Transcribe(string name, string contentType, byte[] audio, string? language, double offset)
    {
        var measured = Duration(audio);
        var seconds = measured ?? audio.Length / EstimatedBytesPerSecond;
        var english = language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        var culture = CultureInfo.GetCultureInfo(english ? "en" : "fr");
        var length = seconds.ToString("0.#", culture);
        var size = (audio.Length / 1024d).ToString("0.#", culture);
        var text = english
            ? $"Recording “{name}”: {(measured is null ? "about " : string.Empty)}{length} s, {size} KB ({contentType})."
            : $"Enregistrement « {name} » : {(measured is null ? "environ " : string.Empty)}{length} s, {size} Ko ({contentType}).";
        return new TranscriptionDto(text, offset + seconds, [new TranscriptSegmentDto(offset, offset + seconds, text)]);
    }

    /// <summary>The length its headers give, or null when they are not WAV, Ogg or WebM, or tell nothing.</summary>
    public static double? Duration(byte[] audio)
    {
        var data = audio.AsSpan();
        try
        {
            if (data.StartsWith("RIFF"u8) && data.Length >= 12 && data.Slice(8, 4).SequenceEqual("WAVE"u8))
            {
                return Wav(data);
            }
            if (data.StartsWith("OggS"u8))
            {
                return Ogg(data);
            }
            if (data.StartsWith<byte>([0x1A, 0x45, 0xDF, 0xA3]))
            {
                return WebM(data);
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // A header cut short: the length is estimated from the size.
        }
        return null;
    }

    /// <summary>The "data" chunk's size over the "fmt " chunk's byte rate.</summary>
    private static double? Wav(ReadOnlySpan<byte> data)
    {
        uint byteRate = 0;
        for (var at = 12; at + 8 <= data.Length;)
        {
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(at + 4, 4));
            var chunk = data.Slice(at, 4);
            if (chunk.SequenceEqual("fmt "u8))
            {
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(at + 16, 4));
            }
            else if (chunk.SequenceEqual("data"u8) && byteRate > 0)
            {
                // A streamed WAV leaves the size unset: the bytes that follow are the samples.
                var bytes = size == 0 || size > data.Length - at - 8 ? data.Length - at - 8 : (long)size;
                return bytes / (double)byteRate;
            }
            if (size > data.Length - at - 8)
            {
                break;
            }
            at += 8 + (int)size + (int)(size & 1);
        }
        return null;
    }

    /// <summary>The last page's granule position over the stream's rate (Opus: 48 kHz after pre-skip; Vorbis: its rate).</summary>
    private static double? Ogg(ReadOnlySpan<byte> data)
    {
        var packet = data[(27 + data[26])..];
        var last = data.LastIndexOf("OggS"u8);
        var granule = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(last + 6, 8));
        if (packet.StartsWith("OpusHead"u8))
        {
            return (granule - BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(10, 2))) / 48_000d;
        }
        if (packet.StartsWith("\u0001vorbis"u8))
        {
            return granule / (double)BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(12, 4));
        }
        return null;
    }

    /// <summary>
    /// The Segment Info's Duration when written; else the last block's time (cluster timecode plus the
    /// block's own), as browsers' recorders write none. Containers are entered, other elements skipped.
    /// </summary>
    private static double? WebM(ReadOnlySpan<byte> data)
    {
        const uint Segment = 0x18538067, Info = 0x1549A966, Cluster = 0x1F43B675, BlockGroup = 0xA0;
        const uint TimecodeScale = 0x2AD7B1, DurationId = 0x4489, Timecode = 0xE7, SimpleBlock = 0xA3, Block = 0xA1;
        double scale = 1_000_000, cluster = 0, end = 0;
        double? duration = null;
        for (var at = 0; at < data.Length;)
        {
            var id = (uint)ReadVint(data, ref at, keepMarker: true);
            var size = ReadVint(data, ref at, keepMarker: false);
            if (id is Segment or Info or Cluster or BlockGroup)
            {
                continue;
            }
            var body = data.Slice(at, (int)Math.Min(size, (ulong)(data.Length - at)));
            switch (id)
            {
                case TimecodeScale:
                    scale = ReadUInt(body);
                    break;
                case DurationId:
                    duration = body.Length == 4 ? BinaryPrimitives.ReadSingleBigEndian(body) : BinaryPrimitives.ReadDoubleBigEndian(body);
                    break;
                case Timecode:
                    cluster = ReadUInt(body);
                    break;
                case SimpleBlock or Block:
                    var track = 0;
                    ReadVint(body, ref track, keepMarker: false);
                    end = Math.Max(end, cluster + BinaryPrimitives.ReadInt16BigEndian(body.Slice(track, 2)));
                    break;
            }
            at += body.Length;
        }
        var ticks = duration ?? end;
        return ticks > 0 ? ticks * scale / 1e9 : null;
    }

    /// <summary>An EBML variable-length number: the element id with its length marker, or a size without it.</summary>
    private static ulong ReadVint(ReadOnlySpan<byte> data, ref int at, bool keepMarker)
    {
        var first = data[at];
        var length = first == 0 ? 8 : System.Numerics.BitOperations.LeadingZeroCount((uint)first) - 23;
        ulong value = keepMarker ? first : (ulong)(first & (0xFF >> length));
        for (var i = 1; i < length; i++)
        {
            value = (value << 8) | data[at + i];
        }
        at += length;
        return value;
    }

    private static double ReadUInt(ReadOnlySpan<byte> body)
    {
        ulong value = 0;
        foreach (var b in body)
        {
            value = (value << 8) | b;
        }
        return value;
    }
}
