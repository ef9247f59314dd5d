/*
 * Swaps a path transform's stroke data for a new path through the model, and swaps it back on
 * undo. Apply saves the path the transform holds at that moment, so Undo relies on an earlier
 * Apply having filled oldPath. The serialization constructor and GetObjectData carry all four
 * fields under matching keys, so a saved operation keeps both paths.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Replaces the motion path of a path transform; undo puts back the path it had before the
    /// apply.
    /// </summary>
    [Serializable]
    public class KOpModifyPathTransform : KOperationBase
    {
        private KPathTransform pt;
        private KModel model;
        private KStrokeData newPath;
        private KStrokeData oldPath;

        public KOpModifyPathTransform( KPathTransform pt, KModel model, KStrokeData newPath )
        {
            this.pt = pt;
            this.model = model;
            this.newPath = newPath;
        }

        public override bool Apply(KAppState appState)
        {
            // Read before the model call so it holds the path being replaced; each Apply
            // overwrites it, so Undo restores the path saved by the latest Apply.
            oldPath = pt.StrokeData;
            model.ModifyPathTransform(pt, newPath);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            model.ModifyPathTransform(pt, oldPath);
            return true;
        }

        /// <summary>
        /// Both properties test only the two references; neither newPath nor oldPath is checked.
        /// </summary>
        public override bool CanApply { get { return ( null != model && null != pt ); } }
        public override bool CanUndo { get { return ( null != model && null != pt ); } }

        #region ISerializable Members

        /// <summary>
        /// The keys must match the names written in GetObjectData; a renamed key on either side
        /// breaks reading saved operations.
        /// </summary>
        public KOpModifyPathTransform(SerializationInfo info, StreamingContext context)
        {
            pt = (KPathTransform) info.GetValue("pt", typeof(KPathTransform));
            model = (KModel) info.GetValue("model", typeof(KModel));
            newPath = (KStrokeData) info.GetValue("newPath", typeof(KStrokeData));
            oldPath = (KStrokeData) info.GetValue("oldPath", typeof(KStrokeData));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("pt", pt);
            info.AddValue("model", model);
            info.AddValue("newPath", newPath);
            info.AddValue("oldPath", oldPath);
        }

        #endregion
    }
}
