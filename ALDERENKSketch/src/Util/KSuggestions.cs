/*
 * Builds the candidate fixes offered to the user, each applied to its own derived copy of the
 * application state and ranked. GeneratePossibilities picks what to build from the head fix
 * model's mode. In Style mode it builds one candidate per depth, insert-level and
 * insert-above-metas combination, sorts them by distance from the suggested fix location, then
 * drops candidates whose models play back alike. In Paste mode it builds one candidate per paste
 * kind. In AddStroke mode it builds a single candidate. KPossible holds one candidate's settings,
 * computes the interval and graphics it affects, and Apply performs its operations or paste on a
 * given state.
 */
using System;
using System.Collections;
using System.Drawing;

using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.CutCopyPaste;
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    // based on the detected change, calls out to the modelController to get fix possibilities and ranks them
    // by proximity to a top-most change

    internal class KSuggestions
    {
        /// <summary>
        /// Wraps the changes in a KObjectSet and removes them through a new KOpController built
        /// over the given state, not through appState.OpCtrlr.
        /// </summary>
        public static void RemoveChanges(KAppState appState, ICollection changes, KSelection selection) {
            KOpController opCtrlr = new KOpController(appState);
            opCtrlr.RemoveChanges(new KObjectSet(changes), selection);
        }
        /// <summary>
        /// Every candidate is built from a state returned by clean.Derive() and is applied as it is
        /// built. A fix mode other than Style, Paste or AddStroke returns an empty array.
        /// </summary>
        public static KPossible[] GeneratePossibilities(KAppState clean, ICollection cleanSelectedGraphics, ICollection changes, int currentDepth, int opId)
        {
            KSelection cleanSelection = new KSelection(clean.Model, KSelectionType.STROKES, cleanSelectedGraphics);

            KPossible[] possibilities = new KPossible[0];

            FixMode mode = clean.OpCtrlr.HeadFixModel.Mode;
            if (FixMode.Style == mode)
            {
                int maxDepth = cleanSelection.MaxDepth;
                int cur = 0;
                int repadfor = 2; // to look nice as piccolo seems to open two. this compensates for that.
                // Each pass yields two candidates for every depth below maxDepth plus one at
                // maxDepth, so 2 * maxDepth + 1 per pass. With maxDepth 2 that is 5 per pass, and
                // 10 over both passes, which fills the array exactly.
                possibilities = new KPossible[repadfor * (maxDepth * 2 + 1)];

                for (int q = 0; q < repadfor; q++)
                {
                    // The first pass inserts above metas and the second does not, so every depth
                    // appears once with each setting.
                    bool insertAboveMetas = 0 == q;
                    for (int i = 0; i < maxDepth; i++)
                    {
                        KPossible pr = __GeneratePossibility(clean, cleanSelectedGraphics, i, changes, false, opId, insertAboveMetas);
                        // Only the non-inserting candidate at the current depth can be marked
                        // Current, and only in the pass whose insertAboveMetas matches the
                        // controller default.
                        if (pr.Depth == currentDepth && KOpController.DEFAULT_INSERT_ABOVE_METAS == insertAboveMetas)
                        {
                            pr.Current = true;
                        }
                        possibilities[cur++] = pr;
                        possibilities[cur++] = __GeneratePossibility(clean, cleanSelectedGraphics, i, changes, true, opId, insertAboveMetas);
                    }
                    // The deepest level gets only the non-inserting variant.
                    possibilities[cur++] = __GeneratePossibility(clean, cleanSelectedGraphics, maxDepth, changes, false, opId, insertAboveMetas);
                }

                if (0 < changes.Count)
                {
                    KChange topmost = null;
                    // The change with the smallest ID counts as topmost, and the fix location is
                    // suggested from it alone.
                    foreach (KChange change in changes) { if (null == topmost || change.ID < topmost.ID) { topmost = change; } }
                    KLevelPointer lp = cleanSelection.SuggestFixLocation(topmost);
                    // Array.Sort is not stable, so candidates that the comparator scores as equal
                    // may come out in any order. With no changes, the candidates keep their build
                    // order.
                    Array.Sort(possibilities, new __KLP_KP_DistanceComparator(lp));
                }

                // Filtering runs after sorting, so the order of what survives follows the ranking.
                possibilities = FilterPossibilities(possibilities);
            } else if (FixMode.Paste == mode) { // hack clean up probably
                
                int depth = 0;
                bool insertLevel = false;
                bool insertAboveMetas = false;
                ArrayList pArray = new ArrayList(3);

                // All three paste candidates use the clipboard's last paste time and its last
                // targets, freshened against the clean model.
                int lastPasteTime = clean.Clipboard.LastPasteTime;
                ICollection freshenedSelected = clean.Model.Freshen(clean.Clipboard.LastTargetGraphics);

                // HACK paste overtop
                if (0 < freshenedSelected.Count)
                {
                    KAppState pOverTopOfAppState = clean.Derive();
                    // Each derived state is given the clean state's clipboard, so the candidate's
                    // Apply pastes from it.
                    pOverTopOfAppState.Clipboard = clean.Clipboard;
                    KPossible pPasteChanges = new KPossible(pOverTopOfAppState, freshenedSelected, depth, insertLevel, changes, insertAboveMetas);
                    pPasteChanges.HACK_Mode = KPossible.HACK_MODE_PASTE_CHANGES;
                    pPasteChanges.HACK_PasteTime = lastPasteTime;
                    pPasteChanges.OpId = opId;
                    pPasteChanges.Apply();
                    pArray.Add(pPasteChanges);
                }

                KAppState pGraphAppState = clean.Derive();
                pGraphAppState.Clipboard = clean.Clipboard;
                KPossible pPasteGraph = new KPossible(pGraphAppState, freshenedSelected, depth, insertLevel, changes, insertAboveMetas);
                pPasteGraph.HACK_Mode = KPossible.HACK_MODE_PASTE_GRAPH;
                pPasteGraph.HACK_PasteTime = lastPasteTime;
                pPasteGraph.OpId = opId;
                pPasteGraph.Apply();
                pArray.Add(pPasteGraph);

                KAppState pGraphicsAppState = clean.Derive();
                pGraphicsAppState.Clipboard = clean.Clipboard;
                KPossible pPasteGraphics = new KPossible(pGraphicsAppState, freshenedSelected, depth, insertLevel, changes, insertAboveMetas);
                pPasteGraphics.HACK_Mode = KPossible.HACK_MODE_PASTE_GRAPHICS;
                pPasteGraphics.HACK_PasteTime = lastPasteTime;
                pPasteGraphics.OpId = opId;
                pPasteGraphics.Apply();
                pArray.Add(pPasteGraphics);

                // The order is paste-changes (when present), then paste-graph, then
                // paste-graphics. No sorting or filtering is applied here.
                possibilities = (KPossible[])pArray.ToArray(typeof(KPossible));
            } else if (FixMode.AddStroke == mode) {
                KAppState appState = clean.Derive();
                ICollection freshenedSelectedGraphics = appState.Model.Freshen(cleanSelectedGraphics);
                // A single candidate at depth 0 with no inserted level, no changes and no insert
                // above metas.
                possibilities = new KPossible[] { new KPossible(appState, freshenedSelectedGraphics, 0, false, new KChange[0], false) };
            }

            return possibilities;
        }

        /// <summary>
        /// Builds one Style candidate on a fresh derived state and applies it at once, so its model
        /// already holds the result when it is ranked and filtered.
        /// </summary>
        private static KPossible __GeneratePossibility(KAppState clean, ICollection cleanSelectedGraphics, int depth, ICollection changes, bool insertLevel, int opId, bool insertAboveMetas)
        {
            KAppState appState = clean.Derive();
            KPossible p = new KPossible(appState, cleanSelectedGraphics, depth, insertLevel, changes, insertAboveMetas);
            p.OpId = opId;
            p.Apply();
            return p;
        }

        public static KPossible[] FilterPossibilities(ICollection possibilities)
        {
            if (KLogger.PRINT_DEBUGGING_INFO) { Console.Out.WriteLine("TODO:   clean up these values"); }
            // Uses 200 for the playback expansion, 0.1 for epsilon and 75 for the minimum movement
            // time.
            return FilterPossibilities(possibilities, 200, 0.1f, 75);
        }

        public static KPossible[] FilterPossibilities(ICollection possibilities, int expandTime, float epsilon, int minMovementTime)
        {
            IEnumerator e = possibilities.GetEnumerator();
            e.MoveNext();
            // The first candidate's selected graphics and playback interval are used to compare
            // every model, so its position in the sorted order matters.
            KPossible defaultPossibility = (KPossible)e.Current; // just get the first one
            IList selectedIds = KUtilities.Ids(defaultPossibility.SelectedGraphics);
            KInterval playbackInterval = defaultPossibility.GetPlaybackInterval(expandTime, 0);

            Hashtable modelsToPossibilities = new Hashtable(possibilities.Count);
            foreach (KPossible possibility in possibilities)
            {
                // Maps each model back to its candidate so that the filtered list of models can be
                // turned back into candidates.
                modelsToPossibilities[possibility.AppState.Model] = possibility;
            }

            ArrayList models = new ArrayList(possibilities.Count);
            foreach (KPossible possibility in possibilities)
            {
                models.Add(possibility.AppState.Model);
            }

            IList filteredModels = KEqualityUtilities.FilterDuplicateModels(models, selectedIds, playbackInterval, epsilon, minMovementTime);

            int i = 0;
            KPossible[] filteredPossibilities = new KPossible[filteredModels.Count];
            foreach (KModel filteredModel in filteredModels)
            {
                // The result follows the order of the filtered models that FilterDuplicateModels
                // returns.
                filteredPossibilities[i++] = (KPossible)modelsToPossibilities[filteredModel];
            }

            return filteredPossibilities;
        }

        /// <summary>
        /// Ranks candidates by their distance from a suggested level pointer, with the closest
        /// first.
        /// </summary>
        private class __KLP_KP_DistanceComparator : IComparer
        {
            private KLevelPointer klp;
            public __KLP_KP_DistanceComparator(KLevelPointer _klp) { klp = _klp; }

            private int d(KLevelPointer dklp)
            {
                // A level difference counts twice as much as an InsertAbove mismatch. With a
                // target at level 1 and InsertAbove false: level 1 with true scores 1, level 0
                // with false scores 2, and level 2 with true scores 3.
                int depthDistance = 2 * Math.Abs(klp.Level - dklp.Level);
                int insertDistance = klp.InsertAbove == dklp.InsertAbove ? 0 : 1;
                return depthDistance + insertDistance;
            }

            public int Compare(object a, object b)
            {
                KPossible A = (KPossible)a;
                KPossible B = (KPossible)b;
                if (A == B) { return 0; }

                int distanceA = d(A.GetLevelPointer());
                int distanceB = d(B.GetLevelPointer());
                int difference = distanceA - distanceB;

                // On equal distance, a candidate that inserts a level sorts first, then one that
                // inserts above metas.
                if (0 != difference) { return difference; }
                else if (A.InsertLevel != B.InsertLevel) { return !A.InsertLevel ? 1 : -1; }
                else if (A.InsertAboveMetas != B.InsertAboveMetas) { return !A.InsertAboveMetas ? 1 : -1; }
                else { return 0; }
            }
        }
    }

    // Represents a possible fix to display to the user
    public class KPossible
    {
        // HACK Mode declaration for creation of paste possibilities can be cleaned up
        public static int HACK_MODE_PASTE_CHANGES = 0;
        /// <summary>
        /// A HACK_Mode of -1, the default, marks an ordinary Style or AddStroke candidate. The
        /// three values here select a paste kind in Apply, ChangesInterval and OperatedGraphics.
        /// </summary>
        public static int HACK_MODE_PASTE_GRAPH = 1;
        public static int HACK_MODE_PASTE_GRAPHICS = 2;

        private bool current;
        private KAppState appState;
        private ICollection changes;
        private ICollection selectedGraphics;
        private int depth;
        private bool insertLevel;
        private bool insertAboveMetas;
        /// <summary>
        /// Copied from GeneratePossibilities for every candidate it builds.
        /// </summary>
        public int OpId; // only relevant when recording

        // HACK
        public int HACK_PasteTime = -1;
        public int HACK_Mode = -1;
        private PasteResult HACK_pasteResult = null;

        public KPossible(KAppState _appState, ICollection _selectedGraphics, int _depth, bool _insertLevel, ICollection _changes, bool _insertAboveMetas)
        {
            appState = _appState; // already derived -- as of newish code
            // The selected graphics are passed through Freshen on this candidate's own model, and
            // Apply freshens them again against the model it is given.
            selectedGraphics = appState.Model.Freshen(_selectedGraphics);
            depth = _depth;
            insertLevel = _insertLevel;
            changes = _changes;
            insertAboveMetas = _insertAboveMetas;
        }

        /* HACK for reducing runtime of Paste Computations for Suggestions */
        public KInterval ChangesInterval
        {
            // For a paste kind, returns an interval that starts at the paste time and is as long
            // as the matching clipboard interval. A clipboard interval of 300 to 800 pasted at
            // 1000 gives 1000 to 1500.
            get
            {
                if (HACK_MODE_PASTE_CHANGES == HACK_Mode)
                {
                    KInterval originalInterval = appState.Clipboard.Model.IntervalForChanges;
                    return new KInterval(HACK_PasteTime, HACK_PasteTime + (originalInterval.End - originalInterval.Start));
                }
                else if (HACK_MODE_PASTE_GRAPH == HACK_Mode)
                {
                    KInterval originalInterval = appState.Clipboard.Model.IntervalForGraph;
                    return new KInterval(HACK_PasteTime, HACK_PasteTime + (originalInterval.End - originalInterval.Start));
                }
                else if (HACK_MODE_PASTE_GRAPHICS == HACK_Mode)
                {
                    KInterval originalInterval = appState.Clipboard.Model.IntervalForGraphics;
                    return new KInterval(HACK_PasteTime, HACK_PasteTime + (originalInterval.End - originalInterval.Start));
                }
                else if (null != changes && 0 < changes.Count)
                {
                    // Otherwise returns the union of all change intervals, and with no changes it
                    // returns the whole model's interval.
                    KInterval interval = null;
                    foreach (KChange change in changes)
                    {
                        KInterval changeInterval = change.GetInterval();
                        interval = null == interval ? changeInterval : interval.Union(changeInterval);
                    }
                    return interval;
                }
                else
                {
                    return appState.Model.GetInterval();
                }
            }
        }

        /* HACK for reducing runtime of Paste Computations for Suggestions */
        public ICollection OperatedGraphics
        {
            // In the paste modes this reads the result that Apply stores, so Apply must run first.
            // The constructors in GeneratePossibilities make sure of this.
            get
            {
                if (HACK_MODE_PASTE_CHANGES == HACK_Mode)
                {
                    return HACK_pasteResult.Graphics;
                }
                else if (HACK_MODE_PASTE_GRAPH == HACK_Mode)
                {
                    return HACK_pasteResult.Graphics;
                }
                else if (HACK_MODE_PASTE_GRAPHICS == HACK_Mode)
                {
                    return HACK_pasteResult.Graphics;
                }
                else
                {
                    return SelectedGraphics;
                }
            }
        }

        public ICollection SelectedGraphics { get { return selectedGraphics; } }
        public ICollection ChangesModifiable { get { return changes; } }

        public bool Current { get { return current; } set { current = value; } }
        public KAppState AppState { get { return appState; } }
        public int Depth { get { return depth; } }
        public bool InsertLevel { get { return insertLevel; } }
        public bool InsertAboveMetas { get { return insertAboveMetas; } }

        /// <summary>
        /// Widens ChangesInterval by expandTime on each side and clamps it to the model. If the
        /// result is still shorter than minPlaybackDuration (capped at the model length), it grows
        /// to fill the gap. With a model of 0 to 5000, changes at 100 to 200, an expandTime of 200
        /// and a minimum of 1000, clamping gives 0 to 400. The gap of 600 cannot extend before 0,
        /// so it all goes after, giving 0 to 1000.
        /// </summary>
        public KInterval GetPlaybackInterval(int expandTime, int minPlaybackDuration)
        {
            int pStart = appState.Model.StartTime;
            int pEnd = appState.Model.EndTime;
            KInterval changesInterval = ChangesInterval;
            int pbStart = changesInterval.Start;
            int pbEnd = changesInterval.End;

            pbStart = Math.Max(pStart, pbStart - expandTime);
            pbEnd = Math.Min(pEnd, pbEnd + expandTime);
            int delta = Math.Min(minPlaybackDuration, pEnd - pStart) - (pbEnd - pbStart);
            if (0 < delta)
            {
                // The front extension is limited by pbStart, and whatever it cannot take is added
                // after the end.
                int deltaPre = Math.Min(pbStart, delta / 2);
                int deltaPost = delta - deltaPre;
                pbStart -= deltaPre;
                pbEnd += deltaPost;
            }

            return new KInterval(pbStart, pbEnd);
        }

        public KLevelPointer GetLevelPointer() { return new KLevelPointer(Depth, InsertLevel); }

        public void Apply()
        {
            Apply(appState, false);
        }

        /// <summary>
        /// Performs this candidate on useAppState. The no-argument overload passes the candidate's
        /// own state and false.
        /// </summary>
        public void Apply(KAppState useAppState, bool HACK_final)
        {
            KModel model = useAppState.Model;
            KOpController opCtrlr = useAppState.OpCtrlr;

            KSelection targetSelection = new KSelection(model, KSelectionType.STROKES, model.Freshen(selectedGraphics), null, depth);

            if (0 > HACK_Mode)
            {
                // The earliest start among the cloned changes anchors every insert below. With no
                // changes, it stays int.MaxValue.
                int minTime = int.MaxValue;
                ArrayList cScratch = new ArrayList();
                foreach (KChange prev in changes)
                {
                    // Clones of the changes are bound to the target model, so the candidate's
                    // changes collection itself is not inserted.
                    KChange cclone = (KChange)prev.Clone(model);
                    cclone.Model = model; // HACK controller cleanup.
                    cScratch.Add(cclone);
                    minTime = Math.Min(minTime, cclone.StartTime);
                }

                // not sure what either of this is for.
                PointF offset = PointF.Empty;
                float scale = 0f;
                bool computerinteraction = false;
                if (computerinteraction)
                {
                    targetSelection.GetInteractionInfo(minTime, out offset, out scale, out computerinteraction); // new should it just be a member boolean?
                }

                // The order matters: subgraphs are separated first, then the needed levels are
                // made to exist, then an optional blank level is inserted, and only then are the
                // cloned changes inserted at minTime.
                KOperation separateOp = opCtrlr.SeparateSubgraphs(targetSelection);
                opCtrlr.ApplyOperation(separateOp);

                KCompositeOp aOp = new KCompositeOp();
                opCtrlr.EnsureLevelsExist(aOp, targetSelection, new KInsertChangeInfo(minTime), insertAboveMetas);
                opCtrlr.ApplyOperation(aOp);

                if (insertLevel)
                {
                    KCompositeOp bOp = new KCompositeOp();
                    opCtrlr.InsertBlankChangesAbove(bOp, targetSelection, new KInsertChangeInfo(minTime), insertAboveMetas);
                    opCtrlr.ApplyOperation(bOp);
                }

                opCtrlr.InsertChanges(targetSelection, cScratch, false, new KInsertChangeInfo(minTime), true);
            }
            else
            {
                // A paste changes the clipboard model's TranslateCount. The old count is saved so
                // that a paste that is not final can put it back.
                int oldCount = useAppState.Clipboard.Model.TranslateCount;

                if (HACK_MODE_PASTE_CHANGES == HACK_Mode)
                {
                    HACK_pasteResult = useAppState.Clipboard.PasteChanges(targetSelection.GraphicsSet, useAppState, HACK_PasteTime, false);
                }
                else if (HACK_MODE_PASTE_GRAPH == HACK_Mode)
                {
                    HACK_pasteResult = useAppState.Clipboard.PasteGraph(useAppState, HACK_PasteTime, false);
                }
                else if (HACK_MODE_PASTE_GRAPHICS == HACK_Mode)
                {
                    HACK_pasteResult = useAppState.Clipboard.PasteGraphics(useAppState, HACK_PasteTime, false);
                }

                // Only a final apply keeps the new count. Preview candidates restore it, so later
                // pastes are not offset by them.
                if (!HACK_final)
                {
                    useAppState.Clipboard.Model.TranslateCount = oldCount; // HACK quick k revert this so the paste doesn't continue to appear different
                }
            }
        }
    }
}
