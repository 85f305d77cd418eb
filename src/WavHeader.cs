/*
 * Walks the RIFF chunks of a WAV byte array. It takes the format fields from the fmt chunk and the
 * position and size from the data chunk. It accepts only mono 16-bit PCM at 8 to 48 kHz with a
 * non-empty, even-length data chunk. Each rejection returns false with a message. On success,
 * WavFormat holds the offsets WavClipLoader reads samples from.
 */
using System;
using System.Text;

namespace SelroTra.ReviveVoice;

internal struct WavFormat
{
    internal int Format;
    internal int Channels;
    internal int SampleRate;
    internal int BitsPerSample;
    internal int DataOffset;
    internal int DataLength;

    /// <summary>
    /// Each mono 16-bit sample takes two bytes; for example, a 96000-byte data chunk holds 48000
    /// samples, one second at 48 kHz.
    /// </summary>
    internal int SampleCount => DataLength / 2;
}

internal static class WavHeader
{
    internal const int MinSampleRate = 8000;
    internal const int MaxSampleRate = 48000;

    internal static bool TryParse(byte[] wav, out WavFormat format, out string? error)
    {
        format = default;
        error = null;
        // Bytes 0-3 must read RIFF and bytes 8-11 WAVE; the RIFF size in bytes 4-7 is not checked.
        if (wav == null || wav.Length < 12 ||
            Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" ||
            Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            error = "not a RIFF/WAVE file";
            return false;
        }

        int formatTag = 0;
        int channels = 0;
        int sampleRate = 0;
        int bits = 0;
        // -1 means no data chunk has been seen yet.
        int dataOffset = -1;
        int dataLength = 0;
        int position = 12;
        // The loop runs only while a whole 8-byte chunk header, a 4-byte id and a 4-byte length,
        // still fits.
        while (position <= wav.Length - 8)
        {
            string id = Encoding.ASCII.GetString(wav, position, 4);
            int length = BitConverter.ToInt32(wav, position + 4);
            int start = position + 8;
            // Written as start > Length - length rather than start + length > Length, so a huge
            // length cannot overflow int.
            if (length < 0 || start > wav.Length - length)
            {
                error = "malformed WAV chunk length";
                return false;
            }

            if (id == "fmt ")
            {
                if (length < 16)
                {
                    error = "the WAV fmt chunk is incomplete";
                    return false;
                }
                // fmt layout: format tag at 0, channels at 2, rate at 4 and bits at 14. A later
                // fmt chunk overwrites these values.
                formatTag = BitConverter.ToUInt16(wav, start);
                channels = BitConverter.ToUInt16(wav, start + 2);
                sampleRate = BitConverter.ToInt32(wav, start + 4);
                bits = BitConverter.ToUInt16(wav, start + 14);
            }
            else if (id == "data")
            {
                // If there are several data chunks, the last one wins.
                dataOffset = start;
                dataLength = length;
            }

            // Chunks are padded to an even size, so an odd length skips one pad byte; for example,
            // start 20 and length 5 give next 26. The long keeps this sum from overflowing.
            long next = start + (long)length + (length & 1);
            if (next > wav.Length)
            {
                error = "a WAV chunk exceeds the file length";
                return false;
            }
            position = (int)next;
        }

        // Format tag 1 is uncompressed PCM.
        if (formatTag != 1 || channels != 1 || sampleRate < MinSampleRate ||
            sampleRate > MaxSampleRate || bits != 16)
        {
            error = $"the WAV must be mono PCM16 at 8-48 kHz (format={formatTag}, " +
                    $"channels={channels}, rate={sampleRate}, bits={bits})";
            return false;
        }
        // An odd length would leave half a sample at the end.
        if (dataOffset < 0 || dataLength <= 0 || (dataLength & 1) != 0)
        {
            error = "the WAV data chunk is missing, empty or has an odd length";
            return false;
        }

        format = new WavFormat
        {
            Format = formatTag,
            Channels = channels,
            SampleRate = sampleRate,
            BitsPerSample = bits,
            DataOffset = dataOffset,
            DataLength = dataLength,
        };
        return true;
    }
}
