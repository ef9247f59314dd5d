/*
 * Callback passing an object plus flags for start-time and end-time modification.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KObjectModifiedDelegate(KObject obj, bool startTimeModified, bool endTimeModified);
}
