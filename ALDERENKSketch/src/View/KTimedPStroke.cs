/*
 * An ink stroke node that shows a model stroke as it looks at a given time. Update reads the
 * matrix, visibility, hide time and view index from the KStroke held in Tag, which must be set
 * before Update is called. Setting Index replaces the rendered ink with a partial clone of the
 * stored data, so only part of the stroke is drawn. JustDisappeared keeps a stroke that hides at
 * exactly the current time on screen, painted through a translucent attribute override.
 */
using System.Collections;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX;
using UMD.HCIL.PiccoloX.Nodes;
using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.PiccoloX.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.View
{
    public class KTimedPStroke : PStroke, KUpdatable
    {
        protected KStrokeData strokeData;
        /// <summary>
        /// Last point index currently shown; it starts at the final point, matching the full data
        /// passed to the base constructor.
        /// </summary>
        protected int index;

        private bool justDisappeared;

        public KTimedPStroke(KStrokeData strokeData, KCanvas canvas)
            : base(strokeData.Data, strokeData.InkAttributes, strokeData.TabletProperties, canvas)
        {
            this.strokeData = strokeData;
            index = strokeData.Count - 1;

            justDisappeared = false;
        }

        public KStrokeData StrokeDataObject
        {
            get
            {
                return strokeData;
            }
            set
            {
                strokeData = value;
            }
        }

        /// <summary>
        /// Setting an unchanged value does no canvas work. Otherwise the current ink stroke is
        /// deleted before a new one is created from PartialClone(0, index), so the node owns a
        /// single ink stroke, and bounds are then recomputed for the shorter or longer shape.
        /// </summary>
        public virtual int Index
        {
            get
            {
                return index;
            }
            set
            {
                if (index != value)
                {
                    index = value;

                    canvas.DeleteStroke(stroke);
                    KStrokeData temp = strokeData.PartialClone(0, index);
                    stroke = canvas.CreateStroke(temp.Data, temp.InkAttributes, temp.TabletProperties, this);
                    UpdateBounds();
                }
            }
        }

        /// <summary>
        /// Setting true overrides the stroke's drawing attributes with a clone whose Ink
        /// transparency is 208 (mostly transparent), leaving the stored attributes untouched; false
        /// removes the override. A repaint happens only when the value changes and the node is
        /// visible.
        /// </summary>
        public bool JustDisappeared { 
            get 
            { 
                return justDisappeared; 
            }
            set
            {
                if (justDisappeared != value)
                {
                    justDisappeared = value;

                    if (justDisappeared)
                    {
                        Microsoft.Ink.DrawingAttributes da = strokeData.InkAttributes.AttributesReference.Clone();
                        da.Transparency = 208;
                        AttributesOverride = new PInkAttributes(da);
                    }
                    else
                    {
                        AttributesOverride = null;
                    }
                    if (Visible)
                    {
                        InvalidatePaint();
                    }
                }
            }
        }

        public void Update(KCanvas canvas, int time)
        {
            Update(canvas, time, null);
        }

        /// <summary>
        /// At the stroke's exact hide time, while the time controller is paused, the stroke stays
        /// visible but unpickable and faded. Otherwise visibility and pickability follow
        /// GetVisible. For example, with hide time 50, pausing at 50 shows the stroke faded, while
        /// playing through 50 hides it.
        /// </summary>
        public virtual void Update(KCanvas canvas, int time, Hashtable overrides)
        {
            KStroke kStroke = (KStroke)Tag;
            Matrix = kStroke.GetMatrix(time, overrides);

            bool visible = kStroke.GetVisible(time);
            int hideTime = kStroke.HideTime;
            if (hideTime == time && !canvas.AppState.TimeCtrlr.Running)
            {
                Visible = true;
                Pickable = false;
                JustDisappeared = true;
            }
            else
            {
                Visible = visible;
                Pickable = visible;
                JustDisappeared = false;
            }
            // Index is refreshed only for visible strokes, which avoids rebuilding ink for hidden
            // ones.
            if (Visible)
            {
                Index = kStroke.GetView(time);
            }
        }
    }
}
