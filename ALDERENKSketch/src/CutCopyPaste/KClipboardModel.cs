/*
 * Holds the clipboard state for a cut, copy or paste. SetTransferObjects clones each selected
 * stroke and change, splits the clones by kind, then walks up from the strokes through every
 * change above them to build an original-to-copy graph with child-to-parent edges. If no changes
 * were selected and COPY_ALL_CHANGES_BY_DEFAULT is set, copied changes that affect every selected
 * graphic are added to the change set. It then records each stroke's matrix at the copy time and
 * each transferred change's selection depth, and raises ContentsChanged. Paste code reads these
 * tables through accessors that hand out shallow copies, and through the interval, depth and
 * translation members.
 */
using System;
using System.Collections;
using System.Drawing;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.CutCopyPaste
{
	public class KClipboardModel
	{
		public KClipboardModel(KAppState _appState) { appState = _appState; }

		public int StrokeCount { get { return strokes.Count; } }
		public int ChangeCount { get { return changes.Count; } }
		public KAppState AppState { get { return appState; } }

		/// <summary>
		/// More accessors
		/// </summary>
		public KTransferType TransferType { get { return transferType; } }
		/// <summary>
		/// Each collection accessor returns a fresh shallow copy. Callers can add or remove entries
		/// without touching the model's own tables, but the objects inside are shared.
		/// </summary>
		public KObjectSet TransferObjects{ get { return new KObjectSet(transferObjects);} }
		public int CopyTime { get { return copyTime; } }
		public Hashtable CopyTable { get { return new Hashtable(copyTable); } }
		public Hashtable Strokes { get { return new Hashtable(strokes); } }
		public Hashtable Changes { get { return new Hashtable(changes); } }
		public Hashtable Graph { get { return new Hashtable(graph); } }
		public KMultiMap ChildToParentsMap { get { return new KMultiMap(childToParentMap); } }
		public Hashtable StartingMatrices { get { return new Hashtable(startingMatrices); } }
		public bool RawSelectionHasChange { get { return rawSelectionHasChanges; } }
		public bool RawSelectionHasGraphic { get { return rawSelectionHasGraphics; } }
		public bool HACK_AllChangesCopied { get { return HACK_allChangesCopied; } }
		/// <summary>
		/// Named syntactic sugar
		/// </summary>
		public void SetTransferObjects(KTransferType _transferType, KSelection selection)
		{
			// Uses the time controller's current time index as the copy time.
			SetTransferObjects(_transferType, selection, appState.TimeCtrlr.TimeIndex);
		}

		/// <summary>
		/// Initializes to a state where a transfer may be initiated.
		/// </summary>

        public void SetTransferObjects(KTransferType _transferType, KSelection selection, int _copyTime)
		{
            // Clear empties the tables but does not reset transferObjects, the raw-selection flags
            // or maxTransferDepth; all of these are overwritten further down.
            this.Clear();
			transferType = _transferType;

			rawSelectionHasGraphics = (0 < selection.GraphicsCount);
			rawSelectionHasChanges = (0 < selection.ChangesCount);

			transferObjects = new KObjectSet();
            transferObjects.AddRange(selection.Graphics);
            transferObjects.AddRange(selection.Changes);
            this.copyTime = _copyTime;

            // The order matters. CategorizeTransferObjects splits the copyTable that CopySources
            // fills. CopyGraph starts from the stroke keys and reuses the stroke and change
            // copies, so each selected object has a single clone shared by those tables and the
            // graph.
            this.CopySources();
            this.CategorizeTransferObjects();
            this.CopyGraph();

			HACK_allChangesCopied = false;
			// Runs only when the selection gave no changes. The graph already holds a copy of
			// every change above the copied strokes, so candidates are taken from it rather than
			// cloned again.
			if (COPY_ALL_CHANGES_BY_DEFAULT && (0 >= changes.Count))
			{
				HACK_allChangesCopied = true;
                ICollection gs = selection.Graphics;
                IDictionaryEnumerator ide = graph.GetEnumerator();
                while (ide.MoveNext())
                {
                    // Meta changes are left out, which keeps InvariantsObserved true for the
                    // changes table.
                    if (ide.Value is KChange && !(ide.Value is KMetaChange))
                    {
                        KChange c = (KChange)ide.Key;
                        KObjectSet gsc = new KObjectSet(c.AffectedGraphics);

                        // Keeps a change only when it affects every selected graphic. For example,
                        // with graphics A and B selected, a change affecting A, B and C is added,
                        // but one affecting only A is not.
                        if (gsc.ContainsAll(gs))
                        {
                            this.changes.Add(ide.Key, ide.Value);
                        }
                    }
                }
                // Set even if no change passed the filter, so the selection reads as carrying
                // changes whenever this block runs.
                rawSelectionHasChanges = true;
            }

			// Must come after the block above so that the depth catalog covers any changes added
			// there.
			this.InitStrokesStartingMatrix();
            this.CatalogTransferChangeDepths(selection);

            // Raised only here and not by Clear, so listeners hear of a new transfer but not of
            // clearing.
            if (this.ContentsChanged != null) { this.ContentsChanged(this); }
		}

		/// <summary>
		/// Collects, through KUtilities.FindChanges, the changes found from the selected graphics,
		/// and reports whether the selected changes are exactly that set.
		/// </summary>
		private static bool __IsAllChangesSelected(KSelection selection)
		{
			KObjectSet allChanges = new KObjectSet();
			KUtilities.FindChanges(
				selection.GraphicsSet,
				allChanges);
			return (selection.ChangesSet.SameAs(allChanges));
		}

		/// <summary>
		/// Makes two breadth-first passes from the copied strokes along each object's Changes. The
		/// first maps every reached original to a copy; the second records copy-to-copy parent
		/// edges. startSet and endSet swap each round so both sets are reused, and the first loop
		/// ends when a round queues no unvisited parents.
		/// </summary>
		private void CopyGraph()
		{
			this.graph.Clear();
			this.childToParentMap.Clear();

			KObjectSet startSet = new KObjectSet();
            KObjectSet endSet = new KObjectSet();
            startSet.AddRange(this.strokes.Keys);

            //copy from graphics, because these are the roots
            while (0 < startSet.Count)
            {
                foreach(KObject o in startSet)
                {
                    // Skips objects mapped in an earlier round, so a change reached from several
                    // strokes is copied once and its parents are queued once.
                    if (null == this.graph[o])
                    {
                        endSet.AddRange(o.Changes);

                        //take the existing copy if there is one
                        if (null != this.changes[o])
                        {
                            // Reusing the copies made by CopySources keeps the graph and the
                            // strokes and changes tables pointing at the same clone objects.
                            this.graph[o] = this.changes[o];
                        }
                        else if (null != this.strokes[o])
                        {
                            this.graph[o] = this.strokes[o];
                        }
                        else
                        {
                            // Changes outside the selection are cloned into their own model,
                            // whereas CopySources clones into the app state's model.
                            KObject o2 = (KObject)o.Clone(o.Model);
                            this.graph[o] = o2;
                        }
                    }
                }
                startSet.Clear();
                KObjectSet swap = startSet;
                startSet = endSet;
                endSet = swap;
            }
            // Both sets are emptied so that the edge pass starts again from the strokes.
            startSet.Clear();
            endSet.Clear();

            //now copy all the edges
            startSet.AddRange(this.strokes.Keys);
            while (0 < startSet.Count)
            {
                foreach (KObject first_o in startSet)
                {
                    if (this.childToParentMap.ContainsKey(first_o)) { continue; }

                    KObject o2 = (KObject)this.graph[first_o];
                    ICollection parents = first_o.Changes;
                    foreach (KChange c in parents)
                    {
                        // The first pass mapped every parent, so this lookup finds its copy; each
                        // edge runs from the child copy to a parent copy.
                        KChange parent_o2 = (KChange)this.graph[c];
                        this.childToParentMap.Add(o2, parent_o2);
                    }
                    endSet.AddRange(parents);
                }

                startSet.Clear();
                KObjectSet swap = startSet;
                startSet = endSet;
                endSet = swap;
            }
		}

        /// <summary>
        /// Adds to commonChanges each selected change whose affected graphics include all selected
        /// graphics. commonChanges is not cleared first.
        /// </summary>
        private void __FilterForCommonChanges(KSelection selection, KObjectSet commonChanges)
        {
            ICollection selPickedGraphics = selection.Graphics;
            foreach(KChange change in selection.Changes)
            {
                KObjectSet c = new KObjectSet(change.AffectedGraphics);

                if(c.ContainsAll(selPickedGraphics))
                {
                    commonChanges.Add(change);
                }
            }
        }

		private void CopySources()
		{
			this.copyTable.Clear();
			// Keys are the original objects and values are clones made in the app state's model.
			foreach (KObject o in this.TransferObjects)
			{
				this.copyTable[o] = o.Clone(
					this.appState.Model);
			}
		}

		private void CatalogTransferChangeDepths(KSelection selection)
		{
			this.transferChangeToDepthMap.Clear();
			this.depthToTransferChangeMap.Clear();

			Console.Out.WriteLine("this should be exclusive, to match the def in selection");
			// Starts at 0, so if every depth is 0 or below, the maximum stays 0.
			this.maxTransferDepth = 0;
			int depth;
			foreach (KChange change in this.changes.Keys)
			{
				// The depth comes from the selection and is keyed by the original change; the
				// multi-map lets several changes share one depth.
				depth = selection.GetDepth(change);
				this.transferChangeToDepthMap[change] = depth;
				this.depthToTransferChangeMap.Add(depth, change);

				if (this.maxTransferDepth < depth) { this.maxTransferDepth = depth; }
			}
		}

		private void CategorizeTransferObjects()
		{
			this.strokes.Clear();
			this.changes.Clear();
			IDictionaryEnumerator ide = this.copyTable.GetEnumerator();
			while (ide.MoveNext())
			{
				KObject a = (KObject)ide.Key;
				KObject b = (KObject)ide.Value;
				Hashtable h = null;
				// Objects that are neither strokes nor changes stay only in copyTable.
				if (a is KStroke)
				{
					h = this.strokes;
				}
				else if (a is KChange)
				{
					h = this.changes;
				}

				if (null != h)
				{
					h[a] = b;
				}
			}
		}

		/// <summary>
		/// The paste models need to create a matrix to use to determine where to move strokes.
		/// They need to be estampable.
		/// </summary>
		private void InitStrokesStartingMatrix()
		{
			this.startingMatrices.Clear();
			IDictionaryEnumerator ide = this.strokes.GetEnumerator();
			while (ide.MoveNext())
			{
				KStroke a = (KStroke)ide.Key;
				KStroke b = (KStroke)ide.Value;
				// Takes the original's matrix at copyTime and stores it under the stroke's copy,
				// so paste code can look it up from the clone it places.
				PMatrix m = a.GetMatrix(this.copyTime);
				this.startingMatrices[b] = m;
			}
		}

        public void Clear()
        {
            this.transferType = KTransferType.NONE;
            this.graph.Clear();
            this.childToParentMap.Clear();

            this.transferChangeToDepthMap.Clear();
            this.depthToTransferChangeMap.Clear();
            this.copyTable.Clear();
            this.strokes.Clear();
            this.changes.Clear();
            this.startingMatrices.Clear();
            // Resetting translateCount makes the next NextTranslation offset start over at (15,
            // 15).
            this.translateCount = 0;
        }

		/// <summary>
		/// I expect these properties to always be true, but we'll check.
		/// </summary>
		public bool InvariantsObserved()
		{
			// Returns false if any key in the changes table is a KMetaChange.
			bool result = true;

			IDictionaryEnumerator ide = this.changes.GetEnumerator();
			while (ide.MoveNext())
			{
				if (ide.Key is KMetaChange)
				{
					result = false;
				}
			}

			return result;
		}

		public KInterval IntervalForChanges
		{
			get
			{
				// Uses the change copies. Negative start or end times are clamped to 0, so start
				// -1 and end 30 give the interval 0 to 30.
				ICollection changes = this.Changes.Values;
				int start = KUtilities.MinStartTime(changes);
				int end = KUtilities.MaxEndTime(changes);
				if (start < 0) { start = 0; }
				if (end < 0) { end = 0; }
				return new KInterval(start, end);
			}
		}

		/// <summary>
		/// What we actually draw
		/// </summary>
		public KInterval IntervalForGraph
		{
			get
			{
				// Covers the copies of the strokes and of every change reached in CopyGraph, so it
				// can be wider than IntervalForChanges. Negative values clamp to 0 in the same
				// way.
				ICollection graphCopies = this.Graph.Values;
				int start = KUtilities.MinStartTime(graphCopies);
				int end = KUtilities.MaxEndTime(graphCopies);
				if (start < 0) { start = 0; }
				if (end < 0) { end = 0; }
				return new KInterval(start, end);
			}
		}

		public KInterval IntervalForGraphics
		{
			get
			{
				// Same rule, over the stroke copies only.
				ICollection strokes = this.Strokes.Values;
				int start = KUtilities.MinStartTime(strokes);
				int end = KUtilities.MaxEndTime(strokes);
				if (start < 0) { start = 0; }
				if (end < 0) { end = 0; }
				return new KInterval(start, end);
			}
		}

		public int TranslateCount { get { return translateCount; } set {  translateCount=value; } }
		public PointF NextTranslation()
		{
			int xUnit = 15;
			int yUnit = 15;
			// Increments before scaling, so the first call returns (15, 15) and the second (30,
			// 30). This continues until Clear or the setter resets the count.
			translateCount++;
			PointF translate = new PointF(xUnit*this.translateCount, yUnit*this.translateCount);
			return translate;
		}

        public int MaxTransferDepth { get { return maxTransferDepth; } }
		public int GetTransferDepth(KObject kobject)
		{
            // Returns -1 for any object that is not a transferred change, including graph changes
            // that were neither selected nor auto-added.
            Object retval = this.transferChangeToDepthMap[kobject];
            if (null != retval)
            {
                return (int)retval;
            }
            else
            {
                return -1;
            }
        }

		public KObjectSet GetChangesAtTransferDepth(int transferDepth)
		{
            // Falls back to an empty set when no change sits at that depth, so callers never get
            // null.
            KObjectSet retval = this.depthToTransferChangeMap[transferDepth];
            if (null != retval)
            {
                return retval;
            }
            else
            {
                return new KObjectSet();
            }
        }

        #region PrivateData
        /// <summary>
        /// Public and static, so changing it affects the next SetTransferObjects on every clipboard
        /// model.
        /// </summary>
        public static bool COPY_ALL_CHANGES_BY_DEFAULT = true;

        public event KClipboardModelDelegate ContentsChanged;

        private KAppState appState;
        KTransferType transferType = KTransferType.NONE;
        KObjectSet transferObjects;
        int copyTime;

        /// <summary>
        /// Maps each original transfer object to its clone.
        /// </summary>
        Hashtable copyTable = new Hashtable();
        /// <summary>
        /// strokes and changes hold the copyTable entries split by kind; changes can also gain
        /// entries from graph in SetTransferObjects.
        /// </summary>
        Hashtable strokes = new Hashtable();
        Hashtable changes = new Hashtable();
        /// <summary>
        /// Maps each copied stroke and every change reached above it to its copy.
        /// </summary>
        Hashtable graph = new Hashtable();
        /// <summary>
        /// Maps each child copy to its parent change copies.
        /// </summary>
        KMultiMap childToParentMap = new KMultiMap();

        /// <summary>
        /// Keyed by stroke copy; holds the original's matrix at copyTime.
        /// </summary>
        Hashtable startingMatrices = new Hashtable();

        int maxTransferDepth = 0;
        /// <summary>
        /// Maps each transferred change to its selection depth; the multi-map below goes the other
        /// way, from depth to changes.
        /// </summary>
        Hashtable transferChangeToDepthMap = new Hashtable();
        KMultiMap depthToTransferChangeMap = new KMultiMap();

        bool rawSelectionHasGraphics = false;
        bool rawSelectionHasChanges = false;
        int translateCount = 0;

        bool HACK_allChangesCopied = false;
        #endregion
	}
}
