/*
 * Static helpers for the sketch model, an ordering comparer, and a cycler that steps a user's
 * selection through wider and wider groupings. KUtilities covers rectangle arithmetic, start and
 * end time extremes, grouping changes into stripes by InteractorData, and walks that follow the
 * Changes links between objects. SelectionCycler takes a seed through Reset. On its first call,
 * Move builds the whole cycle by calling CreateSelection for each index and drops any selection
 * that matches the one before it. The stripe list for the current seed is cached in a single-entry
 * cache. MapComparer orders objects by integer ranks held in a copied hashtable.
 */
using System;
using System.Collections;
using System.Drawing;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
	/// <summary>
	/// Utilities for the KSketch model and view.
	/// All these members are static.
	/// </summary>
	public class KUtilities
	{
		/// <summary>
		/// That's right, you can't make me!
		/// </summary>
		private KUtilities()
		{
		}
		/// <summary>
		/// Takes the smaller left and top edges and the larger right and bottom edges, so the
		/// result is the smallest box that covers both; e.g. (0,0,2,2) and (1,1,3,1) give
		/// (0,0,4,2).
		/// </summary>
		public static RectangleF UnionRects(RectangleF a, RectangleF b)
		{
			float minX = Math.Min(a.X, b.X);
			float maxX = Math.Max(a.X + a.Width, b.X + b.Width);
			float minY = Math.Min(a.Y, b.Y);
			float maxY = Math.Max(a.Y + a.Height, b.Y + b.Height);
			return new RectangleF(minX, minY, maxX - minX, maxY - minY);
		}
		/// <summary>
		/// Moves the left edge out by dx0, the right by dx1, the top by dy0 and the bottom by dy1,
		/// and negative values shrink the box; e.g. (10,10,5,5) with 1,2,3,4 gives (9,7,8,12).
		/// </summary>
		public static RectangleF ExpandRect(RectangleF rect, float dx0, float dx1, float dy0, float dy1)
		{
			return new RectangleF
				(rect.X - dx0, rect.Y - dy0, rect.Width + dx0 + dx1, rect.Height + dy0 + dy1);
		}
        public static bool DEBUG_ParentsOverlapping (KMultiMap levelParentsToLevelChildrenMap)
        {
            KMultiMap childrenToParentsMap = KMultiMap.Reverse(levelParentsToLevelChildrenMap);
            foreach (DictionaryEntry entry in childrenToParentsMap)
            {
                KObject childObj = (KObject) entry.Key;
                KObjectSet parents = (KObjectSet) entry.Value;
                foreach (KChange parentA in parents)
                {
                    foreach (KChange parentB in parents)
                    {
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Tests every ordered pair of distinct changes, compared by reference, so the cost is
        /// quadratic. It returns true at the first pair whose intervals overlap, and false for an
        /// empty or one-element collection.
        /// </summary>
        public static bool IsOverlapping(ICollection changes)
        {
            foreach (KChange change1 in changes)
                foreach (KChange change2 in changes)
                    if (change1 != change2)
                        if (change1.GetInterval().Overlaps(change2.GetInterval()))
                            return true;
            return false;
        }
        /// <summary>
		/// Map targets to matrixes.
		/// </summary>
		/// <param name="activeAtStart">The argument to these mappings.</param>
		/// <returns>targets to Matrix map.</returns>
		public static Hashtable ActiveAtStartToTargetToMatrixMap(Hashtable activeAtStart)
		{
			// Gives one entry per target and ignores the keys of activeAtStart; if a target
			// appears in several records, the record enumerated last wins because the indexer
			// overwrites.
			Hashtable map = new Hashtable();
			foreach (DictionaryEntry entry in activeAtStart)
			{
                ArbitrateActiveAtStartRecord rec = (ArbitrateActiveAtStartRecord)entry.Value;
                foreach (KObject target in rec.Targets)
					map[target] = rec.Matrix;
			}
			return map;
        }
        /// <summary>
        /// True only when, for each plain change in the collection, every change in the model's
        /// stripe for its InteractorData and affected graphics is also in the collection.
        /// Metachanges and non-change objects are not checked, and an empty collection gives true.
        /// </summary>
        public static bool StripesRepresented(KModel model, ICollection changes)
        {
            // Reuses the argument when it is already a KObjectSet, so the Contains checks below
            // run without building a copy.
            KObjectSet changeSet = changes is KObjectSet ? (KObjectSet)changes : new KObjectSet(changes);
            foreach (KObject kobj in changeSet)
            {
                if (kobj is KChange && !(kobj is KMetaChange))
                {
                    KChange change = (KChange)kobj;
                    IList stripe = model.GetStripe(change.InteractorData, new KObjectSet(change.AffectedGraphics));
                    foreach (KChange ch in stripe)
                    {
                        if (!changeSet.Contains(ch)) return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Calculate the centroid of a bunch of objects.
        /// </summary>
        /// <param name="objs">Assumed each object is a structural graphic.</param>
        /// <returns></returns>
        private static PointF Centroid(KObjectSet objs, int time)
        {
            // Converts the set to an array and hands it to the public overload.
            return Centroid((KObject[])objs.ToArray(typeof(KObject)), time);
        }
        public static PointF Centroid(KObject[] objs, int time)
        {
            // Each object becomes a point at the given time, and the centroid of those points is
            // returned.
            return KGeometry.Centroid(KGeometry.KObjectsToPointFs(objs, time));
        }
        /// <summary>
		/// Return the min start time.
		/// </summary>
		/// <param name="objs">Collection of objects.</param>
		/// <returns>The min start time.</returns>
		public static int MinStartTime(ICollection objs)
		{
            // The minimum starts from the first element's StartTime, so no sentinel value is
            // needed; e.g. start times 5, 2, 7 give 2. An empty collection returns -1, which can
            // also be a real start time.
            IEnumerator e = objs.GetEnumerator();
            if (!e.MoveNext())
            {
                return -1;
            }
            else
            {
                int min = ((KObject)e.Current).StartTime;
                while (e.MoveNext())
                {
                    int t = ((KObject)e.Current).StartTime;
                    if (t < min) min = t;
                }
                return min;
            }
		}
        /// <summary>
        /// Return the max start time.
        /// </summary>
        /// <param name="objs">Collection of objects to check.</param>
        /// <returns>The max start time.</returns>
        public static int MaxStartTime(ICollection objs)
        {
            // Same scheme as MinStartTime with the comparison reversed: start times 5, 2, 7 give
            // 7, and an empty collection gives -1.
            IEnumerator e = objs.GetEnumerator();
            if (!e.MoveNext())
            {
                return -1;
            }
            else
            {
                int max = ((KObject)e.Current).StartTime;
                while (e.MoveNext())
                {
                    int t = ((KObject)e.Current).StartTime;
                    if (max < t) max = t;
                }
                return max;
            }
        }
		/// <summary>
		/// Return the max end time.
		/// </summary>
		/// <param name="objs">Collection of objects to check.</param>
		/// <returns>The max end time.</returns>
		public static int MaxEndTime(ICollection objs)
		{
            // Same scheme as MaxStartTime but reads EndTime; an empty collection gives -1.
            IEnumerator e = objs.GetEnumerator();
            if (!e.MoveNext())
            {
                return -1;
            }
            else
            {
                int max = ((KObject)e.Current).EndTime;
                while (e.MoveNext())
                {
                    int t = ((KObject)e.Current).EndTime;
                    if (max < t) max = t;
                }
                return max;
            }
		}
        /// <summary>
        /// Groups the input into stripes. Each non-change object becomes its own one-element stripe
        /// and comes first in input order. Changes are grouped by InteractorData, one stripe per
        /// key (a change without one is its own key), and these follow in the multimap's
        /// enumeration order.
        /// </summary>
        public static IList ComputeStripes(ICollection changes)
        {
            ArrayList stripes = new ArrayList(changes.Count);
            // The key is the change's InteractorData, or the change itself when that is null, so
            // each such change forms its own stripe.
            KMultiMap objectToRegStripeMap = new KMultiMap();
            foreach (KObject kobj in changes)
            {
                if (!(kobj is KChange))
                {
                    // Wrapped in a one-element array so that every entry in the result is a
                    // collection.
                    stripes.Add(new KObject[] { kobj, });
                }
                else
                {
                    KChange kchange = (KChange) kobj;
                    objectToRegStripeMap.Add((kchange.InteractorData == null) ? (object)kchange : kchange.InteractorData, kchange);
                }
            }
            foreach (DictionaryEntry de in objectToRegStripeMap)
            {
                // Each key contributes one stripe that holds all the changes added under it.
                stripes.Add(de.Value);
            }
            return stripes;
        }
        /// <summary>
        /// A plain change is keyed by its InteractorData, which may be null; a metachange or any
        /// other object is its own key. KeyToObjects and ExpandStripes turn a key back into
        /// objects.
        /// </summary>
        public static object Key(KObject kobj)
        {
            if (kobj is KChange && !(kobj is KMetaChange))
                return ((KChange)kobj).InteractorData;
            return kobj;
        }
        /// <summary>
        /// Adds to the given set, or to a new one when it is null, so several keys can be gathered
        /// into one set. An InteractorData key expands to its whole stripe from the model; any
        /// other key is cast to KObject and added alone.
        /// </summary>
        public static KObjectSet KeyToObjects(object key, KModel model, KObjectSet objects)
        {
            if (objects == null) objects = new KObjectSet();
            if (key is KInteractorData) objects.AddRange(model.GetStripe((KInteractorData)key));
            else objects.Add((KObject)key);
            return objects;
        }
        /// <summary>
        /// Puts the separator before every item except the first; e.g. IDs 3, 8, 12 give "3, 8,
        /// 12", and an empty collection gives an empty string.
        /// </summary>
        public static string IdString(ICollection kobjs)
        {
            string s = "";
            foreach (KObject kobj in kobjs)
            {
                if (0 < s.Length) s += ", ";
                s += kobj.ID;
            }
            return s;
        }
        /// <summary>
        /// Expands any KChanges in the given list to include all KChanges in their stripes.
        /// This method destroys the ordering of the original list.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="changes"></param>
        /// <returns></returns>
        public static KObjectSet ExpandStripes(KModel model, ICollection changes)
        { 
            KObjectSet expandedChanges = new KObjectSet();
            // Each element is cast to KChange, so the collection must hold only changes.
            foreach (KChange change in changes)
            {
                // A metachange is its own key and is added as it is, while a plain change pulls in
                // the model's whole stripe for its InteractorData.
                object key = Key(change);
                if (key is KInteractorData)
                    expandedChanges.AddRange(model.GetStripe((KInteractorData)key));
                else
                    expandedChanges.Add((KObject)key);
            }
            return expandedChanges;
        }
        /// <summary>
        /// The IDs come out in the collection's enumeration order.
        /// </summary>
        public static IList Ids(ICollection kobjects)
        {
            ArrayList ids = new ArrayList(kobjects.Count);
            foreach (KObject kobj in kobjects)
            {
                ids.Add(kobj.ID);
            }
            return ids;
        }
        /// <summary>
        /// Rounds the offset and not the result. Math.Round sends midpoints to the even number, so
        /// a=0, b=10, u=0.25 gives round(2.5) = 2, while a=10, b=20, u=0.26 gives 10 + 3 = 13. A u
        /// outside [0,1] extrapolates.
        /// </summary>
        public static int IntLerp(int a, int b, float u)
        {
            return a + (int)Math.Round((b - a) * u);
        }
        /// <summary>
        /// Computes all changes connected to the given set of changes recurrently.
        /// </summary>
        /// <returns></returns>
        public static KObjectSet ChangeGraph(ICollection kobjects)
        {
            KObjectSet changes = new KObjectSet();
            ChangeGraph(kobjects, changes);
            return changes;
        }
        /// <summary>
        /// Breadth-first walk over Changes links. It starts from the changes of the given objects,
        /// not from the objects themselves, adds each unvisited one to visited and queues its
        /// changes. visited is also the output, so objects already in it are neither added again
        /// nor expanded.
        /// </summary>
        public static void ChangeGraph(ICollection kobjects, KObjectSet visited)
        {
            KObjectSet next = new KObjectSet();
            KObjectSet tmpSet = new KObjectSet();
            foreach (KObject kobj in kobjects)
            {
                next.AddRange(kobj.Changes);
            }
            while (0 < next.Count)
            {
                foreach (KObject kobj in next)
                {
                    if (!visited.Contains(kobj))
                    {
                        visited.Add(kobj);
                        tmpSet.AddRange(kobj.Changes);
                    }
                }
                // Swaps the two sets instead of allocating new ones. The frontier just processed
                // is cleared and becomes the next buffer. The loop ends when a round finds nothing
                // new, because only unvisited objects add children, and this also holds when the
                // links form cycles.
                next.Clear();
                KObjectSet tmp = next;
                next = tmpSet;
                tmpSet = tmp;
            }
        }
        /// <summary>
        /// Runs the same frontier walk as ChangeGraph but keeps only the changes whose
        /// AffectedGraphics set is SameAs graphics. Changes that don't match are still expanded, so
        /// matches that lie beyond them are found. Every reached object is cast to KChange.
        /// </summary>
        public static KObjectSet MatchingChangeGraph(ICollection kobjects, KObjectSet graphics)
        {
            KObjectSet changes = new KObjectSet();
            KObjectSet visited = new KObjectSet();
            KObjectSet next = new KObjectSet();
            KObjectSet tmpSet = new KObjectSet();

            foreach (KObject kobj in kobjects)
            {
                next.AddRange(kobj.Changes);
            }
            while (0 < next.Count)
            {
                foreach (KChange change in next)
                {
                    if (!visited.Contains(change))
                    {
                        visited.Add(change);
                        if ((new KObjectSet(change.AffectedGraphics)).SameAs(graphics))
                            changes.Add(change);
                        tmpSet.AddRange(change.Changes);
                    }
                }
                next.Clear();
                KObjectSet tmp = next;
                next = tmpSet;
                tmpSet = tmp;
            }
            return changes;
        }
        /// <summary>
        /// Depth-first and recursive. A start is added only when it is a KChange, but the walk goes
        /// into the Changes of every start that is not already in the set. A non-change object
        /// reached by two paths is therefore walked each time.
        /// </summary>
        public static void FindChanges(ICollection starts, KObjectSet changes)
        {
            foreach (KObject start in starts)
            {
                if (!changes.Contains(start))
                {
                    if (start is KChange) changes.Add(start);
                    FindChanges(start.Changes, changes);
                }
            }
        }
	}
    /// <summary>
    /// Compares Objects based on some ordering, given in a map supplied at construction.
    /// Objects that are not in the map get ranked at the end.
    /// </summary>
    public class MapComparer : IComparer
    {
        private bool ascending;
        private Hashtable objectToRankMap;
        /// <summary>
        /// Constructs a new MapComparer.
        /// </summary>
        /// <param name="_objectToRankMap">Object to rank hashtable.</param>
        /// <param name="_ascending">Whether to order ascending or desceding.</param>
        public MapComparer(Hashtable _objectToRankMap, bool _ascending)
        {
            // Copies the map, so later edits to the caller's hashtable don't change the ordering.
            objectToRankMap = new Hashtable(_objectToRankMap);
            ascending = _ascending;
        }
        /// <summary>
        /// Ranks must be boxed ints. Objects missing from the map sort after present ones in either
        /// direction, because the null checks come before the ascending flip. E.g. ranks a=2 and
        /// b=5 give -3 when ascending and 3 when descending.
        /// </summary>
        public int Compare(object a, object b)
        {
            object oa = objectToRankMap[a];
            object ob = objectToRankMap[b];
            if (oa == null && ob == null) // Both not present?
            {
                return 0;
            }
            else if (oa == null) // Only b present?
            {
                return 1;
            }
            else if (ob == null) // Only a present?
            {
                return -1;
            }
            // Neither are null.
            int i = (int)oa - (int)ob;
            if (!ascending) return -i;
            return i;
        }
    }
    /// <summary>
    /// Each index of the cycle is a selection built from the seed. Index 0 is the seed itself for
    /// every selection type.
    /// </summary>
    public class SelectionCycler
    {
        /// <summary>
        /// Supplies the current time index used when grouping strokes.
        /// </summary>
        KSelectionManager selManager;
        public SelectionCycler ( KSelectionManager _selManager)
        {
            selManager = _selManager;
        }
        private KSelection seed = null;
        /// <summary>
        /// The original user selection.
        /// </summary>
        public KSelection Seed
        {
            get { return seed; }
            set { seed = value; }
        }
        /// <summary>
        /// True when there is no seed, or the seed has neither graphics nor changes.
        /// </summary>
        public bool Empty
        {
            get { return seed == null || (0 >= seed.GraphicsCount && !(0 < seed.ChangesCount)); }
        }
        /// <summary>
        /// Move wraps this into [0, count-1]; the setter stores any value it is given.
        /// </summary>
        private int cycleIndex = 0;
        /// <summary>
        /// The index in the current cycle.
        /// </summary>
        public int CycleIndex
        {
            get { return cycleIndex; }
            set { cycleIndex = value; }
        }
        /// <summary>
        /// The size of the current cycle as computed from the seed.
        /// </summary>
        public int CycleSize
        {
            // Once the cycle is built, this is the number of selections kept, which can be smaller
            // than the computed size when neighbouring selections coincide.
            get
            { 
                if (0 < cycle.Count) return cycle.Count;
                return ComputeCycleSize(Seed);
            }
        }
        /// <summary>
        /// Until Move has built the cycle, the selection is generated on demand from the seed and
        /// the index.
        /// </summary>
        public KSelection GetCurrentSelection()
        {
            if (0 < cycle.Count) return (KSelection) cycle[CycleIndex];
            return CreateSelection(Seed, CycleIndex);
        }
        /// <summary>
        /// Motions have 3 stages and strokes have 3 plus the number of non-blank stripes; any other
        /// type, or a null seed, gives 0.
        /// </summary>
        private int ComputeCycleSize(KSelection useSeed)
        {
            if (useSeed == null) return 0;
            switch (useSeed.Type)
            {
            	case KSelectionType.MOTIONS:
                    return MotionCycleSize(useSeed);
                case KSelectionType.STROKES:
                    return GraphicCycleSize(useSeed);
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Computes associated semantic groups (list of changes) and generates a new selections.
        /// </summary>
        private KSelection CreateSelection(KSelection useSeed, int index)
        {
            if (useSeed == null) return null;
            // Other selection types are not widened, so every index yields the seed.
            switch (useSeed.Type)
            {
                case KSelectionType.MOTIONS:
                    return GenerateMotionSelection(useSeed, index);
                case KSelectionType.STROKES:
                    return GenerateStrokeSelection(useSeed, index);
                default:
                    return useSeed;
            }
        }
        /// <summary>
        /// Index 0 is the seed. Index 1 widens the seed's changes to their full stripes. Index 2
        /// replaces them with every change reachable upward from the seed's graphics. Graphics and
        /// depth stay the same, and any higher index returns the seed.
        /// </summary>
        private KSelection GenerateMotionSelection(KSelection useSeed, int useCycleIndex)
        {
            if (useCycleIndex == 0) return useSeed;
            if (1 == useCycleIndex)
            {
                KObjectSet changes = KUtilities.ExpandStripes(useSeed.Model, useSeed.Changes);
                return new KSelection(useSeed.Model, useSeed.Type, useSeed.Graphics, changes, useSeed.DepthIndex);
            }
            if (2 == useCycleIndex)
            {
                KObjectSet changes = new KObjectSet();
                foreach (KGraphic g in useSeed.Graphics)
                {
                    __ExpandUp(g, changes);
                }
                return new KSelection(useSeed.Model, useSeed.Type, useSeed.Graphics, changes, useSeed.DepthIndex);
            }
            return useSeed;
        }
        /// <summary>
        /// Depth-first collection of the changes reachable through Changes links; the visited check
        /// stops cycles and shared changes from being expanded twice.
        /// </summary>
        private static void __ExpandUp(KObject kobject, KObjectSet visitedChanges)
        {
            foreach (KChange change in kobject.Changes)
            {
                if (!visitedChanges.Contains(change))
                {
                    visitedChanges.Add(change);
                    __ExpandUp(change, visitedChanges);
                }
            }
        }
        /// <summary>
        /// Takes the change GetChange returns for the time, or the first change when that is null.
        /// It repeats this through metachanges until it reaches a plain change, then adds that
        /// change's affected graphics. A graphic with no changes adds nothing, not even itself.
        /// </summary>
        private static void __ExpandGroup(KGraphic graphic, int time, KObjectSet group)
        {
            KChange change = graphic.GetChange(time);
            if (change == null && 0 < graphic.Changes.Count)
                change = graphic.Changes[0];
            while (change != null && change is KMetaChange)
            {
                KChange kc = change;
                change = kc.GetChange(time);
                if (change == null && 0 < kc.Changes.Count)
                    change = kc.Changes[0];
            }
            if (change == null) return;
            group.AddRange(change.AffectedGraphics);
        }
        /// <summary>
        /// Index 1 is the stroke group around the seed's graphics at the current time. Index 2 is a
        /// motion selection of the changes connected to that group plus the graphics they affect.
        /// Indexes 3 and up each pick one non-blank stripe.
        /// </summary>
        private KSelection GenerateStrokeSelection(KSelection useSeed, int useCycleIndex)
        {
            if (useCycleIndex == 0) return useSeed;
            
            // Read on every call, so the group follows the current time.
            int timeIndex = selManager.AppState.TimeCtrlr.TimeIndex;
            KObjectSet group = new KObjectSet();
            foreach (KGraphic g in useSeed.Graphics)
            {
                __ExpandGroup(g, timeIndex, group);
            }
            // Look up to change parent strokes.
            if (1 == useCycleIndex)
                return new KSelection(useSeed.Model, KSelectionType.STROKES, 
                    group, null, useSeed.DepthIndex);

            // Extend the change graph from all members of the group.
            IList stripes = STRIPES_FROM_SEED(useSeed);

            if (2 == useCycleIndex)
            {
                KObjectSet changes = new KObjectSet();
                KUtilities.ChangeGraph(group, changes);
                KObjectSet affectedGraphics = new KObjectSet();
                foreach (KChange change in changes)
                {
                    affectedGraphics.AddRange(change.AffectedGraphics);
                }
                // The second walk starts from the affected graphics, so it also gathers changes of
                // graphics that the first walk reached only as targets.
                KUtilities.ChangeGraph(affectedGraphics, changes);
                return new KSelection(useSeed.Model, KSelectionType.MOTIONS, 
                    affectedGraphics, changes, useSeed.DepthIndex);
            }
      
            // Indexes 0 to 2 are the fixed stages, so index 3 maps to stripe 0; e.g. with 2
            // stripes, indexes 3 and 4 give stripes and 5 falls back to the seed.
            const int stripeIndexBase = 3;
            if (useCycleIndex - stripeIndexBase < stripes.Count)
            {
                ICollection stripe = (ICollection) stripes[useCycleIndex - stripeIndexBase];
                // The deepest change of the stripe gives the depth; 0 when none is catalogued.
                int depthIndex = 0;
                foreach (KChange kc in stripe)
                {
                    int depth = useSeed.GetDepth(kc);
                    if (depthIndex < depth) depthIndex = depth;
                }
                KObjectSet affectedGraphics = new KObjectSet();
                foreach (KChange change in stripe)
                {
                    affectedGraphics.AddRange(change.AffectedGraphics);
                }
                return new KSelection(useSeed.Model, KSelectionType.MOTIONS, affectedGraphics, stripe, depthIndex);
            }
            return useSeed;
        }
        /// <summary>
        /// Start a new selection cycle.
        /// </summary>
        /// <param name="userSelection">The selection to cycle through.</param>
        public void Reset(KSelection userSelection)
        {
            // Clearing the cycle makes the next Move rebuild it from the new seed. The stripe
            // cache is keyed by seed reference, so a new seed object also misses that cache.
            CycleIndex = 0;
            Seed = userSelection;
            cycle = new KSelection[0];
        }
        /// <summary>
        /// Moves the selection sematnics to the next one.
        /// </summary>
        public void Next()
        {
            Move(1);
        }
        /// <summary>
        /// Moves the selection sematnics to the previous one.
        /// </summary>
        public void Previous()
        {
            Move(-1);
        }
        /// <summary>
        /// Built lazily by Move; while it is empty, CycleSize and GetCurrentSelection work directly
        /// from the seed.
        /// </summary>
        private IList cycle = new KSelection[0];
        /// <summary>
        /// On the first call it builds the cycle by generating indexes 0 to CycleSize-1, and keeps
        /// each selection only when it differs from the last one kept. Adjacent duplicates
        /// therefore collapse, but repeats that are not adjacent stay.
        /// </summary>
        public void Move(int n)
        {
            int count = CycleSize;
            if (0 >= cycle.Count)
            {
                KSelection userSel = Seed;
                ArrayList sels = new ArrayList(count);
                sels.Add(CreateSelection(userSel, 0));
                for (int i = 1; i < count; ++i)
                {
                    KSelection newSel = CreateSelection(userSel, i);
                    if (!newSel.SameAs((KSelection)sels[sels.Count - 1]))
                        sels.Add(newSel);
                }
                cycle = sels;
            }
            // Read again because dropping duplicates can make the cycle smaller than the computed
            // size.
            count = CycleSize;
            int index = CycleIndex;
            // Force the index into the range [0, count-1] by wrapping negative/positive values.
            index += n;
            while (index < 0) index += count;
            while (count <= index) index -= count;
            // E.g. with count 4, index 0 and n -1 give 3, and index 3 and n 1 give 0.
            CycleIndex = index;
        }
        /// <summary>
        /// Matches the three stages of GenerateMotionSelection.
        /// </summary>
        private int MotionCycleSize(KSelection useSeed)
        {
            return 3;
        }
        /// <summary>
        /// Computes the number of different selections that would be traversed using "to change".
        /// </summary>
        /// <param name="useSeed"></param>
        /// <returns>Number of different cycles for the given selection.</returns>
        private int GraphicCycleSize(KSelection useSeed)
        {
            int count = 3; // Cover all graphic + affiliate graphics + all graphics
            count += STRIPES_FROM_SEED(useSeed).Count; // Cover all stripes.
            return count;
        }
        /// <summary>
        /// Single-entry cache holding the last seed, compared by reference, and its stripes. The
        /// time index is not part of the key, so if the time changes while the seed stays the same,
        /// the earlier stripes are reused.
        /// </summary>
        private KSelection cSTRIPES_FROM_SEED_useSeed = null;
        private IList cSTRIPES_FROM_SEED = null;
        /// <summary>
        /// Groups the seed's graphics with their motion partners and finds the reachable changes
        /// whose affected graphics equal exactly that group. It then splits those changes into
        /// stripes and drops the stripes whose changes are all Blank.
        /// </summary>
        private IList STRIPES_FROM_SEED(KSelection useSeed)
        {
            if (useSeed == cSTRIPES_FROM_SEED_useSeed) return cSTRIPES_FROM_SEED;
            int timeIndex = selManager.AppState.TimeCtrlr.TimeIndex;
            KObjectSet group = new KObjectSet();
            foreach (KGraphic g in useSeed.Graphics)
            {
                __ExpandGroup(g, timeIndex, group);
            }
            IList stripes = KUtilities.ComputeStripes(KUtilities.MatchingChangeGraph(group, group));
            ArrayList nonBlankStripes = new ArrayList(stripes.Count);
            foreach (ICollection stripe in stripes)
            {
                if (__AllBlank(stripe)) continue;
                nonBlankStripes.Add(stripe);
            }
            cSTRIPES_FROM_SEED_useSeed = useSeed;
            cSTRIPES_FROM_SEED = nonBlankStripes;
            return nonBlankStripes;
        }
        /// <summary>
        /// An empty stripe counts as blank, so it is dropped too.
        /// </summary>
        private static bool __AllBlank(ICollection changes)
        {
            foreach (KChange change in changes)
            {
                if (!change.Blank) return false;
            }
            return true;
        }
    }
}
