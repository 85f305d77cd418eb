/*
 * Keeps the friendly-fire clip set, starting from embedded WAV resources and switching to
 * top-level .wav files from a resolved folder when at least one of them loads. Create loads the
 * embedded clips and then runs RefreshDirectory once to choose the folder set or the embedded set.
 * Poll is then called repeatedly with a time value. Each call releases retired clips, rescans the
 * folder when its path or file signature changes (unless hot reload is switched off), and rebuilds
 * lost clips from their recorded sources with backoff. Replaced clips that are still playing are
 * queued and destroyed later, and repeated warnings are suppressed by key.
 */
namespace SelroTra.ReviveVoice
{
    internal sealed class FriendlyFireLibrary
    {
        /// <summary>
        /// Only manifest resources starting with this prefix are loaded; the rest of the name,
        /// extension included, is appended to ClipNamePrefix to form the clip name.
        /// </summary>
        internal const string ResourcePrefix = "ReviveVoice.Audio.FriendlyFire.";
        internal const string ClipNamePrefix = "ReviveVoice.FriendlyFire.";
        private readonly BepInEx.Logging.ManualLogSource _log;
        private readonly System.Reflection.Assembly _assembly;
        private readonly string _pluginDirectory;
        private readonly string _fallbackDirectory;
        private readonly System.Func<string> _configuredDirectory;
        /// <summary>
        /// Ordered by an ordinal sort of resource names. This same array becomes _current when no
        /// folder set applies, and RecoverLost replaces its entries in place.
        /// </summary>
        private readonly UnityEngine.AudioClip[] _embedded;
        /// <summary>
        /// Parallel to _embedded: index i holds the resource name that _embedded[i] was loaded
        /// from.
        /// </summary>
        private readonly string[] _embeddedResources;
        /// <summary>
        /// The active set, kept parallel to _sources. RecoverLost relies on index i of both arrays
        /// describing the same clip, so they are always swapped together.
        /// </summary>
        private UnityEngine.AudioClip[] _current;
        private string[] _sources;
        private string _directory;
        /// <summary>
        /// Folder listing signature from the last successful listing. Poll compares a fresh listing
        /// against it to decide whether to reload.
        /// </summary>
        private string _signature;
        /// <summary>
        /// Key of the last folder warning; Report drops a warning whose key equals this one.
        /// </summary>
        private string _lastReport;
        /// <summary>
        /// Count of consecutive recovery passes that left a clip unrebuilt; it drives the retry
        /// delay.
        /// </summary>
        private int _recoveryFailures;
        private string _lastRecoveryReport;
        private string _lastOrphanReport;
        /// <summary>
        /// Earliest time Poll may try recovery again; negative infinity means no wait.
        /// </summary>
        private double _nextRecoveryAt = double.NegativeInfinity;
        /// <summary>
        /// Replaced clips that were still playing when swapped out, waiting for ReleaseOrphans to
        /// destroy them.
        /// </summary>
        private readonly System.Collections.Generic.List<RetiredClip> _orphans =
            new System.Collections.Generic.List<RetiredClip>();

        private FriendlyFireLibrary(
            BepInEx.Logging.ManualLogSource log,
            System.Reflection.Assembly assembly,
            string pluginDirectory,
            string fallbackDirectory,
            System.Func<string> configuredDirectory,
            UnityEngine.AudioClip[] embedded,
            string[] embeddedResources)
        {
            _log = log;
            _assembly = assembly;
            _pluginDirectory = pluginDirectory;
            _fallbackDirectory = fallbackDirectory;
            _configuredDirectory = configuredDirectory;
            // Null arrays become empty, so the Length loops, IsEmbedded and the logging need no
            // null checks.
            _embedded = embedded ?? System.Array.Empty<UnityEngine.AudioClip>();
            _embeddedResources = embeddedResources ?? System.Array.Empty<string>();
            // The library starts on the embedded set; Create's first RefreshDirectory may then
            // switch it to folder clips.
            _current = _embedded;
            _sources = _embeddedResources;
        }

        /// <summary>
        /// Lost clips are still counted here; HasPlayable and LostCount tell them apart.
        /// </summary>
        internal int Count => _current == null ? 0 : _current.Length;

        internal bool UsingFiles { get; private set; }

        internal string Directory => _directory;

