/*
 * Geometry helpers over stroke points: flatten strokes, path transforms and changes into
 * pixel-space PointF arrays, then derive a convex hull, an outward-expanded outline, a vertex
 * centroid or an area. The hull is the only stateful part. A private instance converts the points
 * to CHPoint, quicksorts them by x then y, splits them by the line from the first to the last
 * sorted point into two circular doubly linked lists, and prunes each list. It then concatenates
 * the two lists into one cycle.
 */
using System;
using System.Collections;
using System.Drawing;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Components;

namespace ALDEREN.KSketch.Util {
    /// <summary>
    /// Utility functions for K graphics.
    /// </summary>
    public partial class KGeometry {

        #region Public functions

        public static PointF[] ConvexHull (IList kObjects, int time, KCanvas canvas, Hashtable overrides) {
            // Collects the points of every object at the given time, honouring override matrices,
            // then hulls them.
            return ConvexHull (KObjectsToPointFs (kObjects, time, overrides));
        }
        public static PointF[] ConvexHull (PointF[] pts) {
            // Null gives null. Zero or one point is returned unchanged by the instance hull.
            if (pts == null) return null;
            // Set up the hull engine...
            KGeometry g = new KGeometry (pts);
            // Get the hull!
            return g.ConvexHull ();
        }

        /// <summary>Self computation version</summary>
        public static PointF[] ExpandPolygon (PointF[] polygon, float delta) {
            // Builds an outline at distance delta around the closed polygon. Each edge is shifted
            // along its perpendicular, and corners are rounded. Empty or null input gives null,
            // and a single point gives an octagon of radius delta.
            if (polygon == null || polygon.Length == 0) return null;
            if (polygon.Length == 1) return ExpCreatePoint (polygon [0], delta);

            ArrayList expanded = new ArrayList (polygon.Length * 2);

            // find another point that break the dupilicate
            PointF ptA = PointF.Empty;
            // Scanning backwards finds the last point that differs from the first, so the closing
            // edge gives the starting normal. If every point is the same, an octagon is returned.
            PointF ptB = polygon [0];
            for (int i = polygon.Length - 1; i >= 0; i--) {
                if (!polygon [i].Equals (ptB)) {
                    ptA = polygon [i];
                    break;
                } else if (i == 0) {
                    return ExpCreatePoint (polygon [0], delta);
                }
            }

            // Primary points
            PointF oldV = ExpComputePerpendicular (ptA, ptB, delta);
            PointF newV;
            // Each edge runs from point i to the next one, with the last edge wrapping to point 0.
            // Zero-length edges are skipped, because their perpendicular would divide by zero.
            for (int i = 0; i < polygon.Length; i++) {
                ptA = polygon [i];
                ptB = (i == polygon.Length - 1) ? polygon [0] : polygon [i + 1];
                if (ptA.Equals (ptB)) continue;

                // New point
                newV = ExpComputePerpendicular (ptA, ptB, delta);
                // Intermediate points
                double radian = Math.Acos ((newV.X * oldV.X + newV.Y * oldV.Y) / (delta * delta));
                // Both normals have length delta, so the Acos argument is their cosine. Every
                // whole pi/4 of turn adds one rounding point: a 90-degree turn adds one, a
                // 180-degree turn adds three. A ratio pushed past ±1 by rounding makes Acos return
                // NaN, and then no points are added.
                while (radian > Math.PI / 4) {
                    radian -= Math.PI / 4;
                    // turn to the new desired line
                    oldV = new PointF (
                        (float)(newV.X * Math.Cos (radian) - newV.Y * Math.Sin (radian)),
                        (float)(newV.X * Math.Sin (radian) + newV.Y * Math.Cos (radian)));
                    // The rounding points lie at distance delta from the corner, on newV rotated
                    // by the angle still remaining.
                    expanded.Add (new PointF (ptA.X + oldV.X, ptA.Y + oldV.Y));
                }
                // Add the new points
                expanded.Add (new PointF (ptA.X + newV.X, ptA.Y + newV.Y)); // A
                expanded.Add (new PointF (ptB.X + newV.X, ptB.Y + newV.Y)); // B
                oldV = newV;
            }
            // The list is non-empty here, because at least one edge had distinct ends. Repeating
            // the first point closes the outline.
            expanded.Add (expanded [0]);

            return (PointF[])expanded.ToArray (typeof (PointF));
        }
        private static PointF ExpComputePerpendicular (PointF ptA, PointF ptB, float delta) {
            PointF v = new PointF (ptB.X - ptA.X, ptB.Y - ptA.Y);
            // The edge vector is rotated a quarter turn: (x, y) becomes (-y, x).
            PointF p = new PointF (-v.Y, v.X);
            return SetVectorLength (p, delta);
        }
        private static PointF[] ExpCreatePoint (PointF pt, float delta) {
            float d1 = delta;
            // The diagonals use delta/√2 per axis, so all eight points sit at distance delta. They
            // run from +X through +Y, -X and -Y.
            float d2 = (float)(delta / Math.Sqrt (2));
            PointF[] list = new PointF [8];
            list [0] = new PointF (pt.X + d1, pt.Y);
            list [1] = new PointF (pt.X + d2, pt.Y + d2);
            list [2] = new PointF (pt.X, pt.Y + d1);
            list [3] = new PointF (pt.X - d2, pt.Y + d2);
            list [4] = new PointF (pt.X - d1, pt.Y);
            list [5] = new PointF (pt.X - d2, pt.Y - d2);
            list [6] = new PointF (pt.X, pt.Y - d1);
            list [7] = new PointF (pt.X + d2, pt.Y - d2);
            return list;
        }

