/*
 * Callback reporting a change's added and removed targets, plus center and interactor-data flags.
 */
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public delegate void KChangeModifiedDelegate(KChange change, KObject[] targetsAdded, KObject[] targetsRemoved,bool centerModified, bool interactorDataModified);
}
