/*
 * Draws tracks from a file list without repeats until a round is used up, skipping files that
 * failed to decode and avoiding the track played last. Refresh with a new signature forgets
 * failures and the current round.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class EvacuationTrackBag
{
    private readonly Random _random;
    private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _remaining = new();
    private string? _signature;
    private string? _lastPlayed;

    internal EvacuationTrackBag(Random random) => _random = random;

    internal delegate bool TryDecode<T>(string path, out T value);

    internal bool Refresh(string signature)
    {
        if (string.Equals(signature, _signature, StringComparison.Ordinal)) return false;
        _signature = signature;
        _failed.Clear();
        _remaining.Clear();
        return true;
    }

    /// <summary>
    /// When the round is empty it is refilled from files minus failures, then one file is drawn. A
    /// file that fails to decode is marked failed and the loop draws again. The method returns
    /// false once the list is empty or every file has failed.
    /// </summary>
    internal bool TryNext<T>(string[] files, TryDecode<T> decode, out T? value, out string? origin)
    {
        while (true)
        {
            if (_remaining.Count is 0)
            {
                foreach (var entry in files)
                    if (!_failed.Contains(entry)) _remaining.Add(entry);
                if (_remaining.Count is 0) break;
            }
            // Example: remaining [a, b, c] with b last played at index 1 gives Next(2), and a draw
            // of 1 is shifted to 2, so c is picked and b is skipped. A single remaining file is
            // picked even if it was played last.
            var lastPlayedIndex =_remaining.Count>1?_remaining.FindIndex(p => string.Equals(p, _lastPlayed, StringComparison.OrdinalIgnoreCase)):-1;
            var pickUpper = _remaining.Count - (lastPlayedIndex >= 0 ? 1 : 0);
            var candidateIndex = _random.Next(pickUpper);
            if (lastPlayedIndex >= 0 && candidateIndex >= lastPlayedIndex) candidateIndex++;
            var file = _remaining[candidateIndex];
            _remaining.RemoveAt(candidateIndex);
            if (decode(file, out value))
            {
                _lastPlayed = origin = file;
                return true;
            }
            _failed.Add(file);
        }
        value = default;
        origin = null;
        return false;
    }
}
