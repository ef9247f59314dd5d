/*
 * Enumerates model operation kinds: apply, undo, redo and discard.
 */
namespace ALDEREN.KSketch.Model
{
    public enum KMOperationType
    {
        Apply, Undo, Redo, Discard
    }
}
