/*
 * Abstract base for undoable operations: subclasses supply Apply, Undo, their CanApply and CanUndo
 * checks, and the fields they serialize through GetObjectData.
 */
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
	public abstract class KOperationBase : KOperation, ISerializable
	{
        /// <summary>
        /// Stays -1 until a caller assigns an id through the Id property.
        /// </summary>
        private int id = -1;

		public KOperationBase()
		{
		}

		public abstract bool Apply(KAppState appState);

        public abstract bool Undo(KAppState appState);

        public int Id { get { return this.id; } set { this.id = value; } }

        public abstract bool CanApply { get; }

        public abstract bool CanUndo { get; }

        #region ISerializable Members

        public abstract void GetObjectData(SerializationInfo info, StreamingContext context);

        #endregion
	}
}
