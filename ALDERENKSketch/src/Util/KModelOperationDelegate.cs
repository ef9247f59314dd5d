/*
 * Callback pairing an operation with its apply, undo, redo or discard kind.
 */
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Operations;

namespace ALDEREN.KSketch.Util
{
    public delegate void KModelOperationDelegate(KMOperationType type, KOperation op);
}
