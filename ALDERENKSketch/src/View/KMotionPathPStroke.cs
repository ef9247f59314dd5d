/*
 * A timed stroke node that draws a change's motion path instead of ink, positioned by the path
 * view matrix of the KPathTransform stored in Tag. Update copies visibility, pickability, the
 * faded state, the running flag and the current path index from that change. Painting then draws
 * the path in two styles split at that index. Paint_New, chosen by a static flag, works from a
 * cached, distance-thinned pixel copy of the points. That copy is rebuilt whenever the point count
 * changes and drawn only within windows and strides read from KAppState.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.View
{
    public class KMotionPathPStroke : KTimedPStroke
    {
        private int endIndex;

        private PNode ghost;

        /// <summary>
        /// Mirrors whether the time controller is running; Paint_New may halve the alpha while it
        /// is set.
        /// </summary>
        private bool going;

        public KMotionPathPStroke(KStrokeData strokeData, KCanvas canvas)
            : base(strokeData, canvas)
        {
            endIndex = strokeData.Count - 1;

            ghost = null;

            going = false;
        }

        public PNode Ghost
        {
            get { return ghost; }
            set { ghost = value; }
        }

        /// <summary>
        /// Reads the time stamp of the stroke data's last point.
        /// </summary>
        public int EndTime
        {
            get
            {
                return strokeData.GetTime(strokeData.Count - 1);
            }
            set
            {
            }
        }

        /// <summary>
        /// Repaints only on an actual change and only while visible, so repeated Update calls
        /// during playback cause no extra invalidation.
        /// </summary>
        public bool Going
        {
            get
            {
                return going;
            }
            set
            {
                if (going != value)
                {
                    going = value;

                    if (Visible)
                    {
                        InvalidatePaint();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the base setter, which rebuilds the ink stroke from a partial clone, this only
        /// stores the index and repaints. The paint methods draw the full path split at index.
        /// </summary>
        public override int Index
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

                    InvalidatePaint();
                }
            }
        }

        /// <summary>
        /// Bounds are taken from the base only while an ink stroke object exists; when stroke is
        /// null they are left unchanged.
        /// </summary>
        protected override void UpdateBounds()
        {
            if (stroke != null)
            {
                base.UpdateBounds();
            }
        }

        /// <summary>
        /// The path is visible while any affected graphic is visible and motion paths are shown. If
        /// paths are shown, none is visible, and some graphic hides exactly at this time, the path
        /// stays visible but unpickable and is marked just-disappeared so it paints faded. Unlike
        /// KTimedPStroke, this does not depend on whether playback is running.
        /// </summary>
        public override void Update(KCanvas canvas, int time, Hashtable overrides)
        {
            KChange kChange = (KChange)Tag;
            // Tag must be a KChange that is also a KPathTransform, otherwise this cast throws.
            Matrix = ((KPathTransform)kChange).GetPathViewMatrix(time, overrides);

            bool visible = kChange.GetAnyAffectedVisible(time);
            bool hiding = false;
            // The hide-time scan runs only when motion paths are shown, because otherwise its
            // result could not make the path visible.
            if (canvas.AppState.Model.ShowMotionPaths)
            {
                IList list = kChange.AffectedGraphics;
                for (int i = 0; i < list.Count; ++i)
                {
                    int ht = ((KGraphic)list[i]).HideTime;
                    if (ht == time)
                    {
                        hiding = true;
                        break;
                    }
                }
            }

            if (hiding && !visible && canvas.AppState.Model.ShowMotionPaths)
            {
                Visible = true;
                Pickable = false;
                JustDisappeared = true;
            }
            else
            {
                Visible = visible &&(canvas.AppState.Model.ShowMotionPaths);
                Pickable = Visible;
                JustDisappeared = false;
            }
            if (Visible)
            {
                // Index is refreshed only while visible, so a hidden path keeps its last index.
                Index = kChange.GetView(time);
            }

            Going = canvas.AppState.TimeCtrlr.Running;
        }

        /// <summary>
        /// True when the current selection's graphics include any graphic this path's change
        /// affects. An empty selection returns false without touching SelectionObject.
        /// </summary>
        private bool IsChangeSelected()
        {
            KSelectionManager selMgr = ((KCanvas)canvas).AppState.SelMgr;
            if (selMgr.Empty)
            {
                return false;
            }
            KChange thisChange = (KChange)this.Tag;
            return selMgr.SelectionObject.GraphicsSet.ContainsAny(thisChange.AffectedGraphics);
        }

        private static float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Clamps a color channel to 0..255; for example, 40 - 120 = -80 becomes 0.
        /// </summary>
        private static int Int255(int value)
        {
            if (value < 0) return 0;
            if (255 < value) return 255;
            return value;
        }

        /// <summary>
        /// Cache of thinned pixel-space points, their source indices into strokeData, and the point
        /// count they were built from; Paint_New rebuilds the cache when that count differs.
        /// </summary>
        PointF[] processedPoints = new PointF[0];
        int[] processedIndices = new int[0];
        int processedCount = 0;
        /// <summary>
        /// Keeps the first point, then a point each time the distance travelled since the last kept
        /// point reaches SKIP_DISTANCE_PX, and finally the last point. Example: with
        /// SKIP_DISTANCE_PX 10 and 4-pixel steps, indices 0, 3, 6 and so on are kept (4 + 4 + 4 =
        /// 12 reaches 10), plus the final index. The indices stay ascending, which Paint_New's
        /// binary search relies on. At least one point is required.
        /// </summary>
        private void ProcessPoints( Graphics g )
        {
            int SKIP_DISTANCE_PX = ((KCanvas)canvas).AppState.SKIP_DISTANCE_PX;
            int inputCount = strokeData.Count;
            ArrayList pointList = new ArrayList(inputCount);
            ArrayList indexList = new ArrayList(inputCount);

            PointF prevInputPt = canvas.InkSpaceToPixel(g, (PointF)strokeData.GetPoint(0));
            pointList.Add(prevInputPt);
            indexList.Add(0);

            float dd = 0;
            for (int i = 1; i < inputCount; ++i)
            {
                PointF currInputPt = canvas.InkSpaceToPixel(g, (PointF)strokeData.GetPoint(i));
                dd += Distance(prevInputPt, currInputPt);
                prevInputPt = currInputPt;

                // Distance is summed along the path, not measured in a straight line from the last
                // kept point.
                if (dd < SKIP_DISTANCE_PX) continue;
                pointList.Add(currInputPt);
                indexList.Add(i);
                dd = 0;
            }
            PointF lastInputPt = canvas.InkSpaceToPixel(g, (PointF)strokeData.GetPoint(inputCount - 1));
            // Ensures the final point is kept exactly once, including for a one-point stroke,
            // where index 0 is already present.
            if ((int)indexList[indexList.Count - 1] != inputCount - 1)
            {
                pointList.Add(lastInputPt);
                indexList.Add(inputCount - 1);
                prevInputPt = lastInputPt;
            }

            processedPoints = (PointF[])pointList.ToArray(typeof(PointF));
            processedIndices = (int[])indexList.ToArray(typeof(int));
            processedCount = inputCount;
        }
        
        /// <summary>
        /// USE_NEW_PAINT starts out true, so Paint_New is used unless that static field is changed.
        /// </summary>
        protected override void Paint(PPaintContext paintContext)
        {
            if (USE_NEW_PAINT)
            {
                Paint_New(paintContext);
            }
            else
            {
                Paint_Old(paintContext);
            }
        }
        /// <summary>
        /// Draws the whole path with a 75-unit thickness scaled to pixels, in cyan, or magenta when
        /// selected, at half alpha while running or just disappeared. Points 0..index are drawn
        /// with a solid round pen, and points from the end back to index with a dashed pen, sharing
        /// the point at index. Example: with 10 points and index 3, before holds 4 points and after
        /// holds 7 (9 down to 3). index must lie in 0..Count-1 for these array sizes to be valid.
        /// </summary>
        protected virtual void Paint_Old(PPaintContext paintContext)
        {
            Graphics g = paintContext.Graphics;

            KCanvas canvas = (KCanvas)base.canvas;
            if (canvas != null)
            {
                float desiredThickness = 75;
                Color drawColor = Color.Cyan;
                if (selected)
                {
                    drawColor = Color.Magenta;
                }
                Color backdropColor = drawColor;
                if (going || JustDisappeared)
                {
                    backdropColor = Color.FromArgb(128, drawColor);
                }

                float thickness = canvas.GetInkSpaceToPixelScale(g).X * desiredThickness;
                
                PointF[] before = new PointF[index + 1];
                PointF[] after = new PointF[strokeData.Count - index];

                for (int i = 0; i <= index; ++i)
                {
                    before[i] = canvas.InkSpaceToPixel(g, (PointF)strokeData.GetPoint(i));
                }
                for (int i = strokeData.Count - 1; i >= index; --i)
                {
                    after[strokeData.Count - 1 - i] = canvas.InkSpaceToPixel(g, (PointF)strokeData.GetPoint(i));
                }

                Pen yetToTravelPen = new Pen(backdropColor, thickness);
                yetToTravelPen.StartCap = LineCap.Round;
                yetToTravelPen.EndCap = LineCap.Round;
                yetToTravelPen.LineJoin = LineJoin.Round;

                Pen traveledPen = new Pen(backdropColor, thickness);
                traveledPen.DashStyle = DashStyle.Dash;
                traveledPen.StartCap = LineCap.Round;
                traveledPen.LineJoin = LineJoin.Round;
                traveledPen.DashStyle = DashStyle.Dash;

                // DrawLines needs at least two points, so a side holding a single point is
                // skipped.
                if (1 < before.Length)
                {
                    g.DrawLines(yetToTravelPen, before);
                }
                if (1 < after.Length)
                {
                    g.DrawLines(traveledPen, after);
                }

                yetToTravelPen.Dispose();
                traveledPen.Dispose();
            }
        }
        /// <summary>
        /// Draws segments of the thinned path in up to three bands around the kept point at or
        /// after index, using pens created and disposed within each call. Worked example: 20 kept
        /// points, beginIndex 8, WINDOW_BEHIND 3, WINDOW_FORWARD 5, SKIP_AHEAD 2, SKIP_FORWARD 3.
        /// The solid pen draws segments ending at 5, 6 and 7, then every second segment ending at
        /// 10 and 8. The thin pen draws segments ending at 15 and 12. SKIP_AHEAD and SKIP_FORWARD
        /// must be positive strides, since both are used as divisors and step sizes.
        /// </summary>
        protected virtual void Paint_New(PPaintContext paintContext)
        {
            Graphics g = paintContext.Graphics;

            // The cache is rebuilt only when the point count differs from the count it was last
            // built from.
            if (strokeData.Count != processedCount)
            {
                ProcessPoints(g);
            }

            KCanvas canvas = (KCanvas)base.canvas;
            if (canvas != null)
            {
                KAppState state = ((KCanvas)base.canvas).AppState;

                // 1. Create pen pair (drawColor, previewColor)
                float desiredThickness = selected ? state.SELECTED_PEN_WIDTH : state.PEN_WIDTH;
                Color drawColor = selected ? state.SELECTED_PEN_COLOR : state.PEN_COLOR;
                Color backdropColor = drawColor;
                if (state.USE_MOTION_ALPHA)
                {
                    if (going || JustDisappeared)
                    {
                        backdropColor = Color.FromArgb(128, drawColor);
                    }
                }
                // The scaled thickness is rounded to whole pixels.
                float thickness = (float)Math.Round(canvas.GetInkSpaceToPixelScale(g).X * desiredThickness);

                // 2. Figure limited range of points to consider
                int beginIndex = Array.BinarySearch(processedIndices, this.index);
                // BinarySearch returns the complement of the next larger entry when index was
                // thinned away, so beginIndex becomes the first kept point at or after index. For
                // example, kept [0, 3, 6, 9] with index 5 gives 2. An index past the last entry is
                // clamped to the last slot.
                if (beginIndex < 0) beginIndex = ~beginIndex;
                if (processedIndices.Length <= beginIndex) beginIndex = processedIndices.Length - 1;

                Pen yetToTravelPen = new Pen(backdropColor, thickness);

                int YET_BEHIND, TRAV_BEHIND, TRAV_AHEAD;
                int dII_BEHIND = state.SKIP_AHEAD;
                int dII_AHEAD = state.SKIP_FORWARD;
                // With SELECT_MOD_MOTION_PAINT on and the change selected, the windows widen to
                // cover everything before beginIndex and the full stride-sampled part after it.
                // Because TRAV_AHEAD is 0, no thin band is drawn.
                if (state.SELECT_MOD_MOTION_PAINT && IsChangeSelected())
                {
                    TRAV_BEHIND = YET_BEHIND = processedIndices.Length;
                    TRAV_AHEAD = 0;
                }
                else
                {
                    YET_BEHIND = state.WINDOW_BEHIND;
                    TRAV_BEHIND = state.WINDOW_BEHIND;
                    TRAV_AHEAD = state.WINDOW_FORWARD;
                    // A negative window means unlimited for the two behind windows and nothing for
                    // the ahead window.
                    if (YET_BEHIND < 0) YET_BEHIND = processedIndices.Length;
                    if (TRAV_BEHIND < 0) TRAV_BEHIND = processedIndices.Length;
                    if (TRAV_AHEAD < 0) TRAV_AHEAD = 0;
                }

                // The floor of 1 is needed because each segment reads the point before it.
                int yetBeginIndex = Math.Max(1, beginIndex - YET_BEHIND);
                int travEnd = Math.Min(processedPoints.Length - 1, beginIndex + TRAV_BEHIND);
                int travBeginIndex = Math.Min(processedPoints.Length - 1, beginIndex + TRAV_BEHIND + TRAV_AHEAD);

                int i;
                // Contiguous solid segments over at most YET_BEHIND kept points before beginIndex.
                for (i = yetBeginIndex; i < beginIndex; ++i)
                {
                    g.DrawLine(yetToTravelPen, processedPoints[i - 1], processedPoints[i]);
                }
                // Rounding down to a multiple of the stride ties the drawn segments to fixed
                // indices, so the sampled pattern does not shift as beginIndex moves. The walk
                // then steps back toward beginIndex, drawing every dII_BEHIND-th segment with the
                // thick pen.
                i = dII_BEHIND * (travEnd / dII_BEHIND); // travEnd == travBegin is ok
                for (; 0 < i && beginIndex <= i; i -= dII_BEHIND)
                {
                    g.DrawLine(yetToTravelPen, processedPoints[i], processedPoints[i - 1]);
                }

                // The thin band also starts at a stride multiple. It runs from travBeginIndex down
                // to just past travEnd and draws nothing when that range is empty.
                i = dII_AHEAD * (travBeginIndex / dII_AHEAD);
                if (0 < i && travEnd < i)
                {
                    int dck = 120;
                    // Darkens each RGB channel by 120 (clamped) and keeps alpha; for example, cyan
                    // (0, 255, 255) becomes (0, 135, 135).
                    Color travelColor = Color.FromArgb(yetToTravelPen.Color.A, Int255(yetToTravelPen.Color.R - dck), Int255(yetToTravelPen.Color.G - dck), Int255(yetToTravelPen.Color.B - dck));
                    // The thin band uses a pen one third as wide as the main pen.
                    Pen traveledPen = new Pen(travelColor, thickness/3);
                    while (0 < i && travEnd < i)
                    {
                        g.DrawLine(traveledPen, processedPoints[i], processedPoints[i - 1]);
                        i -= dII_AHEAD;
                    }
                    traveledPen.Dispose();
                }

                yetToTravelPen.Dispose();
            }
        }
        /// <summary>
        /// Static switch read by Paint; initialized to select Paint_New.
        /// </summary>
        private static bool USE_NEW_PAINT = true;
    }
}
