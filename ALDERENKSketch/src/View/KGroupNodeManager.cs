/*
 * Keeps one dotted outline node for each distinct set of stroke graphics that changes act on, so
 * strokes moved together are shown as a group. AddChange turns a change into an ID-sorted list of
 * the KGraphic objects it reaches. It then reuses a stored list with identical members or creates
 * a new KGroupPPath under the canvas's GroupFeedbackNode. The two hashtables must stay in step:
 * changes maps each change to the exact list object that keys groups, and RemoveChange drops a
 * group's node once its last change leaves. Every public method does nothing when
 * AppState.GNMEnabled is false.
 */
using System;
using System.Collections;
using System.Drawing.Drawing2D;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.CutCopyPaste;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.View
{
    public class KGroupNodeManager
	{
        private KCanvas canvas;

        // keys: list of all KGraphics within each group, sorted by ID
        // values: KGroupPPath drawn for the group
        private Hashtable groups;

        // keys: KChange objects
        // values: list of KGraphics for the corresponding group
        private Hashtable changes;

        public KGroupNodeManager(KCanvas canvas)
        {
            this.canvas = canvas;
            groups = new Hashtable();
            changes = new Hashtable();
        }

        /// <summary>
        /// Returns the list the change was filed under. It returns null when the manager is off,
        /// the change is a KMetaChange, or it reaches fewer than two graphics. Example: a change
        /// targeting strokes with IDs 7 and 3 yields the list [3, 7]. A later change on those same
        /// two strokes finds that stored list and is added to its existing KGroupPPath instead of
        /// creating a second outline.
        /// </summary>
        public IList AddChange(KChange c)
        {
            if (!canvas.AppState.GNMEnabled)
            {
                return null;
            }

            if (c is KMetaChange)
            {
                return null;
            }

            ArrayList graphicList = GenerateGraphicList(c);
            // A single graphic, or none, forms no group, so nothing is drawn or recorded for this
            // change.
            if (graphicList.Count <= 1)
            {
                return null;
            }

            // ArrayList keys hash by reference, so a list with equal contents has to be found by
            // scanning rather than by a hashtable lookup.
            ArrayList similarGraphicList = FindMatchingList(graphicList);
            if (similarGraphicList == null)
            {
                // The KGroupPPath constructor records this first change and computes its outline
                // at the current time.
                KGroupPPath gp = new KGroupPPath(canvas, c, graphicList);
                groups[graphicList] = gp;
                canvas.GroupFeedbackNode.AddChild(gp);

                // The freshly built list becomes the key shared by both hashtables for this group.
                similarGraphicList = graphicList;
            }
            else
            {
                KGroupPPath gp = (KGroupPPath)groups[similarGraphicList];
                gp.Changes.Add(c);
            }
            // Storing the exact key object lets RemoveChange index groups directly without another
            // scan.
            changes[c] = similarGraphicList;
            return similarGraphicList;
        }

        /// <summary>
        /// Changes that were never filed are ignored. When the removed change was its group's last
        /// one, the key and the outline node are both discarded, so a later matching change starts
        /// a fresh group.
        /// </summary>
        public void RemoveChange(KChange c)
        {
            if (!canvas.AppState.GNMEnabled)
            {
                return;
            }

            if (changes.Contains(c))
            {
                ArrayList graphicList = (ArrayList)changes[c];
                changes.Remove(c);
                KGroupPPath gp = (KGroupPPath)groups[graphicList];
                gp.Changes.Remove(c);
                if (gp.Changes.Count == 0)
                {
                    groups.Remove(graphicList);
                    canvas.GroupFeedbackNode.RemoveChild(gp);
                }
            }
        }

        /// <summary>
        /// Regroups the change from its current Targets by removing and re-adding it, so it can
        /// move to another or a new group. Returns what AddChange returns.
        /// </summary>
        public IList ModifyChange(KChange c, KObject[] targetsAdded, KObject[] targetsRemoved)
        {
            if (!canvas.AppState.GNMEnabled)
            {
                return null;
            }

            RemoveChange(c);
            return AddChange(c);
        }

        /// <summary>
        /// Redraws every group outline at the time controller's current index, but only when both
        /// GNMEnabled and GNMUpdateEnabled are set.
        /// </summary>
        public void Update()
        {
            if (canvas.AppState.GNMEnabled && canvas.AppState.GNMUpdateEnabled)
            {
                foreach (KGroupPPath p in groups.Values)
                {
                    p.Update(canvas, canvas.AppState.TimeCtrlr.TimeIndex);
                }
            }
        }

        private ArrayList GenerateGraphicList(KChange c)
        {
            return GenerateGraphicList(c, null, null);
        }

        /// <summary>
        /// Starts from the change's targets, removes removeTargets, adds addTargets, and adds the
        /// Affected objects of any target that is itself a change. It then keeps only KGraphic
        /// entries, sorted by ascending ID. Sorting makes two lists for the same graphics match
        /// element by element regardless of target order, which FindMatchingList depends on.
        /// </summary>
        private ArrayList GenerateGraphicList(KChange c, KObject[] removeTargets, KObject[] addTargets)
        {
            IList targets = c.Targets;
            KObjectSet graphics = new KObjectSet();
            graphics.AddRange(targets);
            if(removeTargets != null )
            {
                for (int i = 0; i < removeTargets.Length; ++i)
                {
                    graphics.Remove(removeTargets[i]);
                }
            }

            if( addTargets != null)
            {
                graphics.AddRange(addTargets);
            }
            
            for (int i = 0; i < targets.Count; ++i)
            {
                if(targets[i] is KChange)
                {
                    graphics.AddRange(((KChange)targets[i]).Affected);
                }
            }

            // Non-graphic entries, including the nested change targets themselves, are filtered
            // out by the loop below.
            KObject[] array = (KObject[])graphics.ToArray(typeof(KObject));
            ArrayList graphicList = new ArrayList(array.Length);
            for (int i = 0; i < array.Length; ++i)
            {
                if (array[i] is KGraphic)
                {
                    graphicList.Add(array[i]);
                }
            }

            graphicList.TrimToSize();
            graphicList.Sort(new IDComparer());
            return graphicList;
        }

        /// <summary>
        /// Orders KObjects by ascending ID; any element that is not a KObject makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private class IDComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                KObject ax = (KObject)x;
                KObject ay = (KObject)y;

                return ax.ID.CompareTo(ay.ID);
            }
        }

        /// <summary>
        /// Returns the stored key holding the same objects (reference comparison) in the same order
        /// as graphicList, or null if none does. Since every list is ID-sorted, matching order
        /// means matching membership: [3, 7] matches a stored [3, 7] but not [3, 7, 9].
        /// </summary>
        private ArrayList FindMatchingList(IList graphicList)
        {
            foreach (ArrayList al in groups.Keys)
            {
                if (al.Count == graphicList.Count)
                {
                    bool identical = true;
                    for (int j = 0; j < al.Count; ++j)
                    {
                        if (al[j] != graphicList[j])
                        {
                            identical = false;
                            break;
                        }
                    }

                    if (identical)
                    {
                        return al;
                    }
                }
            }

            return null;
        }
    }
}
