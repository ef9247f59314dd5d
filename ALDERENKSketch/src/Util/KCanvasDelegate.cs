/*
 * Callback signature that takes a KCanvas and returns nothing.
 */
using ALDEREN.KSketch.Components;

namespace ALDEREN.KSketch.Util
{
    public delegate void KCanvasDelegate(KCanvas canvas);
}
