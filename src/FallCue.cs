/*
 * Game-independent logic that decides when a fall landing earns a voice cue and when the native
 * fall grunt is replaced. FallLandingEvidence classifies the exit state. FallExitDamageScope and
 * FallDamageCallScope track nested falling-damage calls and the player slot each one covers.
 * FallCueLedger keeps per-player fall, downed and last-cue state, keyed by a nonzero ulong; a
 * player's NoteFallEntered must precede NoteFallExit for a cue to play. FallCuePolicy holds the
 * gates, duplicate window and damage decoding, while FallGruntPolicy and FallGruntClaim decide
 * suppression through a short per-slot window that Arm opens and TryConsume closes.
 */
using System;

namespace SelroTra.ReviveVoice;

/// <summary>The grounded-land rules, with no game references, so it is reasoned about in isolation.</summary>
internal static class FallLandingEvidence
{
    /// <summary>Null for an ordinary landing; otherwise the stable reason an observation is not one.</summary>
    internal static string? RejectReason(in FallExitState state)
    {
        // Checks run in a fixed order and the first failure names the reason, so an unknown state
        // reports state-unknown even when other fields would also fail.
        if (!state.Known) {
            return "state-unknown";
        }
        if (state.DamageSuppressed) {
            return "warp-landing";
        }
        if (state.Current != PlocState.Stand) {
            return "exit-not-stand";
        }
        // A landing from Jump still passes here; jump landings are separated later by the
        // jumpInstance flag.
        if (state.Last != PlocState.Fall
            && state.Last != PlocState.Jump) {
            return "exit-last-unexpected";
        }
        return null;
    }

    internal static bool IsGroundLanding(in FallExitState state) => RejectReason(state) is null;
}

/// <summary>
/// Associates only the inner CollectDamage call that FallingDamage itself makes with the player slot.
/// </summary>
internal sealed class FallExitDamageScope
{
    /// <summary>
    /// Bound on nesting: an Enter at depth 8 wipes the scope and restarts at depth 1, so unbalanced
    /// Enter calls cannot grow the depth without limit.
    /// </summary>
    internal const int MaxDepth = 8;

    private int _depth;
    private bool _slotKnown;
    private int _slot;
    private FallExitState _state;
    private bool _jump;
    private bool _evidenceKnown;

    internal int Depth => _depth;

    /// <summary>
    /// Only the outermost entry (depth 0) clears the slot and evidence, so nested calls keep what
    /// the outer call recorded.
    /// </summary>
    internal void Enter()
    {
        if (_depth >= MaxDepth) {
            _depth = 0;
            Reset();
        }
        if (_depth == 0) {
            Reset();
        }
        _depth++;
    }

    private void Reset()
    {
        _slotKnown = false;
        _slot = -1;
        _state = default;
        _jump = false;
        _evidenceKnown = false;
    }

    /// <summary>Record the exit evidence; ignored when no FallingDamage call is active.</summary>
    internal void NoteExitEvidence(FallExitState state, bool jumpInstance)
    {
        // Evidence that arrives outside any active call is dropped, not held for a later call.
        if (_depth == 0) {
            return;
        }
        _state = state;
        _jump = jumpInstance;
        _evidenceKnown = true;
    }

    /// <summary>
    /// The out values are always written, even when the result is false; they are meaningful only
    /// on true, which needs both recorded evidence and a matching slot.
    /// </summary>
    internal bool PeekExitEvidence(int playerSlot, bool playerSlotKnown,
        out FallExitState state, out bool jumpInstance)
    {
        state = _state;
        jumpInstance = _jump;
        return _evidenceKnown && Peek(playerSlot, playerSlotKnown);
    }

    /// <summary>
    /// A negative slot counts as unknown, and each call overwrites the last, so the most recent
    /// damage call decides the slot.
    /// </summary>
    internal void NoteDamageCall(int playerSlot, bool playerSlotKnown)
    {
        if (_depth == 0) {
            return;
        }
        _slotKnown = playerSlotKnown && playerSlot >= 0;
        _slot = _slotKnown ? playerSlot : -1;
    }

    /// <summary>
    /// An unknown slot on either side never matches.
    /// </summary>
    internal bool Peek(int playerSlot, bool playerSlotKnown)
        => _depth > 0
           && _slotKnown
           && playerSlotKnown
           && _slot == playerSlot;

