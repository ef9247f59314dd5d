/*
 * Callback signature that takes one int and returns nothing.
 */
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Util
{
    public delegate void KIntDelegate(int i);
}
