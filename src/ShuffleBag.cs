using System;

namespace SelroTra.ReviveVoice;

// Draws 0..count-1 with no repeat until every index has been drawn once, so
// a pool never plays the same clip back to back and every clip survives a
// full pass. A Fisher-Yates deal across the cards, run as a queue that
// refills when it runs dry. The seed is injectable so the property can be
// tested deterministically without UnityEngine.
internal sealed class ShuffleBag
{
    private readonly Random _random;

    private int _next;

    /// <summary>
    /// Seeded from TickCount, so two bags created within the same tick draw the same sequence.
    /// </summary>
    internal ShuffleBag()
        : this(Environment.TickCount)
    {
    }

    private int[] _order = Array.Empty<int>();

    // Index of the last card handed out. A refill that opens where the last
    // pass closed would lay one clip twice running on the pass boundary,
    // breaking the no-repeat promise, so that draw is swapped with a later
    // card of the same pass.
    private int _last = -1;

    internal ShuffleBag(int seed)
    {
        _random = new Random(seed);
    }

    internal int Count
    {
        get { return _order.Length; }
    }

    internal bool IsExhausted
    {
        get { return _next >= _order.Length; }
    }

    // The next index, or -1 when count is not positive, so a caller with no
    // cards can never treat a miss as a pick. For count 1 the only possible
    // index is 0, and no order needs to be built or shuffled.
    internal int Next(int count)
    {
        if (count <= 0)
        {
            return -1;
        }

        if (count == 1)
        {
            return 0;
        }

        // A change of count discards the cards left and starts a new pass; _last is kept, so the
        // boundary swap still applies.
        if (_order.Length != count || IsExhausted)
        {
            Refill(count);
        }

        int value = _order[_next++];
        _last = value;
        return value;
    }

    internal void Reset()
    {
        _order = Array.Empty<int>();
        _next = 0;
        _last = -1;
    }

    private void Refill(int count)
    {
        _order = new int[count];
        for (int i = 0; i < count; i++)
        {
            _order[i] = i;
        }

        // Fisher-Yates: every ordering is equally likely, so across passes
        // each index still lands in each position about equally often.
        for (int i = count - 1; i > 0; i--)
        {
            // Next(i + 1) returns 0..i inclusive, so position i can keep its own card.
            int j = _random.Next(i + 1);
            int swap = _order[i];
            _order[i] = _order[j];
            _order[j] = swap;
        }

        if (count > 1 && _order[0] == _last)
        {
            // j is in 1..count-1, never 0. For example, with count 4 and last 2 opening the pass,
            // 2 moves to position 1, 2 or 3.
            int j = 1 + _random.Next(count - 1);
            _order[0] = _order[j];
            _order[j] = _last;
        }

        _next = 0;
    }
}
