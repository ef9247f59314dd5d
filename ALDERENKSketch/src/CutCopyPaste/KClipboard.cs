using System;
using System.Collections.Generic;
using System.Collections;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using UMD.HCIL.Piccolo.Util;
using System.Drawing;
using ALDEREN.KSketch.Operations;

namespace ALDEREN.KSketch.CutCopyPaste
{
    /// <summary>
    /// Holds what one paste call produced. Graphics holds the stroke or graphic objects and Changes
    /// holds the change objects. Every paste path returns one, and each uses two empty arrays when
    /// the clipboard has nothing for that path.
    /// </summary>
    public class PasteResult
    {
        /// <summary>
        /// Pasted graphics. For PasteChanges this is the target strokes the changes were applied
        /// to, not new objects; for PasteGraphics and PasteGraph it is the new clones.
        /// </summary>
        public ICollection Graphics;
        /// <summary>
        /// Cloned change objects. PasteGraphics leaves this empty because it pastes strokes only.
        /// </summary>
        public ICollection Changes;
        public PasteResult(ICollection _Graphics,ICollection _Changes)
        {
            Graphics = _Graphics;
            Changes = _Changes;
        }
    }
    /// <summary>
    /// Runs cut, copy and paste against the application model. Cut and Copy store the current
    /// selection in the clipboard model. Paste then takes one of three paths: strokes only, changes
    /// onto target strokes, or a whole graph of strokes and changes. Each path clones the stored
    /// objects, moves them in time to the paste time, and applies the work through the operation
    /// controller so it is recorded as one pushed operation.
    /// </summary>
    public class KClipboard
    {
        /// <summary>
        /// Clipboard model built from the same app state. It holds the stored strokes, changes,
        /// graph, starting matrices and transfer depths that every paste path reads.
        /// </summary>
        private KClipboardModel model;
        public KClipboard(KAppState appState)
        {
            model = new KClipboardModel(appState);
        }
        //
        // Model.
        //
        public KClipboardModel Model
        {
            get { return model; }
        }

        private static bool IsAllGraphics(ICollection objs)
        {
            foreach (KObject obj in objs)
            {
                if (!(obj is KGraphic)) return false;
            }
            return true;
        }
        private static bool ContainsChanges(ICollection objs)
        {
            foreach (KObject obj in objs)
            {
                if (obj is KChange) return true;
            }
            return false;
        }
        private static bool IsAllChanges(ICollection objs)
        {
            foreach (KObject obj in objs)
            {
                if (!(obj is KChange)) return false;
            }
            return true;
        }

        private bool pasteInterlinks = false;
        private bool pasteSubtree = false;

        private enum PasteTimedRevealStrategy
        {
            PASTE_ALL,
            PASTE_VISIBLE,
            PASTE_REVEAL
        }
        private PasteTimedRevealStrategy timedRevealStrategy
            = PasteTimedRevealStrategy.PASTE_ALL;
        private bool selectPastedStrokes = true;

        /// <summary>
        /// Target strokes of the most recent Paste(targets, appState) call. The set is stored
        /// before the paste path is chosen, so it is updated even when the paste adds nothing.
        /// </summary>
        private KObjectSet lastTargetGraphics = new KObjectSet();
        /// <summary>
        /// Time index of the most recent paste, or -1 if no paste has run through Paste(targets,
        /// appState).
        /// </summary>
        private int lastPasteTime = -1;

        //
        //
        private void RemoveSources()
        {
            throw new InvalidOperationException();
        }
        
