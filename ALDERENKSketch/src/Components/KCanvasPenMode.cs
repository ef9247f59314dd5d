/*
 * Enumerates canvas pen states: none, four draw colors, erase and lasso.
 */
namespace ALDEREN.KSketch.Components
{
    public enum KCanvasPenMode
    {
        None,
        DrawBlack,
        DrawRed,
        DrawGreen,
        DrawBlue,
        Erase,
        Lasso
    }
}