    /// <summary>
    /// An extra Drop at depth 0 is ignored rather than going negative; returning to depth 0 clears
    /// everything recorded.
    /// </summary>
    internal void Drop()
    {
        if (_depth > 0) {
            _depth--;
        }
        if (_depth == 0) {
            Reset();
        }
    }
}

/// <summary>
/// Pure arbitration over falling cues, with no game references. A cue is accepted once per player
/// per 0.25s window; a jump landing and a downed player never earn one.
/// </summary>
internal sealed class FallCueLedger
{
    internal const double CueWindowSeconds = 0.25;
    /// <summary>
    /// 1800 seconds (30 minutes) is how long a downed mark lasts if no recovery is reported.
    /// </summary>
    internal const double DownedTimeoutSeconds = 1800.0;

    /// <summary>
    /// LastCueAt and DownedUntil start at negative infinity, so a new player is neither a duplicate
    /// hit nor downed.
    /// </summary>
    private sealed class PlayerState
    {
        internal bool InFall;
        internal bool ViaJump;
        internal bool GeometryKnown;
        internal double FallStartY;
        internal double FallStartedAt;
        internal double LastCueAt = double.NegativeInfinity;
        internal double DownedUntil = double.NegativeInfinity;
    }

    private readonly System.Collections.Generic.Dictionary<ulong, PlayerState> _players = new();

    /// <summary>
    /// Target 0 means unresolved and creates no entry; any other id gets an entry on first use, and
    /// that entry stays until Clear.
    /// </summary>
    private PlayerState? State(ulong target)
    {
        if (target == 0) {
            return null;
        }
        if (!_players.TryGetValue(target, out var state)) {
            state = new PlayerState();
            _players.Add(target, state);
        }
        return state;
    }

    internal void Clear() => _players.Clear();
    internal int Count => _players.Count;

    /// <summary>
    /// Clears any fall in progress, so a landing that follows reports no-fall-state.
    /// </summary>
    internal void NoteDowned(ulong target, double now)
    {
        var state = State(target);
        if (state is null || !double.IsFinite(now)) {
            return;
        }
        state.DownedUntil = now + DownedTimeoutSeconds;
        state.InFall = false;
        state.ViaJump = false;
    }

    /// <summary>
    /// Does not create an entry for an unknown target.
    /// </summary>
    internal void NoteRecovered(ulong target)
    {
        if (target == 0 || !_players.TryGetValue(target, out var state)) {
            return;
        }
        state.DownedUntil = double.NegativeInfinity;
        state.InFall = false;
        state.ViaJump = false;
    }

    /// <summary>
    /// Inclusive at the end: downed at 100 means still downed at 1900 and free at 1900.001.
    /// </summary>
    internal bool IsDowned(ulong target, double now)
        => target != 0 && double.IsFinite(now) && _players.TryGetValue(target, out var state)
           && now <= state.DownedUntil;

    /// <summary>
    /// A non-finite startY turns geometry off, and a non-finite clock is stored as NaN so air time
    /// later comes out NaN. Entering again overwrites the earlier fall.
    /// </summary>
    internal void NoteFallEntered(ulong target, double now, double startY, bool geometryKnown, bool viaJump)
    {
        var state = State(target);
        if (state is null) {
            return;
        }
        state.InFall = true;
        state.ViaJump = viaJump;
        state.GeometryKnown = geometryKnown && double.IsFinite(startY);
        state.FallStartY = state.GeometryKnown ? startY : 0.0;
        state.FallStartedAt = double.IsFinite(now) ? now : double.NaN;
    }

