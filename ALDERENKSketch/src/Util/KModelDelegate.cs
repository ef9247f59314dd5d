/*
 * Callback signature that receives a KModel.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KModelDelegate(KModel model);
}
