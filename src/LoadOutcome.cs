/*
 * Four load results; NotAttempted is the enum's default value.
 */
namespace SelroTra.ReviveVoice;

internal enum LoadOutcome
{
    NotAttempted,
    Parsed,
    Busy,
    Rejected,
}
