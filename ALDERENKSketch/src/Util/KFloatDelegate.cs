/*
 * Callback signature that takes one float and returns nothing.
 */
namespace ALDEREN.KSketch.Util
{
    public delegate void KFloatDelegate(float f);
}
