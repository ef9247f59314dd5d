/*
 * Records the model's end time at apply time so Undo can put it back; Undo assumes Apply ran
 * first, because oldEndTime holds zero until then unless restored by deserialization.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Sets the model's end time; undo restores the end time it had before the apply.
    /// </summary>
    [Serializable]
    public class KOpModifyEndTime : KOperationBase
    {
        private int newEndTime;
        private int oldEndTime;
        private KModel model;

        public KOpModifyEndTime( int newEndTime, KModel model )
        {
            this.newEndTime = newEndTime;
            this.model = model;
        }

        public override bool Apply(KAppState appState)
        {
            // Read here rather than in the constructor so repeated Apply and Undo cycles return to
            // whatever the end time was just before each Apply.
            oldEndTime = model.EndTime;
            model.EndTime = newEndTime;
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            model.EndTime = oldEndTime;
            return true;
        }

        public override bool CanApply { get { return null != model; } }
        public override bool CanUndo { get { return null != model; } }

        #region ISerializable Members

        public KOpModifyEndTime(SerializationInfo info, StreamingContext context)
        {
            newEndTime = info.GetInt32("newEndTime");
            oldEndTime = info.GetInt32("oldEndTime");
            model = (KModel) info.GetValue("model", typeof(KModel));
        }

        /// <summary>
        /// oldEndTime is saved alongside the new value so a reloaded step can still undo.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("newEndTime", newEndTime);
            info.AddValue("oldEndTime", oldEndTime);
            info.AddValue("model", model);
        }

        #endregion
    }
}
