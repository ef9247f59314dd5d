/*
 * Makes a reversible edit of an interactor data's type, center and rotation. Apply snapshots the
 * three current values from idata and then passes the new ones to model.ModifyInteractorData; Undo
 * sends the snapshot back through the same model call. Because the snapshot is taken in Apply,
 * Undo must follow an Apply to restore meaningful values.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Sets the type, center and rotation of an interactor data (and so of every copy sharing
    /// its data); undo restores the values it had before the apply.
    /// </summary>
    [Serializable]
    public class KOpModifyInteractorData : KOperationBase
    {
        /// <summary>
        /// Held by reference, so the edit lands on the very object the caller passed in.
        /// </summary>
        private KInteractorData idata;
        private KModel model;
        private KInteractorType newType;
        private PointF newCenter;
        private float newRotation;
        private KInteractorType oldType;
        private PointF oldCenter;
        private float oldRotation;

        public KOpModifyInteractorData( KInteractorData idata, KModel model, KInteractorType type, PointF center, float rotation )
        {
            this.idata = idata;
            this.model = model;
            this.newType = type;
            this.newCenter = center;
            this.newRotation = rotation;
        }

        public override bool Apply(KAppState appState)
        {
            // All three old values are captured together before the model call, so Undo restores
            // them as a set even when only some of them differed.
            oldType = idata.Type;
            oldCenter = idata.Center;
            oldRotation = idata.Rotation;
            model.ModifyInteractorData(idata, newType, newCenter, newRotation);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            // Undo goes through the model just as Apply does, rather than writing idata's
            // properties directly.
            model.ModifyInteractorData(idata, oldType, oldCenter, oldRotation);
            return true;
        }

        public override bool CanApply { get { return ( null != model && null != idata ); } }
        public override bool CanUndo { get { return ( null != model && null != idata ); } }

        #region ISerializable Members

        public KOpModifyInteractorData(SerializationInfo info, StreamingContext context)
        {
            idata = (KInteractorData) info.GetValue("idata", typeof(KInteractorData));
            model = (KModel) info.GetValue("model", typeof(KModel));
            newType = (KInteractorType) info.GetValue("newType", typeof(KInteractorType));
            newCenter = (PointF) info.GetValue("newCenter", typeof(PointF));
            newRotation = info.GetSingle("newRotation");
            oldType = (KInteractorType) info.GetValue("oldType", typeof(KInteractorType));
            oldCenter = (PointF) info.GetValue("oldCenter", typeof(PointF));
            oldRotation = info.GetSingle("oldRotation");
        }

        /// <summary>
        /// Writes the old values with the new ones so a deserialized step can undo; rotation is a
        /// float, which is why the reader uses GetSingle.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("idata", idata);
            info.AddValue("model", model);
            info.AddValue("newType", newType);
            info.AddValue("newCenter", newCenter);
            info.AddValue("newRotation", newRotation);
            info.AddValue("oldType", oldType);
            info.AddValue("oldCenter", oldCenter);
            info.AddValue("oldRotation", oldRotation);
        }

        #endregion
    }
}
