/*
 * Callback signature that receives a KSelection.
 */
namespace ALDEREN.KSketch.Util
{
    public delegate void KSelectionDelegate(KSelection sel);
}
