/*
 * Bundles, for one time, a set of child objects, a set of parent changes, and a selection narrowed
 * to the children's graphics. The first read of any derived property computes all the related
 * change and transform data together and caches it. Later model edits are not reflected in the
 * cached values. Inside the computation the order matters: the ancestor feeds the correction
 * matrix, and that matrix together with match and the deepest graphic match feeds the interactor
 * data, whose center is exposed.
 */
using System;
using System.Collections;
using System.Drawing;

using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util {
    /// <summary>
    /// Type I hook set.
    /// </summary>
    public class KHookupSet {
        private int time;
        private KObjectSet children;
        private KObjectSet parents;
        private KSelection subSelection;
        private KSelection fullSelection;
        private bool derivedDataComputed;
        private KChange ancestor;
        private KChange match;
        private KChange childDeepestMatch;
        private KChange graphicDeepestMatch;
        private KChange deepestCommonChange;
        private PointF center;
        private PMatrix startingMatrix;
        private KInteractorData interactorData;
        private PMatrix ancestorCorrectionMatrix;

        public KHookupSet (int _time, ICollection _children, ICollection _parents, KSelection _fullSelection,
            bool reuseFullSelection /* _fullSelection must have same graphic set as _children, also desc depth should be 0 */) {
            this.time = _time;
            // A KObjectSet argument is kept as the same instance; any other collection is copied.
            this.children = _children is KObjectSet ? (KObjectSet)_children : new KObjectSet (_children);
            this.parents = _parents is KObjectSet ? (KObjectSet)_parents : new KObjectSet (_parents);
            this.fullSelection = _fullSelection;
            // With reuseFullSelection set, the sub selection is the full selection object itself.
            this.subSelection = fullSelection;

            if (!reuseFullSelection) {
                // create sub selection
                KObjectSet gs = new KObjectSet ();
                // Otherwise the sub selection holds the strokes that the full selection relates to
                // each child.
                foreach (KObject o in children) {
                    gs.AddRange (fullSelection.GetSelectedGraphics (o));
                }
                this.subSelection = new KSelection (fullSelection.Model, KSelectionType.STROKES, gs);
            }

            this.derivedDataComputed = false;
            this.ancestor = null;
            this.match = null;
            this.childDeepestMatch = null;
            this.graphicDeepestMatch = null;
            this.deepestCommonChange = null;
            this.startingMatrix = null;
            this.ancestorCorrectionMatrix = null;
            this.center = PointF.Empty;
            this.interactorData = null;
        }

        private void CheckDerivedData () {
            // Once the flag is set it is never cleared, so these values are computed at most once
            // per instance.
            if (!derivedDataComputed) {
                int depth = fullSelection.DepthIndex;
                this.ancestor = ComputeAncestor (time, depth);
                this.match = ComputeMatch (time, depth);
                this.childDeepestMatch = ComputeChildDeepestMatch (time);
                this.graphicDeepestMatch = ComputeGraphicDeepestMatch (time);
                this.deepestCommonChange = ComputeDeepestCommonChange (time);
                this.startingMatrix = ComputeStartingMatrix (time, depth, match);
                this.ancestorCorrectionMatrix = ComputeAncestorCorrectionMatrix (time, depth, ancestor);
                this.interactorData = ComputeInteractorData (time, depth, match, childDeepestMatch, graphicDeepestMatch, ancestor, fullSelection, ancestorCorrectionMatrix);
                this.center = ComputeCenter (interactorData);
                this.derivedDataComputed = true;
            }
        }

        public KObjectSet ChildrenObject { get { return children; } }
        public KObjectSet ParentsObject { get { return parents; } }
        public KSelection SubSelection { get { return subSelection; } }
        public KChange Ancestor { get { CheckDerivedData (); return ancestor; } }
        public KChange Match { get { CheckDerivedData (); return match; } }
        public KChange ChildDeepestMatch { get { CheckDerivedData (); return childDeepestMatch; } }
        public KChange GraphicDeepestMatch { get { CheckDerivedData (); return graphicDeepestMatch; } }
        public KChange DeepestCommonChange { get { CheckDerivedData (); return deepestCommonChange; } }
        public PointF Center { get { CheckDerivedData (); return center; } }
        public PMatrix StartingMatrix { get { CheckDerivedData (); return startingMatrix; } }
        public KInteractorData InteractorData { get { CheckDerivedData (); return interactorData; } }
        public PMatrix AncestorCorrectionMatrix { get { CheckDerivedData (); return ancestorCorrectionMatrix; } }

        /// <summary>
        /// Compares every ordered pair of distinct parents, so each pair is checked twice. Zero or
        /// one parent always passes.
        /// </summary>
        public bool InvariantsObserved () {
            // check that all parents do not overlap
            bool disjoint = true;
            foreach (KChange p1 in parents) {
                foreach (KChange p2 in parents) {
                    if (p1 != p2 && p1.GetInterval ().Overlaps (p2.GetInterval ())) {
                        disjoint = false;
                    }
                }
            }
            return disjoint;
        }

        /// <summary>
        /// Picks the parent with the latest start at or before time; on equal starts the first one
        /// found is kept. For example, starts 0, 10 and 20 at time 15 give the change starting at
        /// 10. If no parent has started, the result is null.
        /// </summary>
        private KChange ComputeAncestor (int time, int depth) {
            KChange ancestor = null;
            foreach (KChange c in parents) {
                if (c.StartTime <= time) {
                    if (ancestor == null || ancestor.StartTime < c.StartTime) {
                        ancestor = c;
                    }
                }
            }
            return ancestor;
        }
        /// <summary>
        /// A match exists only when the first child's change at this time targets exactly the
        /// children set and every other child has that same change instance. No children, or any
        /// mismatch, gives null.
        /// </summary>
        private KChange ComputeMatch (int time, int depth) {
            KChange match = null;
            foreach (KObject o in children) {
                // determine whether all graphics share same change
                if (match == null) {
                    match = o.GetChange (time);

                    // check whether they match exactly
                    if (match != null && children.SameAs (match.Targets)) {
                        continue;
                    }
                    match = null;
                    break;
                }
                if (match != o.GetChange (time)) {
                    match = null;
                    break;
                }
            }
            return match;
        }
        private KChange ComputeChildDeepestMatch (int time) {
            // The deepest match within the sub selection, restricted to the children.
            return subSelection.FindDeepestMatch (time, (KObject[])children.ToArray (typeof (KObject)));
        }
        private KChange ComputeGraphicDeepestMatch (int time) {
            return subSelection.FindDeepestMatch (time);
        }
        private KChange ComputeDeepestCommonChange (int time) {
            // find the deepest-level common change to all children
            return KChange.GetCommonChange ((KObject[])children.ToArray (typeof (KObject)), time);
        }
        private KInteractorData ComputeInteractorData (int time, int depth, KChange match, KChange childDeepestMatch, KChange graphicDeepestMatch, KChange ancestor,
            KSelection fullSelection, PMatrix ancestorCorrectionMatrix) {
            // set center
            if (match != null) {
                // set transformations for subsequent changes
                return match.InteractorData;
            } else if (graphicDeepestMatch != null) { // change instead of graphics now
                // Priority is match, then the deepest graphic match, then the ancestor. Unlike the
                // match branch, these two return clones of the change's data.
                return (KInteractorData)graphicDeepestMatch.InteractorData.Clone ();
            } else if (ancestor != null) {
                return (KInteractorData)ancestor.InteractorData.Clone ();
            } else {
                // With no related change, the center is the vertex mean of the full selection's
                // graphic points at this time.
                PointF pt = KGeometry.Centroid (KGeometry.KObjectsToPointFs (fullSelection.Graphics, time));
                // Never null: ComputeAncestorCorrectionMatrix always returns a matrix.
                pt = ancestorCorrectionMatrix.Transform (pt);
                return new KInteractorData (pt, 0);
            }
        }
        private PointF ComputeCenter (KInteractorData iData) {
            return iData.Center;
        }
        private PMatrix ComputeStartingMatrix (int time, int depth, KChange match) {
            if (match != null) {
                // The match's level matrix at this time; without a match, identity.
                return match.GetLevelMatrix (time);
            }
            return new PMatrix ();
        }
        private PMatrix ComputeAncestorCorrectionMatrix (int time, int depth, KChange ancestor) {
            // Identity when there is no ancestor; otherwise the inverse of the ancestor's matrix
            // at this time.
            PMatrix ancestorCorrMat = new PMatrix ();
            if (ancestor != null) {
                PMatrix ancestorMat = ancestor.GetMatrix (time);
                ancestorMat.Invert ();
                ancestorCorrMat.Multiply (ancestorMat);
            }
            return ancestorCorrMat;
        }
        private KObject GetOneChild () {
            KObject child = null;
            IEnumerator iter = children.GetEnumerator ();
            // Null when there are no children.
            if (iter.MoveNext ()) child = (KObject)iter.Current;
            return child;
        }
    }
}
