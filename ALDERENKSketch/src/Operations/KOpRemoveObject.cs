/*
 * An undoable operation that removes an object from the model on Apply and adds it back on Undo,
 * returning the model's result for each; it is the reverse of KOpAddObject.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
	[Serializable]
	public class KOpRemoveObject : KOperationBase
	{
		private KObject obj;
        private KModel model;

        public KOpRemoveObject(KObject obj, KModel model)
		{
			this.obj = obj;
            this.model = model;
		}

        public override bool Apply(KAppState appState)
		{
            return model.RemoveObject(obj);
		}

        public override bool Undo(KAppState appState)
		{
            return model.AddObject(obj);
		}

        /// <summary>
        /// Only checks that both references are set; the model reports whether the object was
        /// actually present.
        /// </summary>
        public override bool CanApply { get { return ( null != model && null != obj ); } }
        public override bool CanUndo { get { return ( null != model && null != obj ); } }

        #region ISerializable Members

        /// <summary>
        /// Deserialization constructor, reading the names that GetObjectData writes.
        /// </summary>
        public KOpRemoveObject(SerializationInfo info, StreamingContext context)
        {
            obj = (KObject) info.GetValue("obj", typeof(KObject));
            model = (KModel) info.GetValue("model", typeof(KModel));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("obj", obj);
            info.AddValue("model", model);
        }

        #endregion
	}
}
