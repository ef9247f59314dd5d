/*
 * An undoable operation that attaches an image to a stroke. Apply swaps in a new KImageHolder for
 * the image, and Undo restores the holder the stroke had before. Both directions push the stroke
 * to its display node through the controller so that the change is shown.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    [Serializable]
    public class KOpAddImageToStroke : KOperationBase
    {
        private KStroke stroke;
        private Image image;
        private KModel model;
        /// <summary>
        /// The holder replaced by the last Apply; Undo restores it and then clears it. It is not
        /// serialized, so a deserialized operation's Undo restores null unless Apply ran first.
        /// </summary>
        private KImageHolder previousImageHolder = null;

        public KOpAddImageToStroke( KStroke _stroke, Image _image, KModel _model )
        {
            stroke = _stroke;
            image = _image;
            model = _model;
        }

        public override bool Apply(KAppState appState)
        {
            previousImageHolder = stroke.HACK_ImageHolder;
            stroke.HACK_ImageHolder = new KImageHolder(image);
            appState.OpCtrlr.HACK_CONTROLLER.PushToPNode(stroke);
            return true;
        }

        public override bool Undo(KAppState appState)
        {
            stroke.HACK_ImageHolder = previousImageHolder;
            appState.OpCtrlr.HACK_CONTROLLER.PushToPNode(stroke);
            previousImageHolder = null;
            return true;
        }

        /// <summary>
        /// Requires a model and a stroke; a null image is not checked here.
        /// </summary>
        public override bool CanApply { get { return ( null != model && null != stroke ); } }
        public override bool CanUndo { get { return ( null != model && null != stroke ); } }

        #region ISerializable Members

        /// <summary>
        /// Deserialization constructor, reading the names that GetObjectData writes.
        /// </summary>
        public KOpAddImageToStroke(SerializationInfo info, StreamingContext context)
        {
            stroke = (KStroke) info.GetValue("stroke", typeof(KStroke));
            image = (Image) info.GetValue("image", typeof(Image));
            model = (KModel) info.GetValue("model", typeof(KModel));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("stroke", stroke);
            info.AddValue("image", image);
            info.AddValue("model", model);
        }

        #endregion
    }
}
