/*
 * A Piccolo node that outlines, with a dotted polygon, the strokes that a set of changes share.
 * Each Update clears the node's children, walks the ID-sorted graphics and collects the strokes
 * that are visible at the given time and share a tracked change. A padded convex hull is added
 * only when more than one stroke is visible and not all of them just disappeared.
 * KGroupNodeManager creates these nodes, adds and removes entries through the Changes property,
 * and calls Update on each node in turn.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.View
{
    public class KGroupPPath : PNode, KUpdatable
    {
        private KCanvas canvas;

        /// <summary>
        /// The sorted KGraphic list that KGroupNodeManager also uses as its hashtable key;
        /// reordering it would break matching there.
        /// </summary>
        private IList graphicList;
        private KObjectSet changes;
        /// <summary>
        /// Scratch list refilled on each Update pass; it stays null until the first pass that is
        /// not skipped.
        /// </summary>
        private ArrayList kStrokes;

        public KGroupPPath(KCanvas canvas, KChange change, IList graphicList)
        {
            this.canvas = canvas;

            changes = new KObjectSet();
            changes.Add(change);

            this.graphicList = graphicList;

            kStrokes = null;

            // Computes the outline right away instead of waiting for the manager's next Update.
            Update(canvas, canvas.AppState.TimeCtrlr.TimeIndex);
        }

        public KObjectSet Changes
        {
            get
            {
                return changes;
            }
        }

        public virtual void Update(KCanvas canvas, int time)
        {
            Update(canvas, time, null);
        }

        public virtual void Update(KCanvas canvas, int time, Hashtable overrides)
        {
            // With updates disabled, the previously drawn outline is left as it is.
            if (!canvas.AppState.GNMUpdateEnabled)
            {
                return;
            }

            // Children are cleared first, so a pass that ends in GenerateLoopCancel leaves the
            // node empty.
            GenerateLoopStart();

            int visibleCount = 0;
            int deathCount = 0;
            KObjectSet checkedChanges = this.Changes;
            // Example: with changes {A, B}, stroke 1 is visible under {A} and narrows
            // checkedChanges to {A}. Stroke 2, changed only by B, then has an empty intersection
            // and is skipped. So each later stroke must share a change with all earlier visible
            // ones.
            for (int i = 0; i < graphicList.Count; ++i)
            {
                KGraphic g = (KGraphic)graphicList[i];
                KObjectSet intersectChanges = KObjectSet.Intersection(checkedChanges, g.GetChangeList(time));
                if (intersectChanges.Count == 0)
                {
                    continue;
                }

                // A graphic with no stroke node on the canvas (null) counts toward neither total.
                KTimedPStroke pStroke = (KTimedPStroke)canvas.KObjectToPStroke(g);
                if (pStroke != null)
                {
                    if (pStroke.Visible)
                    {
                        ++visibleCount;
                        GenerateLoopAddGraphic(g, time);
                        checkedChanges = intersectChanges;
                    }

                    // KTimedPStroke sets JustDisappeared only together with Visible = true, so
                    // fading strokes normally count toward both totals.
                    if (pStroke.JustDisappeared)
                    {
                        ++deathCount;
                    }
                }
            }

            // An outline is drawn only when two or more strokes are visible and at least one is
            // not fading. For example, 3 visible with 3 just disappeared draws nothing, while 3
            // visible with 2 just disappeared draws.
            if (visibleCount > 1 && visibleCount != deathCount)
            {
                // The justDisappeared argument passed here is false, so this path uses the black
                // pen.
                GenerateLoopFinish(false, time, overrides);
            }
            else
            {
                GenerateLoopCancel();
            }
        }

        private void GenerateLoopStart()
        {
            kStrokes = new ArrayList();
            RemoveAllChildren();
        }

        private void GenerateLoopAddGraphic(KGraphic g, int time)
        {
            // Group members are assumed to be KStroke; any other kind of KGraphic throws here.
            KStroke kStroke = (KStroke)g;
            kStrokes.Add(kStroke);
        }

        /// <summary>
        /// Builds a convex hull of the collected strokes at the given time (honoring overrides) and
        /// passes it through KGeometry.ExpandPolygon with 6. The result is added as an unfilled
        /// polygon, which becomes the node's only child.
        /// </summary>
        private void GenerateLoopFinish(bool justDisappeared, int time, Hashtable overrides)
        {
            if (kStrokes.Count == 0)
            {
                return;
            }

            PointF[] convexHull = KGeometry.ConvexHull(kStrokes, time, canvas, overrides);
            convexHull = KGeometry.ExpandPolygon(convexHull, 6f);
            PPath polygon = PPath.CreatePolygon(convexHull);
            if (justDisappeared)
            {
                polygon.Pen = GetGrayDottedPen();
            }
            else
            {
                polygon.Pen = GetBlackDottedPen();
            }
            polygon.Brush = null;

            AddChild(polygon);
        }

        private void GenerateLoopCancel()
        {
        }

        /// <summary>
        /// Both dotted pens are created once on first use and then shared by every instance, so
        /// callers must not dispose them.
        /// </summary>
        private static Pen blackDottedPen = null;
        private static Pen GetBlackDottedPen()
        {
            if (blackDottedPen == null)
            {
                blackDottedPen = new Pen(Color.Black, 1f);
                blackDottedPen.DashStyle = DashStyle.Dot;
            }
            return blackDottedPen;
        }

        private static Pen grayDottedPen = null;
        private static Pen GetGrayDottedPen()
        {
            if (grayDottedPen == null)
            {
                grayDottedPen = new Pen(Color.LightGray, 1f);
                grayDottedPen.DashStyle = DashStyle.Dot;
            }
            return grayDottedPen;
        }
    }
}
