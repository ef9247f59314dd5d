/*
 * Callback signature that receives a System.Drawing PointF.
 */
using System.Drawing;

namespace ALDEREN.KSketch.Util
{
    public delegate void KPointFDelegate(PointF pt);
}