    /// <summary>
    /// Snapshots and clears the fall flags before any gate, so every exit ends the fall whatever
    /// the outcome. Gates then run in order: exit evidence, fall state, jump landing, damage,
    /// AcceptCue. For example, a fall starting at y 12.5 at 10.0s and landing at y 4.0 at 11.2s
    /// gives drop 8.5 and air 1.2.
    /// </summary>
    internal FallCueOutcome NoteFallExit(ulong target, double now, double landingY,
        bool jumpInstance, bool damageObserved, FallExitState exitState)
    {
        var state = State(target);
        if (state is null) {
            return new FallCueOutcome { Reason = "target-unresolved" };
        }
        var wasInFall = state.InFall;
        var viaJump = state.ViaJump;
        var geometryKnown = state.GeometryKnown;
        var startY = state.FallStartY;
        var startedAt = state.FallStartedAt;
        state.InFall = false;
        state.ViaJump = false;

        var landingKnown = double.IsFinite(landingY);
        var drop = geometryKnown && landingKnown ? startY - landingY : double.NaN;
        var air = double.IsFinite(now) && double.IsFinite(startedAt) ? now - startedAt : double.NaN;
        var geometry = geometryKnown && landingKnown;
        if (FallLandingEvidence.RejectReason(exitState) is { } ineligible) {
            return new FallCueOutcome { Reason = ineligible, DropMeters = drop, AirSeconds = air,
                GeometryKnown = geometry };
        }
        if (!wasInFall) {
            return new FallCueOutcome { Reason = "no-fall-state", DropMeters = drop, AirSeconds = air,
                GeometryKnown = geometry };
        }
        if (jumpInstance) {
            // Two cues for one jump landing would overlap.
            return new FallCueOutcome { Play = false, Reason = "jump-landing",
                DropMeters = drop, AirSeconds = air, GeometryKnown = geometry };
        }
        if (!damageObserved) {
            return new FallCueOutcome { Reason = "no-fall-damage", DropMeters = drop, AirSeconds = air,
                GeometryKnown = geometry };
        }
        // AcceptCue returns a fresh outcome, so drop and air are filled in afterwards, and
        // GeometryKnown is replaced by the value that also requires a finite landing height.
        var outcome = AcceptCue(target, now, "fall-exit");
        outcome.DropMeters = drop;
        outcome.AirSeconds = air;
        outcome.GeometryKnown = geometry;
        // The reason changes only for a cue that actually plays.
        if (outcome.Play && viaJump) {
            outcome.Reason = "fall-exit-after-jump";
        }
        return outcome;
    }

    /// <summary>
    /// Skips the fall-state and landing gates; only clock, downed and duplicate checks apply, and
    /// success updates LastCueAt.
    /// </summary>
    internal FallCueOutcome NoteFallDamage(ulong target, double now)
        => AcceptCue(target, now, "fall-damage");

    /// <summary>Non-consuming view of AcceptCue; <c>NoteFallDamage</c> still owns the real,
    /// consuming decision.</summary>
    internal bool WouldAcceptCue(ulong target, double now, bool jumpInstance, FallExitState exitState)
    {
        // Unlike AcceptCue this also requires an active fall, and it never writes LastCueAt,
        // though State may still create an entry for a new target.
        var state = State(target);
        if (state is null || !double.IsFinite(now) || !state.InFall) {
            return false;
        }
        if (FallLandingEvidence.RejectReason(exitState) is not null) {
            return false;
        }
        if (jumpInstance) {
            return false;
        }
        return !IsDowned(target, now) && !FallCuePolicy.IsDuplicateHit(now, state.LastCueAt);
    }

    /// <summary>
    /// Gate order is unresolved, clock, downed, duplicate; only a successful pass records
    /// LastCueAt. With the last cue at 5.00, a call at 5.20 is a duplicate and a call at 5.25
    /// plays.
    /// </summary>
    private FallCueOutcome AcceptCue(ulong target, double now, string reason)
    {
        var state = State(target);
        if (state is null) {
            return new FallCueOutcome { Reason = "target-unresolved" };
        }
        if (!double.IsFinite(now)) {
            return new FallCueOutcome { Reason = "clock-unreadable" };
        }
        if (IsDowned(target, now)) {
            return new FallCueOutcome { Reason = "downed-priority" };
        }
        if (FallCuePolicy.IsDuplicateHit(now, state.LastCueAt)) {
            return new FallCueOutcome { Reason = "duplicate-hit" };
        }
        state.LastCueAt = now;
        return new FallCueOutcome { Play = true, Reason = reason,
            GeometryKnown = state.GeometryKnown };
    }
}

/// <summary>Nested falling-damage calls, each remembering the player slot it covers.</summary>
internal sealed class FallDamageCallScope
{
    /// <summary>
    /// Saves the slot that was current before a nested Enter, so Exit can restore it.
    /// </summary>
    private struct Layer
    {
        internal int Slot;
        internal bool SlotKnown;
    }

    private readonly System.Collections.Generic.Stack<Layer> _layers = new();
    private int _slot = -1;
    private bool _slotKnown;

