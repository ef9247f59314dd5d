/*
 * An undoable operation that adds an object to the model on Apply and removes it on Undo,
 * returning the model's result for each; KOpRemoveObject does the reverse.
 */
using System;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpAddObject : KOperationBase
    {
        private KObject obj;
        private KModel model;

        public KOpAddObject( KObject obj, KModel model )
        {
            this.obj = obj;
            this.model = model;
        }

        public override bool Apply(KAppState appState)
        {
            return model.AddObject(obj);
        }

        public override bool Undo(KAppState appState)
        {
            return model.RemoveObject(obj);
        }

        /// <summary>
        /// Only checks that both references are set; whether the add or remove succeeds is reported
        /// by the model in Apply and Undo.
        /// </summary>
        public override bool CanApply { get { return ( null != model && null != obj ); } }
        public override bool CanUndo { get { return ( null != model && null != obj ); } }

        #region ISerializable Members

        /// <summary>
        /// Deserialization constructor, reading the names that GetObjectData writes.
        /// </summary>
        public KOpAddObject(SerializationInfo info, StreamingContext context)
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
