/*
 * Group event kinds: valid start and end, matched and unmatched changes (instant, start or end),
 * plus Unknown.
 */
namespace ALDEREN.KSketch.Model
{
    public enum KGroupEventType
    {
        StartValid, EndValid,
        InstantMatchedChange, StartMatchedChange, EndMatchedChange,
        InstantUnmatchedChange, StartUnmatchedChange, EndUnmatchedChange,
        Unknown
    }
}
