/*
 * Callback signature that receives a KPathTransform.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KPathTransformDelegate(KPathTransform obj);
}
