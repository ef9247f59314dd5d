/*
 * Turns a request to relink and reconfigure a change into a reversible step. The constructor
 * snapshots the requested target lists into arrays. Apply diffs them against the change's current
 * targets to build the added and removed lists, saves the change's current center, interactor data
 * and starting matrix, and makes one model.ModifyChange call. Undo makes the same call with added
 * and removed swapped and the saved values, so it depends on state Apply recorded and must follow
 * an Apply.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;
using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Links targets to a change and unlinks others (either list may be null), and sets the
    /// change's center, interactor data and starting matrix. Only the links that actually change
    /// are recorded, so undo unlinks exactly what the apply linked, relinks what it unlinked and
    /// restores the old values.
    /// </summary>
    [Serializable]
    public class KOpModifyChange : KOperationBase
    {
        private KChange change;
        private KModel model;
        private KObject[] targetsToAdd;
        private KObject[] targetsToRemove;
        private PointF center;
        private KInteractorData idata;
        private PMatrix startingMatrix;

        /// <summary>
        /// Filled by Apply and read by Undo; null until Apply runs, unless restored by
        /// deserialization.
        /// </summary>
        private ArrayList added;
        private ArrayList removed;
        private PointF oldCenter;
        private KInteractorData oldIdata;
        private PMatrix oldStartingMatrix;

        public KOpModifyChange( KChange change, KModel model, IList targetsToAdd, IList targetsToRemove,
            PointF center, KInteractorData idata, PMatrix startingMatrix )
        {
            this.change = change;
            this.model = model;
            this.targetsToAdd = ToArray(targetsToAdd);
            this.targetsToRemove = ToArray(targetsToRemove);
            this.center = center;
            this.idata = idata;
            this.startingMatrix = startingMatrix;
        }

        /// <summary>
        /// Copies the caller's list into a new array so later edits to that list don't alter the
        /// step; a null list becomes an empty array, which lets Apply loop without null checks.
        /// </summary>
        private static KObject[] ToArray(IList list)
        {
            KObject[] ret = new KObject[list == null ? 0 : list.Count];
            if (list != null)
            {
                list.CopyTo(ret, 0);
            }
            return ret;
        }

        public override bool Apply(KAppState appState)
        {
            // Only targets the change holds now are recorded as removed, each once: with targets
            // {A,B} and a remove list [B,C,B], removed becomes [B].
            removed = new ArrayList();
            foreach (KObject target in targetsToRemove)
            {
                if (change.Targets.Contains(target) && !removed.Contains(target))
                {
                    removed.Add(target);
                }
            }
            added = new ArrayList();
            foreach (KObject target in targetsToAdd)
            {
                // A target already linked is still added when it is also being removed in this
                // step, so removing and adding B gives removed [B] and added [B]; an unlinked D in
                // the add list joins added as well.
                if ((!change.Targets.Contains(target) || removed.Contains(target)) && !added.Contains(target))
                {
                    added.Add(target);
                }
            }
            // Old values are read just before the model call, so an Apply after an Undo records
            // the state at that moment.
            oldCenter = change.Center;
            oldIdata = change.InteractorData;
            oldStartingMatrix = change.StartingMatrix;
            model.ModifyChange(change, added, removed, center, idata, startingMatrix);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            model.ModifyChange(change, removed, added, oldCenter, oldIdata, oldStartingMatrix);
            return true;
        }

        public override bool CanApply { get { return ( null != model && null != change ); } }
        public override bool CanUndo { get { return ( null != model && null != change ); } }

        #region ISerializable Members

        public KOpModifyChange(SerializationInfo info, StreamingContext context)
        {
            change = (KChange) info.GetValue("change", typeof(KChange));
            model = (KModel) info.GetValue("model", typeof(KModel));
            targetsToAdd = (KObject[]) info.GetValue("targetsToAdd", typeof(KObject[]));
            targetsToRemove = (KObject[]) info.GetValue("targetsToRemove", typeof(KObject[]));
            center = (PointF) info.GetValue("center", typeof(PointF));
            idata = (KInteractorData) info.GetValue("idata", typeof(KInteractorData));
            startingMatrix = (PMatrix) info.GetValue("startingMatrix", typeof(PMatrix));
            added = (ArrayList) info.GetValue("added", typeof(ArrayList));
            removed = (ArrayList) info.GetValue("removed", typeof(ArrayList));
            oldCenter = (PointF) info.GetValue("oldCenter", typeof(PointF));
            oldIdata = (KInteractorData) info.GetValue("oldIdata", typeof(KInteractorData));
            oldStartingMatrix = (PMatrix) info.GetValue("oldStartingMatrix", typeof(PMatrix));
        }

        /// <summary>
        /// Saves both the request and what Apply recorded, so a step read back from a stream can be
        /// undone without applying it again; each key must match the one read in the deserializing
        /// constructor.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("change", change);
            info.AddValue("model", model);
            info.AddValue("targetsToAdd", targetsToAdd);
            info.AddValue("targetsToRemove", targetsToRemove);
            info.AddValue("center", center);
            info.AddValue("idata", idata);
            info.AddValue("startingMatrix", startingMatrix);
            info.AddValue("added", added);
            info.AddValue("removed", removed);
            info.AddValue("oldCenter", oldCenter);
            info.AddValue("oldIdata", oldIdata);
            info.AddValue("oldStartingMatrix", oldStartingMatrix);
        }

        #endregion
    }
}
