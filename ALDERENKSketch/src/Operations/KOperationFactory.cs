/*
 * Wraps an operation in one whose Apply runs the wrapped Undo and whose Undo runs the wrapped
 * Apply. CanApply and CanUndo are swapped in the same way.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// Builds operations out of other operations.
    /// </summary>
    public class KOperationFactory
    {
        /// <summary>
        /// The inverse of op: applying it undoes op, undoing it applies op again.
        /// </summary>
        public static KOperation Reverse(KOperation op)
        {
            return new KOpReverse(op);
        }

        [Serializable]
        private class KOpReverse : KOperationBase
        {
            private KOperation op;

            public KOpReverse(KOperation op)
            {
                this.op = op;
            }

            public override bool Apply(KAppState appState)
            {
                // The wrapped result passes straight through, so a failed undo of op reports
                // failure as this Apply.
                return op.Undo(appState);
            }

            public override bool Undo(KAppState appState)
            {
                return op.Apply(appState);
            }

            /// <summary>
            /// Swapped to match Apply and Undo: this can apply exactly when op can be undone.
            /// </summary>
            public override bool CanApply { get { return op.CanUndo; } }
            public override bool CanUndo { get { return op.CanApply; } }

            public KOpReverse(SerializationInfo info, StreamingContext context)
            {
                op = (KOperation) info.GetValue("op", typeof(KOperation));
            }

            /// <summary>
            /// Only the wrapped operation is stored, so it must itself be serializable for the
            /// wrapper to be written.
            /// </summary>
            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("op", op);
            }
        }
    }
}