        private void InitpasteVersionTable()
        {
        }
        /*
         * Force strokes and changes to match centers and times.
         * For strokes, we might be pasting to a location far from their original location, which may
         * place them out of the drawing area. Shifting the stroke data corrects for this global translation.
         * For changes, start times and matrices need to be adjusted to match pasted strokes.
         */
        private static bool CORRECT_STROKE_DATA = false;
        private static bool CORRECT_STROKE_CENTER = false;
        /// <summary>
        /// Shifts one cloned change in time so the earliest clone starts at currTime. Example: with
        /// refTime 20 and currTime 50, a change spanning 25–40 becomes 55–70. The last step gives
        /// the change a cloned interactor data through the shared table, so clones that shared one
        /// source interactor data also share one new copy.
        /// </summary>
        private void __CorrectClone(
            PointF sourceCenter, 
            PointF targetCenter,
            int refTime, 
            int currTime,
            KChange change,
            Hashtable oldIdataToNewIdataTable)
        {
            // Start and end get the same offset, so the duration is kept. EndTime is shifted with
            // no cap here, unlike __CorrectCloneTimes.
            int timeDiff = currTime - refTime;
            change.StartTime += timeDiff;
            change.EndTime += timeDiff;
            // The delta between the two stroke centroids is computed even when neither correction
            // flag is set. Only the guarded branches below use it.
            float deltaX = targetCenter.X - sourceCenter.X;
            float deltaY = targetCenter.Y - sourceCenter.Y;            
            if (CORRECT_STROKE_CENTER)
            {
                change.Center = new PointF(change.Center.X + deltaX, change.Center.Y + deltaY);
            }
            if (CORRECT_STROKE_DATA)
            {
                // Correcting stroke data is different than correcting center since we need to change all of the stroke date.
                PMatrix translationBy = new PMatrix(1, 0, 0, 1, deltaX, deltaY);
                if (change is KPathTransform)
                {
                    KPathTransform pathTransform = (KPathTransform)change;
                    KStrokeData oldStrokeData = pathTransform.StrokeData;
                    KStrokeData newStrokeData = new KStrokeData(oldStrokeData, translationBy);
                    pathTransform.StrokeData = newStrokeData;
                }
            }
            __CorrectCloneIdata(change, oldIdataToNewIdataTable);
        }
        /// <summary>
        /// Clones in cloneTable are retimed against the earliest start time among them. A single
        /// interactor-data table is created here and passed to every __CorrectClone call, so
        /// sharing of interactor data is kept across the whole paste and not only within one
        /// change.
        /// </summary>
        private void __CorrectCloneTable(
            System.Collections.Hashtable cloneTable, 
            ICollection sourceStrokes,
            ICollection targetStrokes,
            int currTime)
        {
            // Centroids of the clipboard's source strokes and of the paste targets. These are the
            // two ends of the translation passed to each change.
            System.Drawing.PointF sourceCenter = KGeometry.Centroid(sourceStrokes);
            System.Drawing.PointF targetCenter = KGeometry.Centroid(targetStrokes);
            int refTime = KUtilities.MinStartTime(cloneTable.Values);
            Hashtable oldIdataToNewIdataTable = new Hashtable();
            IDictionaryEnumerator cloneEnum=cloneTable.GetEnumerator();
            while (cloneEnum.MoveNext())
            {
                __CorrectClone(
                    sourceCenter, 
                    targetCenter, 
                    refTime, 
                    currTime, 
                    (KChange) cloneEnum.Value,
                    oldIdataToNewIdataTable);
            }
        }
        /// <summary>
        /// Gives every change in clones its own interactor data. Non-change objects such as
        /// graphics are skipped. The single table means two changes that pointed at the same source
        /// interactor data end up pointing at the same new clone.
        /// </summary>
        private void __CorrectCloneIdatas(ICollection clones)
        {
            Hashtable oldIdataToNewIdataTable = new Hashtable();
            foreach (KObject obj in clones)
            {
                if (obj is KChange)
                {
                    __CorrectCloneIdata((KChange)obj,oldIdataToNewIdataTable);
                }
            }
        }
        /// <summary>
        /// Looks up the clone of this change's current interactor data and creates one on the first
        /// encounter. The Hashtable key is the interactor data itself, so a null interactor data
        /// would make the lookup throw an ArgumentNullException.
        /// </summary>
        private void __CorrectCloneIdata(KChange changeClone, Hashtable oldIdataToNewIdataTable)
        {
            KInteractorData idata=changeClone.InteractorData;
            KInteractorData newIdata=(KInteractorData)oldIdataToNewIdataTable[idata];
            if (newIdata == null)
            {
                newIdata = (KInteractorData)idata.Clone();
                oldIdataToNewIdataTable[idata] = newIdata;
            }
            changeClone.InteractorData = newIdata;
        }
        /// <summary>
        /// Moves all clones in time by one amount so the smallest start time becomes pasteTime.
        /// Example: starts 40 and 55 pasted at 100 give an adjustment of 60, so the starts become
        /// 100 and 115 and an end of 70 becomes 130. With an empty collection the loops do nothing.
        /// </summary>
        private static void __CorrectCloneTimes(ICollection clones, int pasteTime)
        {
            int minStartTime=-1;
            foreach (KObject obj in clones)
            {
                // The -1 seed means the first object always sets the minimum.
                if (minStartTime < 0 || obj.StartTime < minStartTime)
                {
                    minStartTime = obj.StartTime;
                }
            }
            int timeAdjustment = pasteTime - minStartTime;
            foreach (KObject obj in clones)
            {
                obj.StartTime += timeAdjustment;
                // End times of 32767 or more are left untouched; only smaller end times are moved
                // with the start.
                if (obj.EndTime < 32767)
                {
                    obj.EndTime += timeAdjustment;
                }
            }
        }
        
