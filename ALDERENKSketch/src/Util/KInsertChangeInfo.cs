
/*
 * Small value type that carries one integer, ComputeTime, through its constructor.
 */
namespace ALDEREN.KSketch.Util
{
    public struct KInsertChangeInfo
    {
        public int ComputeTime;

        public KInsertChangeInfo(int _computeTime)
        {
            ComputeTime = _computeTime;
        }
    }
}
