using System;
using System.Drawing;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Shows the image attached to a stroke: the stroke's view node gets the image as its only
    /// child, placed over the image bounds in the node's coordinates, so it moves with the stroke.
    /// </summary>
    public class HACKController
    {
        private KAppState appState;

        public HACKController(KAppState appState)
        {
            this.appState = appState;
        }

        public void PushToPNode(KStroke stroke)
        {
            if (appState.Canvas == null)
                return;
            PNode node = appState.Canvas.KObjectToPNode(stroke);
            if (node == null)
                return;

            node.RemoveAllChildren();
            if (stroke.HACK_Image != null)
            {
                RectangleF bounds = stroke.HACK_ImageBounds;
                PImage image = new PImage(stroke.HACK_Image);
                image.TranslateBy(bounds.X, bounds.Y);
                image.Tag = stroke;
                node.AddChild(image);
            }
            node.InvalidatePaint();
        }
    }
}
