/*
 * Callback signature that takes one bool and returns nothing.
 */
namespace ALDEREN.KSketch.Util
{
    public delegate void KBoolDelegate(bool b);
}
