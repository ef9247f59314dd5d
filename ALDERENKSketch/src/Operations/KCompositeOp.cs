using System;
using System.Collections;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    /// <summary>
    /// A sequence of operations that applies and undoes as one: Apply runs the children in order
    /// and Undo runs their undos in reverse. If a child fails, the children already run are
    /// rolled back and the whole step reports failure.
    /// </summary>
    [Serializable]
    public class KCompositeOp : KOperationBase
    {
        private ArrayList ops;

        public KCompositeOp()
        {
            ops = new ArrayList();
        }

        /// <summary>
        /// The operations are copied, so the caller may reuse its collection.
        /// </summary>
        public KCompositeOp(ICollection ops)
        {
            this.ops = new ArrayList(ops);
        }

        /// <summary>
        /// A null operation (an aborted plan) is left out.
        /// </summary>
        public void Add(KOperation op)
        {
            if (op != null)
            {
                ops.Add(op);
            }
        }

        public override bool Apply(KAppState appState)
        {
            for (int i = 0; i < ops.Count; i++)
            {
                if (!((KOperation)ops[i]).Apply(appState))
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        ((KOperation)ops[j]).Undo(appState);
                    }
                    return false;
                }
            }
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            for (int i = ops.Count - 1; i >= 0; i--)
            {
                if (!((KOperation)ops[i]).Undo(appState))
                {
                    for (int j = i + 1; j < ops.Count; j++)
                    {
                        ((KOperation)ops[j]).Apply(appState);
                    }
                    return false;
                }
            }
            return true;
        }

        public override bool CanApply
        {
            get
            {
                foreach (KOperation op in ops)
                {
                    if (!op.CanApply) return false;
                }
                return true;
            }
        }

        public override bool CanUndo
        {
            get
            {
                foreach (KOperation op in ops)
                {
                    if (!op.CanUndo) return false;
                }
                return true;
            }
        }

        #region ISerializable Members

        public KCompositeOp(SerializationInfo info, StreamingContext context)
        {
            ops = (ArrayList) info.GetValue("ops", typeof(ArrayList));
            Id = info.GetInt32("id");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ops", ops);
            info.AddValue("id", Id);
        }

        #endregion
    }
}
