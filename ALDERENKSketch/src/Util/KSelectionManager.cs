using System;
using System.Collections;

using UMD.HCIL.PiccoloX.Nodes;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Summary description for KSelectionManager.
    /// </summary>
    public class KSelectionManager
    {
        KAppState appState;


        KSelection lastTogglePreview = null;

        //unmodified selection
        KObjectSet rawSelection = null;
        int rawSelectionTime = -1;

        KSelection selection;
        /// <summary>
        /// array of possible selections from the set of RawSelection
        /// </summary>
        ArrayList possibleSelections;

        /// <summary>
        /// attempt to remember which depth the user last selected
        /// </summary>
        int curSelIdx;

        /// <summary>
        /// time which associated with the current selection
        /// </summary>
        int selectionTime;

        /// <summary>
        /// true at the start of a selection if no previous selection
        /// had been made
        /// </summary>
        bool firstDragForSelection = false;

        /// <summary>
        /// determines if a selection operation is in progress
        /// </summary>
        bool selectionInProgress = false;

        /// <summary>
        /// determines if a realtime selection is in progress
        /// </summary>
        bool dragInProgress = false;

        /// <summary>
        /// determines if the canvas active tool allows for multi-selecting
        /// </summary>
        bool canvasSelectorActive = false;



        /// <summary>
        /// cache for the visuals to begin the next refresh
        /// </summary>
        KObjectSet prevUpdateObjects = new KObjectSet();

        KObjectSet debugSelection;

        public KSelectionManager(KAppState appState)
        {
            this.appState = appState;

            cycler = new SelectionCycler(this);

            appState.ModelChanged += appState_ModelChanged;
            appState.CanvasChanged += appState_CanvasChanged;

            this.appState.TimeCtrlr.RecordModeChanged += new KDelegate(TimeCtrlr_RecordModeChanged);
            this.appState.OpCtrlr.OperationPerformed += new KModelOperationDelegate(OpCtrlr_OperationPerformed);
            if (appState.Model != null)
            {
                appState.Model.KObjectRemoved += new KObjectDelegate(Model_KObjectRemoved);
                appState.Model.KInteractorDataModified += new KInteractorDataModifiedDelegate(Model_KInteractorDataModified);
            }
            if (appState.Canvas != null)
            {
                appState.Canvas.SceneGraphUpdated += new KDelegate(Canvas_SceneGraphUpdated);
                appState.Canvas.PenModeUpdated += new KCanvasPenModeDelegate(Canvas_PenModeUpdated);
            }
            Reset();
        }

        public void Reset()
        {
            lastTogglePreview = null;

            possibleSelections = new ArrayList();

            firstDragForSelection = false;
            selectionInProgress = false;
            dragInProgress = false;
            canvasSelectorActive = false;

            debugSelection = new KObjectSet();

            SetSelection(-1, 0);
        }

        /// <summary>
        /// delegate to invoke when the selection changes
        /// </summary>
        public event KSelectionDelegate SelectionChanged;

        /// <summary>
        /// delegate to invoke when the debug selection changes
        /// </summary>
        public event KObjectArrayDelegate DebugSelectionChanged;

        #region Cycling

        SelectionCycler cycler;
        public SelectionCycler Cycler
        {
            get { return cycler; }
        }

        public void CycleNext()
        {
            Cycler.Next();
            InternalNotifySelectionChanged();
        }

        public void CyclePrevious()
        {
            Cycler.Previous();
            InternalNotifySelectionChanged();
        }

        public KAppState AppState
        {
            get
            {
                return appState;
            }
        }

        #endregion

        #region PROPERTIES
        public bool Empty
        {
            get
            {
                return cycler.Empty;
            }
        }

        public int SelectionTime
        {
            get
            {
                return selectionTime;
            }
        }

        public KObject[] DebugSelection
        {
            get
            {
                return (KObject[])debugSelection.ToArray(typeof(KObject));
            }
        }

        public bool SelectionExists
        {
            get
            {
                KSelection s = SelectionObject;
                return s != null && s.GraphicsCount != 0;
            }
        }

        public KSelection SelectionObject
        {
            get
            {
                return cycler.GetCurrentSelection();
            }
            set
            {
                // Assigning replaces all groups with this one and stamps it with the current time,
                // dropping any depth alternatives.
                possibleSelections.Clear();
                possibleSelections.Add(new KSelection(value));
                SetSelection(0, appState.TimeCtrlr.TimeIndex);
            }
        }


        public KGraphic[] Selection
        {
            get
            {
                return SelectionObject.Graphics;
            }
            set
            {
                KObjectSet newSelection = new KObjectSet();
                //handle array cast error for resistance to bad incoming objects
                if (value != null)
                {
                    newSelection.AddRange(value);
                }

                // The raw set and its time are stored even when unchanged, so a later recompute at
                // another time starts from this input.
                int time = appState.TimeCtrlr.TimeIndex;
                rawSelection = newSelection;
                rawSelectionTime = time;

                // Groups are rebuilt only when the content differs; setting an equal set keeps the
                // current group index.
                if (!newSelection.SameAs(Selection))
                {
                    // An empty set is passed as null, which ComputePossibleSelections treats as no
                    // selection.
                    KGraphic[] raw = (newSelection.Count == 0) ? null : (KGraphic[])newSelection.ToArray(typeof(KGraphic));
                    appState.Log.Add(KLEntryType.SELECTION_COMPUTE, newSelection.Count.ToString());
                    ComputePossibleSelections(raw, time);
                }
            }
        }

        public void SelectNext()
        {
            if (1 < possibleSelections.Count)
            {
                // Wraps to 0 after the last group. With one group or none this does nothing.
                SetSelection((curSelIdx + 1) % possibleSelections.Count, selectionTime);
            }
        }

        public void NextDepth()
        {
            int curdepth = DepthIndex;
            // The modulus is DepthCount + 1, so indices run 0..DepthCount inclusive; with MaxDepth
            // 2, stepping from 2 returns to 0.
            DepthIndex = (curdepth + 1) % (DepthCount + 1);
        }

        #endregion

        #region Initialize Selections

        /// <summary>
        /// computes an entire array of selections based on the list of
        /// objects coming in.
        /// 
        /// </summary>
        /// <param name="objs"></param>
        private void ComputePossibleSelections(KGraphic[] objs, int time)
        {
            possibleSelections.Clear();
            if (objs == null || objs.Length == 0)
            {
                SetSelection(-1, time);
            }
            else
            {
                possibleSelections.AddRange(GenerateSelectionGroups(objs, time));
                // Index 0 is the raw stroke group added first by GenerateSelectionGroups.
                SetSelection(possibleSelections.Count > 0 ? 0 : -1, time);
            }
        }

        private IList GenerateSelectionGroups(KGraphic[] rawSelection, int time)
        {
            ArrayList groups = new ArrayList(16);
            //add the original selection
            groups.Add(new KSelection(appState.Model, KSelectionType.STROKES, rawSelection));

            //populate depth, selection, and unselection tables
            KMultiMap depthTable = new KMultiMap();
            KMultiMap selectionTable = new KMultiMap();
            KMultiMap unselectionTable = new KMultiMap();
            KMultiMap metaTargetsTable = new KMultiMap();

            CatalogSelectionTree(rawSelection, time,
                depthTable, selectionTable, unselectionTable, metaTargetsTable);


            //for each depth
            for (int i = 0; 0 < depthTable.CountValues(i); i++)
            {
                KObjectSet curSelection = new KObjectSet();
                //for each object at the depth
                foreach (KObject def in depthTable[i])
                {
                    //for each object's definition pair
                    //if the number of meta targets is weighted against it
                    // and the multimap has smth in it
                    if (1 < metaTargetsTable.CountValues(def))
                    {
                        //gather deps and undeps
                        curSelection = selectionTable[def];
                        curSelection.AddRange(unselectionTable[def]);

                        // A group needs at least two objects; a union of one would only repeat a
                        // single stroke.
                        if (1 < curSelection.Count)
                        {
                            //if the gathered objects arent all the same
                            if (!curSelection.SameAs(rawSelection))
                            {
                                //make a new selection out of the objects
                                KSelection newSelection = new KSelection(appState.Model, KSelectionType.STROKES,
                                    (KGraphic[])curSelection.ToArray(typeof(KGraphic)));
                                groups.Add(newSelection);
                            }//end not identical
                        }//end found union
                    }//end exists to lock
                }//end for
            }


            return groups;
        }

        /// <summary>
        /// Breadth-first walk from the selected graphics up their change chains at the given time.
        /// Row n of depthTable holds the objects n change-steps above the selection. Each change
        /// inherits the selection and unselection sets of the objects under it, and
        /// metaTargetsTable records links between changes that meta-target one another.
        /// </summary>
        private void CatalogSelectionTree(KObject[] selected, int time,
            KMultiMap depthTable, KMultiMap selectionTable,
            KMultiMap unselectionTable, KMultiMap metaTargetsTable)
        {
            KObjectSet cur = new KObjectSet();
            KObjectSet next = new KObjectSet();

            //add the raw selection to the countdowns
            foreach (KObject obj in selected)
            {
                cur.Add(obj);

                //assume that the only way to select a graphic is directly
                selectionTable.Add(obj, obj);
            }

            int depth = 0;
            while (0 < cur.Count)
            {
                depthTable.AddRange(depth, cur);
                foreach (KObject obj in cur)
                {
                    KObjectSet selSet = selectionTable[obj];
                    KObjectSet unSet = unselectionTable[obj];

                    //check for meta-changes
                    if (obj is KChange)
                    {
                        //gather meta-changes for selection
                        IList metaTargets = ((KChange)obj).GetMetaTargets(time);

                        foreach (KObject meta in metaTargets)
                        {
                            KObjectSet deps = selectionTable[meta];
                            // A meta target with nothing selected under it adds its strokes or
                            // affected graphics as unselections of this change; one that has
                            // selected dependencies is only linked as the same group.
                            if (deps.Count == 0)
                            {
                                if (meta is KGraphic)
                                {
                                    //append the selected stroke to the change
                                    unselectionTable.Add(obj, meta);
                                    //append the selected stroke to meta
                                    // bidirectional edge for lock conditions
                                    metaTargetsTable.Add(obj, meta);
                                }
                                else if (meta is KChange)
                                {
                                    //if this change targets another change
                                    // hard lock that change's affected graphics
                                    IList unsels = ((KChange)meta).GetAffectedGraphics(time);
                                    unselectionTable.AddRange(obj, unsels);
                                    // The link is recorded only when the targeted change affects
                                    // graphics at this time, so an empty change never counts
                                    // toward the two-target test.
                                    if (0 < unsels.Count)
                                    {
                                        metaTargetsTable.Add(obj, meta);
                                    }
                                }
                            }
                            else
                            {
                                //the meta target has some dependencies
                                //mark as same change group
                                metaTargetsTable.Add(obj, meta);
                            }
                        }//foreach meta
                    }//end meta search

                } //end establish cur dependencies


                // up to this point we have key sets for all the elements in the 
                // system, we need to depth inc.
                foreach (KObject obj in cur)
                {
                    // Each object moves up to at most one change at this time; objects with none
                    // drop out, and the loop ends once a row is empty.
                    KChange c = obj.GetChange(time);
                    if (c != null)
                    {
                        //add all these items to the target as selections
                        selectionTable.AddRange(c, selectionTable[obj]);
                        unselectionTable.AddRange(c, unselectionTable[obj]);

                        //now add this to the next round
                        next.Add(c);
                    }
                }
                //clear the current row
                cur.Clear();

                //swap the table pointers to the rows
                KObjectSet temp = cur;
                cur = next;
                next = temp;

                //proceed with the newly defined current row
                depth++;
            }
        }

        #endregion

        /// <summary>
        /// Notification for selection changed
        /// </summary>
        private void NotifySelectionChanged()
        {
            // Resetting the cycler makes it start from the newly set selection. The cycle methods
            // skip this and notify directly so the cycler keeps its place.
            cycler.Reset(selection);

            InternalNotifySelectionChanged();
        }

        private void InternalNotifySelectionChanged()
        {
            ViewUpdate(true);
            if (SelectionChanged != null)
            {
                SelectionChanged(selection);
            }
        }

        /// <summary>
        /// Notification for intermediate selection changed, updates consumers
        /// on details of the spec.
        /// 
        /// </summary>
        /// <param name="newSelIdx"></param>
        /// <param name="selTime"></param>
        private void SetSelection(int newSelIdx, int selTime)
        {
            curSelIdx = newSelIdx;
            selectionTime = selTime;
            if (newSelIdx < 0 || possibleSelections.Count <= newSelIdx)
            {
                selection = new KSelection();
            }
            else
            {
                selection = (KSelection)possibleSelections[curSelIdx];
            }
            if (appState.Canvas != null && appState.Canvas.SelWidget != null)
            {
                appState.Canvas.SelWidget.Select(selection);
            }
            NotifySelectionChanged();
        }

        #region Canvas Event Handler Notifications


        public void CanvasDragBegin(PStroke[] oldSelection)
        {
            dragInProgress = true;

            if (selectionInProgress)
            {//last selection
                firstDragForSelection = false;
            }
            else
            {//start of new selection
                firstDragForSelection = true;
            }

            if (appState.NewSelection)
            {
                SelectStart();
            }
            else
            {
                SelectStart();

            }

        }

        public void CanvasDrag(PStroke[] oldSelection, PStroke[] newSelection)
        {
            if (appState.NewSelection)
            {//new selection
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;
                // new selection
                FilterLoopSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                SelectPreviewUse(filteredObjects, selectionType, filteredSelection);

            }
            else
            {//old selection
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;
                // new selection
                FilterLoopSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                SelectPreviewUse(filteredObjects, selectionType, filteredSelection);
            }
        }

        //end drag
        public void CanvasDragEndNormal(PStroke[] oldSelection, PStroke[] newSelection)
        {
            if (appState.NewSelection)
            {
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;

                //new selection
                FilterLoopSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                // With the lasso tool active a drag only saves a preview; the commit waits until
                // the pen mode leaves lasso.
                if (canvasSelectorActive)
                {
                    SelectPreviewSave(filteredObjects, selectionType, filteredSelection);
                }
                else
                {
                    SelectEnd(filteredObjects, selectionType, filteredSelection);
                }
            }
            else
            {
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;

                //old selection
                FilterLoopSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                SelectEnd(filteredObjects, selectionType, filteredSelection);
            }

            dragInProgress = false;
        }

        //drag ended with tap
        public void CanvasDragEndTap(PStroke[] oldSelection, PStroke[] newSelection)
        {
            if (appState.NewSelection)
            {//new selection
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;
                // new selection
                FilterTapSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                SelectPreviewToggle(filteredObjects, selectionType, filteredSelection, firstDragForSelection);

                //download the selection operation unless we are using
                //the selection canvas
                if (!canvasSelectorActive)
                {
                    SelectEnd();
                }
            }
            else
            {//old selection
                KGraphic[] filteredObjects;
                KSelectionType selectionType;
                KChange[] filteredSelection;
                // new selection
                FilterTapSelection(appState.Canvas.PNodesToKObjects(newSelection),
                    out filteredObjects, out selectionType, out filteredSelection);
                SelectEnd(filteredObjects, selectionType, filteredSelection);
            }

            dragInProgress = false;
        }

        private void CanvasSelectorActivated()
        {
            if (appState.NewSelection)
            {
                canvasSelectorActive = true;
            }
        }

        private void CanvasSelectorDeactivated()
        {
            if (appState.NewSelection)
            {
                //invoke end only if there was no drag-commit
                if (!dragInProgress)
                {//a drag commit would download this selection
                    //since drag operations ending commit the selection
                    SelectEnd();
                }
                canvasSelectorActive = false;
            }
        }

        #endregion

        #region Selection Operation
        /// <summary>
        /// Saves the current selection as the toggle base, then clears the live selection. Repeat
        /// calls during one gesture are ignored because selectionInProgress stays set.
        /// </summary>
        private void SelectStart()
        {
            if (!selectionInProgress)
            {
                selectionInProgress = true;
                lastTogglePreview = selection;
                //want selection to go away
                Selection = null;
            }
        }

        private void SelectPreviewUse(KGraphic[] graphics, KSelectionType type,
            KChange[] changes)
        {
            if (!selectionInProgress)
            {
                SelectStart();
            }
            PStroke[] strokes = appState.Canvas.KObjectsToPStrokes(graphics);
            appState.Canvas.InkSelectionEventHandler.SelectedStrokes = strokes;
        }

        private void SelectPreviewSave(KGraphic[] graphics, KSelectionType type,
            KChange[] changes)
        {
            if (!selectionInProgress)
            {
                SelectStart();
            }

            lastTogglePreview = new KSelection(appState.Model, KSelectionType.STROKES,
                    graphics, changes);
            PStroke[] strokes = appState.Canvas.KObjectsToPStrokes(graphics);
            appState.Canvas.InkSelectionEventHandler.SelectedStrokes = strokes;
        }


        /// <summary>
        /// A tap toggles each tapped graphic in or out of lastTogglePreview. An empty tap keeps the
        /// preview unless this is the first drag of the selection, which drops it to null.
        /// </summary>
        private void SelectPreviewToggle(KGraphic[] graphics, KSelectionType type,
            KChange[] changes, bool firstDrag)
        {
            if (!selectionInProgress)
            {
                SelectStart();
            }

            if (graphics != null && graphics.Length != 0)
            {
                KObjectSet newlist = new KObjectSet();
                // The base is the previous preview's graphics, if any; tapped graphics are then
                // toggled against that set.
                if (lastTogglePreview != null)
                {
                    newlist.AddRange(lastTogglePreview.Graphics);
                }

                foreach (KGraphic graphic in graphics)
                {
                    if (newlist.Contains(graphic))
                    {
                        newlist.Remove(graphic);
                    }
                    else
                    {
                        newlist.Add(graphic);
                    }
                }



                lastTogglePreview = new KSelection(appState.Model, KSelectionType.STROKES,
                    (KObject[])newlist.ToArray(typeof(KObject)));

                //translate selection to strokes
                PStroke[] strokes = appState.Canvas.KObjectsToPStrokes(lastTogglePreview.Graphics);
                appState.Canvas.InkSelectionEventHandler.SelectedStrokes = strokes;
                return;
            }
            if (!firstDrag)
            {
                PStroke[] strokes = (lastTogglePreview == null) ? null : appState.Canvas.KObjectsToPStrokes(lastTogglePreview.Graphics);
                appState.Canvas.InkSelectionEventHandler.SelectedStrokes = strokes;
            }
            else
            {
                lastTogglePreview = null;
            }
        }

        /// <summary>
        /// Uses lastTogglePreview, which is null after an empty first tap or after a previous
        /// SelectEnd has run; then the selection ends empty, even when no gesture is in progress
        /// (a bare Shift press and release).
        /// </summary>
        private void SelectEnd()
        {
            KSelection preview = lastTogglePreview;
            if (preview == null)
            {
                preview = new KSelection();
                selectionInProgress = true;
            }
            SelectEnd(preview.Graphics, preview.Type, preview.Changes);
        }

        private void SelectEnd(KGraphic[] graphics, KSelectionType type,
            KChange[] changes)
        {

            // Only the first end of a gesture commits; a second end, such as lasso deactivation
            // after a drag commit, does nothing.
            if (selectionInProgress)
            {
                selectionInProgress = false;
                lastTogglePreview = null;
                KSelection sel = new KSelection(appState.Model, type, graphics, changes);
                if (appState.Canvas != null && appState.Canvas.SelWidget != null)
                {
                    // The widget is reset before the new selection is assigned, so it does not
                    // carry the earlier selection's configuration into the new one.
                    appState.Canvas.SelWidget.Reset();
                }
                // With selection groups on, a stroke selection goes through the Selection setter,
                // which computes the groups that Select next steps through.
                if (appState.SelectionGroups && type == KSelectionType.STROKES)
                {
                    Selection = sel.Graphics;
                }
                else
                {
                    SelectionObject = sel;
                }
            }
        }

        #endregion

        #region On-Screen Fiddling

        /// <summary>
        /// Notification that selection should be removed from screen
        /// </summary>
        public void ViewHide()
        {
            if (appState.Canvas != null)
            {
                if (appState.Canvas.InkSelectionEventHandler != null)
                {
                    appState.Canvas.InkSelectionEventHandler.SelectedStrokes = null;
                }
                ViewHideWidget();
            }
        }

        public void ViewHideWidget()
        {
            if (appState.Canvas != null && appState.Canvas.SelWidget != null)
            {
                appState.Canvas.SelWidget.Hide();
            }
        }

        /// <summary>
        /// Clears highlight flags on objects that left the selection, then sets them on the current
        /// ones. prevUpdateObjects must hold the last list drawn, or stale strokes stay lit.
        /// </summary>
        private void UpdateVisualSelection()
        {
            KSelection cur = SelectionObject;
            KObjectSet list = new KObjectSet();
            list.AddRange(cur.GraphicsSet);
            list.AddRange(cur.ChangesSet);

            //clear color flag on any lingering items if they are not in the new selection
            foreach (KObject prevObj in prevUpdateObjects)
            {
                if (!list.Contains(prevObj))
                {
                    PStroke strokeCtrlPoint = appState.Canvas.KObjectToPStroke(prevObj);
                    if (strokeCtrlPoint != null)
                    {
                        strokeCtrlPoint.Selected = false;
                        strokeCtrlPoint.SecondarySelected = false;
                    }
                }
            }

            // Strokes are drawn as secondary when the selection also contains motions; the motions
            // themselves are drawn as primary.
            bool secondary = (0 < cur.ChangesCount);
            //color flag the current items
            foreach (KObject curObj in cur.GraphicsSet)
            {
                PStroke strokeCtrlPoint = appState.Canvas.KObjectToPStroke(curObj);
                if (strokeCtrlPoint != null)
                {
                    strokeCtrlPoint.Selected = true;
                    strokeCtrlPoint.SecondarySelected = secondary;
                }
            }

            //color changes in the table
            foreach (KObject curObj in cur.ChangesSet)
            {
                PStroke strokeCtrlPoint = appState.Canvas.KObjectToPStroke(curObj);
                if (strokeCtrlPoint != null)
                {
                    strokeCtrlPoint.Selected = true;
                    strokeCtrlPoint.SecondarySelected = false;
                }
            }


            //swap the pointers to each set
            prevUpdateObjects = list;
        }

        /// <summary>
        /// Notification that selection representations should be updated to
        /// the specified configuration.
        /// Invoked due to selection change and time change
        /// </summary>
        public void ViewUpdate(bool selectionChanged)
        {
            if (appState.Canvas != null)
            {
                if (selectionChanged)
                {
                    UpdateVisualSelection();
                }
                // Strokes are shown only while the selection is valid at the current time index
                // compared with the time it was made; otherwise everything is hidden.
                if (selection.GraphicsCount != 0 &&
                        KModel.SelectionValid(selection, SelectionTime,
                            appState.TimeCtrlr.TimeIndex))
                {
                    if (appState.Canvas.InkSelectionEventHandler != null)
                    {
                        appState.Canvas.InkSelectionEventHandler.SelectedStrokes
                            = FilterSelectionForViewing();
                    }

                    //push a widget
                    if (appState.Canvas.SelWidget != null)
                    {
                        //only revert the widget if the selection changed
                        //the widget keeps configuration updates local
                        if (selectionChanged)
                        {
                            appState.Canvas.SelWidget.Select(SelectionObject);
                        }
                        else
                        {
                            appState.Canvas.SelWidget.Update();
                        }
                    }
                }
                else
                {
                    ViewHide();
                }
            }
        }

        //remove strokes not in the correct time slice
        //strokes could be non existent or not valid for current time
        //if they are the soon to be added ghost strokes, fix that
        private PStroke[] FilterSelectionForViewing()
        {
            if (appState.Canvas == null)
            {
                return new PStroke[0];
            }
            return appState.Canvas.KObjectsToPStrokes(Selection);
        }
        #endregion

        #region Input iltering
        /// <summary>
        /// Lasso selection keeps only strokes and drops any motions it touched; every path returns
        /// STROKES with no changes.
        /// </summary>
        private void FilterLoopSelection(IList objs,
            out KGraphic[] graphics, out KSelectionType type, out KChange[] changes)
        {

            if (objs != null)
            {
                //add the lead elements to the selection and the group
                ArrayList addset = new ArrayList(objs.Count);

                for (int i = 0; i < objs.Count; i++)
                {
                    //for looping selection, only gather the strokes
                    if (!(objs[i] is KChange))
                    {
                        addset.Add(objs[i]);
                    }
                }


                if (addset.Count == 0)
                {
                    //no strokes
                    graphics = (KGraphic[])addset.ToArray(typeof(KGraphic));
                    type = KSelectionType.STROKES;
                    changes = new KChange[0];
                }
                else
                {
                    graphics = (KGraphic[])addset.ToArray(typeof(KGraphic));
                    type = KSelectionType.STROKES;
                    changes = new KChange[0];
                }
            }
            else
            {									//null-selection
                graphics = new KGraphic[0];
                type = KSelectionType.STROKES;
                changes = new KChange[0];
            }
            //do nothing on null selections
        }

        /// <summary>
        /// If any graphic was tapped, the result is all graphics moved by its change at the current
        /// time, or the tapped graphics when there is none. A tap on motions alone selects those
        /// motions and their affected graphics.
        /// </summary>
        private void FilterTapSelection(IList objs,
            out KGraphic[] graphics, out KSelectionType type, out KChange[] changes)
        {
            if (objs == null)
            {
                graphics = new KGraphic[0];
                type = KSelectionType.STROKES;
                changes = new KChange[0];
                //nothing to select
            }
            else
            {
                KObjectSet graphicSet = new KObjectSet();
                KObjectSet changeSet = new KObjectSet();

                KGraphic stroke = null;
                int j;
                for (j = 0; j < objs.Count; j++)
                {
                    if (objs[j] is KGraphic)
                    {
                        stroke = (KGraphic)objs[j];
                        break;
                    }
                }


                if (null == stroke)
                {
                    type = KSelectionType.MOTIONS;
                    // This loop casts every entry to KChange and assumes no graphic is in objs,
                    // which the search above has established.
                    foreach (KChange obj in objs)
                    {
                        graphicSet.AddRange(obj.AffectedGraphics);
                        changeSet.Add(obj);
                    }
                }
                else
                {
                    type = KSelectionType.STROKES;
                    KChange ch = stroke.GetChange(appState.TimeCtrlr.TimeIndex);
                    if (ch != null)
                    {
                        graphicSet.AddRange(ch.AffectedGraphics);
                    }
                    else
                    {
                        foreach (KObject o in objs)
                        {
                            if (o is KGraphic)
                            {
                                graphicSet.Add(o);
                            }
                        }
                    }

                }
                graphics = (KGraphic[])graphicSet.ToArray(typeof(KGraphic));
                changes = (KChange[])changeSet.ToArray(typeof(KChange));
            }
        }
        #endregion

        #region Event notifications

        #region Update Only
        //invoked on every frame by agent
        private void TimeCtrlr_RecordModeChanged()
        {
            if (appState.TimeCtrlr.InteractionPossible)
            {
                ViewUpdate(false);
            }
            else
            {
                ViewHide();
            }
        }
        private void Canvas_SceneGraphUpdated()
        {

            // Skips refresh while another interaction overrides the object, so the widget is not
            // moved during it.
            if (this.SelectionObject != null && this.SelectionObject.GraphicsCount != 0)
            {
                if (appState.Canvas.InteractionOverridesObject == null
                    && appState.TimeCtrlr.InteractionPossible)
                {
                    ViewUpdate(false);
                }

            }
        }
        private void Model_KInteractorDataModified(KInteractorData data,
            bool typeModified, bool centerModified, bool rotationModified)
        {
            // Reacts only when the changed interactor data belongs to the root of the widget's
            // current change, and only to center moves.
            if (appState.Canvas != null && appState.Canvas.SelWidget != null
                && appState.Canvas.SelWidget.ConfigurationChange != null
                && appState.Canvas.SelWidget.ConfigurationChange.GetMetaChangeRoot
                    (appState.TimeCtrlr.TimeIndex).InteractorData == data)
            {
                if (centerModified)
                {

                    ViewUpdate(false);
                }
            }
        }
        #endregion

        /// <summary>
        /// The selection is cleared when the removed object is currently highlighted, or always
        /// when no canvas exists to check.
        /// </summary>
        private void Model_KObjectRemoved(KObject obj)
        {
            if (appState.Canvas == null)
            {//remove stroke on ink operations
                this.Selection = null;
            }
            else
            {
                PStroke[] strokes = appState.Canvas.KObjectsToPStrokes(new KObject[] { obj });
                if (strokes != null && 0 < strokes.Length)
                {
                    if (appState.Canvas.InkSelectionEventHandler.SelectionContains(strokes))
                    {
                        this.Selection = null;
                    }
                }
            }
        }

        private void OpCtrlr_OperationPerformed(KMOperationType type, KOperation op)
        {
            //make sure the interactor is updated, mostly in the event of
            //changes in parameters causing kobject remove, causing selection clear
            ViewUpdate(true);
        }

        /// <summary>
        /// Chaining function to accomodate for canvas recycling
        /// </summary>
        /// <param name="canvas"></param>
        private void appState_CanvasChanged(KCanvas canvas)
        {
            canvas.SceneGraphUpdated += Canvas_SceneGraphUpdated;
            canvas.PenModeUpdated += new KCanvasPenModeDelegate(Canvas_PenModeUpdated);
        }


        /// <summary>
        /// Subscriptions on the previous model stay attached; only the new model is hooked here.
        /// </summary>
        private void appState_ModelChanged(KModel model)
        {
            Reset();
            appState.Model.KObjectRemoved += new KObjectDelegate(Model_KObjectRemoved);
            appState.Model.KInteractorDataModified += new KInteractorDataModifiedDelegate(Model_KInteractorDataModified);

        }

        private void Canvas_PenModeUpdated(KCanvasPenMode penMode)
        {
            if (penMode == KCanvasPenMode.Lasso)
            {
                CanvasSelectorActivated();
            }
            else
            {
                CanvasSelectorDeactivated();
            }
        }



        #endregion

        #region utilities
        public KObject[] AffectedBySelection()
        {
            return AddAffected(Selection);
        }

        private KObject[] ActualSelection(IList objs)
        {
            return RemoveAffected(objs);
        }

        /// <summary>
        /// Removes from the set every object affected by a change that is also in the set. Returns
        /// null for an empty result.
        /// </summary>
        private KObject[] RemoveAffected(IList objs)
        {
            KObjectSet objSet = new KObjectSet();
            objSet.AddRange(objs);
            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    if (objSet.Contains(objs[i]) && (objs[i] is KChange))
                    {
                        IList oc = ((KChange)objs[i]).Affected;
                        for (int j = 0; j < oc.Count; j++)
                        {
                            objSet.Remove(oc[j]);
                        }
                    }
                }
            }
            return (objSet.Count == 0) ? null : (KObject[])objSet.ToArray(typeof(KObject));
        }

        /// <summary>
        /// Adds every object affected by a selected change. Returns null when the set is empty.
        /// </summary>
        private KObject[] AddAffected(IList objs)
        {
            KObjectSet objSet = new KObjectSet();
            objSet.AddRange(objs);
            if (objs != null)
            {
                for (int i = 0; i < objs.Count; i++)
                {
                    if (objs[i] is KChange)
                    {
                        objSet.AddRange(((KChange)objs[i]).Affected);
                    }
                }
            }

            return (objSet.Count == 0) ? null : (KObject[])objSet.ToArray(typeof(KObject));
        }

        /// <summary>
        /// DebugSelectionChanged fires only when the count changes, so re-adding an object already
        /// present is silent.
        /// </summary>
        public void DbgSelAdd(ICollection c)
        {
            int prev = debugSelection.Count;
            debugSelection.AddRange(c);

            if (prev != debugSelection.Count && DebugSelectionChanged != null)
            {
                DebugSelectionChanged(DebugSelection);
            }
        }

        public void DbgSelAdd(KObject o)
        {
            int prev = debugSelection.Count;
            debugSelection.Add(o);

            if (prev != debugSelection.Count && DebugSelectionChanged != null)
            {
                DebugSelectionChanged(DebugSelection);
            }
        }

        public void DbgSelRemove(KObject o)
        {
            int prev = debugSelection.Count;
            debugSelection.Remove(o);
            if (prev != debugSelection.Count && DebugSelectionChanged != null)
            {
                DebugSelectionChanged(DebugSelection);
            }
        }

        public void DbgSelClear()
        {
            int prev = debugSelection.Count;
            debugSelection.Clear();
            if (prev != debugSelection.Count && DebugSelectionChanged != null)
            {
                DebugSelectionChanged(DebugSelection);
            }
        }

        public override String ToString()
        {
            System.Text.StringBuilder o = new System.Text.StringBuilder();

            o.AppendFormat("Selection: {0}\t",
                (Selection == null) ? "null" : String.Format("{0} objects", SelectionObject.GraphicsCount));

            o.AppendFormat("Selection Time:{0}\t", SelectionTime);

            return o.ToString();
        }
        #endregion

        #region Depth/selection utilities

        /// <summary>
        /// reset selection particulars on entering a new instance
        /// </summary>
        private void ResetDepth()
        {
            DepthIndex = 0;
        }

        /// <summary>
        /// Useful for spatial interactions accross time: though in 1.0 apparently ignored
        /// </summary>
        private void RefreshSelection()
        {
            int curTime = appState.TimeCtrlr.TimeIndex;

            //deal with a different time than the current one
            if (curTime != selectionTime)
            {
                //store a previous selection
                KSelection prevSelection = selection;

                //re-compute possible selections with common rawselection and different time
                ComputePossibleSelections((KGraphic[])rawSelection.ToArray(typeof(KGraphic)), curTime);


                //check against prior selection
                SetSelection(MatchSelection(prevSelection, possibleSelections), curTime);
            }
        }

        /// <summary>
        /// Given a list of possible selections, finds the index of one that
        /// has a graphics set which matches the specification.
        /// 
        /// It may make sense to have ==checks.
        /// 
        /// </summary>
        /// <param name="currSelection">Currenly selected KSelection which is the key to be found
        ///                             being used to stabilize spatial queries in the selection maanger</param>
        /// <param name="selectionsToMatch">an ArrayList of KSelections to search for a match to currSelection </param>
        /// <returns>index of the KSelection in selectionsToMatch which has the same GRAPHICS as currSelection,
        ///             -1 if not found</returns>
        private int MatchSelection(KSelection currSelection, IList selectionsToMatch)
        {
            for (int i = 0; i < possibleSelections.Count; i++)
            {
                KSelection cur = (KSelection)possibleSelections[i];
                //should never be touch-looping, so use comparison
                if (currSelection.GraphicsSet.SameAs(cur.GraphicsSet))
                {
                    return i;
                }
            }
            return -1;
        }

        #region access
        public int SelectionCount
        {
            get
            {
                return possibleSelections.Count;
            }
        }

        public int SelectionIndex
        {
            get
            {
                return curSelIdx;
            }
            set
            {
                SetSelection(value, selectionTime);
            }
        }

        public int DepthCount
        {
            get
            { //DepthFilter doesnt apply to the raw case
                return SelectionObject.MaxDepth;
            }
        }

        public int DepthIndex
        {
            get
            {
                return this.selection.DepthIndex;
            }
            // Sets the depth on the active selection and notifies without resetting the cycler.
            set
            {
                this.selection.DepthIndex = value;
                InternalNotifySelectionChanged();
            }
        }
        #endregion

        #endregion
    }
}
