/*
 * Callback signature that receives a Piccolo stylus drag-sequence event handler.
 */
using UMD.HCIL.PiccoloX;
using UMD.HCIL.PiccoloX.Events;

namespace ALDEREN.KSketch.Util
{
    public delegate void KDragHandlerDelegate(PStylusDragSequenceEventHandler handler);
}
