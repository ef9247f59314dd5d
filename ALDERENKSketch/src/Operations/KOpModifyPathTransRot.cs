/*
 * Makes a reversible swap of a path's translation and rotation arrays. Apply records the arrays
 * the path holds, then hands the new ones to model.ModifyPathTransRot; Undo hands the recorded
 * ones back through the same call. The old arrays exist only after Apply, so Undo depends on it
 * having run.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Replaces the translation and rotation samples of a translate-rotate path; undo puts back
    /// the samples it had before the apply.
    /// </summary>
    [Serializable]
    public class KOpModifyPathTransRot : KOperationBase
    {
        private KPathTransRot ptr;
        private KModel model;
        private PointF[] newTranslations;
        private double[] newRotations;
        private PointF[] oldTranslations;
        private double[] oldRotations;

        /// <summary>
        /// The arrays are kept as given, not copied, so any changes the caller makes to them
        /// afterwards are what Apply later passes to the model.
        /// </summary>
        public KOpModifyPathTransRot( KPathTransRot ptr, KModel model, PointF[] translations, double[] rotations )
        {
            this.ptr = ptr;
            this.model = model;
            this.newTranslations = translations;
            this.newRotations = rotations;
        }

        public override bool Apply(KAppState appState)
        {
            // Both arrays are taken together right before replacement, so Undo returns the path to
            // the pair it had at that moment.
            oldTranslations = ptr.Translations;
            oldRotations = ptr.Rotations;
            model.ModifyPathTransRot(ptr, newTranslations, newRotations);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            model.ModifyPathTransRot(ptr, oldTranslations, oldRotations);
            return true;
        }

        public override bool CanApply { get { return ( null != model && null != ptr ); } }
        public override bool CanUndo { get { return ( null != model && null != ptr ); } }

        #region ISerializable Members

        public KOpModifyPathTransRot(SerializationInfo info, StreamingContext context)
        {
            ptr = (KPathTransRot) info.GetValue("ptr", typeof(KPathTransRot));
            model = (KModel) info.GetValue("model", typeof(KModel));
            newTranslations = (PointF[]) info.GetValue("newTranslations", typeof(PointF[]));
            newRotations = (double[]) info.GetValue("newRotations", typeof(double[]));
            oldTranslations = (PointF[]) info.GetValue("oldTranslations", typeof(PointF[]));
            oldRotations = (double[]) info.GetValue("oldRotations", typeof(double[]));
        }

        /// <summary>
        /// Stores the recorded arrays as well as the new ones so a deserialized step can undo
        /// without applying first.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ptr", ptr);
            info.AddValue("model", model);
            info.AddValue("newTranslations", newTranslations);
            info.AddValue("newRotations", newRotations);
            info.AddValue("oldTranslations", oldTranslations);
            info.AddValue("oldRotations", oldRotations);
        }

        #endregion
    }
}
