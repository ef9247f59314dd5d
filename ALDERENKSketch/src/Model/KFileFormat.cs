/*
 * Enumerates the two file formats, KSK and OPENKSK.
 */
namespace ALDEREN.KSketch.Model
{
    public enum KFileFormat
    {
        KSK, OPENKSK
    }
}
