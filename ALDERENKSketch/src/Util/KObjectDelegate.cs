/*
 * Callback signature that receives a single KObject.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KObjectDelegate(KObject obj);
}