        /// <summary>
        /// Returns the clip at index, or the next clip that is not lost, wrapping around the end.
        /// An out-of-range index starts the search at 0. With three clips where clip 1 is lost,
        /// At(1) returns clip 2 and At(5) returns clip 0. The result is null when the set is empty
        /// or every clip is lost.
        /// </summary>
        internal UnityEngine.AudioClip At(int index)
        {
            if (_current == null || _current.Length == 0)
            {
                return null;
            }

            var start = index >= 0 && index < _current.Length ? index : 0;
            for (int offset = 0; offset < _current.Length; offset++)
            {
                var candidate = _current[(start + offset) % _current.Length];
                if (!AudioClipLifetime.IsLost(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        internal bool HasPlayable
        {
            get
            {
                if (_current == null)
                {
                    return false;
                }

                for (int i = 0; i < _current.Length; i++)
                {
                    if (!AudioClipLifetime.IsLost(_current[i]))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Produces text such as "3(folder),lost=1"; the lost part is omitted when nothing is lost.
        /// </summary>
        internal string Describe()
        {
            return Count + (UsingFiles ? "(folder)" : "(embedded)") +
                (LostCount() > 0 ? ",lost=" + LostCount() : string.Empty);
        }

        internal static FriendlyFireLibrary Create(
            BepInEx.Logging.ManualLogSource log,
            System.Reflection.Assembly assembly,
            System.Func<string> configuredDirectory)
        {
            // The embedded set is loaded first, so a fallback exists before the folder is scanned.
            var embedded = LoadEmbedded(log, assembly, out var sources);
            string pluginDirectory = null;
            // A failure leaves pluginDirectory null, and AudioPathPolicy.Resolve then receives
            // null for it.
            try
            {
                pluginDirectory = System.IO.Path.GetDirectoryName(assembly?.Location);
            }
            catch (System.Exception)
            {
            }

            string fallbackDirectory = null;
            try
            {
                if (!string.IsNullOrEmpty(BepInEx.Paths.PluginPath))
                {
                    // The fallback folder is a "ReviveVoice" subfolder of the BepInEx plugin path.
                    fallbackDirectory = System.IO.Path.Combine(BepInEx.Paths.PluginPath, "ReviveVoice");
                }
            }
            catch (System.Exception)
            {
            }

            var library = new FriendlyFireLibrary(
                log, assembly, pluginDirectory, fallbackDirectory, configuredDirectory, embedded, sources);
            // Passing initial as true makes the embedded choice get logged even though no folder
            // set was active before.
            library.RefreshDirectory(true, double.NegativeInfinity);
            return library;
        }

        /// <summary>
        /// Failing resources are skipped before anything is added, so the returned clips and the
        /// resource names stay index-aligned.
        /// </summary>
        private static UnityEngine.AudioClip[] LoadEmbedded(
            BepInEx.Logging.ManualLogSource log, System.Reflection.Assembly assembly, out string[] resources)
        {
            var clips = new System.Collections.Generic.List<UnityEngine.AudioClip>();
            var names = new System.Collections.Generic.List<string>();
            resources = System.Array.Empty<string>();
            if (assembly == null)
            {
                return clips.ToArray();
            }

            string[] all;
            try
            {
                all = assembly.GetManifestResourceNames();
            }
            catch (System.Exception e)
            {
                log?.LogError($"Friendly-fire resource list failed: {e.GetType().Name}: {e.Message}");
                return clips.ToArray();
            }

            // The ordinal sort fixes clip order across runs, and recovery writes rebuilt clips
            // back by that index.
            System.Array.Sort(all, System.StringComparer.Ordinal);
            for (int i = 0; i < all.Length; i++)
            {
                var resource = all[i];
                if (resource == null || !resource.StartsWith(ResourcePrefix, System.StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    if (!TryLoadResource(assembly, resource, out var clip, out var error))
                    {
                        log?.LogWarning(
                            $"Embedded friendly-fire clip unusable; resource={resource}; reason={error}; action=skip-clip.");
                        continue;
                    }

                    clips.Add(clip);
                    names.Add(resource);
                }
                catch (System.Exception e)
                {
                    log?.LogWarning(
                        $"Embedded friendly-fire clip failed; resource={resource}; error={e.GetType().Name}: {e.Message}; action=skip-clip.");
                }
            }

            resources = names.ToArray();
            return clips.ToArray();
        }

        /// <summary>
        /// Returns false with a null error when the assembly or name is missing; RecoverLost then
        /// records the failure as "unknown".
        /// </summary>
        private static bool TryLoadResource(
            System.Reflection.Assembly assembly, string resourceName, out UnityEngine.AudioClip clip, out string error)
        {
            clip = null;
            error = null;
            if (assembly == null || string.IsNullOrEmpty(resourceName))
            {
                return false;
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    error = "the embedded resource is missing";
                    return false;
                }

                return WavClipLoader.TryLoad(
                    stream, ClipNamePrefix + resourceName.Substring(ResourcePrefix.Length), out clip, out error, out _);
            }
        }

        /// <summary>
        /// The stream is disposed once WavClipLoader returns, whether or not the load succeeded.
        /// </summary>
        private static bool TryLoadFile(string path, string clipName, out UnityEngine.AudioClip clip, out string error)
        {
            clip = null;
            error = null;
            // FileShare.ReadWrite lets another process replace the file while it is being read.
            using (var stream = new System.IO.FileStream(
                       path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                return WavClipLoader.TryLoad(stream, clipName, out clip, out error, out _);
            }
        }

        /// <summary>
        /// Resolves the folder, lists its .wav files and loads them. If resolving or listing
        /// throws, the method reports the failure and returns, so the current set stays in use.
        /// Falls back to the embedded set when the path is unset, the folder has no files, or no
        /// file loads.
        /// </summary>
        private void RefreshDirectory(bool initial, double now)
        {
            string resolved = null;
            try
            {
                resolved = AudioPathPolicy.Resolve(
                    _configuredDirectory == null ? null : _configuredDirectory(),
                    _pluginDirectory,
                    _fallbackDirectory);
            }
            catch (System.Exception e)
            {
                Report("resolve-failed|" + e.GetType().Name,
                    "the friendly-fire folder path could not be resolved: " +
                    e.GetType().Name + ": " + e.Message);
                return;
            }

            // _directory is stored before listing, so the next Poll compares against this path
            // even if listing fails.
            _directory = resolved;
            if (string.IsNullOrEmpty(resolved))
            {
                // An empty signature equals the signature of an empty listing, so Poll does not
                // keep refreshing while no path is set.
                _signature = string.Empty;
                UseEmbedded("path-unset", initial, now);
                return;
            }

            string[] files;
            try
            {
                files = System.IO.Directory.Exists(resolved)
                    ? System.IO.Directory.GetFiles(resolved, "*.wav", System.IO.SearchOption.TopDirectoryOnly)
                    : System.Array.Empty<string>();
            }
            catch (System.Exception e)
            {
                Report("list-failed|" + e.GetType().Name,
                    "the friendly-fire folder could not be listed: " +
                    e.GetType().Name + ": " + e.Message);
                return;
            }

            // GetFiles gives no fixed order, and a case-insensitive sort keeps both the signature
            // and the clip indices stable between scans.
            System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
            // The signature is taken before loading, so a file that fails to load is not retried
            // until the folder contents change.
            _signature = Signature(files);
            if (files.Length == 0)
            {
                UseEmbedded("not-found", initial, now);
                return;
            }

            var clips = new System.Collections.Generic.List<UnityEngine.AudioClip>();
            var sources = new System.Collections.Generic.List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                var path = files[i];
                try
                {
                    if (!TryLoadFile(path,
                            ClipNamePrefix + System.IO.Path.GetFileNameWithoutExtension(path),
                            out var clip, out var error))
                    {
                        // The key includes path and error, so the same failure met again back to
                        // back is not logged twice.
                        Report("invalid|" + path + "|" + error,
                            $"friendly-fire file unusable; path={path}; reason={error}; action=skip-file.");
                        continue;
                    }

                    clips.Add(clip);
                    sources.Add(path);
                }
                catch (System.Exception e)
                {
                    Report("unreadable|" + path + "|" + e.GetType().Name,
                        $"friendly-fire file unreadable; path={path}; error={e.GetType().Name}: {e.Message}; action=skip-file.");
                }
            }

            // Every file failed to load, so the embedded set is used instead of an empty folder
            // set.
            if (clips.Count == 0)
            {
                UseEmbedded("no-playable-file", initial, now);
                return;
            }

            // The old set is released before the swap; any of its clips still playing are queued
            // instead of destroyed.
            ReleaseReplaced(_current, now);
            _current = clips.ToArray();
            _sources = sources.ToArray();
            UsingFiles = true;
            // Clearing the report keys lets a later failure log again even if it matches an
            // earlier one.
            _lastReport = null;
            _lastRecoveryReport = null;
            ResetRecovery();
            _log?.LogInfo(
                $"[AUDIO] {(initial ? "loaded" : "reloaded")}; cue=friendly-fire; folder={resolved}; clips={_current.Length}; action=use-folder-set.");
        }

        /// <summary>
        /// Logs only when leaving a folder set or during the first refresh, so repeated fallbacks
        /// in embedded mode stay quiet.
        /// </summary>
        private void UseEmbedded(string reason, bool initial, double now)
        {
            if (UsingFiles || initial)
            {
                _log?.LogInfo(
                    $"[AUDIO] cue=friendly-fire; folder={(_directory == null ? "<unset>" : _directory)}; clips={_embedded.Length}; action=use-embedded-set; reason={reason}.");
            }

            // ReleaseReplaced returns at once when _current is already the embedded array.
            ReleaseReplaced(_current, now);
            _current = _embedded;
            _sources = _embeddedResources;
            UsingFiles = false;
            _lastRecoveryReport = null;
            ResetRecovery();
        }

        /// <summary>
        /// Destroys the clips of a replaced set, except embedded clips, which stay shared with the
        /// fallback set. A clip still playing is queued with a grace deadline. If the policy
        /// refuses it, the clip is left alive and a warning is logged once.
        /// </summary>
        private void ReleaseReplaced(UnityEngine.AudioClip[] previous, double now)
        {
            if (previous == null || previous == _embedded)
            {
                return;
            }

            for (int i = 0; i < previous.Length; i++)
            {
                var clip = previous[i];
                if (clip == null || IsEmbedded(clip))
                {
                    continue;
                }

                if (AudioRuntime.IsClipPlaying(clip))
                {
                    if (!AudioRecoveryPolicy.CanOrphan(AudioClipLifetime.IsLost(clip), _orphans.Count))
                    {
                        ReportOrphansFull();
                    }
                    else
                    {
                        _orphans.Add(new RetiredClip
                        {
                            Clip = clip,
                            NotBefore = double.IsFinite(now) ? now + AudioRecoveryPolicy.RetiredGraceSeconds : double.PositiveInfinity
                        });
                    }

                    continue;
                }

                try
                {
                    // A failed Destroy is ignored so the remaining clips are still released.
                    UnityEngine.Object.Destroy(clip);
                }
                catch (System.Exception)
                {
                }
            }
        }

        // The queue is bounded; when it is full the clip is kept alive rather than destroyed.
        private void ReportOrphansFull()
        {
            if (string.Equals(_lastOrphanReport, "orphans-full", System.StringComparison.Ordinal))
            {
                return;
            }

            _lastOrphanReport = "orphans-full";
            _log?.LogWarning(
                $"[AUDIO] friendly-fire orphan queue is full ({AudioRecoveryPolicy.MaxOrphanClips}); the replaced clip is kept alive rather than destroyed while a line may still play it.");
        }

        /// <summary>
        /// Walks the queue backwards so RemoveAt does not shift entries that have not been visited
        /// yet.
        /// </summary>
        private void ReleaseOrphans(double now)
        {
            if (_orphans.Count == 0)
            {
                return;
            }

            for (int i = _orphans.Count - 1; i >= 0; i--)
            {
                var orphan = _orphans[i];
                var clip = orphan.Clip;
                // Unity's overloaded == also treats destroyed objects as null, so clips that are
                // already gone are dropped from the queue.
                if (clip == null)
                {
                    _orphans.RemoveAt(i);
                    continue;
                }

                bool playing;
                try
                {
                    playing = AudioRuntime.IsClipPlaying(clip);
                }
                catch (System.Exception)
                {
                    // If the playing check throws, the clip is treated as playing so it is not
                    // destroyed while a line may be using it.
                    playing = true;
                }

                if (AudioRecoveryPolicy.ShouldReleaseRetired(
                        playing, now, orphan.NotBefore, double.NegativeInfinity))
                {
                    _orphans.RemoveAt(i);
                    // A lost clip is only removed from the queue; Destroy is called just for clips
                    // that still exist.
                    if (!AudioClipLifetime.IsLost(clip))
                    {
                        try
                        {
                            UnityEngine.Object.Destroy(clip);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
        }

        private bool IsEmbedded(UnityEngine.AudioClip clip)
        {
            for (int i = 0; i < _embedded.Length; i++)
            {
                if (_embedded[i] == clip)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases due orphans first. With hot reload off it only rebuilds lost clips. Otherwise a
        /// changed path or signature triggers a refresh and ends the call; when neither has
        /// changed, lost clips are rebuilt if the policy allows.
        /// </summary>
        internal void Poll(double now)
        {
            ReleaseOrphans(now);

            bool recoveryAllowed = RecoveryGateOpen();
            // With hot reload switched off the folder is not watched, but a lost clip
            // is still rebuilt from its source.
            if (Plugin.HotReload != null && !Plugin.HotReload.Value)
            {
                if (AudioRecoveryPolicy.ShouldAttempt(
                        HasLostClip(), recoveryAllowed, now, _nextRecoveryAt))
                {
                    RecoverLost(now);
                }
                else if (!recoveryAllowed)
                {
                    // Closing the gate clears the backoff, so recovery can run at once when the
                    // gate opens again.
                    _nextRecoveryAt = double.NegativeInfinity;
                }

                return;
            }

            string resolved;
            try
            {
                resolved = AudioPathPolicy.Resolve(
                    _configuredDirectory == null ? null : _configuredDirectory(),
                    _pluginDirectory,
                    _fallbackDirectory);
            }
            catch (System.Exception)
            {
                // A resolve failure skips this poll without logging.
                return;
            }

            // SignatureChanged lists the folder and reads file metadata on every poll that reaches
            // this check.
            if (!string.Equals(resolved, _directory, System.StringComparison.Ordinal) ||
                SignatureChanged(resolved))
            {
                RefreshDirectory(false, now);
                return;
            }

            if (AudioRecoveryPolicy.ShouldAttempt(
                    HasLostClip(), recoveryAllowed, now, _nextRecoveryAt))
            {
                RecoverLost(now);
            }
            else if (!recoveryAllowed)
            {
                _nextRecoveryAt = double.NegativeInfinity;
            }
        }

        private bool HasLostClip()
        {
            return LostCount() > 0;
        }

        private int LostCount()
        {
            if (_current == null)
            {
                return 0;
            }

            int lost = 0;
            for (int i = 0; i < _current.Length; i++)
            {
                if (AudioClipLifetime.IsLost(_current[i]))
                {
                    lost++;
                }
            }

            return lost;
        }

        /// <summary>
        /// For each lost index, reloads from _sources[i]. An existing file path is loaded as a
        /// file, and a name with ResourcePrefix is loaded from the assembly. Anything else,
        /// including a file that no longer exists, fails with "origin missing". Failures are
        /// counted and only the first reason is kept.
        /// </summary>
        private void RecoverLost(double now)
        {
            if (_current == null || _current.Length == 0)
            {
                return;
            }

            int recovered = 0;
            int failed = 0;
            string firstFailure = null;
            for (int i = 0; i < _current.Length; i++)
            {
                if (!AudioClipLifetime.IsLost(_current[i]))
                {
                    continue;
                }

                var origin = _sources != null && i < _sources.Length ? _sources[i] : null;
                UnityEngine.AudioClip clip = null;
                string error = null;
                string source = null;
                try
                {
                    if (!string.IsNullOrEmpty(origin) && System.IO.File.Exists(origin))
                    {
                        if (TryLoadFile(origin,
                                ClipNamePrefix + System.IO.Path.GetFileNameWithoutExtension(origin),
                                out clip, out error))
                        {
                            source = "file";
                        }
                    }
                    else if (!string.IsNullOrEmpty(origin) &&
                             origin.StartsWith(ResourcePrefix, System.StringComparison.Ordinal))
                    {
                        if (TryLoadResource(_assembly, origin, out clip, out error))
                        {
                            source = "embedded";
                        }
                    }
                    else
                    {
                        error = "the clip origin is missing";
                    }
                }
                catch (System.Exception e)
                {
                    error = e.GetType().Name + ": " + e.Message;
                }

                if (clip == null)
                {
                    failed++;
                    if (firstFailure == null)
                    {
                        firstFailure = error ?? "unknown";
                    }

                    continue;
                }

                // The rebuilt clip takes the lost clip's slot, so indices and _sources stay
                // aligned.
                _current[i] = clip;
                if (!string.Equals(source, "file", System.StringComparison.Ordinal) &&
                    i < _embedded.Length)
                {
                    // A clip rebuilt from a resource is also written into _embedded, so the
                    // fallback set keeps the live clip. In embedded mode _current and _embedded
                    // are the same array.
                    _embedded[i] = clip;
                }

                recovered++;
            }

            if (recovered > 0)
            {
                _log?.LogInfo(
                    $"[AUDIO] rebuilt; cue=friendly-fire; source={(UsingFiles ? "folder" : "embedded")}; clips={recovered}/{_current.Length}; action=reload-lost-clips; reason=clip-lost.");
            }

            if (failed == 0)
            {
                // A pass with no failures clears the backoff and the last recovery report.
                ResetRecovery();
                return;
            }

            // Each pass with failures raises the count, and NextAttempt uses it to push the next
            // try further out.
            _recoveryFailures++;
            _nextRecoveryAt = AudioRecoveryPolicy.NextAttempt(now, _recoveryFailures);
            string report = "clip-lost|" + failed + "|" + firstFailure;
            // The warning is skipped when the failed count and first reason match the last report,
            // but the backoff still advances.
            if (string.Equals(_lastRecoveryReport, report, System.StringComparison.Ordinal))
            {
                return;
            }

            _lastRecoveryReport = report;
            _log?.LogWarning(
                $"[AUDIO] rebuild failed; cue=friendly-fire; reason=clip-lost; failed={failed}/{_current.Length}; detail={firstFailure}; retry-in={AudioRecoveryPolicy.Delay(_recoveryFailures).ToString("0.0")}s; attempts={_recoveryFailures}.");
        }

        private void ResetRecovery()
        {
            _recoveryFailures = 0;
            _nextRecoveryAt = double.NegativeInfinity;
            _lastRecoveryReport = null;
        }

        /// <summary>
        /// A null config entry counts as enabled for both the mod switch and the friendly-fire
        /// switch.
        /// </summary>
        private static bool RecoveryGateOpen()
        {
            bool mod = Plugin.Enabled == null || Plugin.Enabled.Value;
            bool friendlyFire = Plugin.FriendlyFireEnabled == null || Plugin.FriendlyFireEnabled.Value;
            return AudioGatePolicy.CanPlay(mod, friendlyFire);
        }

        /// <summary>
        /// A listing error returns false, so a transient error does not trigger a refresh.
        /// </summary>
        private bool SignatureChanged(string resolved)
        {
            string[] files;
            try
            {
                files = !string.IsNullOrEmpty(resolved) && System.IO.Directory.Exists(resolved)
                    ? System.IO.Directory.GetFiles(resolved, "*.wav", System.IO.SearchOption.TopDirectoryOnly)
                    : System.Array.Empty<string>();
            }
            catch (System.Exception)
            {
                return false;
            }

            System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
            return !string.Equals(Signature(files), _signature, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Each file adds "path|length|ticks;". When its metadata cannot be read, "|?|?" takes the
        /// place of length and ticks, so a replaced or resized file changes the result.
        /// </summary>
        private static string Signature(string[] files)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < files.Length; i++)
            {
                sb.Append(files[i]);
                try
                {
                    var info = new System.IO.FileInfo(files[i]);
                    sb.Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks);
                }
                catch (System.Exception)
                {
                    sb.Append("|?|?");
                }

                sb.Append(';');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only the last key is remembered, so two failures that alternate are both logged each
        /// time.
        /// </summary>
        private void Report(string key, string message)
        {
            if (string.Equals(_lastReport, key, System.StringComparison.Ordinal))
            {
                return;
            }

            _lastReport = key;
            _log?.LogWarning($"[AUDIO] {message}");
        }

        /// <summary>
        /// NotBefore is the earliest time at which ReleaseOrphans may destroy Clip.
        /// </summary>
        private sealed class RetiredClip
        {
            internal UnityEngine.AudioClip Clip;
            internal double NotBefore;
        }
    }
}
