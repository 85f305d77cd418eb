/*
 * Decides whether a sound event id equals any of six configured downed-dialogue event ids, and
 * never treats event 0 as one of them.
 */
namespace SelroTra.ReviveVoice;

internal static class DownedDialoguePolicy
{
    internal static bool IsNativeDownedEvent(
        uint eventId,
        uint downedNeedHelpWwiseEvent,
        uint manDownGenericWwiseEvent,
        uint charFWwiseEvent,
        uint charGWwiseEvent,
        uint charOWwiseEvent,
        uint charTWwiseEvent)
    {
        return eventId is not 0 &&
               (Matches(eventId, downedNeedHelpWwiseEvent) ||
                Matches(eventId, manDownGenericWwiseEvent) ||
                Matches(eventId, charFWwiseEvent) ||
                Matches(eventId, charGWwiseEvent) ||
                Matches(eventId, charOWwiseEvent) ||
                Matches(eventId, charTWwiseEvent));
    }

    /// <summary>
    /// A zero candidate never matches, so an unset slot cannot make any event count as native.
    /// </summary>
    private static bool Matches(uint eventId, uint candidate) =>
        candidate is not 0 && eventId == candidate;
}
