using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using ALDEREN.KSketch.Model;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// A class that encapsulates a selection in a KModel.
    /// </summary>
    public partial class KSelection
    {
        //--------------------------------------------------------------------------------------
        //  Constants  
        //--------------------------------------------------------------------------------------

        // A missing change used as an artificial parent.
        public static KChange MISSING_CHANGE = __CreateMissingChange();

        // When computing stripes based on software mods, should we require that the graph has single terminal change?
        private static readonly bool MATCHING_CHANGE_STRIPE_MUST_BE_SINGLETON = false;

        // When computing children, should we expand stripes up to full depth? createChildren()
        private static readonly bool CREATE_CHILDREN_EXPAND_STRIPES = false;

        // When correcting parents for removed meta changes, should we attempt to merge ancestors or simply replace them?
        private static readonly bool MERGE_ANCESTORS = false;

        //--------------------------------------------------------------------------------------
        //  Fields
        //--------------------------------------------------------------------------------------

        private long syncedModCount;
        private KObjectSet selected;
        private KObjectSet changes;
        private KSelectionType type;
        private int depthIndex;
        private KModel model;
        private KObjectSet unselected;
        private int maxDepth;
        private int maxMetaDepth;
        private Hashtable stripeToDepthMap;
        private KMultiMap depthToStripeMap;
        private Hashtable changeToDepthMap;
        private KMultiMap depthToChangeMap;
        private Hashtable changeToMetaDepthMap;
        private KMultiMap metaDepthToChangeMap;
        private KMultiMap selectionTable;
        private KMultiMap unselectionTable;
        private int newParentsAndChildrenCacheTime;
        private int newParentsAndChildrenCacheDepth;
        private KChange newDeepestMatch;
        private KObjectSet newChildren;
        private KMultiMap newParentsToChildrenMap;
        private IList newHookupSets;
        private Hashtable newActiveAtStart;

        /// <summary>
        /// A missing change, so we don't need to test for null during processing.
        /// </summary>
        private static KChange __CreateMissingChange()
        {
            // The -1 first argument keeps this placeholder apart from real changes. It is returned
            // only as a map key so callers need not handle null parents.
            KChange missingChange = new KChange(-1,0,0,PointF.Empty,null,null);
            missingChange.Tag = "MissingChange -- do not insert me into the model";
            return missingChange;
        }

        private static bool __ContainsMetaChanges(ICollection changes)
        {
            foreach (KChange change in changes)
            {
                if (change is KMetaChange) { return true; }
            }
            return false;
        }

        private static KObjectSet __FilterMetaChanges(ICollection changes)
        {
            KObjectSet newChanges = new KObjectSet();
            foreach (KChange change in changes)
            {
                if (!(change is KMetaChange)) { newChanges.Add(change); }
            }
            return newChanges;
        }
        //--------------------------------------------------------------------------------------
        //  Constructors
        //--------------------------------------------------------------------------------------

        /// Construct a selection for an empty collection of model objects, strokes, and depth;
        /// the model is null and the type is STROKES.
        /// @post type == KSelection.STROKES 
        ///    && this.getModel() == null 
        ///    && getSelected().empty() 
        ///    && depthIndex == 0 
        public KSelection() : this(null, KSelectionType.STROKES, null, null, 0) { }

        /// Copy constructor. Construct a selection that is a deep copy of a given selection.
        /// postcondition: new.Model == copy.Model 
        ///                 && new.Type == copy.Type 
        ///                 && new.GraphicsSet == copy.GraphicsSet 
        ///                 && new.ChangesSet == copy.ChangesSet 
        ///                 && new.DepthIndex == copy.DepthIndex 
        public KSelection(KSelection copy)
            : this(copy.Model, copy.Type, copy.Graphics, copy.Changes, copy.DepthIndex) {}

        public KSelection(KSelectionType newType, KSelection copy)
            : this(copy.Model, newType, copy.Graphics, copy.Changes, copy.DepthIndex) { }

        /// Construct a selection for a given model, type, and collection of objects.
        /// postcondition: new.Model == _model 
        ///                 && new.Tyoe == _type 
        ///                 && new.GraphicsSet == _selectedObjects 
        ///                 && new.ChangesSet == empty 
        ///                 && depthIndex == 0 
        public KSelection(KModel _model, KSelectionType _type, ICollection _selected)
            : this(_model, _type, _selected, null) { }

        /// Construct a selection for a given model, type, and collection of objects.
        /// postcondition: new.Model == _model 
        ///                 && new.Type == _type 
        ///                 && new.GraphicsSet == _selected 
        ///                 && new.ChangesSet == _changes 
        ///                 && depthIndex == 0 
        public KSelection(KModel _model, KSelectionType _type, ICollection _selected, ICollection _changes)
            : this(_model, _type, _selected, _changes, 0) { }

        /// Construct a selection for a given model, type, and collection of objects.
        /// postcondition: new.Model == _model 
        ///                 && new.Type == _type 
        ///                 && new.GraphicsSet == _selected 
        ///                 && new.ChangesSet == _changes 
        ///                 && DepthIndex == _selectedDepth 
        public KSelection(KModel _model, KSelectionType _type, ICollection _selected, ICollection _changes, int _selectedDepth)
        {
            // Meta changes are filtered out of the change set and only a warning is printed.
            // Callers therefore never get back the meta changes they passed in.
            if (_changes != null && __ContainsMetaChanges(_changes))
            {
                Console.Error.WriteLine("WARNING: The changes supplied contain one or more meta changes. They will be ignored.");
            }

            model = _model;
            type = _type;

            // Copies are taken so that later edits to the caller's collections cannot alter this
            // selection.
            selected = (_selected == null) ? new KObjectSet() : new KObjectSet(_selected);
            changes = (_changes == null) ? new KObjectSet() : __FilterMetaChanges(_changes);
            depthIndex = _selectedDepth;

            // -1 differs from any model mod count this code sets, so the first Sync always
            // rebuilds the catalogs.
            syncedModCount = -1;
            // -1 forces the first hookup request to compute, whatever time and depth are asked
            // for.
            newParentsAndChildrenCacheTime = -1;
            newParentsAndChildrenCacheDepth = -1;
        }

        private bool stripeSetsCreated = false;
        private bool newParentsAndChildrenCreated = false;

        //--------------------------------------------------------------------------------------
        //  Accessors and Convenience Methods
        //--------------------------------------------------------------------------------------

        /// Return the model for this selection
        public KModel Model
        {
            get
            {
                return model;
            }
        }

        /// return the type of this selection. The result is one 
        /// of STROKES or KSelection.ANIMATION.
        public KSelectionType Type
        {
            get
            {
                return type;
            }

        }

        /// Accessor function.
        /// Return the depth index for this selection.
        public int DepthIndex
        {
            get
            {
                return depthIndex;
            }
            set
            {
                depthIndex = value;
            }
        }

        /// Accessor function
        /// Return a copy of the objects in this selection in a set.
        public KObjectSet GraphicsSet
        {
            get
            {
                return new KObjectSet(selected);
            }
        }

        /// Accessor function
        /// Return a copy of the objects in this selection in an array.
        public KGraphic[] Graphics
        {
            get
            {
                return (KGraphic[])selected.ToArray(typeof(KGraphic));
            }
        }

        /// Accessor function.
        /// Return the number of graphics in this selection.
        public int GraphicsCount
        {
            get
            {
                return selected.Count;
            }
        }

        /// Accessor function.
        /// Return a copy of the enclosing model's changes affected by this selection.
        public KObjectSet ChangesSet
        {
            get
            {
                return new KObjectSet(changes);
            }
        }

        /// Accessor function.
        /// Return a copy of the enclosing model's changes affected by this selection,
        /// but in an array.
        public KChange[] Changes
        {
            get
            {
                return (KChange[])changes.ToArray(typeof(KChange));
            }
        }

        /// Accessor function.
        /// Return the number of changes in this selection.
        public int ChangesCount
        {
            get
            {
                return changes.Count;
            }
        }

        /// Return the greatest depth found in the model. The value is 0
        /// when the underlying model is null.
        public int MaxDepth
        {
            get
            {
                Sync();
                if (EnsureCatalogsCreated())
                {
                    return maxDepth;
                }
                return 0;
            }
        }

        /// Return the greatest meta depth found in the model. The value is 0
        /// when the underlying model is null.
        public int MaxMetaDepth
        {
            get
            {
                Sync();
                if (EnsureCatalogsCreated())
                {
                    return maxMetaDepth;
                }
                return 0;
            }
        }

        /// Return true if and only if this selection contains no graphical objects.
        public bool Empty
        {
            get
            {
                return (selected.Count == 0);
            }
        }
        /// Return true if and only if this selection contains the indicated object.
        public bool Contains(KObject obj)
        {
            return selected.Contains(obj);
        }

        /// Test whether the indicated object is catalogued in this selection, as
        /// determined by the selection and the current model. A missing change
        /// is <i>not</i> considered catalogued. <code>null</code> is not catalogued.
        public bool IsCataloged(KObject kobj)
        {
            if (kobj == null) { return false; }
            // Also true for changes reached from a selected graphic during cataloging. This reads
            // selectionTable, which is only set after the catalogs have been built once.
            return selected.Contains(kobj) || selectionTable.CountValues(kobj) > 0;
        }

        /// Get the ordered collection of stripe sets, each of which covers a region of the
        /// enclosing model between scene ticks; the order of the collection is defined by
        /// the increasing order in which the first change of a stripe starts. This version
        /// of the method does <em>not</em> guarantee that the height contraint of 
        /// <code>maxDepth()</code> holds.
        public IList GetOrderedStripeSets()
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                IList list = new ArrayList();
                // Stripe sets are listed in depth order from 0 to maxDepth - 1, and a depth with
                // no stripes contributes an empty set.
                for (int i = 0; i < maxDepth; i++)
                {
                    list.Add(depthToStripeMap[i]);
                }
                return list;
            }
            else
            {
                return new KObjectSet[0];
            }
        }

        /// Return the interactiion level of a given KObject: the maximum of
        ///    - the interaction level of a graph containing the target object,
        ///      using the asOf occurence for any changelists.
        ///    - the interactionLevel of a change, it divined from any graph in which
        ///      it is located.
        /// If the graph depth for a given object cannot be determined, -1 is returned.
        public int GetDepth(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                if (obj is KChange)
                {
                    // If the change is a meta change, then all the targets must have been
                    // catalogued or it should have been removed.
                    if (obj is KMetaChange)
                    {
                        // A meta change has no depth entry of its own. It takes the deepest depth
                        // of its roots, or 0 when it has none.
                        KMetaChange metaChange = (KMetaChange)obj;
                        int mmaxDepth = 0;
                        foreach (KChange root in metaChange.MetaChangeRoots)
                        {
                            mmaxDepth = Math.Max(mmaxDepth, GetDepth(root));
                        }
                        return mmaxDepth;
                    }
                    else
                    {
                        KChange change = (KChange)obj;
                        object result = changeToDepthMap[change];
                        return (result != null) ? (int)result : -1;
                    }
                }
                else
                {
                    // A graphic sits one level below its deepest parent change. A graphic with no
                    // changes is at depth 0, and one whose changes are all uncatalogued is also 0,
                    // since max(0, -1 + 1) is 0.
                    int depth = 0;
                    foreach (KChange change in obj.Changes)
                    {

                        object result = GetDepth(change);
                        // GetDepth returns an int, so result is never null here and the -1 branch
                        // is not taken.
                        depth = Math.Max(depth, (result == null) ? -1 : 1 + (int)result);
                    }
                    return depth;
                }
            }
            return -1;
        }

        /// Return the meta-interaction level of a given KObject. This is the same as the
        /// interaction level, but the MetaChanges are taken into account. This is
        /// mainly useful for debugging.
        public int GetMetaDepth(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                if (obj is KChange)
                {
                    KChange change = (KChange)obj;
                    object result = changeToMetaDepthMap[change];
                    return (result != null) ? (int)result : -1;
                }
                else
                {
                    int depth = 0;
                    foreach (KChange change in obj.Changes)
                    {
                        object result = GetMetaDepth(change);
                        depth = Math.Max(depth, (result == null) ? -1 : 1 + (int)result);
                    }
                    return depth;
                }
            }
            return -1;
        }

        /// Return the indicated stripe set. May return an empty set if there is not
        /// such stripe set, but will not return null.
        public KObjectSet GetStripeSet(int depth)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                object obj = depthToStripeMap[depth];
                return (obj != null) ? (KObjectSet)obj : new KObjectSet();
            }
            return new KObjectSet();
        }

        /// Return the selected graphics associated with a collection of KObjects.
        public KObjectSet GetSelectedGraphics(ICollection objs)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                KObjectSet result = new KObjectSet();
                foreach (object obj in objs)
                {
                    result.AddRange(selectionTable[obj]);
                }
                return result;
            }
            return new KObjectSet();
        }

        /// Return the selected graphics associated with a change.
        public KObjectSet GetSelectedGraphics(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                return selectionTable[obj];
            }
            return new KObjectSet();
        }

        /// Return the graphics that should not be selected because they are associated with a change.
        public KObjectSet GetUnselectedGraphics(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                return unselectionTable[obj];
            }
            return new KObjectSet();
        }

        /// Return the count of selected graphics associated with a change.
        public int GetSelectedGraphicsCount(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                return selectionTable.CountValues(obj);
            }
            return 0;
        }

        /// Return the count of graphics not to be selected and are associated with a change
        public int GetUnselectedGraphicsCount(KObject obj)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                return unselectionTable.CountValues(obj);
            }
            return 0;
        }

        /// Return the changes at a given meta depth
        public KObjectSet GetChangesAtMetaDepth(int metaDepth)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                return metaDepthToChangeMap[metaDepth];
            }
            return new KObjectSet();
        }

        /// Return the changes at a given level.
        /// If expandStripes is true, any changes associated with an interactor will get
        /// expanded to the full set of such changes
        public KObjectSet GetChangesAtDepth(int depth, bool expandStripes)
        {
            Sync();
            if (EnsureCatalogsCreated())
            {
                KObjectSet result = depthToChangeMap[depth];
                if (expandStripes)
                {
                    // Add all of the stripes (in the whole model) to the existing changes at this depth.
                    KObjectSet stripeSet = new KObjectSet();
                    foreach (KChange ch in result)
                    {
                        KInteractorData stripe = ch.InteractorData;
                        if (stripe != null)
                        {
                            stripeSet.Add(stripe);
                        }
                    }
                    // The stripes are expanded through the model. The result can therefore include
                    // changes from the whole model that are not catalogued in this selection.
                    return new KObjectSet(Model.GetAllStripes(stripeSet));
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return new KObjectSet();
            }
        }

        /// Return the meta depth of changes found at the given depth. If there are no changes at
        /// the given depth, -1 is returned.
        public int GetMetaDepthForMaxDepth(int depth)
        {
            // Reads depthToChangeMap directly, without Sync or EnsureCatalogsCreated, so the
            // catalogs must already be current when this is called.
            KObject[] changes = (KChange[])depthToChangeMap[depth].ToArray(typeof(KChange));
            if (changes.Length <= 0)
            {
                return -1;
            }
            // Uses the first change only. This relies on all changes at one depth sharing a meta
            // depth, which CatalogChangeMetaMaxDepth assigns per depth.
            object obj = changeToMetaDepthMap[changes[0]];
            if (obj == null)
            {
                return -1;
            }
            return (int)obj;
        }

        /// Return the meta depth of changes found at the given depth. If there are no changes at
        /// the given depth, -1 is returned.
        public int GetMinMetaDepthForMaxDepth(int depth)
        {
            // Like GetMetaDepthForMaxDepth, this needs catalogs that are already built. Changes
            // with no meta depth are skipped, and -1 is returned when none has one.
            KObject[] changes = (KChange[])depthToChangeMap[depth].ToArray(typeof(KChange));
            if (changes.Length <= 0)
            {
                return -1;
            }
            int minDepth = -1;
            foreach (KObject change in changes)
            {
                object obj = changeToMetaDepthMap[change];
                if (obj != null)
                {
                    int mDepth = (int)obj;
                    if ((minDepth < 0) || (mDepth < minDepth))
                    {
                        minDepth = mDepth;
                    }
                }
            }
            return minDepth;
        }

        /// Return the stripe set for the model at the indicated level,
        /// from this selection. This may be a superset of the selection
        /// at the indicated depth.
        public KObjectSet GetStripeSetChanges(int level)
        {
            // Reading MaxDepth first runs Sync and builds the catalogs, so the later Model access
            // only happens when a model is present.
            if (MaxDepth <= level) { return new KObjectSet(); }
            KObjectSet objs = GetStripeSet(level);
            return new KObjectSet(Model.GetAllStripes(objs));
        }

        /// Return the parent changes of the stripe set for the model
        /// at the indicated level, from this selection. The result
        /// guarantee only that the parents exist at the given level, but
        /// they may have deeper levels than those specified by this
        /// selection. If there are no changes at the indicated level
        /// an empty set will be returned.
        public KObjectSet GetStripeSetParents(int level, bool includeMetaChanges)
        {
            KObjectSet parents = new KObjectSet();
            foreach (KChange change in GetStripeSetChanges(level))
            {
                // Without meta changes, each parent is replaced by its meta change roots, so the
                // result holds only ordinary changes.
                if (includeMetaChanges)
                {
                    parents.AddRange(change.Changes);
                }
                else
                {
                    foreach (KChange parentChange in change.Changes)
                    {
                        parents.AddRange(parentChange.MetaChangeRoots);
                    }
                }
            }
            return parents;
        }

        /// Return the child changes of the stripe set for the model
        /// at the indicated level, from this selection. The result
        /// guarantee only that the children exist at the given level, 
        /// but some children may have earlier levels than those 
        /// specified by this selection. If there are no changes at the 
        /// indicated level an empty set will be returned.
        public KObjectSet GetStripeSetChildren(int level, bool includeMetaChanges)
        {
            KObjectSet children = new KObjectSet();
            foreach (KChange change in GetStripeSetChanges(level))
            {
                children.AddRange(includeMetaChanges ? (ICollection)change.Targets : change.MetaTargets);
            }
            return children;
        }

        /// Return the child changes of the stripe set at the indicated
        /// level that have selected graphics, plus the selected graphics among them.
        public KObjectSet FilteredSelStripeChildren(int level, bool separated, bool includeMetaChanges)
        {
            KObjectSet all = GetStripeSetChildren(level, includeMetaChanges);
            KObjectSet filtered = new KObjectSet();
            foreach (KObject obj in all)
            {
                // Changes with no selected graphics are dropped in both branches. The separated
                // flag does not change the outcome here.
                if (obj is KChange)
                {
                    if (GetSelectedGraphicsCount(obj) > 0)
                    {
                        filtered.Add(obj);
                    }
                    else if (!separated)
                    {
                        continue;
                    }
                }
                else if (obj is KGraphic && Contains(obj))
                {
                    filtered.Add(obj);
                }
            }
            return filtered;
        }

        /// Return the shallowest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindShallowestMatchingChange(int time, int maxLevel)
        {
            // Searches from depth 0 up to maxLevel - 1 and returns the first match, so the lowest
            // depth wins.
            for (int i = 0; i < maxLevel; i++)
            {
                KChange result = FindMatchingChange(time, i);
                if (result != null) { return result; }
            }
            return null;
        }

        /// Return the deepest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindDeepestMatch(int time)
        {
            return FindDeepestMatch(time, Graphics);
        }

        /// Return the deepest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindDeepestMatch(int time, IList objects)
        {
            // A common change is only accepted when it covers exactly the selected graphics and no
            // unselected ones. Otherwise the selection does not line up with a single motion.
            KChange result = KChange.GetCommonChange(objects, time);
            // Change the result into a meta change root is necessary
            result = (result == null) ? null : result.GetMetaChangeRootOrNull(time);
            if (result != null)
            {
                // Count comparison works because the selection table holds each graphic once per
                // change. For example, 3 selected graphics need a count of 3 and 0 unselected.
                if (GetSelectedGraphicsCount(result) != GraphicsCount || GetUnselectedGraphicsCount(result) != 0)
                {
                    return null;
                }
            }
            return result;
        }        

        /// Return the shallowest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindMatchingChange(int time, int depth)
        {
            if (MATCHING_CHANGE_STRIPE_MUST_BE_SINGLETON)
            {
                KObjectSet objs = GetStripeSet(depth);
                if (objs.Count != 1)
                {
                    return null;
                }
            }
            KObjectSet changes = GetStripeSetChanges(depth);
            KChange result = null;
            foreach (KChange change in changes)
            {
                // Only changes that have started by the time are eligible. Among them, one whose
                // interval contains the time wins. Failing that, the latest-starting change wins.
                if (change.StartTime <= time)
                {
                    if (selected.SameAs(change.GetAffectedGraphics(time)))
                    {
                        // Use the active change, if possible.
                        if ((result == null) || 
                            change.GetInterval().Contains(time) || 
                            (!result.GetInterval().Contains(time) && (result.StartTime < change.StartTime)))
                        {
                            result = change;
                        }
                    }
                }
            }
            return result;
        }

        /// Return the shallowest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindShallowestCommonAncestor(int time, bool separated, int maxLevel)
        {
            for (int i = 0; i < maxLevel; i++)
            {
                KChange result = FindCommonAncestor(time, separated, i);
                if (result != null) { return result; }
            }
            return null;
        }

        /// Return the deepest common change that in which all of the graphics and changes
        /// in their proper stripes are found. Return null if ancestorses exist; this should not occur.
        public KChange FindDeepestCommonAncestor(int time, bool separated)
        {
            // Counts down from MaxDepth so the deepest ancestor is found first. Depth MaxDepth
            // itself uses the plain graphics branch of FindCommonAncestor.
            for (int i = MaxDepth; 0 <= i; i--)
            {
                KChange result = FindCommonAncestor(time, separated, i);
                if (result != null) { return result; }
            }
            return null;
        }

        /// Find the nearest common change ancestor to the graphics in this selection
        /// as determined by the time and the model.
        public KChange FindCommonAncestor(int time, bool separated)
        {
            return FindCommonAncestor(time, separated, DepthIndex);
        }

        /// Find the nearest common change ancestor to this selection 
        /// as determined by the selection and the current model, including
        /// selection children. If no such ancestor changes exist,
        /// null will be returned. The level value can be smaller or larger
        /// than the model's depth at the given time or relative to the graphics.
        public KChange FindCommonAncestor(int time, bool separated, int depth)
        {
            KObjectSet children;
            // Disallow separated selection children
            if (depth < MaxDepth)
            {
                children = FilteredSelStripeChildren(depth, separated, false);
                foreach (KGraphic graphic in Graphics)
                {
                    if (depth >= GetDepth(graphic))
                    {
                        children.Add(graphic);
                    }
                }
            }
            else
            {
                children = new KObjectSet(Graphics);
            }

            KObject[] childrenList = (KObject[])children.ToArray(typeof(KObject));
            int levelsToAdd;
            return FindCommonAncestor(time, depth, childrenList, out levelsToAdd);
        }

        /// Find the nearest common change ancestor to the graphics and change children
        /// as determined by the time and the model, but return the levels that must
        /// be added to reach equivalent meta
        public KChange FindCommonAncestor(int time, int depth, IList childrenList, out int levelsToAdd)
        {
            KChange result = null;
            KModel model = Model;
            // Depth 0 never looks for an ancestor, so the result is null and levelsToAdd is 0.
            if (depth != 0)
            {
                result = KChange.GetCommonChange(childrenList, time);
                // Climbs through meta change roots until the change lies above the requested
                // depth.
                while ((result != null) && (depth <= GetDepth(result)))
                {
                    result = result.GetMetaChangeRoot(time).GetChange(time);
                }
            }

            levelsToAdd = depth;
            if (result != null)
            {
                // For example, a request for depth 3 that finds an ancestor at depth 1 gives 3 -
                // (1 + 1) = 1 level to add.
                levelsToAdd = depth - (GetDepth(result) + 1);
            }
            return result;
        }

        //--------------------------------------------------------------------------------------
        //  Private Methods
        //--------------------------------------------------------------------------------------

        /// A safety net to ensure this selection is consistent with its model.
        private bool Sync()
        {
            // Sync returns false exactly when it has just invalidated cached state. Callers such
            // as CheckNewParentsAndChildren rely on that to rebuild.
            if (model != null)
            {
                long modCount = Model.ModCount;
                if (modCount != syncedModCount)
                {
                    // Only flags are cleared here. The tables themselves are rebuilt lazily by
                    // EnsureCatalogsCreated or CheckNewParentsAndChildren.
                    stripeSetsCreated = false;
                    // Unselected graphics are recomputed eagerly because the model's graphic list
                    // may have changed along with its mod count.
                    SyncUnselected();
                    newParentsAndChildrenCreated = false;
                    syncedModCount = modCount;
                    return false;
                }
            }
            return true;
        }


        /// Synchronize the state of the unselected set with the model
        private void SyncUnselected()
        {
            if (model != null)
            {
                unselected = ComputeUnselected(model.GraphicalObjects, selected);
            }
        }

        /// Make sure the information used by this object has been
        /// created and up to date. If it has not, it will be created.
        private bool EnsureCatalogsCreated()
        {
            // With no model, nothing is built and callers fall back to their empty or -1 results.
            if (model != null)
            {
                if (!stripeSetsCreated)
                {
                    stripeToDepthMap = new Hashtable();
                    depthToStripeMap = new KMultiMap();
                    changeToDepthMap = new Hashtable();
                    depthToChangeMap = new KMultiMap();
                    changeToMetaDepthMap = new Hashtable();
                    metaDepthToChangeMap = new KMultiMap();
                    selectionTable = new KMultiMap();
                    unselectionTable = new KMultiMap();
                    ComputeStripeSet(selected, unselected, 
                        stripeToDepthMap, depthToStripeMap, 
                        changeToDepthMap, depthToChangeMap, 
                        changeToMetaDepthMap, metaDepthToChangeMap,
                        selectionTable, unselectionTable,
                        out maxDepth, out maxMetaDepth);
                    stripeSetsCreated = true;
                }
                return true;
            }
            return false;
        }

        /// Construct the stripes based on the level predicate:
        ///    interactionLevel(change) = 0 ? change.hasInteractor : change.hasInteractor=false ?Max{ interactionLevel(target) : target in change.Targets : 0 
        ///    interactionLevel(graphic) = Max{  interactionLevel(change) : change in graphic.Changes | interactionLevel(change) > interactionLevel(graphic) }
        /// If the selected objects are not all associated with this model,
        /// no computation will be performed. As a result, the result of the method may
        /// be stale, results if the passed in objects are not all associated with the
        /// KSelection's model
        private void ComputeStripeSet(KObjectSet selected, KObjectSet unselected, Hashtable stripeToDepthMap, 
                                     KMultiMap depthToStripeMap, Hashtable changeToDepthMap, 
                                     KMultiMap depthToChangeMap, Hashtable changeToMetaDepthMap, 
                                     KMultiMap metaDepthToChangeMap, KMultiMap selectionTable, KMultiMap unselectionTable,
                                     out int maxDepth, out int metaMaxDepth)
        {
            KObjectSet headSet = new KObjectSet();
            CatalogModel(selected, unselected, selectionTable, unselectionTable, headSet);

            // Keep only cataloged heads; meta changes are replaced by their change targets.
            KObjectSet finalHeadSet = new KObjectSet();
            foreach (KObject obj in headSet)
            {
                // IsCataloged reads selectionTable, which CatalogModel has just filled.
                // CatalogModel must therefore run first, or every head would be rejected.
                if (IsCataloged(obj))
                {
                    if (obj is KMetaChange)
                    {
                        if (KLogger.PRINT_DEBUGGING_INFO)
                        {
                            Console.Out.WriteLine("[WARNING] Check the model. Meta in the head set!");
                        }
                        foreach (KObject target in ((KMetaChange)obj).MetaTargets)
                        {
                            if (target is KChange)
                            {
                                finalHeadSet.Add(target);
                            }
                        }
                    }
                    else
                    {
                        finalHeadSet.Add(obj);
                    } 
                }
            }

            // Depths must be catalogued before meta depths. CatalogChangeMetaMaxDepth iterates
            // 0..this.maxDepth and reads depthToChangeMap, both of which are produced here.
            maxDepth = CatalogStripeMaxDepth(finalHeadSet, stripeToDepthMap, depthToStripeMap, changeToDepthMap, depthToChangeMap);
            metaMaxDepth = CatalogChangeMetaMaxDepth(finalHeadSet, stripeToDepthMap, depthToStripeMap, changeToDepthMap, depthToChangeMap, changeToMetaDepthMap, metaDepthToChangeMap);
        }

        private int CatalogStripeMaxDepth(KObjectSet headSet, Hashtable stripeToDepthMap, KMultiMap depthToStripeMap, Hashtable changeToDepthMap, KMultiMap depthToChangeMap)
        {
            KObjectSet parentsSet = new KObjectSet();
            KObjectSet childrenSet = new KObjectSet();

            // Heads start at depth 0, and so does their stripe. A head without interactor data
            // keeps its change depth but has no stripe entry.
            foreach (KObject head in headSet)
            {
                if (head is KChange)
                {
                    KChange headChange = (KChange)head;
                    changeToDepthMap[headChange] = 0;
                    KInteractorData stripe = headChange.InteractorData;
                    if (stripe != null)
                    {
                        stripeToDepthMap[stripe] = 0;
                    }
                    parentsSet.Add(headChange);
                }
            }

            int maxDepth = 0;
            // Each round pushes depths one level further from the heads. The result counts the
            // rounds, so a model whose heads have no catalogued meta targets returns 1. With no
            // heads it returns 0.
            while (parentsSet.Count > 0)
            {
                foreach (KObject obj in parentsSet)
                {
                    KChange parent = (KChange)obj;
                    KInteractorData stripe = parent.InteractorData;

                    // Only a parent with interactor data propagates depth to its meta targets.
                    // Targets reached only through parents without a stripe keep no depth and
                    // report -1 from GetDepth.
                    if (stripe != null)
                    {
                        int parentDepth = (int)changeToDepthMap[parent];
                        int stripeDepth = (int)stripeToDepthMap[stripe];

                        foreach (KObject child in parent.MetaTargets)
                        {
                            if (child is KChange && IsCataloged(child))
                            {
                                KChange childChange = (KChange)child;
                                int newChildChangeDepth = parentDepth + 1;
                                object existingChildChangeDepth = stripeToDepthMap[childChange];
                                if ((existingChildChangeDepth == null) || (int)existingChildChangeDepth < newChildChangeDepth)
                                {
                                    changeToDepthMap[childChange] = newChildChangeDepth;
                                }
                                
                                // A stripe's depth is one more than the stripe of the parent that
                                // reaches it. The stripe only ever moves deeper. For example,
                                // stripes reached at depths 1 and 3 end at 3. A child without
                                // interactor data keeps its change depth but has no stripe entry.
                                int newChildStripeDepth = stripeDepth + 1;
                                KInteractorData newChildStripe = childChange.InteractorData;
                                object existingChildStripeDepth = (newChildStripe == null) ? null : stripeToDepthMap[newChildStripe];
                                if (newChildStripe != null && (existingChildStripeDepth == null || (int)existingChildStripeDepth < newChildStripeDepth))
                                {
                                    stripeToDepthMap[newChildStripe] = newChildStripeDepth;
                                }

                                // We wait until both are updated before including it as a child.
                                // By halting here, we are guaranteed to have the max values only.
                                childrenSet.Add(child);
                            }
                        }
                    }
                }

                // Swap the headSet and the children set, and make sure the old headSet is not empty.
                parentsSet.Clear();
                KObjectSet tmp = parentsSet;
                parentsSet = childrenSet;
                childrenSet = tmp;
                maxDepth++;
            }

            // The reverse multimaps are built only after every depth is final. Depths raised
            // during the walk therefore appear only under their last value.
            KMultiMap.Reverse(changeToDepthMap, depthToChangeMap);
            KMultiMap.Reverse(stripeToDepthMap, depthToStripeMap);

            return maxDepth;
        }

        private void __FilterForMetas(ICollection kobjs, KObjectSet store)
        {
            foreach (KObject obj in kobjs)
            {
                if (obj is KMetaChange)
                {
                    store.Add(obj);
                }
            }
        }

        private int CatalogChangeMetaMaxDepth(KObjectSet headSet, Hashtable stripeToDepthMap, KMultiMap depthToStripeMap, Hashtable changeToDepthMap, 
                                              KMultiMap depthToChangeMap, Hashtable changeToMetaDepthMap, KMultiMap metaDepthToChangeMap)
        {
            int maxDepth = 0;

            KObjectSet depthsSet = new KObjectSet();
            KObjectSet descendantsSet = new KObjectSet();

            // Meta depths are assigned level by level. Every ordinary change at depth i shares one
            // meta depth, and each chain of meta changes hanging below them claims further meta
            // depths before depth i+1 is numbered. For example, depth 0, one meta layer, then
            // depth 1 gives meta depths 0, 1 and 2.
            for (int i = 0; i < this.maxDepth; i++)
            {
                depthsSet.Clear();
                foreach (KChange change in depthToChangeMap[i])
                {
                    changeToMetaDepthMap[change] = maxDepth;
                    __FilterForMetas(change.Targets, depthsSet);
                }
                maxDepth++;

                bool changed = false;
                while (depthsSet.Count > 0)
                {
                    foreach (KObject obj in depthsSet)
                    {
                        KMetaChange ch = (KMetaChange)obj;
                        changeToMetaDepthMap[ch] = maxDepth;
                        __FilterForMetas(ch.Targets, descendantsSet);
                        changed = true;
                    }

                    // Swap the headSet and the children set, and make sure the old headSet is not empty.
                    depthsSet.Clear();
                    KObjectSet tmp = depthsSet;
                    depthsSet = descendantsSet;
                    descendantsSet = tmp;
                    // The meta depth counter only advances when this round actually assigned a
                    // meta change, so empty rounds consume no number.
                    if (changed) { maxDepth++; }
                    changed = false;
                }
            }
            // Built after all rounds so that a meta change reached again later is listed only
            // under its final, deeper meta depth.
            KMultiMap.Reverse(changeToMetaDepthMap, metaDepthToChangeMap);

            return maxDepth;
        }


        /// Construct the selection table, the head set and fill the union later.
        /// After completion, the depth set and unselection table contain all of the model's changes and objects, excluding
        /// the missing root.
        private void CatalogModel(KObjectSet selected, KObjectSet unselected, KMultiMap selectionTable, KMultiMap unselectionTable, KObjectSet headSet)
        {
            KObjectSet unionSet = new KObjectSet();  // the union of the parent and child sets
            KObjectSet childrenSet = new KObjectSet();
            foreach (KObject obj in selected)
            {
                // donnt worry about dups
                unionSet.Add(obj);
                selectionTable.Add(obj, obj);
            }
            foreach (KObject obj in unselected)
            {
                // donnt worry about dups
                unionSet.Add(obj);
                unselectionTable.Add(obj, obj);
            }

            // Breadth-first walk from every graphic toward its parent changes. Each child change
            // inherits the selected and unselected graphics of every object that reaches it. A
            // change reached by several paths accumulates the union of their graphics.
            while (unionSet.Count > 0)
            {
                foreach (KObject parent in unionSet)
                {
                    KChangeList changes = parent.Changes;
                    if (changes.Count <= 0)
                    {
                        // An object with no parent changes is a root of the graph. Only these
                        // roots become heads, and depth numbering later starts from them at 0.
                        headSet.Add(parent);
                    }
                    else
                    {
                        foreach (KChange child in changes)
                        {
                            selectionTable.AddRange(child, selectionTable[parent]);
                            unselectionTable.AddRange(child, unselectionTable[parent]);
                            childrenSet.Add(child);
                        }
                    }
                }

                // Swap the headSet and the children set, and make sure the old headSet is not empty.
                unionSet.Clear();
                // Swapping reuses the cleared set as next round's buffer, so only two sets are
                // ever allocated for the whole walk.
                KObjectSet tmp = unionSet;
                unionSet = childrenSet;
                childrenSet = tmp;
            }
        }

        /// Return the set of graphics not selected
        private static KObjectSet ComputeUnselected(IList allKGraphics, KObjectSet selectedKGraphics)
        {
            KObjectSet result = new KObjectSet();
            foreach (KGraphic kgfx in allKGraphics)
            {
                if (!selectedKGraphics.Contains(kgfx))
                {
                    result.Add(kgfx);
                }
            }
            return result;
        }

        //------------------------------------------------
        // CHECK INVARIANTS
        //------------------------------------------------

        /// This method confirms the maximum depth is correct.
        private bool CheckMaxDepth()
        {
            // Walks from the selected graphics through their parent changes. Every catalogued meta
            // target must be strictly deeper than its parent.
            KObjectSet parents = new KObjectSet();
            KObjectSet children = new KObjectSet();
            parents.AddRange(GraphicsSet);
            while (parents.Count > 0)
            {
                foreach (KObject obj in parents)
                {
                    if (obj is KChange && !(obj is KMetaChange))
                    {
                        KChange change = (KChange)obj;
                        int depth = GetDepth(change);
                        foreach (KObject target in change.MetaTargets)
                        {
                            if (target is KChange && IsCataloged(target))
                            {
                                int targetDepth = GetDepth(target);
                                if (depth >= targetDepth)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    children.AddRange(obj.Changes);
                }

                // Swap the headSet and the children set, and make sure the old headSet is not empty.
                parents.Clear();
                KObjectSet tmp = parents;
                parents = children;
                children = tmp;
            }

            return true;
       }

        private bool CheckMetaMaxDepth()
        {
            KObjectSet parents = new KObjectSet();
            KObjectSet children = new KObjectSet();
            parents.AddRange(GraphicsSet);
            while (parents.Count > 0)
            {
                foreach (KObject obj in parents)
                {
                    if (obj is KChange && !(obj is KMetaChange))
                    {
                        KChange change = (KChange)obj;
                        int depth = GetMetaDepth(change);
                        foreach (KObject target in change.MetaTargets)
                        {
                            if (target is KChange && IsCataloged(target))
                            {
                                int targetDepth = GetMetaDepth(target);
                                if (depth >= targetDepth)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    children.AddRange(obj.Changes);
                }

                // Swap the headSet and the children set, and make sure the old headSet is not empty.
                parents.Clear();
                KObjectSet tmp = parents;
                parents = children;
                children = tmp;
            }

            return true;
        }

        private bool CheckStripeDepth()
         {
              bool countInvariant = true;
              foreach (KInteractorData key in stripeToDepthMap.Keys)
              {
                  int depth = -1;
                  // Every catalogued change in a stripe must share a single depth, namely the
                  // first one seen.
                  foreach (KChange change in Model.GetStripe(key))
                  {
                      if (!IsCataloged(change))
                      {
                          Console.Out.WriteLine("[INVESTIGATE] Why do we hit this case?");
                      }
                      else
                      {
                          int value = GetDepth(change);
                          if (depth < 0) { depth = value; }
                          if (depth != value) { countInvariant = false; }
                      }
                  }
              }

              return countInvariant;
          }
        
        private bool CheckAllObjectsHaveDepths()
        {
          bool hasDepth = true;
          foreach (KChange change in Model.ChangeObjects)
          {
              // Only changes touching the selection are checked, since only those are catalogued
              // with depths.
              if (GraphicsSet.Overlaps(change.AffectedGraphics))
              {
                  int depth = GetDepth(change);
                  int metaDepth = GetMetaDepth(change);

                  if (depth < 0)
                  {
                      hasDepth = false;
                  }
                  if (metaDepth < 0)
                  {
                      hasDepth = false;
                  }
              }
          }

          return hasDepth;
        }

        public bool InvariantsObserved()
        {
            bool invariants = true;
            invariants &= CheckMaxDepth();
            invariants &= CheckMetaMaxDepth();
            invariants &= CheckStripeDepth();
            invariants &= CheckAllObjectsHaveDepths();
            return invariants;
        }  

        public KMultiMap CreateDepthToChangeMap(ICollection changes, int defaultDepth)
        {
            KMultiMap result = new KMultiMap();
            foreach (KChange change in changes)
            {
                int depth = GetDepth(change);
                // Changes without a catalogued depth are grouped under the caller's default
                // instead of -1.
                if (depth < 0) { depth = defaultDepth; }
                result.Add(depth, change);
            }
            return result;
        }

        public KSelection Freshen(Hashtable newVersionTable)
        {
            KObjectSet graphics = GraphicsSet;
            KObjectSet changes = ChangesSet;

            KObjectSet newGraphics = new KObjectSet();
            KObjectSet newChanges = new KObjectSet();

            foreach (KGraphic graphic in graphics)
            {
                // Items with no entry in the table are kept as they are. A new selection is built
                // only when something was actually replaced, so the instance is otherwise returned
                // unchanged.
                KGraphic newGraphic = (KGraphic)newVersionTable[graphic];
                newGraphics.Add((newGraphic == null) ? graphic : newGraphic);
            }

            foreach (KChange change in changes)
            {
                KChange newChange = (KChange)newVersionTable[change];
                newChanges.Add((newChange == null) ? change : newChange);
            }

            if (!newGraphics.SameAs(graphics) || !newChanges.SameAs(changes))
            {
                return new KSelection(Model, Type, newGraphics, newChanges, DepthIndex);
            }
            return this;
        }

        public KSelection Derive(KModel targetModel)
        {
            return new KSelection(targetModel, Type, targetModel.Freshen(selected), targetModel.Freshen(changes), DepthIndex);
        }

        public KLevelPointer SuggestFixLocation(KChange toInsert)
        {
            int lowerBound;
            int upperBound;
            // The bounds come from the insert's start time, not from any current view time.
            GetStrokesInteractionDepthBounds(toInsert.StartTime, out lowerBound, out upperBound);
            SelectionProfile selProfile = new SelectionProfile(this, toInsert.StartTime, lowerBound, upperBound);

            int foundLocation = -1;
            // Takes the first non-Null profile level, which is the shallowest candidate between
            // the bounds.
            for (int prefSetLevel = 0; prefSetLevel < selProfile.Count; prefSetLevel++)
            {
                if (selProfile.MatchTypes[prefSetLevel] != KMotionType.Null)
                {
                    foundLocation = prefSetLevel + lowerBound;
                    break;
                }
            }

            if (foundLocation != -1)
            {
                // Path motions go at the matched level itself. Other motions go one level below
                // the deepest match.
                if (toInsert is KPathTranslate || toInsert is KPathTransRot)
                {
                    return new KLevelPointer(foundLocation, true);
                }
                else
                {
                    return new KLevelPointer(upperBound + 1, true);
                }
            }
            else if (lowerBound != -1)
            {
                return new KLevelPointer(lowerBound + 1, true);
            }
            else if (toInsert is KPathTranslate || toInsert is KPathTransRot)
            {
                return new KLevelPointer(0, true);
            }
            else
            {
                return new KLevelPointer(1, true);
            }
        }

        public KLevelPointer SuggestInteractLocation(int time, KMotionType type)
        {
            int lowerBound;
            int upperBound;
            GetStrokesInteractionDepthBounds(time, out lowerBound, out upperBound);
            
            // With no common change, the level is 0. Retry is set only when level 0 has live,
            // non-blank motion and none of its changes touch an unselected graphic.
            if (lowerBound < 0)
            {
                bool retry;
                if (AllBlankAtLevel(0) || AllAtLevelEndBy(0, time))
                {
                    retry = false;
                }
                else
                {
                    retry = true;
                    foreach (KChange chg in GetStripeSetChanges(0))
                    {
                        if (GetUnselectedGraphicsCount(chg) != 0)
                        {
                            retry = false;
                            break;
                        }
                    }
                }
                return new KLevelPointer(0, retry);
            }
            SelectionProfile selProfile = new SelectionProfile(this, time, lowerBound, upperBound);

            int foundLocation = -1;
            {
                int defaultLocation = -1;
                //1) the selection contains changes of the same type we wish to create, just need to add a keyframe to that motion
                for (int suffLevel = 0; suffLevel < selProfile.Count; suffLevel++)
                {
                    if ((type == KMotionType.TTrans && selProfile.MatchTypes[suffLevel] == KMotionType.TTrans) ||
                        (type == KMotionType.TRot && selProfile.MatchTypes[suffLevel] == KMotionType.TRot) ||
                        (type == KMotionType.TScale && selProfile.MatchTypes[suffLevel] == KMotionType.TScale) ||
                        (type == KMotionType.TTransRot && selProfile.MatchTypes[suffLevel] == KMotionType.TTransRot) ||
                        (type == KMotionType.Instant && selProfile.MatchTypes[suffLevel] == KMotionType.Instant) ||
                        selProfile.MatchTypes[suffLevel] == KMotionType.Other)
                    {
                        foundLocation = lowerBound + suffLevel;
                        break;
                    }
                    else
                    {
                        if (defaultLocation == -1 && selProfile.MatchTypes[suffLevel] != KMotionType.Null)
                        {
                            defaultLocation = lowerBound + suffLevel;
                        }
                    }
                }
                if (foundLocation == -1 && defaultLocation != -1)
                {
                    foundLocation = defaultLocation;
                }
            }
            if (foundLocation == -1)
            {
                //2) Find a level where an existing matching motion/xform is more specific than one we create
                for (int suffLevel = 0; suffLevel < selProfile.Count; suffLevel++)
                {
                    if (selProfile.MatchTypes[suffLevel] != KMotionType.Null)
                    {
                        float newRatio = -1;
                        float existingRatio = -1;
                        switch (type)
                        {
                            case KMotionType.TTrans:
                                newRatio = selProfile.TTransLevelRatios[suffLevel];
                                existingRatio = Math.Max(selProfile.TRotLevelRatios[suffLevel], Math.Max(selProfile.TScaleLevelRatios[suffLevel], Math.Max(selProfile.TTransRotLevelRatios[suffLevel], selProfile.IXformLevelRatios[suffLevel])));
                                break;
                            case KMotionType.TRot:
                                newRatio = selProfile.TRotLevelRatios[suffLevel];
                                existingRatio = Math.Max(selProfile.TTransLevelRatios[suffLevel], Math.Max(selProfile.TScaleLevelRatios[suffLevel], Math.Max(selProfile.TTransRotLevelRatios[suffLevel], selProfile.IXformLevelRatios[suffLevel])));
                                break;
                            case KMotionType.TScale:
                                newRatio = selProfile.TScaleLevelRatios[suffLevel];
                                existingRatio = Math.Max(selProfile.TRotLevelRatios[suffLevel], Math.Max(selProfile.TTransLevelRatios[suffLevel], Math.Max(selProfile.TTransRotLevelRatios[suffLevel], selProfile.IXformLevelRatios[suffLevel])));
                                break;
                            case KMotionType.TTransRot:
                                newRatio = selProfile.TTransRotLevelRatios[suffLevel];
                                existingRatio = Math.Max(selProfile.TRotLevelRatios[suffLevel], Math.Max(selProfile.TScaleLevelRatios[suffLevel], Math.Max(selProfile.TTransLevelRatios[suffLevel], selProfile.IXformLevelRatios[suffLevel])));
                                break;
                            case KMotionType.Instant:
                                newRatio = selProfile.IXformLevelRatios[suffLevel];
                                existingRatio = Math.Max(selProfile.TRotLevelRatios[suffLevel], Math.Max(selProfile.TScaleLevelRatios[suffLevel], Math.Max(selProfile.TTransLevelRatios[suffLevel], selProfile.TTransRotLevelRatios[suffLevel])));
                                break;
                        }
                        if (existingRatio < newRatio)
                        {
                            foundLocation = lowerBound + suffLevel;
                            break;
                        }
                    }
                }
            }
            if (foundLocation == -1)
            {
                //3) Insert a new level, unless all of the changes at the lower bound are blank
                // or have ended by the time.
                int potentialLocation = lowerBound;
                if (AllBlankAtLevel(potentialLocation) || AllAtLevelEndBy(potentialLocation, time))
                {
                    return new KLevelPointer(potentialLocation, false); 
                }
                else
                {
                    potentialLocation++;
                    return new KLevelPointer(potentialLocation, (potentialLocation >= maxDepth) ? false : true); 
                }
            }
            else
            {
                return new KLevelPointer(foundLocation, false);
            }
        }

        //-------------------------------------
        // HOOKUP FUNCTIONS
        //-------------------------------------

        /// Check to make sure the newHookupSets, newChildren, and newParentsToChildrenMap are up to date.
        /// This must be done before any of the other new hookup functions can operate.
        private void CheckNewParentsAndChildren(int time, int depth)
        {
             // Sync is evaluated first, so any model change forces a rebuild even when time and
             // depth match the cached ones.
             if (!Sync() || !newParentsAndChildrenCreated || 
                 (newParentsAndChildrenCacheTime != time) ||
                 (newParentsAndChildrenCacheDepth != depth))
            {
                this.newParentsAndChildrenCreated = true;
                this.newParentsAndChildrenCacheTime = time;
                this.newParentsAndChildrenCacheDepth = depth;

                this.newDeepestMatch = KChange.GetMatchingChange(Graphics, time);
                // Order matters: the parent map is built from the children, and the hookup sets
                // from that map.
                this.newChildren = CreateChildren(time, depth);
                this.newParentsToChildrenMap = CreateParentsToChildrenMap(time, newChildren, depth, newChildren, new Hashtable(), new Hashtable());
                this.newHookupSets = CreateHookupSets(time, newParentsToChildrenMap);
                this.newActiveAtStart = CreateActiveAtStart(time, newChildren);
            }
        }

        private Hashtable CreateActiveAtStart(int time, KObjectSet children)
        {
            Hashtable activeAtStart = new Hashtable();
            foreach (KObject obj in children)
            {
                KChange childChange = obj.Changes.GetByTime(time);
                if (childChange != null)
                {
                    PMatrix initialMatrix = childChange.GetLevelMatrix(time);
                    AddActiveAtStartRec(activeAtStart, childChange, initialMatrix, obj);
                }
            }

            return activeAtStart;
        }

        private void AddActiveAtStartRec(Hashtable activeAtStart, KChange change, PMatrix initialMatrix, KObject target)
        {
            // Children whose level matrix is identity at the time are not recorded.
            if (!initialMatrix.IsIdentity)
            {
                ArbitrateActiveAtStartRecord record = (ArbitrateActiveAtStartRecord)activeAtStart[change];
                if (record == null)
                {
                    record = new ArbitrateActiveAtStartRecord(initialMatrix);
                    activeAtStart[change] = record;
                }
                record.Targets.Add(target);
            }
        }

        /// Return true iff the parent is a (reflexive transitive closure) ancestor of a change in the
        /// collection. The ancestors must be within the given meta depth range to be considered.
        public bool IsAncestor(KObject parent, KObjectSet kobjs, KObjectSet descendents, int minConsiderMetaDepth, int maxConsiderMetaDepth)
        {
            return IsAncestor_Internal(parent, kobjs, descendents, false, minConsiderMetaDepth, maxConsiderMetaDepth);
        }

        private bool IsAncestor_Internal(KObject parent, KObjectSet kobjs, KObjectSet descendents, bool checkInternal, int minConsiderMetaDepth, int maxConsiderMetaDepth)
        {
            bool result = false;
            // The starting object itself never counts (checkInternal is false at the top), so the
            // relation is reflexive only through descendants found in the set.
            if (checkInternal && kobjs.Contains(parent))
            {
                descendents.Add(parent);
                result = true;
            }

            int meta = GetMetaDepth(parent);
            // Recursion stops at objects whose meta depth reaches the upper bound, which bounds
            // the search depth.
            if (maxConsiderMetaDepth <= meta) { return result; }

            // Do this before checking subparts so we have a chance to exit before checking.
            if (parent is KChange)
            {
                foreach (KObject target in ((KChange)parent).Targets)
                {
                    result |= IsAncestor_Internal(target, kobjs, descendents, true, minConsiderMetaDepth, maxConsiderMetaDepth);
                }
            }

            return result;
        }

        /// Return true iff the child is a (reflexive transitive closure) descendent of a change in the
        /// collection. The descendents must be within the given meta depth range to be considered.
        public bool IsDescendent(KObject child, KObjectSet kobjs, KObjectSet ancestors, int minConsiderMetaDepth, int maxConsiderMetaDepth)
        {
            return IsDescendent_Internal(child, kobjs, ancestors, false, minConsiderMetaDepth, maxConsiderMetaDepth);
        }

        private bool IsDescendent_Internal(KObject child, KObjectSet kobjs, KObjectSet ancestors, bool checkInternal, int minConsiderMetaDepth, int maxConsiderMetaDepth)
        {
            bool result = false;
            if (checkInternal && kobjs.Contains(child))
            {
                ancestors.Add(child);
                result =  true;
            }

            int meta = GetMetaDepth(child);
            // Stops once the meta depth falls to the lower bound, mirroring IsAncestor_Internal's
            // upper cutoff.
            if (meta <= minConsiderMetaDepth) { return result; }

            // Do this before checking subparts so we have a chance to exit before checking.
            foreach (KObject descendent in child.Changes)
            {
                if (descendent is KChange)
                {
                    result |= IsDescendent_Internal(descendent, kobjs, ancestors, true, minConsiderMetaDepth, maxConsiderMetaDepth);
                }
            }
            return result;
        }

        /// Return true if and only if the change contains the indicated time, or
        /// if and only if the time is in the change's interval, or if the change's
        /// interval's start time has passed and the change is the last in the set.
        private bool CONCEPT_CONTAINS(KObject kobj, int time)
        {
            KInterval chgIntv = kobj.GetInterval();
            // The last change in a sequence is treated as still containing any time after its
            // start.
            return chgIntv.Contains(time) || (chgIntv.Start <= time && kobj.Last);
        }

        private bool IsBetterHookupChild(int time, KObject toTest, KObject other)
        {
            // Check to see if the containment relationship holds, or that one of them
            // isn't the last
            if (!CONCEPT_CONTAINS(toTest, time) || !CONCEPT_CONTAINS(other, time))
            {
                if (CONCEPT_CONTAINS(toTest, time)) { return true; }
                if (CONCEPT_CONTAINS(other, time)) { return false; }  

                KInterval testIntv = toTest.GetInterval();
                KInterval otherIntv = other.GetInterval();

                // Determine whether the start times are before or after, and
                // take the one that is closer, with preference to the earlier.
                if (time <= testIntv.Start && time <= otherIntv.Start)
                {
                    int result = testIntv.Start - otherIntv.Start;
                    if (result != 0) { return (result < 0); }
                }
                else
                {
                    if (time <= testIntv.Start) { return true; }
                    if (time <= otherIntv.Start) { return false; }
                }
            }

            // Use the one with the lower meta depth
            int deeper = GetMetaDepth(toTest) - GetMetaDepth(other);
            // On equal meta depth the other object wins, so of two equally good children both can
            // be dropped.
            return deeper < 0; // if they are the same, other wins
        }

        private bool FilterChildren_HookupConflictedChild(int time, KObject unfilteredChild, ICollection conflictingChildren)
        {
            bool kept = true;
            foreach (KObject other in conflictingChildren)
            {
                if (!IsBetterHookupChild(time, unfilteredChild, other))
                {
                    kept = false;
                    break;
                }
            }
            return kept;
        }
        private bool __ActiveAtTime(KChange change, int time)
        {
	        foreach (KObject obj in change.Targets)
	        {
		        int index = obj.Changes.GetIndexByTime(time);
		        // A time before the first change maps to index 0, so the first change counts as
		        // active then.
		        if (index < 0) { index = 0; }
		        if (obj.Changes.IndexOf(change) == index)
		        {
			        return true;
		        }
	        }
	        return false;
        }
        
        /// Gets the set of objects for which a new hookup must be created at the given time and level: the set of objects
        /// selected at the given level and that would be drawn in on page.
        /// Each change in the result <i>t</i> satisfies the following conditions:
        ///               
        ///                 1) t.AffectedGraphics contains at least one graphics in this. 
        ///                 2) t is active at time. 
        ///                 3) t is at time of this model, less than level, or it is a MetaChange of something missing at time.
        private KObjectSet CreateChildren(int time, int level)
        {
            // Get changes that begin at time and begin at, or below this level.
            // First, locate all of those changes will be beginning at the given time.
            // We then examine each one to see if the matching change's level is lower,
            // and if so we must keep it.
            KObjectSet startingChanges = new KObjectSet();
            foreach (KGraphic graphic in Graphics)
            {
                KChange change = graphic.GetChange(time);
                if (change == null)
                {
                    // A graphic with no change at the time falls back to its first change. This
                    // needs at least one change on every selected graphic.
                    change = graphic.Changes[0];
                }
                // Descends toward the heads until reaching a non-meta change no deeper than the
                // level.
                while (change != null && (level < GetDepth(change) || (change is KMetaChange)))
                {
                    int k = change.Changes.GetIndexByTime(time);
                    if (k < 0) { k = 0; }
                    change = change.Changes[k];
                }
                if (change != null)
                {
                    int depth = GetDepth(change);
                    if (change != null)
                    {
                        startingChanges.Add(change);
                    }
                }
            }

            KObjectSet children = new KObjectSet();
            foreach (KChange change in startingChanges)
            {
                foreach (KObject target in change.Targets)
                {
                    if (IsCataloged(target))
                    {
                        children.Add(target);
                    }
                }
            }

            // Collect min and max meta-depths
            int minMetaDepth = -1;
            int maxMetaDepth = -1;
            foreach (KObject startingChange in children)
            {
                int startingChangeMetaDepth = GetMetaDepth(startingChange);
                if (minMetaDepth < 0 || startingChangeMetaDepth < minMetaDepth) { minMetaDepth = startingChangeMetaDepth; }
                if (maxMetaDepth < 0 || startingChangeMetaDepth > maxMetaDepth) { maxMetaDepth = startingChangeMetaDepth; }
            }

            KObjectSet filtered;
            // When all children share one meta depth, none can nest inside another, so no
            // filtering is needed.
            if (minMetaDepth == maxMetaDepth) 
            {
                filtered = children; 
            }
            else
            {
                filtered = new KObjectSet();
                KObjectSet descendents = new KObjectSet();
                foreach (KObject startingChange in children)
                {
                    bool keep = true;

                    // Case 1: Does the change subsume any other change with which it overlaps?
                    // If so, either keep it, or don't include either it or the descendents
                    descendents.Clear();
                    if (keep && IsDescendent(startingChange, children, descendents, minMetaDepth, maxMetaDepth))
                    {
                        keep = FilterChildren_HookupConflictedChild(time, startingChange, descendents);
                    }

                    descendents.Clear();
                    if (keep && startingChange is KChange && IsAncestor(startingChange, children, descendents, minMetaDepth, maxMetaDepth))
                    {
                        keep = FilterChildren_HookupConflictedChild(time, startingChange, descendents);
                    }

                    descendents.Clear();
                    if (keep)
                    {
                        filtered.Add(startingChange);
                    }
                    else if (KLogger.PRINT_DEBUGGING_INFO)
                    {
                        string buffer = "";
                        foreach (KGraphic graphic in GetSelectedGraphics(startingChange))
                        {
                            if (0 < buffer.Length)
                            {
                                buffer += ", ";
                            }
                            buffer += graphic.ID;
                        }
                        if (KLogger.PRINT_DEBUGGING_INFO)
                        {
                            Console.Out.WriteLine(string.Format("[WARNING]  Ignoring a child that affects graphics {0}", buffer));
                        }
                    }
                }
            }

            return filtered;
        }

        private KMultiMap CreateParentsToChildrenMap(int time, KObjectSet children, int level, KObjectSet linkedChildren, Hashtable correctedParentsTable, Hashtable correctionToParentTable)
        {
            KMultiMap levelParentsToLevelChildrenMap = new KMultiMap();
            KObjectSet missingChildren = new KObjectSet(children);

            foreach (KObject child in children)
            {
                // Only cover the level change
                int i0;
                int i1;
                ExploreIndices(time, child, out i0, out i1);

                // i0 and i1 are equal, so exactly one change per child is examined, namely the
                // change active at the time, or the first.
                for (int j = i0; 0 <= j && j < child.Changes.Count && j <= i1; j++)
                {
                    KChange levelChange = child.Changes[j];

                    if (!(levelChange is KMetaChange)) // don't process meta changes yet.
                    {
                        ProcessLevelChange(children, child, levelChange, correctedParentsTable, correctionToParentTable, levelParentsToLevelChildrenMap, missingChildren);
                    }
                }
            }

            // Children that are not covered at all by any corresponding parents must be assigned the missing child.
            if (missingChildren.Count > 0)
            {
                levelParentsToLevelChildrenMap.AddRange(MISSING_CHANGE, missingChildren);
            }

            if (linkedChildren != null)
            {
                KObjectSet mappedChildren = new KObjectSet();
                IDictionaryEnumerator parentIter = levelParentsToLevelChildrenMap.GetEnumerator();
                while (parentIter.MoveNext()) { mappedChildren.AddRange((KObjectSet)parentIter.Value); }
                // linkedChildren may be the same set as children, as in
                // CheckNewParentsAndChildren. The union is collected into mappedChildren before clearing, so
                // the set is refilled correctly.
                linkedChildren.Clear();
                linkedChildren.AddRange(mappedChildren);
            }

            return levelParentsToLevelChildrenMap;
        }

        private void CleanupNewParentsToChildrenMap(KMultiMap levelParentsToLevelChildrenMap, Hashtable correctedParentsTable, Hashtable correctionToParentTable)
        {
            //---------------------------------------------
            // STEP 1) Correct the MetaChanges at this level
            //---------------------------------------------
            KObjectSet correctedParentsSet = new KObjectSet();
            IDictionaryEnumerator correctedParentsTableItr = correctedParentsTable.GetEnumerator();
            while (correctedParentsTableItr.MoveNext())
            {
                PCKey key = (PCKey)correctedParentsTableItr.Key;
                correctedParentsSet.Add(key.Parent);
            }

            if (correctedParentsSet.Count > 0)
            {
                IList sortedCorrectedParents = MetaDepthAscending(correctedParentsSet);
                int minMetaDepth = GetMetaDepth(sortedCorrectedParents[0] as KObject);
                int maxMetaDepth = GetMetaDepth(sortedCorrectedParents[sortedCorrectedParents.Count - 1] as KObject);

                KObjectSet descendents = new KObjectSet();
                foreach (KChange parent in sortedCorrectedParents)
                {
                    descendents.Clear();
                    if (IsAncestor(parent, correctedParentsSet, descendents, minMetaDepth, maxMetaDepth))
                    {
                        // Parent has some descendents that were not yet corrected.
                        IDictionaryEnumerator correctedParentsTableItr2 = (new Hashtable(correctedParentsTable)).GetEnumerator();
                        while (correctedParentsTableItr2.MoveNext())
                        {
                            PCKey key = (PCKey)correctedParentsTableItr2.Key;
                            if (parent == key.Parent)
                            {
                                // Parent is old. Make sure all descendents are corrected, and remove.
                                if (MERGE_ANCESTORS)
                                {
                                    foreach (KObject oldTarget in levelParentsToLevelChildrenMap[correctedParentsTableItr2.Value])
                                    {
                                        foreach (KChange descendent in descendents)
                                        {
                                            PCKey newKey = new PCKey(key.Child, descendent);
                                            KChange newChange = (KChange)correctedParentsTable[newKey];
                                            if (newChange == null)
                                            {
                                                newChange = CorrectParent(newKey.Child, descendent);
                                                correctedParentsTable[newKey] = newChange;
                                            }

                                            // Include all of the old children with the new parent
                                            levelParentsToLevelChildrenMap.Add(newChange, oldTarget);
                                        }
                                    }
                                }
                                correctedParentsTable.Remove(key);
                                correctionToParentTable.Remove(correctedParentsTableItr2.Value);
                                levelParentsToLevelChildrenMap.Remove(correctedParentsTableItr2.Value);
                            }
                        }
                    }
                }
            }
            
            //-----------------------------------------------------
            // STEP 2) Make sure the corrected parents are also corrected
            //-----------------------------------------------------
            correctedParentsTableItr = (new Hashtable(correctedParentsTable)).GetEnumerator();
            while (correctedParentsTableItr.MoveNext())
            {
                if (correctedParentsTableItr.Value is KMetaChange)
                {
                    PCKey key = (PCKey)correctedParentsTableItr.Key;
                    KMetaChange metaChange = (KMetaChange)correctedParentsTableItr.Value;
                    KChange parent = key.Parent;
                    if ((metaChange != parent) && levelParentsToLevelChildrenMap.ContainsKey(parent))
                    {
                        foreach (KObject child in (KObjectSet)levelParentsToLevelChildrenMap[metaChange])
                        {
                            levelParentsToLevelChildrenMap.Add(parent, child);
                        }
                        levelParentsToLevelChildrenMap.Remove(metaChange);
                        correctedParentsTable.Remove(key);
                        correctionToParentTable.Remove(metaChange);
                    }
                }
            }
        }

        private void ExploreIndices(int time, KObject child, out int i0, out int i1) 
        {
            i0 = child.Changes.GetIndexByTime(time);
            if (i0 < 0) { i0 = 0; }
            i1 = i0;
        }

        private void ProcessLevelChange(KObjectSet children, KObject child, KChange levelChange, 
            Hashtable correctedParentsTable, Hashtable correctionToParentTable, KMultiMap levelParentsToLevelChildrenMap, KObjectSet missingChildren)
        {
            ICollection parentSet = levelChange.Changes;
            foreach (KChange parent in parentSet)
            {
                object parentChildKey = new PCKey(levelChange, parent);
                KChange correctedParent = (KChange)correctedParentsTable[parentChildKey];
                if (correctedParent == null)
                {
                    correctedParent = CorrectParent(levelChange, parent);
                    correctedParentsTable[parentChildKey] = correctedParent;
                    correctionToParentTable[correctedParent] = parent;
                }
                levelParentsToLevelChildrenMap.Add(parent, child);
                missingChildren.Remove(child);
            }
            return;
        }

        /// <summary>
        /// Currently returns the parent unchanged, so every corrected parent equals its original.
        /// </summary>
        public KChange CorrectParent(KChange child, KChange parent) { return parent; }
        
        private IList CreateHookupSets(int time, KMultiMap levelParentsToLevelChildrenMap)
        {
            ICollection parents = levelParentsToLevelChildrenMap.Keys;
            if (parents.Count <= 0)
            {
                return new KHookupSet[0];
            }

            // Non-overlapping parents give a single combined hookup. Overlapping ones give one
            // hookup per stripe, or per child without a stripe.
            bool overlap = KUtilities.IsOverlapping(parents);
            ArrayList hookups = new ArrayList();
            if (!overlap)
            {
                // A single hookup for the changes layering all of the current children in the same place.
                KObjectSet parentsSet = new KObjectSet();
                parentsSet.AddRange(levelParentsToLevelChildrenMap.Keys);
                KObjectSet levelChildren = new KObjectSet();
                IDictionaryEnumerator i = levelParentsToLevelChildrenMap.GetEnumerator();
                while (i.MoveNext())
                {
                    levelChildren.AddRange((KObjectSet)i.Value);
                }

                // Remove any missing changes from the hookups
                levelChildren.Remove(MISSING_CHANGE);
                parentsSet.Remove(MISSING_CHANGE);
                hookups.Add(new KHookupSet(time, levelChildren, parentsSet, this, true));
            }
            else
            {
                // Different hookups for each child controlling this part of the key frame.
                KMultiMap interactorToParentsMap = new KMultiMap();
                IDictionaryEnumerator i = levelParentsToLevelChildrenMap.GetEnumerator();
                while (i.MoveNext())
                {
                    KChange parent = (KChange)i.Key;
                    KObjectSet levelChildren = (KObjectSet)i.Value;

                    foreach (KObject child in levelChildren)
                    {
                        object key = KUtilities.Key(child);
                        interactorToParentsMap.Add(key, parent);
                    }
                }

                IDictionaryEnumerator parentIter = interactorToParentsMap.GetEnumerator();
                while (parentIter.MoveNext())
                {
                    object keyInteractor = parentIter.Key;
                    ICollection keyParents = (KObjectSet)parentIter.Value;

                    KObjectSet filteredKeyParents = new KObjectSet();
                    ICollection interactorChildren;
                    if (keyInteractor is KInteractorData)
                    {
                        interactorChildren = Model.GetStripe((KInteractorData)keyInteractor);
                    }
                    else
                    {
                        interactorChildren = new KObject[] { (KObject)keyInteractor };
                    }

                    // Filter those parents that over lap
                    foreach (KChange otherParent in keyParents)
                    {
                        bool overlaps = false;
                        foreach (KChange testParent in keyParents)
                        {
                            // Keeps only parents whose intervals do not overlap any sibling in
                            // this group.
                            if (otherParent != testParent && otherParent.GetInterval().Overlaps(testParent.GetInterval()))
                            {
                                overlaps = true;
                                break;
                            }
                        }

                        if (!overlaps)
                        {
                            filteredKeyParents.Add(otherParent);
                        }
                    }

                    // If all of the parents overlap, arbitrarily take the first.
                    if (filteredKeyParents.Count <= 0)
                    {
                        IEnumerator keyParentIter = keyParents.GetEnumerator();
                        if (keyParentIter.MoveNext())
                        {
                            filteredKeyParents.Add(keyParentIter.Current);
                        }
                    }

                    // Remove any missing changes from the common hookup
                    filteredKeyParents.Remove(MISSING_CHANGE);

                    // Lessor children hookups
                    hookups.Add(new KHookupSet(time, interactorChildren, filteredKeyParents, this, false));
                }
            }

            return hookups;
        }

        /// <summary>
        /// Return the newDeepestMatch of this. Lazily evaluate for secure efficiency.
        /// </summary>
        public KChange GetNewDeepestMatch(int time)
        {
            CheckNewParentsAndChildren(time, DepthIndex);
            return this.newDeepestMatch;
        }

        /// <summary>
        /// Return the newChildren of this. Lazily evaluate for secure efficiency.
        /// </summary>
        public KObjectSet GetNewChildren(int time) { return GetNewChildren(time, DepthIndex); }
        public KObjectSet GetNewChildren(int time, int depth)
        {
            CheckNewParentsAndChildren(time, depth);
            return this.newChildren;
        }

        /// <summary>
        /// Return the newParentsToChildrenMap of this. Lazily evaluate for secure efficiency.
        /// </summary>
        public KMultiMap GetNewParentsToChildrenMap(int time) { return GetNewParentsToChildrenMap(time, DepthIndex); }
        public KMultiMap GetNewParentsToChildrenMap(int time, int depth)
        {
            CheckNewParentsAndChildren(time, depth);
            return this.newParentsToChildrenMap;
        }

        /// <summary>
        /// Return the newHookupSets of this. Lazily evaluate for secure efficiency.
        /// </summary>
        public IList GetNewHookupSets(int time) { return GetNewHookupSets(time, DepthIndex); }
        public IList GetNewHookupSets(int time, int depth)
        {
            CheckNewParentsAndChildren(time, depth);
            return this.newHookupSets;
        }

        /// <summary>
        /// Return the newActiveAtStart of this. Lazily evaluate for secure efficiency.
        /// </summary>
        public Hashtable GetNewActiveAtStart(int time) { return GetNewActiveAtStart(time, DepthIndex); }
        public Hashtable GetNewActiveAtStart(int time, int depth)
        {
            CheckNewParentsAndChildren(time, depth);
            // A clone is returned so callers cannot modify the cached table.
            return (Hashtable)this.newActiveAtStart.Clone();
        }

        /// Fill in the min and max level parameters for the strokes in
        /// this selection. Return the deepest change or the change encompassing
        /// the selected strokes. The min and max values are -1 if and only if
        /// the stripe that contains the highest selected change has ancestor stripes
        /// that also contain selected changes; that is, the highest change selected 
        /// by the selection is not a meta child change. In this case, the stripe cannot
        /// be animated by building from the bottom up.
        private KChange GetStrokesInteractionDepthBounds(int time, out int min, out int max)
        {
            KChange deepestChange = FindDeepestMatch(time);
            if (deepestChange != null)
            {
                int depth = GetDepth(deepestChange);
                max = depth;
                KChange higherChange = deepestChange;
                int i = depth;
                // Climbs while each higher change still covers exactly the selection. min becomes
                // the shallowest such depth, and it is -1 + 1 = 0 when the loop runs past the
                // root.
                while ((i >= 0) && selected.SameAs(higherChange.GetAffectedGraphics(time)))
                {
                    higherChange = higherChange.GetChange(time);
                    i--;
                }
                min = i + 1;
            }
            else
            {
                deepestChange = KChange.GetCommonChange(Graphics, time);
                deepestChange = (deepestChange == null) ? null : deepestChange.GetMetaChangeRootOrNull(time);
                if (deepestChange != null)
                {
                    // With no exact match, the common change's own depth is used for both bounds.
                    min = max = GetDepth(deepestChange);
                }
                else
                {
                    max = min = -1;
                }
            }
            return deepestChange;
        }

        /// Set the returned parameters based on the interaction info.
        /// The PointF will be a new object so it isn't modifiable afterwards.
        public void GetStrokesInteractionInfo(int time, out PointF offset, out float rotation, out bool visible)
        {
            int min;
            int max;
            KChange deepestChange = GetStrokesInteractionDepthBounds(time, out min, out max);

            // A hide at the top makes the selection invisible, with a zero offset.
            if ((deepestChange != null) && (deepestChange.GetTopChange(time) is KHide))
            {
                offset = PointF.Empty;
                rotation = 0;
                visible = false;
            }
            else if (deepestChange != null)
            {
                PMatrix modifiedTransform = deepestChange.GetMatrix(time);
                PMatrix modelToAbsolute = new PMatrix();
                // The change's matrix is applied after shifting by the interactor center, which
                // gives the center's current position. The interactor rotation is added on top.
                modelToAbsolute.Offset = deepestChange.InteractorData.Center;
                modifiedTransform.Multiply(modelToAbsolute);

                // Compute the modified offset and rotation values. Since PointFs are mutable,
                // we will return a new instance.
                offset = modifiedTransform.Offset;
                rotation = modifiedTransform.Rotation + deepestChange.InteractorData.Rotation;
                visible = true;

                // Walk up the level changes between the interaction bounds.
                KChange topChange = deepestChange;
                for (int i = max - 1; i >= min; i--)
                {
                    topChange = topChange.GetChange(time);
                }
            }
            else
            {
                // With no common change, the position falls back to the centroid of the graphics
                // at the time, with zero rotation.
                offset = KGeometry.Centroid(KGeometry.KObjectsToPointFs(Graphics, time));
                rotation = 0;
                visible = true;
            }
        }

        /// Set the returned parameters based on the interaction info.
        /// The PointF will be a new object so it isn't modifiable afterwards.
        public void GetMotionsInteractionInfo(int time, out PointF offset, out float rotation, out bool visible)
        {
            // An empty motion selection reports invisible, with zero offset and rotation.
            if (changes == null || changes.Count == 0)
            {
                offset = PointF.Empty;
                rotation = 0;
                visible = false;
            }
            else
            {
                offset = KGeometry.Centroid(KGeometry.KObjectsToPointFs(Changes, time));
                rotation = 0;
                visible = true;
            }
        }

        /// Set the returned parameters based on the interaction info.
        /// The PointF will be a new object so it isn't modifiable afterwards.
        public void GetInteractionInfo(int time, out PointF offset, out float rotation, out bool visible)
        {
            if (type == KSelectionType.STROKES)
            {
                GetStrokesInteractionInfo(time, out offset, out rotation, out visible);
            }
            else
            {
                GetMotionsInteractionInfo(time, out offset, out rotation, out visible);
            }
        }

        public bool InteractionInfoMatchesHookupSetInfo(int time, PointF intrOffset, float intrRotation)
        {
            string buffer = "";
            IList newHookupSets = GetNewHookupSets(time);
            for (int i = 0; i < newHookupSets.Count; i++)
            {
                KHookupSet hookupSet = (KHookupSet)newHookupSets[i];
                PMatrix theMatrix = (hookupSet.Ancestor == null) ?
                    new PMatrix() : hookupSet.Ancestor.GetMatrix(time);
                theMatrix.Multiply(hookupSet.StartingMatrix);
                PointF hookupOffset = theMatrix.Transform(hookupSet.Center);
                float hookupRotation = theMatrix.Rotation;
                float interactorRotation = hookupSet.InteractorData.Rotation;

                // BUG: This is a workaround for some float related errors.
                float diff = 0.1F;
                if (Math.Abs(intrOffset.X - hookupOffset.X) > diff || Math.Abs(intrOffset.Y - hookupOffset.Y) > diff)
                {
                    buffer += string.Format("Set {0} of {1} Interaction center: ({2}, {3}), Hookup center: ({4}, {5}).  ", i + 1, newHookupSets.Count, intrOffset.X, intrOffset.Y, hookupOffset.X, hookupOffset.Y);
                }
            }
            return buffer.Length == 0;
        }

        /// Return true if and only if every change at the indicated depth
        /// (expanded to its stripes) is blank.
        public bool AllBlankAtLevel(int level)
        {
            bool blank = true;
            foreach (KChange change in GetChangesAtDepth(level, true))
            {
                if (!change.Blank)
                {
                    blank = false;
                    break;
                }
            }
            return blank;
        }

        /// Return true if and only if every change at the indicated depth
        /// (expanded to its stripes) ends by the given time.
        public bool AllAtLevelEndBy(int level, int time)
        {
            bool all = true;
            foreach (KChange change in GetChangesAtDepth(level, true))
            {
                if (time < change.EndTime)
                {
                    all = false;
                    break;
                }
            }
            return all;
        }

        /// Compare the objects in ascending order of their meta depths;
        /// objects without a meta depth come first.
        private class MetaDepthAscendingComparer : IComparer
        {
            private KSelection selection;

            /// Construct a comparator based on this selection's metaDepths
            public MetaDepthAscendingComparer(KSelection _selection)
            {
                selection = _selection;
            }

            /// Compare the metaDepths for a and b, ignoring and missing values
            /// for now.
            public int Compare(object a, object b)
            {
                int mDepthA = selection.GetMetaDepth((KObject)a);
                int mDepthB = selection.GetMetaDepth((KObject)b);
                // Objects with no meta depth sort first, and two such objects compare equal.
                if (0 > mDepthA && 0 > mDepthB)
                {
                    return 0;
                }
                if (0 > mDepthA)
                {
                    return -1;
                }
                if (0 > mDepthB)
                {
                    return 1;
                }
                // Subtraction is fine here because meta depths are small non-negative counts.
                return mDepthA - mDepthB;
            }
        }

        /// Get a comparator for meta depth-ascending order.
        public IComparer GetMetaDepthAscendingComparer()
        {
            return new MetaDepthAscendingComparer(this);
        }

        /// Sort the given collection of graphics in meta depth-ascending order.
        public IList MetaDepthAscending(ICollection kobjs)
        {
            ArrayList kobjsSorted = new ArrayList(kobjs);
            kobjsSorted.Sort(GetMetaDepthAscendingComparer());
            return kobjsSorted;
        }

        public string IdString
        {
            get
            {
                string buff = "";
                foreach(KGraphic gfx in Graphics) {
                    if (0 < buff.Length)
                    {
                        buff += ", ";
                    }
                    buff += gfx.ID;
                }
                return buff;
            }
        }


        public KStartMatrixModInfo[] ComputeStartMatrixModInfo(int startTime, PointF center, PMatrix transform)
        {
            KObjectSet topChanges = new KObjectSet();
            foreach (KChange change in ChangesSet)
            {
                // Only changes that are not found among the other selected changes' ancestors are
                // treated as tops, so nested changes are not adjusted twice.
                if (change.SearchAllChanges(ChangesSet) == null) { topChanges.Add(change); }
            }

            ArrayList retInfo = new ArrayList(topChanges.Count);
            foreach (KChange change in topChanges)
            {
                retInfo.Add(new KStartMatrixModInfo(change, center, startTime, transform));
            }
            return (KStartMatrixModInfo[])retInfo.ToArray(typeof(KStartMatrixModInfo));
        }

        public KEventList ComputeChangeEvents(int refTime)
        {
            if (ChangesCount > 0)
            {
                KEventList result = new KEventList(refTime);
                ArrayList changes = new ArrayList(Changes);
                changes.Sort(KChange.ENDTIME_COMPARER);

                // Hide inner interactors by looking at the intervals of the
                // actual inssertion. If the interval is subsumed by another
                // inssertion, the later one will smother the earlier one.
                KInterval holder = new KInterval(int.MaxValue, int.MaxValue);
                // Sorted by end time, so this index order visits changes from latest ending to
                // earliest.
                for (int i = changes.Count - 1; i >= 0; i--)
                {
                    KChange change = (KChange)changes[i];
                    result.AddObj(change); // so that we can ask its visibility
                    if (change.EndTime < holder.Start)
                    {
                        holder.Start = change.StartTime;
                        holder.End = change.EndTime;
                        result[change.EndTime].VisibleAfter = false;
                    }
                    else
                    {
                        holder.Start = Math.Min(holder.Start, change.StartTime);
                    }
                }
                return result;
            }
            else
            {
                return null;
            }
        }

        public KEventList ComputeGraphicEvents(int refTime)
        {
            // First, find the cach bottom change. If there isnt one, we cant
            // do anything, as the motion level isnt uniform. Second, take up
            // animations until we find one who doesnt apply to the complete
            // set of graphics. Third, mark the last event as not visible after.
            KChange deepestChange = FindDeepestCommonAncestor(refTime, false);
            // Events are only computed when a deepest common ancestor exists. Otherwise the motion
            // levels are not uniform and the result is null.
            if (GraphicsCount != 0 && deepestChange != null)
            {
                deepestChange = deepestChange.GetMetaChangeRoot(refTime);

                KGraphic[] graphics = Graphics;
                KEventList result = new KEventList(refTime);
                for (int i = 0; i < MaxDepth; i++)
                {
                    KObjectSet changes = GetChangesAtDepth(i, false);
                    foreach (KChange change in changes)
                    {
                        KObjectSet pMatches = new KObjectSet(change.GetAffectedGraphics(change.StartTime));
                        // Only changes whose affected graphics at their own start include every
                        // selected graphic are listed.
                        if (pMatches.ContainsAll(graphics))
                        {
                            result.AddObj(change);
                        }
                    }
                }
                // A single selected stroke is always listed. With several, a graphic is listed
                // only where an event already exists at its start time.
                if (Type == KSelectionType.STROKES && GraphicsCount == 1)
                {
                    result.AddObj(Graphics[0]);
                }
                else
                {
                    foreach (KGraphic graphic in Graphics)
                    {
                        if (result[graphic.StartTime] != null)
                        {
                            result.AddObj(graphic.StartTime, graphic);
                        }
                    }
                }
                // The final event is marked as hidden afterwards, which ends the visible range.
                if (0 < result.Count)
                {
                    int lastTime = result.GetTime(result.Count - 1);
                    result[lastTime].VisibleAfter = false;
                }
                return result;
            }
            else
            {
                return null;
            }
        }

        private partial class SelectionProfile
        {
            public float[] IXformLevelRatios;
            public float[] TTransLevelRatios;
            public float[] TRotLevelRatios;
            public float[] TScaleLevelRatios;
            public float[] TTransRotLevelRatios;
            public KMotionType[] MatchTypes;
            private int numCandidates;

            public int Count { get { return numCandidates; } }

            /// One candidate per level from lowerBound to upperBound (none when lowerBound is
            /// -1). MatchTypes gives the motion type of the change at that level that moves
            /// exactly the selection (Null when there is none). Each ratio is the share of the
            /// selected graphics that the level's changes of that type, started by the time, move.
            public SelectionProfile(KSelection sel, int time, int lowerBound, int upperBound)
            {
                numCandidates = (lowerBound < 0) ? 0 : upperBound - lowerBound + 1;
                IXformLevelRatios = new float[numCandidates];
                TTransLevelRatios = new float[numCandidates];
                TRotLevelRatios = new float[numCandidates];
                TScaleLevelRatios = new float[numCandidates];
                TTransRotLevelRatios = new float[numCandidates];
                MatchTypes = new KMotionType[numCandidates];
                int graphicsCount = sel.GraphicsCount;
                for (int k = 0; k < numCandidates; k++)
                {
                    int level = lowerBound + k;
                    KChange match = sel.FindMatchingChange(time, level);
                    MatchTypes[k] = (match == null) ? KMotionType.Null : MotionTypeOf(match);
                    foreach (KChange change in sel.GetStripeSetChanges(level))
                    {
                        if (change.StartTime > time || graphicsCount == 0) { continue; }
                        float share = (float)sel.GetSelectedGraphicsCount(change) / graphicsCount;
                        switch (MotionTypeOf(change))
                        {
                            case KMotionType.Instant: IXformLevelRatios[k] += share; break;
                            case KMotionType.TTrans: TTransLevelRatios[k] += share; break;
                            case KMotionType.TRot: TRotLevelRatios[k] += share; break;
                            case KMotionType.TScale: TScaleLevelRatios[k] += share; break;
                            case KMotionType.TTransRot: TTransRotLevelRatios[k] += share; break;
                        }
                    }
                }
            }

            private static KMotionType MotionTypeOf(KChange change)
            {
                if (change is KInstantTransform) { return KMotionType.Instant; }
                if (change is KPathTransRot) { return KMotionType.TTransRot; }
                if (change is KPathTranslate) { return KMotionType.TTrans; }
                if (change is KPathRotate) { return KMotionType.TRot; }
                if (change is KPathScale) { return KMotionType.TScale; }
                if (change.Blank) { return KMotionType.None; }
                return KMotionType.Other;
            }
        }

        /// Return true iff this selection is the same in its selected
        /// objects and their changes. 
        public bool SameAs(KSelection selection)
        {
            return GraphicsSet.SameAs(selection.GraphicsSet) &&
                ChangesSet.SameAs(selection.ChangesSet);
        }
    }
}