    internal int Depth => _layers.Count;

    /// <summary>
    /// Covers reflects the innermost call: after Enter(2) and then Enter(3), Covers(3) is true; one
    /// Exit restores slot 2, and a second Exit leaves nothing covered.
    /// </summary>
    internal void Enter(int playerSlot, bool playerSlotKnown)
    {
        _layers.Push(new Layer { Slot = _slot, SlotKnown = _slotKnown });
        _slot = playerSlotKnown ? playerSlot : -1;
        _slotKnown = playerSlotKnown;
    }

    internal void Exit()
    {
        // An Exit with no matching Enter just resets to unknown.
        if (_layers.Count == 0) {
            _slot = -1;
            _slotKnown = false;
            return;
        }
        var layer = _layers.Pop();
        _slot = layer.Slot;
        _slotKnown = layer.SlotKnown;
    }

    internal bool Covers(int playerSlot)
        => _layers.Count > 0
           && _slotKnown
           && _slot == playerSlot;
}

/// <summary>Clear on level boundaries: leaving a level or entering one.</summary>
internal static class FallCueSessionPolicy
{
    /// <summary>
    /// True on either transition, false while staying in or staying out.
    /// </summary>
    internal static bool IsLevelBoundary(bool wasInLevel, bool isInLevel) => wasInLevel != isInLevel;
}

internal static class FallCuePolicy
{
    internal const double DuplicateHitSeconds = 0.25;

    /// <summary>
    /// Config gates come first, so a disabled setting reports Gated even when the player is
    /// unresolved.
    /// </summary>
    internal static FallCueDecision Decide(bool masterEnabled, bool fallEnabled,
        bool playerResolved, bool localPlayer)
    {
        if (!masterEnabled || !fallEnabled) {
            return FallCueDecision.Gated;
        }
        if (!playerResolved) {
            return FallCueDecision.PlayerUnresolved;
        }
        return localPlayer ? FallCueDecision.Play : FallCueDecision.RemotePlayer;
    }

    /// <summary>
    /// Non-finite times, including the initial negative infinity, are never duplicates, and neither
    /// is negative elapsed time from a clock that went backwards. The window is half-open, [0,
    /// 0.25).
    /// </summary>
    internal static bool IsDuplicateHit(double now, double lastHitAt)
    {
        if (!double.IsFinite(now) || !double.IsFinite(lastHitAt)) {
            return false;
        }
        var elapsed = now - lastHitAt;
        return elapsed >= 0.0 && elapsed < DuplicateHitSeconds;
    }

    /// <summary>Decodes a half-precision damage value.</summary>
    internal static double DecodeDamage(ushort raw) => HalfToSingle(raw);

    /// <summary>
    /// Scales a 0..65535 fraction of HealthMax; a non-positive or infinite HealthMax decodes to zero.
    /// </summary>
    internal static double DecodeFractionalDamage(ushort raw, float healthMax)
    {
        if (!(healthMax > 0f) || float.IsInfinity(healthMax)) {
            return 0.0;
        }
        return raw / 65535.0 * healthMax;
    }

    /// <summary>
    /// IEEE 754 binary16: 1 sign bit, 5 exponent bits with bias 15, and 10 mantissa bits.
    /// Subnormals scale by 2^-14 (0.00006103515625). Examples: 0x3C00 has exponent 15 and gives
    /// 1.0, 0xC000 gives -2.0, and 0x7C00 gives positive infinity.
    /// </summary>
    internal static double HalfToSingle(ushort raw)
    {
        int sign = (raw >> 15) & 1;
        int exponent = (raw >> 10) & 31;
        int mantissa = raw & 1023;
        if (exponent == 0) {
            double subnormal = mantissa / 1024.0 * 0.00006103515625;
            return sign == 0 ? subnormal : -subnormal;
        }
        if (exponent == 31) {
            if (mantissa == 0) {
                return sign == 0 ? double.PositiveInfinity : double.NegativeInfinity;
            }
            return double.NaN;
        }
        double value = (1.0 + mantissa / 1024.0) * Math.Pow(2.0, exponent - 15);
        return sign == 0 ? value : -value;
    }
}

