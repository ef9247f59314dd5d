/*
 * Makes a reversible change to an object's start and end times. Apply reads both current times off
 * the object, then passes the new pair to model.ModifyObject; Undo passes the saved pair through
 * the same call, so it needs a prior Apply to hold real values.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Retimes an object (a graphic or a change); undo restores the times it had before the
    /// apply.
    /// </summary>
    [Serializable]
    public class KOpModifyObject : KOperationBase
    {
        private KObject obj;
        private KModel model;
        private int newStartTime;
        private int newEndTime;
        private int oldStartTime;
        private int oldEndTime;

        public KOpModifyObject( KObject obj, KModel model, int newStartTime, int newEndTime )
        {
            this.obj = obj;
            this.model = model;
            this.newStartTime = newStartTime;
            this.newEndTime = newEndTime;
        }

        public override bool Apply(KAppState appState)
        {
            // Both times are saved before the model call, so an Apply that moves only one bound
            // still restores both on Undo; retiming 10–50 to 10–80 saves 10 and 50.
            oldStartTime = obj.StartTime;
            oldEndTime = obj.EndTime;
            // Start and end are sent in one call, so the model receives the new range as a pair
            // rather than one bound at a time.
            model.ModifyObject(obj, newStartTime, newEndTime);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            model.ModifyObject(obj, oldStartTime, oldEndTime);
            return true;
        }

        public override bool CanApply { get { return ( null != model && null != obj ); } }
        public override bool CanUndo { get { return ( null != model && null != obj ); } }

        #region ISerializable Members

        public KOpModifyObject(SerializationInfo info, StreamingContext context)
        {
            obj = (KObject) info.GetValue("obj", typeof(KObject));
            model = (KModel) info.GetValue("model", typeof(KModel));
            newStartTime = info.GetInt32("newStartTime");
            newEndTime = info.GetInt32("newEndTime");
            oldStartTime = info.GetInt32("oldStartTime");
            oldEndTime = info.GetInt32("oldEndTime");
        }

        /// <summary>
        /// The saved old times travel with the step, letting a loaded copy undo.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("obj", obj);
            info.AddValue("model", model);
            info.AddValue("newStartTime", newStartTime);
            info.AddValue("newEndTime", newEndTime);
            info.AddValue("oldStartTime", oldStartTime);
            info.AddValue("oldEndTime", oldEndTime);
        }

        #endregion
    }
}
