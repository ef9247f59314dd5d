/*
 * Callback signature that receives a clipboard model.
 */
using ALDEREN.KSketch.CutCopyPaste;

namespace ALDEREN.KSketch.Util
{
    public delegate void KClipboardModelDelegate(KClipboardModel model);
}