/// <summary>Decides when a native fall grunt is replaced.</summary>
internal static class FallGruntPolicy
{
    /// <summary>True only for a nonzero event id that matches one of the native fall-grunt event ids.</summary>
    internal static bool IsNativeFallGrunt(uint eventId,
        uint grunt1AEvent, uint grunt2BEvent, uint grunt3AEvent, uint grunt4BEvent,
        uint grunt5AEvent, uint grunt24BEvent, uint grunt25AEvent)
        => eventId != 0 && (
            Matches(eventId, grunt1AEvent)
            || Matches(eventId, grunt2BEvent)
            || Matches(eventId, grunt3AEvent)
            || Matches(eventId, grunt4BEvent)
            || Matches(eventId, grunt5AEvent)
            || Matches(eventId, grunt24BEvent)
            || Matches(eventId, grunt25AEvent));

    /// <summary>
    /// Every condition must hold, and the line must also fall either inside a falling-damage call
    /// or under an armed landing claim.
    /// </summary>
    internal static bool ShouldSuppress(
        bool eventMatched,
        bool clipPlayable,
        bool localPlayerLine,
        bool insideFallDamageCall,
        bool landingClaim)
        => eventMatched
           && clipPlayable
           && localPlayerLine
           && (insideFallDamageCall || landingClaim);

    private static bool Matches(uint eventId, uint candidate)
        => candidate != 0 && eventId == candidate;
}

/// <summary>
/// The bounded per-player claim armed when a grounded landing passes its eligibility gates.
/// Bounded in two ways: the window ends within 0.35 seconds, and it is consumed by the first
/// line inside it, so a landing misread generally silences one native grunt at most.
/// </summary>
internal sealed class FallGruntClaim
{
    internal const double FollowSeconds = 0.35;

    /// <summary>
    /// When 8 slots are armed, the next Arm clears all of them first, even when re-arming a slot
    /// that is already present.
    /// </summary>
    private const int MaxArmedSlots = 8;

    private readonly System.Collections.Generic.Dictionary<int, double> _armedAt = new();

    internal int Count => _armedAt.Count;

    /// <summary>
    /// Re-arming a slot moves its start to the new time.
    /// </summary>
    internal void Arm(int playerSlot, double now)
    {
        if (playerSlot < 0 || !double.IsFinite(now)) {
            return;
        }
        if (_armedAt.Count >= MaxArmedSlots) {
            _armedAt.Clear();
        }
        _armedAt[playerSlot] = now;
    }

    /// <summary>Consumes the armed window; true only for a line that follows the arming event.</summary>
    internal bool TryConsume(int playerSlot, double now)
    {
        if (playerSlot < 0 || !double.IsFinite(now)) {
            return false;
        }
        if (!_armedAt.TryGetValue(playerSlot, out var at)) {
            return false;
        }
        _armedAt.Remove(playerSlot);
        var elapsed = now - at;
        return elapsed >= 0.0 && elapsed < FollowSeconds;
    }

    /// <summary>
    /// Extends a live window to now; false when the window is absent or has already expired.
    /// </summary>
    internal bool Renew(int playerSlot, double now)
    {
        // Does not remove an expired entry. Armed at 10.0 and renewed at 10.2, the window then
        // lasts until 10.55.
        if (!double.IsFinite(now) || !_armedAt.TryGetValue(playerSlot, out var at) || now < at) {
            return false;
        }
        if (now - at >= FollowSeconds) {
            return false;
        }
        _armedAt[playerSlot] = now;
        return true;
    }

    /// <summary>
    /// Age is shown to three decimals; the slot list follows dictionary enumeration order.
    /// </summary>
    internal string Describe(int playerSlot, double now)
    {
        var slots = string.Join(",", _armedAt.Keys);
        if (!_armedAt.TryGetValue(playerSlot, out var at)) {
            return $"claim=absent; claimAge=unknown; armedSlots={slots}";
        }
        var age = now - at;
        var armed = age >= 0.0 && age < FollowSeconds;
        return $"claim={(armed ? "armed" : "expired")}; claimAge={age:0.000}s; armedSlots={slots}";
    }

    /// <summary>Drops one player's window.</summary>
    internal void Revoke(int playerSlot)
    {
        if (playerSlot < 0) {
            return;
        }
        _armedAt.Remove(playerSlot);
    }

    /// <summary>
    /// Same effect as Clear.
    /// </summary>
    internal void RevokeAll() => _armedAt.Clear();

    internal void Clear() => _armedAt.Clear();
}
