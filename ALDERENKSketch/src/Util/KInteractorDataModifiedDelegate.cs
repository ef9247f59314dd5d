/*
 * Callback passing interactor data with three flags: type, center and rotation modified.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KInteractorDataModifiedDelegate(KInteractorData data, bool typeModified, bool centerModified, bool rotationModified);
}
