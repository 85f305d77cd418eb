/*
 * Builds a 44-byte PCM header followed by the sample data in one pass, so the file is complete
 * when the writer is disposed.
 */
using System;
using System.IO;

namespace ReviveVoice.Tests;

/// <summary>Writes test WAV files: a tone of the given amplitude, or silence at 0.</summary>
public static class Wav
{
    public static void Write(string path, double seconds = 1.0, int rate = 8000, double amplitude = 0.5,
        short channels = 1, short bits = 16)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var frames = (int)(seconds * rate);
        var bytesPerSample = bits / 8;
        using var writer = new BinaryWriter(File.Create(path));
        // Defaults give 8000 frames of 2 bytes, so data is 16000 and the RIFF size is 36 + 16000 =
        // 16036, covering everything after that field.
        var data = frames * channels * bytesPerSample;
        writer.Write("RIFF"u8.ToArray());
        writer.Write(36 + data);
        writer.Write("WAVEfmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(rate);
        writer.Write(rate * channels * bytesPerSample);
        writer.Write((short)(channels * bytesPerSample));
        writer.Write(bits);
        writer.Write("data"u8.ToArray());
        writer.Write(data);
        for (var i = 0; i < frames * channels; i++)
        {
            // A 440 Hz sine; 16-bit samples are signed, while 8-bit ones are offset to unsigned
            // around 128.
            var value = amplitude * Math.Sin(i * 2 * Math.PI * 440 / rate);
            if (bits == 16) writer.Write((short)(value * short.MaxValue));
            else writer.Write((byte)(128 + value * 127));
        }
    }
}
