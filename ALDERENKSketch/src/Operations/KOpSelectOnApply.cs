/*
 * An operation that restores a stored selection when applied and does nothing when undone. It
 * keeps its own copy of the selection and gives the selection manager a further copy each time it
 * runs.
 */
using System;
using System.Runtime.Serialization;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpSelectOnApply : KOperationBase
    {
        private KSelection selection;

        public KOpSelectOnApply( KSelection _selection )
        {
            // Copies the selection and resets the copy's DepthIndex to 0, so later changes to the
            // caller's object do not alter what Apply restores.
            selection = new KSelection(_selection);
            selection.DepthIndex = 0;
        }

        public override bool Apply(KAppState appState)
        {
            if ( appState == null || appState.SelMgr == null )
            {
                return true;
            }

            // Hands over a new copy so that edits made through the selection manager do not change
            // the stored selection.
            appState.SelMgr.SelectionObject = new KSelection(selection);

            return true;
        }

        public override bool Undo(KAppState appState)
        {
            return true;
        }

        /// <summary>
        /// Both checks depend only on a stored selection being present.
        /// </summary>
        public override bool CanApply { get { return null != selection; } }
        public override bool CanUndo { get { return null != selection; } }

        #region ISerializable Members

        public KOpSelectOnApply(SerializationInfo info, StreamingContext context)
        {
            selection = (KSelection) info.GetValue("selection", typeof(KSelection));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("selection", selection);
        }

        #endregion
    }
}
