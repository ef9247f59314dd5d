/*
 * Callback signature that receives an array of KObjects.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KObjectArrayDelegate(KObject[] objs);
}
