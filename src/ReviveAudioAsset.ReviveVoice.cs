/*
 * Reads the embedded WAV resource from the given assembly and builds an in-memory Unity AudioClip
 * from it. It checks the RIFF/WAVE header, walks the chunks to find fmt and data, accepts only
 * mono 16-bit PCM within the WavHeader sample-rate bounds, and converts the samples to floats. Any
 * failure is logged and returns null, which the caller treats as having no clip.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace SelroTra.ReviveVoice;

internal static partial class ReviveAudioAsset
{
    private const string ResourceName = "ReviveVoice.Audio.revive-voice.wav";

    internal static AudioClip Load(Assembly assembly, ManualLogSource log)
    {
        try
        {
            using var stream = assembly.GetManifestResourceStream(ResourceName);
            if (stream == null) throw new InvalidDataException($"Missing resource {ResourceName}.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            // Twelve bytes cover the RIFF id, the 32-bit file size and the WAVE id.
            if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("Embedded revive voice has an invalid RIFF/WAVE header.");

            int format = 0, channels = 0, sampleRate = 0, bits = 0;
            int dataOffset = -1, dataSize = 0;
            int position = 12;
            // Each chunk starts with an 8-byte header: a 4-byte id and a little-endian 32-bit
            // length.
            while (position <= bytes.Length - 8)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, position, 4);
                int size = BitConverter.ToInt32(bytes, position + 4);
                int content = position + 8;
                // The bound is written as content > Length - size so that adding a large size to
                // content cannot overflow int.
                if (size < 0 || content > bytes.Length - size) throw new InvalidDataException("Malformed WAV chunk length.");
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("WAV fmt chunk is incomplete.");
                    // In the fmt chunk, format tag, channels, sample rate and bits per sample sit
                    // at offsets 0, 2, 4 and 14.
                    format = BitConverter.ToUInt16(bytes, content);
                    channels = BitConverter.ToUInt16(bytes, content + 2);
                    sampleRate = BitConverter.ToInt32(bytes, content + 4);
                    bits = BitConverter.ToUInt16(bytes, content + 14);
                }
                else if (id == "data") { dataOffset = content; dataSize = size; }
                // Odd-sized chunks carry one pad byte: a chunk at 12 with size 17 has content at
                // 20 and the next header at 20+17+1=38.
                long next = content + (long)size + (size & 1);
                if (next > bytes.Length) throw new InvalidDataException("WAV chunk exceeds the file length.");
                position = (int)next;
            }
            // Format tag 1 is uncompressed PCM, and an even data size holds whole 16-bit samples.
            if (format != 1 || channels != 1 || sampleRate < WavHeader.MinSampleRate || sampleRate > WavHeader.MaxSampleRate || bits != 16
                || dataOffset < 0 || dataSize <= 0 || (dataSize & 1) != 0)
                throw new InvalidDataException("Revive voice must be mono PCM16 at 8–48 kHz.");

            int count = dataSize / 2;
            var samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int offset = dataOffset + i * 2;
                // Little-endian signed pairs divided by 32768 land in [-1, 1): -32768 gives -1.0,
                // and 32767 gives about 0.99997.
                short sample = (short)(bytes[offset] | (bytes[offset + 1] << 8));
                samples[i] = sample / 32768f;
            }
            var clip = AudioClip.Create("ReviveVoice", count, channels, sampleRate, false);
            if (clip == null || !clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples), 0))
                throw new InvalidOperationException("Unity failed to create the revive voice AudioClip.");
            return clip;
        }
        catch (Exception ex)
        {
            log.LogError($"Revive voice resource load failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
