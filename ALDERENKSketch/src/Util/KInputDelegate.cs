/*
 * Callback signature that receives Piccolo input event arguments.
 */
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Util
{
    public delegate void KInputDelegate(PInputEventArgs args);
}
