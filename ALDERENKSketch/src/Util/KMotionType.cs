/*
 * Motion kinds: None, Instant, TTrans, TRot, TScale, TTransRot, Other and Null.
 */
namespace ALDEREN.KSketch.Util
{
    public enum KMotionType
    {
        None,
        Instant,
        TTrans,
        TRot,
        TScale,
        TTransRot,
        Other,
        Null
    }
}
