/*
 * The mirror of KOpGotoOnApply: it asks the time controller to go to a stored time index only when
 * undone, and Apply does nothing.
 */
using System;
using System.Runtime.Serialization;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpGotoOnUndo : KOperationBase
    {
        private int timeIndex;

        public KOpGotoOnUndo( int timeIndex )
        {
            this.timeIndex = timeIndex;
        }

        public override bool Apply(KAppState appState)
        {
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            // With no app state or no time controller it does nothing but still reports success.
            if ( appState == null || appState.TimeCtrlr == null )
            {
                return true;
            }

            appState.TimeCtrlr.GotoRequest(timeIndex);

            return true;
        }

        /// <summary>
        /// Always applicable and undoable, since both directions succeed.
        /// </summary>
        public override bool CanApply { get { return true; } }
        public override bool CanUndo { get { return true; } }

        #region ISerializable Members

        /// <summary>
        /// Deserialization constructor, reading the index that GetObjectData writes.
        /// </summary>
        public KOpGotoOnUndo(SerializationInfo info, StreamingContext context)
        {
            timeIndex = info.GetInt32("timeIndex");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("timeIndex", timeIndex);
        }

        #endregion
    }
}
