using System;
using System.Collections.Generic;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Operations;
using System.Collections;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// The constructor always throws, so no instance of this class can be created.
    /// </summary>
    public class KModelOpCollector
    {
        // KModel associated with this collector.
        KModel model;
        // Objects that should be actualized during Issue
        KObjectSet objectsToAdd;
        // Changes and Objects whose changes need to be removed during UpdateChanges
        KObjectSet objectsToRemove;       
        /// <summary>
        /// Per change, the targets that have been removed during the cycle so far.
        /// </summary>
        KMultiMap targetsToRemove;
        KMultiMap targetsToAdd;
        // Obejcts that should be modified at end of interaction
        Hashtable toModify;
        // WayResult RW_UNIQUE contains will still be in a way even though
        //   they could have been removed. When we IssueChanges the objects
        //   will not be removed if contained here.
        Hashtable activeAtStart;
        /// <summary>
        /// Objects whose removal is to be held back when changes are issued.
        /// </summary>
        KObjectSet suppressRemoval;

		//Both descriptions of targets needed:
		//  Reverse needed for finding time ranges for visibility;
		//  Regular needed for removing

        public KModelOpCollector(KModel _model)
        {
            model = _model;
            objectsToAdd = new KObjectSet();
            objectsToRemove = new KObjectSet();
            targetsToRemove = new KMultiMap();
            targetsToAdd = new KMultiMap();
            toModify = new Hashtable();
            activeAtStart = new Hashtable();
            suppressRemoval = new KObjectSet();

            throw new System.InvalidOperationException("KModelOpCollector: This class has never been finshed");
        }

        
        // Automatically remove a change or object if all of its targets have been
        //    emptied at some point in the cycle - never quite worked out
        public void Remove(KObject o)
        { 
            // Guarding on objectsToRemove stops the recursion, since removing a change can remove
            // its targets and those can lead back to it.
            if (!this.objectsToRemove.Contains(o))
            {
                // Once an object itself is removed, its partial target tracking no longer matters.
                if (targetsToRemove.Contains(o))
                    targetsToRemove.Remove(o);
                objectsToRemove.Add(o);
                // Each change the object belonged to loses this object as a target and may itself
                // be removed.
                foreach (KChange change in o.Changes)
                    RemoveTarget(change, o);
            }
        }
        // Automatically remove a change or object if all of its targets have been
        //    emptied at some point in the cycle
        public void RemoveTargets(KChange change, System.Collections.ICollection targets)
        {
            if (!this.objectsToRemove.Contains(change))
            {
       
                // The count before and after shows whether anything new was added; re-adding
                // targets already recorded does not trigger a removal.
                int c = targetsToRemove.CountValues(change);
                targetsToRemove.AddRange(change, targets);
                int n = targetsToRemove.CountValues(change);

                // The change is removed only when its recorded removed targets equal its full
                // target count. For example, a change with 3 targets goes once the third distinct
                // target is added.
                if ( n!= c && n == change.Targets.Count )
                    Remove(change);
            }
        }
        // Automatically remove a change or object if all of its targets have been
        //    emptied at some point in the cycle
        public void RemoveTarget(KChange change, KObject target)
        {
            if (!this.objectsToRemove.Contains(change))
            {
                int c = targetsToRemove.CountValues(change);
                targetsToRemove.Add(change, target);
                int n = targetsToRemove.CountValues(change);
                if (n != c && n == change.Targets.Count)
                    Remove(change);
            }
        }


        /// <summary>
        /// Always returns null.
        /// </summary>
        public KOperation IssueOperations()
        {
            return null;
        }


    }


}
