/*
 * The mirror of KOpSelectOnApply: it restores a stored selection when undone, and Apply does
 * nothing. The stored selection is a copy with DepthIndex reset to 0, and each Undo hands the
 * selection manager a fresh copy of it.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpSelectOnUndo : KOperationBase
    {
        private KSelection selection;

        public KOpSelectOnUndo( KSelection _selection )
        {
            // A null argument leaves selection null, which makes CanApply and CanUndo false.
            selection = null;
            if ( _selection != null )
            {
                selection = new KSelection(_selection);
                selection.DepthIndex = 0;
            }
        }

        public override bool Apply(KAppState appState)
        {
            return true;
        }

        public override bool Undo(KAppState appState)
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

        public override bool CanApply { get { return null != selection; } }
        public override bool CanUndo { get { return null != selection; } }

        #region ISerializable Members

        public KOpSelectOnUndo(SerializationInfo info, StreamingContext context)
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
