/*
 * An operation that asks the time controller to go to a stored time index when applied and does
 * nothing when undone, so it moves the timeline only in the forward direction.
 */
using System;
using System.Runtime.Serialization;

using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpGotoOnApply : KOperationBase
    {
        private int timeIndex;

        public KOpGotoOnApply( int timeIndex )
        {
            this.timeIndex = timeIndex;
		}

        public override bool Apply(KAppState appState)
		{
            // With no app state or no time controller it does nothing but still reports success.
            if ( appState == null || appState.TimeCtrlr == null )
			{
				return true;
			}

            appState.TimeCtrlr.GotoRequest(timeIndex);

			return true;
		}

        public override bool Undo(KAppState appState)
        {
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
        public KOpGotoOnApply(SerializationInfo info, StreamingContext context)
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
