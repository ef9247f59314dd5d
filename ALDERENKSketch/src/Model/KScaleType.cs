/*
 * Enumerates scale kinds: uniform, horizontal only, or vertical only.
 */
namespace ALDEREN.KSketch.Model
{
    public enum KScaleType
    {
        Uniform, Horizontal, Vertical
    }
}
