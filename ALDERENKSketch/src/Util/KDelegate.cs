/*
 * Callback signature with no parameters and no return value.
 */
namespace ALDEREN.KSketch.Util
{
    public delegate void KDelegate();
}
