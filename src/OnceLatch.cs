/*
 * Passes each distinct non-empty tag once through ShouldLog until Clear resets it.
 */
using System.Collections.Generic;

namespace SelroTra.ReviveVoice;

internal sealed class OnceLatch
{
    /// <summary>
    /// Comparison is ordinal, so tags that differ only in case count as separate.
    /// </summary>
    private readonly HashSet<string> _tags = new(System.StringComparer.Ordinal);

    internal int Count => _tags.Count;

    internal bool ShouldLog(string tag)
    {
        return !string.IsNullOrEmpty(tag) && _tags.Add(tag);
    }

    internal void Clear() => _tags.Clear();
}