        public static PointF NormalizeVector (PointF vec) {
            return SetVectorLength (vec, 1);
        }
        public static PointF SetVectorLength (PointF vec, float newLength) {
            // A zero vector gives NaN components, because len is 0.
            double len = Math.Sqrt (vec.X * vec.X + vec.Y * vec.Y);
            return new PointF ((float)(vec.X / len) * newLength, (float)(vec.Y / len) * newLength);
        }

        public static PointF Centroid (PointF[] pts) {
            // This is the mean of the vertices, not the area centroid: (0,0), (2,0), (2,2) gives
            // (4/3, 2/3). Null or empty input gives PointF.Empty.
            if (pts == null || pts.Length == 0) return PointF.Empty;
            Int32 vertices = pts.Length;
            float x = 0f, y = 0f;

            for (Int32 i = 0; i < vertices; i++) {
                x += pts [i].X;
                y += pts [i].Y;
            }

            return new PointF (x / vertices, y / vertices);
        }
        public static PointF Centroid (ICollection strokes) {
            // Averages each stroke's own point mean, so every stroke weighs the same whatever its
            // point count. An empty collection gives PointF.Empty.
            ArrayList list = new ArrayList (strokes.Count);
            foreach (KStroke s in strokes) {
                list.Add (Centroid (KStrokeDataToPointFs (s.Data)));
            }
            return Centroid ((PointF[])list.ToArray (typeof (PointF)));
        }

        public static double Area (PointF[] pts) {
            // Signed triangle areas from the vertex mean add up to the polygon's signed area. For
            // the unit square each of the 4 triangles gives 0.5, so the sum is 2 and the result is
            // 1. An empty array gives 0.
            Int32 vertices = pts.Length;
            PointF ctroid = Centroid (pts);
            Double area = 0f;

            for (Int32 i = 0; i < vertices; i++) {
                area += Area (ctroid, pts [i], pts [(i + 1) % vertices]);
            }

            return Math.Abs (area / 2);
        }

        public static double Area (PointF p0, PointF p1, PointF p2) {
            // Twice the signed area. It is positive when p0, p1, p2 turn counter-clockwise in y-up
            // axes: (0,0), (1,0), (0,1) gives 1.
            return p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y);
        }
        #endregion

