/*
 * Enumerates control modes: Go, RecordPlay, NO_FRILLS and PEN.
 */
namespace ALDEREN.KSketch.Util
{
    public enum KControlMode
    {
        Go, RecordPlay, NO_FRILLS, PEN
    }
}