        /// <summary>
        /// Applies the clipboard's changes to targetStrokes at pasteTime. Changes are cloned and
        /// retimed, the target strokes are split into their own subgraphs, and the clones are
        /// applied level by level from the deepest transfer depth down. Returns the targets and the
        /// cloned changes.
        /// </summary>
        public PasteResult PasteChanges(
            KObjectSet targetStrokes,
            KAppState appState, 
            int pasteTime, 
            bool record)
        {
            // With no stored changes the method returns empty arrays and nothing is logged or
            // applied.
            if (model.ChangeCount <= 0)
            {
                return new PasteResult(new KGraphic[] { }, new KChange[] { });
            }
            KObjectSet resultGraphics = new KObjectSet();
            KObjectSet resultChanges = new KObjectSet();
            //
            appState.Log.Add(KLEntryType.OpTriggerPasteChanges);
            {
                bool useReferenceFrame = false;
                // This local shadows the clipboard model field, so inside this block 'model' is
                // the application model. Clipboard data is reached through this.Model.
                KModel model = appState.Model;
                KSelection planSelection = new KSelection(
                        appState.Model,
                        KSelectionType.STROKES,
                        targetStrokes);
                Hashtable pasteStrokes = this.Model.Strokes;
                Hashtable pasteChanges = this.Model.Changes;
                
                ICollection sourceStrokes = pasteStrokes.Keys;
                
                Hashtable pasteTable = new Hashtable();
                IDictionaryEnumerator ie = pasteChanges.GetEnumerator();
                while (ie.MoveNext())
                {
                    // Each stored change is cloned into the application model. pasteTable maps the
                    // stored change (the key of Model.Changes) to its clone, and later lookups by
                    // objects from GetChangesAtTransferDepth depend on those being the same keys.
                    KChange cloneChange = (KChange)((KChange)ie.Value).Clone(model);
                    pasteTable[ie.Key] = cloneChange;
                }
                // The clones are retimed so the earliest starts at pasteTime, and they get new
                // interactor data, before any of them is handed to the op controller.
                __CorrectCloneTable(pasteTable, sourceStrokes, targetStrokes, pasteTime);
                {
                    KInsertChangeInfo insertInfo = new KInsertChangeInfo(pasteTime);
                    int pasteDepth = this.Model.MaxTransferDepth;
                    KOpController opController = appState.OpCtrlr;
                    {
                        // Separating the target strokes' subgraphs and ensuring levels up to the
                        // deepest transfer depth come before any change is planned. Otherwise the
                        // depth loop below could address levels that do not exist for the
                        // selection.
                        KOperation sepSubgraphOp = opController.SeparateSubgraphs(planSelection);
                        opController.ApplyOperation(sepSubgraphOp);
                        
                        planSelection.DepthIndex = pasteDepth;
                        
                        opController.EnsureLevelsExist(planSelection, insertInfo);
                        opController.PreManipulation(planSelection);
                    }

                    // Non-linear history support requires us to modify these change objects rather
                    // than copy them.
                    {
                        // These operations carry the target stroke selection and the paste time.
                        // They are applied before the change operations and outside the record
                        // opened just below.
                        __PrePasteChanges(appState,pasteTime,targetStrokes);
                    }
                    

                    if (record)
                    {
                        appState.OpCtrlr.ModifiableFixModel.OpenRecord(appState.OpCtrlr.CurrentOperationId(), FixMode.Paste);
                    }
                    // Starts from the model's current end time and grows to the latest end time
                    // among the applied clones. Example: model end 300 and a clone ending 360
                    // gives 360, which __PostPasteChanges then applies.
                    int endTime = appState.Model.EndTime;
                    ArrayList allUseChanges = new ArrayList(pasteChanges.Count);
                    // Walks transfer depths from MaxTransferDepth down to 0 and stops at the first
                    // depth with no changes. Example: if depth 2 has changes, depth 1 has none and
                    // depth 0 has some, depth 0 is never applied.
                    for (int curDepthIndex = pasteDepth;
                        0 <= curDepthIndex;
                        --curDepthIndex)
                    {
                        KObjectSet allUsingAtCurDepth = this.Model.GetChangesAtTransferDepth(curDepthIndex);
                        if (allUsingAtCurDepth.Count <= 0)
                            break;
                        ArrayList sortedRawUsing = new ArrayList(allUsingAtCurDepth);
                        // Stored changes are ordered by time with ID as a tie-breaker, mapped to
                        // their clones, and then the clones are sorted again by their own start
                        // times.
                        sortedRawUsing.Sort(new CompositeComparer(KObject.TIME_COMPARER,KObject.ID_COMPARER));
                        ArrayList sortedHandleUsing = new ArrayList(sortedRawUsing.Count);
                        foreach (KChange rawChange in sortedRawUsing)
                        {
                            KChange handleChange = (KChange)pasteTable[rawChange];
                            sortedHandleUsing.Add(handleChange);
                        }
                        sortedHandleUsing.Sort(KObject.TIME_COMPARER);

                        // The selection's depth is moved to the current level before planning, so
                        // each change is planned at the depth it was copied from.
                        planSelection.DepthIndex = curDepthIndex;
                        // We process each change in order of start time, which allows us to add strokes in the same order as
                        // the original.
                        foreach (KChange change in sortedHandleUsing)
                        {
                            // Each clone is planned and applied on its own in start-time order, so
                            // later changes are planned against a model that already contains the
                            // earlier ones.
                            KOperation changeOp = opController.PlanChangeOperation(planSelection, change, useReferenceFrame, false);
                            opController.ApplyOperation(changeOp);
                            if (endTime < change.EndTime) endTime = change.EndTime;
                        }
                        allUseChanges.AddRange(sortedHandleUsing);
                    }
                    //
                    __PostPasteChanges(appState, pasteTime, targetStrokes, allUseChanges, endTime);
                    
                    opController.PostManipulation(planSelection);
                    // Pushes everything applied since the subgraph separation. The record, when
                    // one is open, is closed only after this push.
                    opController.PushOperations();
                    //
                    if (record)
                    {
                        appState.OpCtrlr.ModifiableFixModel.CloseRecord();
                    }
                }
                resultGraphics.Add(targetStrokes);
                resultChanges.Add(pasteTable.Values);
                
            }
            return new PasteResult(resultGraphics,resultChanges);
        }
        /// <summary>
        /// Applies two operations before the paste work: one carrying a stroke selection of the
        /// targets and one carrying the paste time.
        /// </summary>
        private void __PrePasteChanges(KAppState appState, int pasteTime, ICollection targetStrokes)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection undoSelection = new KSelection(appState.Model, KSelectionType.STROKES, targetStrokes);
            opCtrlr.ApplyOperation(new KOpSelectOnUndo(undoSelection));
            opCtrlr.ApplyOperation(new KOpGotoOnUndo(pasteTime));
        }
        /// <summary>
        /// Follows the paste work. It extends the model end time only when the pasted changes run
        /// past it, then applies the paste time and a motions selection of the targets plus every
        /// applied change.
        /// </summary>
        private void __PostPasteChanges(KAppState appState, int pasteTime, ICollection targetStrokes, ICollection allUseChanges, int endTime)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection applySelection = new KSelection(appState.Model, KSelectionType.MOTIONS, targetStrokes, allUseChanges);
            if (endTime > appState.Model.EndTime)
            {
                opCtrlr.ApplyOperation(new KOpModifyEndTime(endTime, appState.Model));
            }
            opCtrlr.ApplyOperation(new KOpGotoOnApply(pasteTime));
            opCtrlr.ApplyOperation(new KOpSelectOnApply(applySelection));
        }

        //
        //
        //
        public PasteResult PasteGraphics(KAppState appState, int pasteTime,bool record)
        {
            if (model.StrokeCount <= 0)
            {
                return new PasteResult(new KGraphic[] { }, new KChange[] { });
            }
            KObjectSet resultGraphics = new KObjectSet();
            KObjectSet resultChanges = new KObjectSet();                
            // Transfer strokes and changes.


            KOpController opCtrlr = appState.OpCtrlr;
            // Get the info for this paste operation.
            if (record)
            {
                // The record is opened before any operation of this paste is applied, so every
                // operation below falls inside it.
                appState.OpCtrlr.ModifiableFixModel.OpenRecord(appState.OpCtrlr.CurrentOperationId(), FixMode.Paste);
            }
            {
                // The offset comes from the clipboard model for each paste. Both the starting
                // matrices here and the moved changes in PasteGraph use it.
                PointF pasteTranslation = this.Model.NextTranslation();
                // Paste strokes.
                Hashtable pasteStrokes = this.Model.Strokes;
                Hashtable prevTransformTable = this.Model.StartingMatrices;
                ArrayList pasteClones = new ArrayList(pasteStrokes.Count);

                Hashtable startTransformTable = new Hashtable();
                foreach (KStroke rawStroke in pasteStrokes.Values)
                {
                    KStroke handleStroke =(KStroke) rawStroke.Clone(appState.Model);
                    // Each stored stroke needs an entry in StartingMatrices. A missing entry would
                    // cast to null and fail on .Matrix.
                    PMatrix startMatrix = new PMatrix(
                            ((PMatrix) prevTransformTable[rawStroke]).Matrix);
                    startMatrix.TranslateBy(pasteTranslation.X, pasteTranslation.Y);
                    // Keyed by the clone, since SetStartingTransformsInner works on the strokes
                    // that were actually added.
                    startTransformTable[handleStroke] = startMatrix;
                    pasteClones.Add(handleStroke);
                }
                // Retime all of the clones so that min time is pasteTime.
                {
                    int duration;
                    {
                        int endTime=-1;
                        foreach (KStroke clone in pasteClones)
                        {
                            // Each clone keeps its own duration but starts exactly at pasteTime.
                            // Example: a stroke spanning 30–80 pasted at 200 becomes 200–250.
                            // Relative start offsets between strokes are not kept, unlike
                            // PasteGraph.
                            duration = clone.EndTime - clone.StartTime;
                            clone.StartTime = pasteTime;
                            clone.EndTime = pasteTime + duration;
                            if (endTime < clone.EndTime)
                            {
                                // Tracks the latest end among the clones. __PostPasteGraphics
                                // extends the model end time to it when needed.
                                endTime = clone.EndTime;
                            }
                        }
                        int maxStartTime = KUtilities.MaxStartTime(pasteClones);
                        {
                            __PrePasteGraphics(appState, maxStartTime, pasteClones);
                        }
                        
                        {
                            KCompositeOp addStrokesOp = new KCompositeOp();
                            // The clones are planned into one composite op and applied together.
                            // Starting transforms are then set at pasteTime, so the strokes must
                            // already be in the model.
                            opCtrlr.PlanAddStrokes(addStrokesOp, pasteClones, false);
                            
                            opCtrlr.ApplyOperation(addStrokesOp);
                            opCtrlr.SetStartingTransformsInner(pasteTime, startTransformTable);
                            __PostPasteGraphics(appState, maxStartTime, pasteClones, endTime);
                            //
                            if (record)
                            {
                                appState.OpCtrlr.ModifiableFixModel.CloseRecord();
                            }
                        }
                        //
                        appState.Log.Add(KLEntryType.OpTriggerPasteGraphics);                        
                        opCtrlr.PushOperations();
                        //
                        resultGraphics.AddRange(pasteClones);
                        
                    }
                }
            }            
            return new PasteResult(resultGraphics,resultChanges);
        }

        /// <summary>
        /// Applied before the strokes are added. It carries an empty selection and the given time.
        /// The graphics argument is not used.
        /// </summary>
        private void __PrePasteGraphics(KAppState appState, int pasteTime, ICollection allUseGraphics)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection undoSelection = new KSelection();
            opCtrlr.ApplyOperation(new KOpSelectOnUndo(undoSelection));
            opCtrlr.ApplyOperation(new KOpGotoOnUndo(pasteTime));
        }
        /// <summary>
        /// Extends the model end time if the pasted strokes run past it, then applies the paste
        /// time and a stroke selection of the new clones.
        /// </summary>
        private void __PostPasteGraphics(KAppState appState, int pasteTime, ICollection allUseGraphics, int endTime)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection applySelection = new KSelection(appState.Model, KSelectionType.STROKES, allUseGraphics);
            if (endTime > appState.Model.EndTime)
            {
                opCtrlr.ApplyOperation(new KOpModifyEndTime(endTime, appState.Model));
            }
            opCtrlr.ApplyOperation(new KOpGotoOnApply(pasteTime));
            opCtrlr.ApplyOperation(new KOpSelectOnApply(applySelection));
        }
        //
        //
        //
        public PasteResult PasteGraph(
            KAppState appState,
            int pasteTime,
            bool record)
        {
            if (model.StrokeCount <= 0)
            {
                return new PasteResult(new KGraphic[]{}, new KChange[] { });
            }
            KObjectSet resultStrokes = new KObjectSet();
            KObjectSet resultChanges = new KObjectSet();
            // Transfer strokes and changes.
            appState.Log.Add(KLEntryType.OpTriggerPasteGraph);

            // Read before the record opens. The same translation is used for the moveOp matrix
            // below.
            PointF pasteTranslation = this.model.NextTranslation();
            {
                Hashtable pasteGraph = this.model.Graph;
                KOpController opCtrlr = appState.OpCtrlr;
                KModel handleModel = appState.Model;

                if (record)
                {
                    appState.OpCtrlr.ModifiableFixModel.OpenRecord(appState.OpCtrlr.CurrentOperationId(), FixMode.Paste);
                }

                KMultiMap childrenToParentsMap = this.model.ChildToParentsMap;
                

                // Paste strokes.
                Hashtable pasteTable = new Hashtable();
                KCompositeOp addOp = new KCompositeOp();
                // Clone the paste graph.
                foreach (KObject rawObject in pasteGraph.Values)
                {
                    // pasteTable maps each stored object to its clone. Every later lookup,
                    // including changes found through ChildToParentsMap, goes through it, so each
                    // such change must itself be in Graph.
                    KObject handleObject = (KObject)rawObject.Clone(handleModel);
                    pasteTable[rawObject] = handleObject;
                }
                // Move interactor data.
                __CorrectCloneIdatas(pasteTable.Values);
                // Retime all of the clones so that min time is pasteTime.
                __CorrectCloneTimes(pasteTable.Values, pasteTime);
                // Perform association of graphics with changes. Each pasted object and it's corresponding
                // change is added through the op controller. Note that by the way we add the changes to
                // the operation, changes will have their time sequences correctly initialized. All that remains
                // is to move the all the changes.
                {
                    ArrayList graphicsClones = new ArrayList();
                    ArrayList changeClones = new ArrayList();

                    foreach (KObject clone in pasteTable.Values)
                    {
                        if (clone is KGraphic) graphicsClones.Add(clone);
                        else if (clone is KChange) changeClones.Add(clone);
                    }
                    // Add the objects first to establish an order in the operation list.
                    foreach (KObject handleObject in pasteTable.Values)
                    {
                        KOpAddObject addObjOp = new KOpAddObject(handleObject, handleModel);
                        addOp.Add(addObjOp);
                    }

                    foreach (KObject rawGraphic in pasteGraph.Values)
                    {
                        KObject handleGraphic =(KObject) pasteTable[rawGraphic];
                        // Every change listed for this object in ChildToParentsMap is given the
                        // clone of this object as its target. Its center, interactor data and
                        // starting matrix stay as they are on the clone.
                        foreach (KChange rawChange in childrenToParentsMap[rawGraphic])
                        {
                            KChange handleChange =(KChange)  pasteTable[rawChange];
                            KOpModifyChange modChgOp = new KOpModifyChange(
                                handleChange, handleModel, new KObject[] { handleGraphic }, null, handleChange.Center,
                                handleChange.InteractorData, handleChange.StartingMatrix);
                            addOp.Add(modChgOp);
                        }
                    }
                    // End time is the latest of the change end times and the graphic start times,
                    // starting from 0. Example: a change ending at 140 and a graphic starting at
                    // 150 give 150. Graphic end times are not counted.
                    int endTime = 0;
                    foreach (KObject c in changeClones)
                    {
                        if (endTime < c.EndTime) endTime = c.EndTime;
                    }
                    foreach (KObject c in graphicsClones)
                    {
                        if (endTime < c.StartTime) endTime = c.StartTime;
                    }
                    // Pre-paste operations are applied before the add op, so they come first in
                    // the pushed sequence.
                    __PrePasteGraph(appState, pasteTime, graphicsClones, changeClones);
                    opCtrlr.ApplyOperation(addOp);
                    {
                        KCompositeOp moveOp = new KCompositeOp();
                        {
                            // Move the change in the reference frame of the first selected clone's center.
                            KSelection preselection = new KSelection(
                                handleModel,
                                KSelectionType.MOTIONS,
                                graphicsClones,
                                changeClones);
                            PointF refPoint;
                            float refRotation;
                            bool refWithinF;
                            // The reference point is read after the clones are added, because the
                            // preselection's interaction info at pasteTime needs the linked
                            // objects in the model.
                            preselection.GetInteractionInfo(pasteTime, out refPoint, out refRotation, out refWithinF);
                            // A pure translation by the paste offset. MoveChanges plans it for the
                            // selected changes about refPoint into moveOp.
                            PMatrix matrix = new PMatrix(1, 0, 0, 1, pasteTranslation.X, pasteTranslation.Y);
                            opCtrlr.MoveChanges(moveOp, preselection, pasteTime, refPoint, matrix);
                        }

                        opCtrlr.ApplyOperation(moveOp);
                        
                        __PostPasteGraph(appState, pasteTime, graphicsClones, changeClones, endTime);
                    
                        // The record is closed only after the push, the same order as in
                        // PasteChanges.
                        opCtrlr.PushOperations();

                        if (record)
                        {
                            appState.OpCtrlr.ModifiableFixModel.CloseRecord();
                        }
                    }

                    // Add graph contents as pasted.
                    foreach (KObject clone in pasteTable.Values)
                    {
                        if (clone is KGraphic) resultStrokes.Add(clone);
                        else resultChanges.Add(clone);
                    }
                }
            }
            return new PasteResult(resultStrokes,resultChanges);
        }
        /// <summary>
        /// Applied before the add op: an empty selection and the paste time. The graphics and
        /// changes arguments are not used.
        /// </summary>
        private void __PrePasteGraph(KAppState appState,int pasteTime, ICollection allUseGraphics, ICollection allUseChanges)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection undoSelection = new KSelection();
            opCtrlr.ApplyOperation(new KOpSelectOnUndo(undoSelection));
            opCtrlr.ApplyOperation(new KOpGotoOnUndo(pasteTime));
            
        }
        /// <summary>
        /// Extends the model end time if needed, then applies the paste time and a motions
        /// selection of all cloned graphics and changes.
        /// </summary>
        private void __PostPasteGraph(KAppState appState, int pasteTime, ICollection allUseGraphics, ICollection allUseChanges, int endTime)
        {
            KOpController opCtrlr = appState.OpCtrlr;
            KSelection applySelection = new KSelection(appState.Model, KSelectionType.MOTIONS, allUseGraphics, allUseChanges);
            if (endTime > appState.Model.EndTime)
            {
                opCtrlr.ApplyOperation(new KOpModifyEndTime(endTime, appState.Model));
            }
            opCtrlr.ApplyOperation(new KOpGotoOnApply(pasteTime));
            opCtrlr.ApplyOperation(new KOpSelectOnApply(applySelection));
        }

        /// <summary>
        /// Chooses the paste path and always returns true. Strokes only are pasted when the copied
        /// selection had no change, or when it had a graphic and HACK_AllChangesCopied is set.
        /// Changes are pasted onto targets when there are targets. Otherwise the whole graph is
        /// pasted. Every path records its work.
        /// </summary>
        public bool Paste(KObjectSet targets, KAppState appState)
        {
            int pasteTime = appState.TimeCtrlr.TimeIndex;
            // A new set built from targets is stored, so later edits to the caller's set do not
            // change LastTargetGraphics.
            lastTargetGraphics = new KObjectSet(targets);
            lastPasteTime = pasteTime;

            
            if (!Model.RawSelectionHasChange ||
                (Model.RawSelectionHasGraphic && Model.HACK_AllChangesCopied))
            {
                PasteGraphics(appState, pasteTime, true);
            }
            else if (0 < targets.Count)
            {
                PasteChanges(targets, appState, pasteTime, true);
            }
            else
            {
                PasteGraph(appState, pasteTime, true);
            }
            return true;
        }
        /// <summary>
        /// Stores the current selection as a CUT transfer and removes it in one pushed operation.
        /// Changes are removed for a motions selection and objects for a strokes selection. The
        /// saved time index and an empty selection are applied last.
        /// </summary>
        public void Cut()
        {     
            if (!IsCutPossible())
            {
                return;
            }
            
            KAppState appState = this.Model.AppState;
            KOpController opCtrlr = this.Model.AppState.OpCtrlr;
            int savedTimeIndex = appState.TimeCtrlr.TimeIndex;
            // Save Cut state.
            {
                KSelection selection = appState.SelMgr.SelectionObject;
                // The transfer is taken before any removal op is applied, so it sees the selection
                // as it stands when the cut begins.
                this.Model.SetTransferObjects(KTransferType.CUT, selection);

                // Undo selection and time state.
                opCtrlr.ApplyOperation(new KOpSelectOnUndo(selection));
                opCtrlr.ApplyOperation(new KOpGotoOnUndo(savedTimeIndex));
                // Make sure to log this operation.
                appState.Log.Add(KLEntryType.OpTriggerCut,"");
                {
                
                    //NOTE This subsumes pre-manipulation operations.
                    // Consider ways to do auto-pre-op-fixups transparently. Note that
                    // the drawback to current implementation is that the pre-ops can't really
                    // do anything more than they were originally operating on. This should be revisited
                    // once op controller allows to query the current set of op history targets.
                    KCompositeOp cutOp = new KCompositeOp();
                    // Selection types other than MOTIONS and STROKES leave cutOp with no planned
                    // removal, but the surrounding operations are still applied and pushed.
                    switch (selection.Type)
                    {
                        case KSelectionType.MOTIONS:
                            {
                                opCtrlr.RemoveChanges(cutOp, selection.ChangesSet,selection);
                            }
                            break;
                        case KSelectionType.STROKES:
                            {
                                opCtrlr.RemoveObjects(cutOp, selection.GraphicsSet,null,selection);
                            }
                            break;
                    }
                    opCtrlr.ApplyOperation(cutOp);
                }
                opCtrlr.ApplyOperation(new KOpGotoOnApply(savedTimeIndex));
                opCtrlr.ApplyOperation(new KOpSelectOnApply(new KSelection()));
                opCtrlr.PushOperations();
            }
        }
        /// <summary>
        /// Only stores the current selection as a COPY transfer. No operation is applied or pushed,
        /// so copying adds nothing to history.
        /// </summary>
        public void Copy()
        {
            if (!IsCopyPossible())
            {
                return;
            }
            KSelection selection = this.Model.AppState.SelMgr.SelectionObject;
            this.Model.SetTransferObjects(KTransferType.COPY, selection);
        }
        /// <summary>
        /// Uses the current selection as paste targets. With an empty selection the dispatch in
        /// Paste(targets, appState) cannot choose the changes-onto-targets path.
        /// </summary>
        public void Paste()
        {
            if (!IsPastePossible())
            {
                return;
            }
            Paste(
                new KObjectSet(this.Model.AppState.SelMgr.Selection),
                this.Model.AppState);            
        }
        /// <summary>
        /// Builds a new set on each read, so callers cannot change the stored targets through it.
        /// </summary>
        public KObjectSet LastTargetGraphics
        {
            get { return new KObjectSet(lastTargetGraphics); }
        }
        public int LastPasteTime
        {
            get { return lastPasteTime; }
        }
        /// <summary>
        /// True if either strokes or changes are stored. Paste can still reach a path that returns
        /// an empty result, for example PasteGraphics when no strokes are stored.
        /// </summary>
        public bool IsPastePossible()
        {
            return
                (0 < this.Model.StrokeCount ||
                 0 < this.Model.ChangeCount);
        }
        /// <summary>
        /// Both cut and copy need a non-empty current selection.
        /// </summary>
        public bool IsCutPossible()
        {
            KSelection selection = this.Model.AppState.SelMgr.SelectionObject;
            return !selection.Empty;
        }
        public bool IsCopyPossible()
        {
            KSelection selection = this.Model.AppState.SelMgr.SelectionObject;
            return !selection.Empty;
        }
    }
}