        #region Convert Data Structures

        /// <summary>Convert the KObjects into PointFs (either real world or local)</summary>
        /// <remarks>Identify the strokes involved in targets, instead of the targets themself</remarks>
        public static PointF[] KObjectsToPointFs (IList kObjects, int time) {
            // No override matrices.
            return KObjectsToPointFs (kObjects, time, null);
        }
        /// <summary>Convert the KObjects into PointFs (either real world or local) with overriding matrices</summary>
        /// <remarks>Identify the strokes involved in targets, instead of the targets themself</remarks>
        public static PointF[] KObjectsToPointFs (IList kObjects, int time, Hashtable overrides) {
            // A stroke uses its own matrix at the given time, with overrides. A path transform
            // uses its stroke data under the path view matrix. A change recurses into its
            // MetaTargets. Other objects add no points, and the points keep input order.
            ArrayList points = new ArrayList ();
            for (int i = 0; i < kObjects.Count; i++) {
                KObject o = (KObject)kObjects [i];
                if (o is KStroke || o is KPathTransform) {
                    KStrokeData d = null;
                    PMatrix m = null;
                    if (o is KStroke) {
                        KStroke s = (KStroke)o;
                        d = s.Data;
                        m = s.GetMatrix (time, overrides);
                    } else {
                        KPathTransform pt = (KPathTransform)o;
                        d = pt.StrokeData;
                        m = pt.GetPathViewMatrix (time);
                    }
                    points.AddRange (KStrokeDataToPointFs (d, m));
                } else if (o is KChange) {
                    KChange c = (KChange)o;
                    points.AddRange (KObjectsToPointFs (c.MetaTargets, time, overrides));
                }
            }
            return (PointF[])points.ToArray (typeof (PointF));
        }

        public static PointF[] KStrokeDataToPointFs (KStrokeData data, PMatrix m) {
            // The ink-to-pixel scale is applied first, then the matrix. A null matrix leaves the
            // points scaled only.
            PointF ink2pixel = data.InkToPixelScale;
            PointF[] result = new PointF [data.Count];
            for (int i = 0; i < data.Count; i++) {
                PointF pt = data.GetPoint (i);
                PointF ptpix = new PointF (pt.X * ink2pixel.X, pt.Y * ink2pixel.Y);
                if (m == null) {
                    result [i] = ptpix;
                } else {
                    result [i] = m.Transform (ptpix);
                }
            }
            return result;
        }
        /// <summary>Convert a KStroke to PointFs in real-world coordinates</summary>
        public static PointF[] KStrokeDataToPointFs (KStrokeData data) {
            // No matrix, so the points are only scaled to pixels.
            return KStrokeDataToPointFs (data, null);
        }

        #endregion

        #region Convex Hull

        private KGeometry (PointF[] pts) {
            // Null input leaves pts null. The static ConvexHull returns before constructing in
            // that case.
            this.pts = PointFsToCHPoints (pts);
        }

