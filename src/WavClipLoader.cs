/*
 * Reads a whole stream into memory and validates it with WavHeader.TryParse. It then converts the
 * 16-bit samples to floats while tracking the loudest one, and builds a Unity AudioClip from them.
 * Every failure, including a thrown exception, comes back as false with a readable error instead
 * of propagating. On success it returns the clip and a peak magnitude between 0 and 1.
 */
using System;
using System.IO;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal static class WavClipLoader
{
    internal static bool TryLoad(Stream stream, string clipName, out AudioClip clip,
        out string? error, out float peak)
    {
        // The out values are set first so that every early return leaves them as null or zero.
        clip = null;
        error = null;
        peak = 0f;

        try
        {
            if (stream == null)
            {
                error = "the stream is null";
                return false;
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] wav = memory.ToArray();
            // From here the format is known to be mono PCM16 with an even-length data chunk inside
            // the array, which the index arithmetic below relies on.
            if (!WavHeader.TryParse(wav, out WavFormat format, out error))
                return false;

            int sampleCount = format.SampleCount;
            var samples = new float[sampleCount];
            float clipPeak = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                int offset = format.DataOffset + i * 2;
                // Low byte first; the cast to short keeps the sign, so bytes 0x00 and 0x80 give
                // -32768.
                short pcm = (short)(wav[offset] | (wav[offset + 1] << 8));
                // Dividing by 32768 maps -32768..32767 onto -1 to just under 1, so the peak never
                // exceeds 1.
                samples[i] = pcm / 32768f;
                float magnitude = samples[i] < 0 ? -samples[i] : samples[i];
                if (magnitude > clipPeak) clipPeak = magnitude;
            }

            // Because the file is mono, the sample count equals the number of frames Unity expects
            // per channel.
            var created = AudioClip.Create(clipName, sampleCount, format.Channels,
                format.SampleRate, stream: false);
            if (created == null)
            {
                error = "Unity failed to create the AudioClip from the WAV data";
                return false;
            }

            AudioClipLifetime.Protect(created);

            int createdSamples = 0;
            int createdChannels = 0;
            // Reading the size back is best effort; if it throws, the zeros skip both checks
            // below.
            try
            {
                createdSamples = created.samples;
                createdChannels = created.channels;
            }
            catch (Exception)
            {
            }
            // On a mismatch the new clip is destroyed before failing, so no half-built clip is
            // returned.
            if (createdChannels > 0 && createdChannels != format.Channels)
            {
                UnityEngine.Object.Destroy(created);
                error = $"Unity created {createdChannels} channel(s) for a {format.Channels}-channel file";
                return false;
            }
            if (createdSamples > 0 && createdSamples != sampleCount)
            {
                UnityEngine.Object.Destroy(created);
                error = $"Unity created {createdSamples} sample(s) for a {sampleCount}-sample file";
                return false;
            }

            // The managed samples are wrapped in an Il2Cpp array because that is the form SetData
            // takes.
            var il2CppSamples = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples);
            // Offset 0 fills the clip from its first sample; a false result destroys the clip, as
            // the checks above do.
            if (!AudioClip.SetData(created, il2CppSamples, sampleCount, 0))
            {
                UnityEngine.Object.Destroy(created);
                error = "Unity failed to fill the AudioClip from the WAV data";
                return false;
            }

            clip = created;
            peak = clipPeak;
            return true;
        }
        catch (Exception exception)
        {
            // The error text is the exception's type name and message.
            error = exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }
}
