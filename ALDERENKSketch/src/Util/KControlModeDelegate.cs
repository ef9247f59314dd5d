/*
 * Callback signature that receives a control mode value.
 */
namespace ALDEREN.KSketch.Util
{
    public delegate void KControlModeDelegate(KControlMode mode);
}