        /// <summary>this is the main thing to call to actually compute the convex hull</summary>
        private PointF[] ConvexHull () {
            // The hull cycle comes out as p_u, the lower-side points right to left, p_l, then the
            // upper-side points left to right.
            int l = pts.Length;
            if (l <= 1) return CHPointsToPointFs (pts);
            // Sorting puts the smallest x (then y) first as p_l and the largest last as p_u.
            Polysort.Quicksort (pts);

            CHPoint p_l = pts [0], p_u = pts [l - 1];
            CDLL lower = new CDLL (p_l), upper = new CDLL (p_l);
            for (int i = 0; i < l; i++) {
                // A positive area puts the point on the left of p_l→p_u in y-up axes, and it goes
                // to the upper list. A negative area sends it to the lower list. Collinear points,
                // including p_l and p_u themselves, are dropped.
                double a = CHPoint.Area2 (p_l, p_u, pts [i]);
                if (a > 0) {
                    upper = upper.Append (new CDLL (pts [i]));
                } else if (a < 0) {
                    lower = lower.Prepend (new CDLL (pts [i]));
                }
            }
            // Lower reads p_u, then decreasing x, then p_l. Upper gets p_u appended and then steps
            // to its p_l node, so it reads p_l, increasing x, p_u.
            lower = lower.Prepend (new CDLL (p_u));
            upper = upper.Append (new CDLL (p_u));
            upper = upper.Next;

            // Every kept vertex makes a strictly negative turn. Collinear input such as (0,0),
            // (1,1), (2,2) leaves lower as [p_u] and upper as [p_l], giving a two-point hull.
            eliminate (lower);
            eliminate (upper);

            // Lower ends with p_l and upper starts with it. Deleting the trailing copy keeps each
            // endpoint once in the concatenated cycle.
            if (lower.Prev.val.Equals (upper.val) && !lower.SizeOne) {
                // hull is empty, b/c everything is backwards!
                // so, get rid of the unwanted extra lower...
                lower.Prev.Delete ();
            }

            if (upper.Prev.val.Equals (lower.val) && !upper.SizeOne) {
                // same deal, other direction.
                upper.Prev.Delete ();
            }

            // Lower is copied first, followed directly by upper.
            CHPoint[] hull = new CHPoint [lower.Size () + upper.Size ()];
            lower.CopyInto (hull, 0);
            upper.CopyInto (hull, lower.Size ());
            return CHPointsToPointFs (hull);
        }

        /// <summary>
        /// Walks the cycle from start, testing each node with the next two. A turn with
        /// non-negative area deletes the middle node and steps back one, so the previous triple is
        /// tested again. The walk ends once it has passed start's original predecessor and returned
        /// to start.
        /// </summary>
        private void eliminate (CDLL start) {
            CDLL last = start,
                first_non_left = start.Prev;
            bool looped = false;
            while (last.Next != start || !looped) {
                if (last.Next == first_non_left) {
                    looped = true;
                }
                if (CHPoint.Area2 (last.val, last.Next.val, last.Next.Next.val) < 0) {
                    // keep the point, move on...
                    last = last.Next;
                } else {
                    // don't need the point, yank it...
                    last.Next.Delete ();
                    // The deleted node's links are nulled, so the walk continues from its
                    // still-linked predecessor.
                    last = last.Prev;
                }
            }
        }
        
        /// <summary>
        /// In-place Hoare-style quicksort driven only by Ordered.Less. The CHPoint[] is passed as
        /// Ordered[] through array covariance.
        /// </summary>
        private class Polysort {
            private static void swap (CHPoint[] arr, int s, int t) {
                CHPoint tmp = arr [s]; arr [s] = arr [t]; arr [t] = tmp;
            }
            private static void swap (Ordered[] arr, int s, int t) {
                Ordered tmp = arr [s]; arr [s] = arr [t]; arr [t] = tmp;
            }

            private static void qsort (Ordered[] arr, int a, int b) {
                if (a < b) {
                    int left = a, right = b;
                    // The pivot value is taken before swapping, so moving elements does not change
                    // it.
                    CHPoint mid = (CHPoint)arr [(left + right) / 2];
                    do {
                        while (arr [left].Less (mid)) left++;
                        while (mid.Less (arr [right])) right--;
                        if (left <= right) {
                            swap (arr, left, right);
                            left++; right--;
                        }
                    } while (left <= right);

                    qsort (arr, a, right);
                    qsort (arr, left, b);
                }
            }

            /// <summary>
            /// An empty array gives qsort(0, -1), which does nothing.
            /// </summary>
            public static void Quicksort (Ordered[] arr) { qsort (arr, 0, arr.Length - 1); }
        }

