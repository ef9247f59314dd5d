namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Whether the selection holds strokes or motions.
    /// </summary>
    public enum KSelectionType
    {
        STROKES,
        MOTIONS,
        GROUP = STROKES // the widget handlers' name for a stroke selection
    }
}
