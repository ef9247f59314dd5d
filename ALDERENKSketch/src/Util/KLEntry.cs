using System;
using System.Text;

using ALDEREN.KSketch.Operations;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// One entry of the interaction log: its kind, the time it was made, the operation applied
    /// (OperationApply only) and any extra elements. The operation itself is not serialized,
    /// because it holds live objects (selections, the model); its text is kept instead.
    /// </summary>
    [Serializable]
    public class KLEntry
    {
        private KLEntryType type;
        [NonSerialized]
        private KOperation operation;
        private string operationText;
        private object[] elements;
        private DateTime timeStamp;

        public KLEntry(KLEntryType type, KOperation op, object[] elements)
        {
            this.type = type;
            this.operation = op;
            this.operationText = (op == null) ? null : op.GetType().Name + " #" + op.Id;
            this.elements = elements;
            this.timeStamp = DateTime.Now;
        }

        public KLEntryType Type
        {
            get { return type; }
        }

        /// <summary>
        /// The applied operation; null for other kinds and after the entry was deserialized.
        /// </summary>
        public KOperation Operation
        {
            get { return operation; }
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append(timeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ').Append(type);
            if (operationText != null)
                b.Append(' ').Append(operationText);
            if (elements != null)
                foreach (object e in elements)
                    b.Append(' ').Append(e);
            return b.ToString();
        }
    }
}