        // Klass: CDLL
        // Circularly-doubly-linked list used for finding convex hull
        private class CDLL {
            /// <summary>
            /// A single node links to itself in both directions.
            /// </summary>
            CDLL prev, next;
            public CHPoint val;
            /// <summary>
            /// The new node starts as its own one-element cycle.
            /// </summary>
            public CDLL (CHPoint val) { this.val = val; next = prev = this; }
            public CDLL Prev { get { return prev; } }
            public CDLL Next { get { return next; } }
            public bool SizeOne { get { return next == this; } }
            public void Delete () { next.prev = prev; prev.next = next; next = prev = null; }
            /// <summary>
            /// Inserts the node just before this one and returns it. Repeated Prepend on the
            /// returned node builds the list in reverse order.
            /// </summary>
            public CDLL Prepend (CDLL elt) { elt.next = this; elt.prev = prev; prev.next = elt; prev = elt; return elt; }
            /// <summary>
            /// Inserts the node just after this one and returns it.
            /// </summary>
            public CDLL Append (CDLL elt) { elt.prev = this; elt.next = next; next.prev = elt; next = elt; return elt; }
            /// <summary>
            /// Counts nodes by walking forward until it is back at this node.
            /// </summary>
            public int Size () { int i = 0; CDLL o = this; do { i++; o = o.next; } while (o != this); return i; }
            public void PrintFwd () { CDLL cur = this; do { System.Console.WriteLine (cur.val); cur = cur.next; } while (cur != this); System.Console.WriteLine (); }
            public void CopyInto (CHPoint[] vals, int i) { CDLL cur = this; do { vals [i++] = cur.val; cur = cur.next; } while (cur != this); }
        }
        // Klass: CHPoint
        // Point two doubles that has static random number  genertor

        private class CHPoint : Ordered {
            private static readonly System.Random rnd = new System.Random ();
            public static CHPoint Random (int w, int h) { return new CHPoint (rnd.Next (w), rnd.Next (h)); }
            private double x, y;
            public double X { get { return x; } set { x = value; } }
            public double Y { get { return y; } set { y = value; } }
            public CHPoint (double x, double y) { this.x = x; this.y = y; }
            public override String ToString () { return "(" + x + ", " + y + ")"; }
            /// <summary>
            /// Exact coordinate comparison, with no tolerance.
            /// </summary>
            public bool Equals (CHPoint p2) { return this.x == p2.x && this.y == p2.y; }
            public override bool Less (Ordered o2) {
                // sort vertically...
                CHPoint p2 = (CHPoint)o2;
                // Orders by x first, breaking ties by y.
                return (x < p2.x) || (x == p2.x && y < p2.y);
            }

            public static double Area2 (CHPoint p0, CHPoint p1, CHPoint p2) {
                // Twice the signed triangle area, matching the PointF overload of Area.
                return p0.x * (p1.y - p2.y) + p1.x * (p2.y - p0.y) + p2.x * (p0.y - p1.y);
            }
        }

        // Klass: Ordered
        // Some object that can be ordered!
        public abstract class Ordered {
            /// <summary>
            /// Strict ordering used by Polysort; equal items must return false both ways.
            /// </summary>
            public abstract bool Less (Ordered that);
        }
        private static CHPoint[] PointFsToCHPoints (PointF[] inPts) {
            if (inPts == null) return null;
            CHPoint[] chPts = new CHPoint [inPts.Length];
            for (int i = 0; i < inPts.Length; i++) {
                chPts [i] = new CHPoint (inPts [i].X, inPts [i].Y);
            }
            return chPts;
        }

        /// <summary>
        /// The converted points, sorted in place while the hull is computed.
        /// </summary>
        CHPoint[] pts;

        #endregion

        /// <summary>
        /// Converts back to float coordinates; null stays null.
        /// </summary>
        private static PointF[] CHPointsToPointFs (CHPoint[] chPts) {
            if (chPts == null) return null;
            PointF[] outPts = new PointF [chPts.Length];
            for (int i = 0; i < chPts.Length; i++) {
                outPts [i] = new PointF ((float)chPts [i].X, (float)chPts [i].Y);
            }
            return outPts;
        }
    }
}
