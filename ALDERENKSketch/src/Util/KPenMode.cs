/*
 * Enumerates pen modes: none, four draw colors, erase and select.
 */
namespace ALDEREN.KSketch.Util
{
    public enum KPenMode
    {
        None,
        DrawBlack, DrawRed, DrawGreen, DrawBlue,
        Erase,
        Select
    }
}
