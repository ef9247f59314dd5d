using System;
using System.Collections;
using System.Collections.Generic;

using ALDEREN.KSketch.Model;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Performs multitime deep cloning operations on K-Objects
    /// </summary>
    public class KCloneUtils
    {
        private KCloneUtils() { }

        /// <summary>
        /// Use this to clone an entire subgraph.  It's faster than giving the same set for both roots and targets.
        /// </summary>
        public static Hashtable CloneEntireSubgraph(KObjectSet targets, KIdGenerator idgen)
        {
            return CloneSubgraph(GetTopRoots(targets), targets, idgen, new AllTimeNodeResolver());
        }

        /// <summary>
        /// Use this to clone an entire subgraph.  It's faster than giving the same set for both roots and targets.
        /// </summary>
        public static Hashtable CloneSubgraph(KObjectSet roots, KObjectSet targets, KIdGenerator idgen)
        {
            return CloneSubgraph(roots, targets, idgen, new AllTimeNodeResolver());
        }

        /// <summary>
        /// Same as CloneSubgraph but follows only the links active at the given time, so objects
        /// tied to the targets only at other times are not cloned.
        /// </summary>
        public static Hashtable CloneSubtree(KObjectSet roots, KObjectSet targets, KIdGenerator idgen, int time)
        {
            return CloneSubgraph(roots, targets, idgen, new SingleTimeNodeResolver(time));
        }

        /// <summary>
        /// Walks up from the targets through their Changes, level by level, and keeps every object
        /// with no change above it. The visited set makes each object count once, so a shared
        /// ancestor is added a single time and a cycle cannot loop forever.
        /// </summary>
        public static KObjectSet GetTopRoots(KObjectSet targets)
        {
            KObjectSet result = new KObjectSet();

            KObjectSet visited = new KObjectSet();

            KObjectSet line = new KObjectSet();
            KObjectSet nextLine = new KObjectSet();
            line.AddRange(targets);
            while (0 < line.Count)
            {
                foreach (KObject obj in line)
                {
                    if (!visited.Contains(obj))
                    {
                        visited.Add(obj);

                        ICollection parents = obj.Changes;
                        if (parents.Count <= 0)
                            result.Add(obj);
                        else
                            nextLine.AddRange(parents);
                    }
                }

                line.Clear();

                // Swaps the two buffers so the parents gathered here become the next level while
                // the old buffer, already cleared, is reused.
                KObjectSet temp = line;
                line = nextLine;
                nextLine = temp;
            }

            return result;
        }

        #region Helper Classes
        /// <summary>
        /// Decides which links the clone walk follows: children are the targets of a change,
        /// parents are the changes applied to an object.
        /// </summary>
        private interface NodeResolver
        {
            ICollection GetChildren(KObject obj);
            ICollection GetParents(KObject obj);
        }

        private class AllTimeNodeResolver : NodeResolver
        {
            public AllTimeNodeResolver() { }

            #region NodeResolver Members
            public ICollection GetChildren(KObject obj)
            {
                if (obj is KChange)
                    return ((KChange)obj).Targets;
                // Only a KChange has targets; every other object is a leaf of the walk.
                return new KObject[0];
            }
            public ICollection GetParents(KObject obj)
            {
                return obj.Changes;
            }
            #endregion
        }

        private class SingleTimeNodeResolver : NodeResolver
        {
            private int time;
            public SingleTimeNodeResolver(int _time)
            {
                time = _time;
            }

            #region NodeResolver Members
            public ICollection GetChildren(KObject obj)
            {
                if (obj is KChange)
                    return ((KChange)obj).GetTargets(time);
                return new KObject[0];
            }
            /// <summary>
            /// At a single time an object has at most one change, so the parent list holds zero or
            /// one entries.
            /// </summary>
            public ICollection GetParents(KObject obj)
            {
                KChange change = obj.GetChange(time);
                if (change != null)
                    return new KObject[] { change };

                return new KObject[0];
            }
            #endregion
        }
        #endregion

        #region Clone Helper Methods
        // actual implementation
        // roots is the roots of the subgraph to clone, targets << roots
        // it's ok not to specify all members of a clone subgraph in roots, that's much faster than
        // setting roots = targets.
        private static Hashtable CloneSubgraph(KObjectSet roots, KObjectSet targets, KIdGenerator idgen,
                                               NodeResolver resolver)
        {
            KObjectSet clones = new KObjectSet();
            Hashtable cloneTable = new Hashtable();

            KObjectSet subgraph = new KObjectSet();
            KObjectSet exploreSet = new KObjectSet();

            KObjectSet line = new KObjectSet();
            KObjectSet nextLine = new KObjectSet();

            ArrayList orderedTargets = new ArrayList(targets.Count);

            // figure out what parts of the roots we will clone
            {
                foreach (KObject obj in roots)
                    line.Add(obj);

                // Breadth-first walk down from the roots; everything reached is allowed to be
                // cloned, and parents outside this set are ignored later.
                while (0 < line.Count)
                {
                    subgraph.AddRange(line);
                    foreach (KObject obj in line)
                        nextLine.AddRange(resolver.GetChildren(obj));

                    line.Clear();

                    // swap(line, nextLine)
                    KObjectSet temp = line;
                    line = nextLine;
                    nextLine = temp;
                }

                line.Clear();
                nextLine.Clear();
            }

            // do our clones
            line.AddRange(targets);

            {
                int depth = 0;
                while (0 < line.Count)
                {
                    exploreSet.AddRange(line);
                    foreach (KObject obj in line)
                    {
                        foreach (KObject parent in resolver.GetParents(obj))
                        {
                            // Parents outside the subgraph are not followed, so cloning never
                            // climbs above the given roots.
                            if (subgraph.Contains(parent))
                                nextLine.Add(parent);
                        }

                        // special graph moving code
                        // make sure that parents of roots are cloned after that root
                        if (roots.Contains(obj))
                        {
                            // Removing then adding moves an already listed root to the end, so
                            // after the reverse below it sits before the parents found above it.
                            orderedTargets.Remove(obj);
                            orderedTargets.Add(obj);
                        }
                    }

                    line.Clear();

                    KObjectSet temp = line;
                    line = nextLine;
                    nextLine = temp;

                    depth++;
                }

                // switch the orientation of the targets so 
                // that the roots are clones last.  this will ensure that the parents of the
                // roots of the targets will be copied before the root clone.
                orderedTargets.Reverse();

                foreach (KObject obj in orderedTargets) {
                    // Objects already cloned from an earlier root's downward walk are skipped, so
                    // a shared descendant gets one clone, linked to each cloned parent.
                    if (cloneTable[obj] == null) {
                        KObjectSet lastLine;
                        CloneAndLinkDown(obj, exploreSet, cloneTable, idgen, resolver, line, nextLine, out lastLine);
                        clones.AddRange(lastLine);
                    }
                }

                return cloneTable;
            }
        }

        /// <summary>
        /// Clones root, then walks its children level by level and clones each child reached in
        /// exploreSet that has no clone yet, linking the child's clone to its parent's clone in
        /// both directions. Returns the root's clone; lastLine receives the last buffer swapped out.
        /// line and nextLine are caller buffers cleared on entry.
        /// </summary>
        private static KObject CloneAndLinkDown(KObject root, KObjectSet exploreSet, Hashtable cloneTable, KIdGenerator idgen, NodeResolver resolver, KObjectSet line, KObjectSet nextLine, out KObjectSet lastLine)
        {
            line.Clear();
            nextLine.Clear();

            KObject result = (KObject)cloneTable[root];
            if (result != null)
            {
                lastLine = line;
                return result;
            }

            result = (KObject)root.Clone(idgen);

            cloneTable[root] = result;
            line.Add(root);

            while (0 < line.Count)
            {
                foreach (KObject obj in line)
                {
                    foreach (KObject child in resolver.GetChildren(obj))
                    {
                        if (exploreSet.Contains(child))
                        {
                            // The parent is always a KChange here, because only a change yields
                            // children through the resolver.
                            KChange newParent = (KChange)cloneTable[obj];
                            KObject newChild = (KObject)cloneTable[child];
                            if (newChild == null)
                            {
                                newChild = (KObject)child.Clone(idgen);
                                cloneTable[child] = newChild;
                                nextLine.Add(child);
                            }
                            newParent.Targets.Add(newChild);
                            newChild.Changes.Add(newParent);
                        }
                    }
                }

                // Only clears when another level follows; on the last pass the empty nextLine
                // becomes line and ends the loop.
                if (0 < nextLine.Count)
                    line.Clear();

                KObjectSet temp = line;
                line = nextLine;
                nextLine = temp;
            }

            lastLine = nextLine;
            return result;
        }

        #endregion
    }
}
