/*
 * Picks a WAV track from a music folder and loads it as a Unity AudioClip, returning false so the
 * caller keeps the game's own music whenever no usable track is found. TryLoadRandom resolves the
 * folder through AudioPathPolicy and lists its top-level .wav files. It builds a catalog string
 * that lets the shared bag notice when the folder changes, then lets the bag choose among the
 * paths, using TryLoad to decode each candidate. Any exception is logged and reported as false.
 */
using System;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
namespace SelroTra.ReviveVoice;

internal sealed class EvacuationTrackLibrary {
    /// <summary>
    /// Per-instance state kept across calls: Refresh receives each catalog, and TryNext draws from
    /// the current paths.
    /// </summary>
    private readonly EvacuationTrackBag _bag = new(new Random());
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes, compared with the stream length before any decoding.
    /// </summary>
    internal const long MaxFileBytes = 16L * 1024 * 1024;

    internal bool TryLoadRandom(string configuredDirectory, out AudioClip? clip, out string? origin) {
        clip = null;
        origin = null;
        try {
            var folder = AudioPathPolicy.Resolve(
                configuredDirectory, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                Path.Combine(BepInEx.Paths.PluginPath, "ReviveVoice"));
            if (folder is null || !Directory.Exists(folder)) {
                SafeLog.Warning("[EVAC] no music directory; native music kept.");
                return false;
            }
            var paths = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);
            // The extension test ignores case, so "Track.WAV" is kept, while "track.wav.bak" is
            // dropped because its extension is ".bak".
            paths = Array.FindAll(paths, p => string.Equals(Path.GetExtension(p), ".wav", StringComparison.OrdinalIgnoreCase));
            // Sorting makes the order independent of filesystem enumeration, so an unchanged
            // folder always yields the same catalog string.
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            // Each entry is path:length:write-ticks, so adding, removing, resizing or rewriting a
            // file changes the catalog.
            var catalog = string.Join(
                "|",
                Array.ConvertAll(paths, path => {
                    var file = new FileInfo(path);
                    return path + ":" + file.Length + ":" + file.LastWriteTimeUtc.Ticks;
                }));
            if (_bag.Refresh(catalog)) {
                SafeLog.Info($"[EVAC] music directory refreshed; tracks={paths.Length}; folder={folder}.");
            }
            return _bag.TryNext(paths, TryLoad, out clip, out origin);
        } catch (Exception ex) {
            SafeLog.Warning(
                $"[EVAC] music directory unavailable; native music kept; error={ex.GetType().Name}: {ex.Message}.");
            return false;
        }
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite so it can be read while another process holds it
    /// open for writing. A clip is kept only if decoding succeeds and its peak is positive. A
    /// rejected clip is destroyed so no Unity object is left behind.
    /// </summary>
    private static bool TryLoad(string path, out AudioClip? clip) {
        clip = null;
        try {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length > MaxFileBytes) {
                throw new InvalidDataException("WAV exceeds 16 MiB limit");
            }
            if (WavClipLoader.TryLoad(
                    stream, "evac-" + Path.GetFileNameWithoutExtension(path),
                    out clip, out var error, out var peak) && peak > 0f) {
                return true;
            }
            if (clip is not null) {
                UnityEngine.Object.Destroy(clip);
            }
            clip = null;
            SafeLog.Warning(
                $"[EVAC] skip music; file={Path.GetFileName(path)}; error={error ?? "silent WAV"}.");
        } catch (Exception ex) {
            SafeLog.Warning(
                $"[EVAC] skip music; file={Path.GetFileName(path)}; error={ex.GetType().Name}: {ex.Message}.");
        }
        return false;
    }
}
