/*
 * Callback signature that receives a canvas pen mode value.
 */
using ALDEREN.KSketch.Components;

namespace ALDEREN.KSketch.Util
{
    public delegate void KCanvasPenModeDelegate(KCanvasPenMode penMode);
}
