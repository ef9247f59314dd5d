/*
 * Enumerates clipboard transfer kinds: none, cut and copy.
 */
namespace ALDEREN.KSketch.CutCopyPaste
{
    public enum KTransferType
    {
        NONE, CUT, COPY
    }
}
