using System;
using System.Collections;
using System.Drawing;
using System.Text;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Operations;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Util
{
	/**
	 * This class contains all the API for performing functions on a model.
	 * It is responsible for keeping the undo and redo stacks so that each method
	 * is as atomic as possible.  Two public methods should have no direct ties
	 * to this class: undo and redo.  These public methods call this class's logic,
	 * so that upper layers can have undo and redo functionality with a very simple
	 * interface.
	 */

    public class KOpController
    {
        private KAppState appState;
        private Stack undoStack;
        private Stack redoStack;
        private bool sessionPlaying;
        private int lastSessionEvent;
        private ArrayList deferredOperations;
        public HACKController HACK_CONTROLLER;

        public event KModelOperationDelegate OperationPerformed;
        public event KDelegate SessionPlaybackReset;

        private KChange DEBUG_failedChange = null;
        private KSelection DEBUG_failedSelection = null;
        public bool RECORD = true;
        private KFixModel modifiableFixModel = new KFixModel();

        /**
         * Constructor sets up the Undo/Redo stacks.
         */
        public KOpController(KAppState _appState)
        {
            appState = _appState;
            undoStack = new Stack();
            redoStack = new Stack();
            deferredOperations = new ArrayList(1);
            sessionPlaying = false;
            lastSessionEvent = -1;
            HACK_CONTROLLER = new HACKController(appState);
        }


        public void Reset()
        {
            undoStack.Clear();
            redoStack.Clear();
            deferredOperations.Clear();
            sessionPlaying = false;
            lastSessionEvent = -1;
        }


        /// <summary>
        /// As long as no operations were performed, this will return the current
        /// OpId in the state that it was seen for this call.  If calling this
        /// method serves as a fair checkpoint, where if the OpId is the same when
        /// the Op Controller should be where it was, and continuing can happen.
        /// That is it makes sense to continue performing operations after making
        /// this call.
        /// </summary>
        public int CurrentOperationId()
        {
            return opId;
        }
        private int opId = 0;

        private int NextOperationId()
        {
            return opId++;
        }



        /**
         * This function will potentially undo many of the operations
         * that have been performed so far.  It will undo until the
         * given targetOpId has been found, if there is such an operation
         * that has been applied.
         */
        public bool Revert(int targetOpId)
        {
            // CurrentOperationId is the Id the next pushed frame will receive. If it is not above
            // targetOpId, no operation at or after the target exists, so nothing is done and false
            // is returned.
            if (CurrentOperationId() <= targetOpId)
            {
                return false;
            }
            Operations.KCompositeOp op = new ALDEREN.KSketch.Operations.KCompositeOp();

            // Stack.ToArray returns frames newest first. The reversals are therefore added to the
            // composite in reverse order of their original application, and they run in that order
            // when it is applied.
            object[] frames = undoStack.ToArray();
            foreach (UndoRedoFrame frame in frames)
            {
                Operations.KOperation o = frame.Operation;
                if (o.Id < targetOpId)
                {
                    break;
                }

                // The reversals are gathered into one composite and pushed as a new frame. The
                // revert itself then becomes a single undoable step, and the reverted frames stay
                // on the undo stack.
                Operations.KOperation antiOp = KOperationFactory.Reverse(o);
                op.Add(antiOp);
            }

            appState.Log.Add(KLEntryType.OperationDiscarded, new object[] { "Revert to " + targetOpId });
            // Because the composite goes through ApplyAndPushOperation, any operations already
            // deferred are folded into the same frame, and the redo stack is cleared.
            ApplyAndPushOperation(op);
            return true;
        }

        /**
         * This function will undo the operations that
         * have been performed so far.  It will undo until the
         * given targetOpId has been found, if there is such an 
         * operation that has been applied. When found, it will 
         * undo until the given operation has been undone.
         */
        public void Discard(int targetOpId)
        {
            // The frames are copied out first because the loop pops the live stack while walking
            // them. The copy runs newest first, so each Pop removes the same frame that was just
            // undone.
            object[] frames = undoStack.ToArray();
            
            foreach (UndoRedoFrame frame in frames)
            {
                Operations.KOperation o = frame.Operation;
                if (o.Id < targetOpId)
                {
                    break;
                }

                // Frames are undone and popped without being moved to the redo stack, so a
                // discarded operation cannot be redone.
                o.Undo(appState);
                undoStack.Pop();
            }

            // Subscribers get a null operation for a discard, the same as for undo and redo.
            if (OperationPerformed != null)
            {
                OperationPerformed(KMOperationType.Discard, null);
            }
        }

        /// <summary>
        /// If Apply returns false, the operation is neither deferred nor pushed, and any earlier
        /// deferred operations stay pending for the next push.
        /// </summary>
        private bool ApplyAndPushOperation(Operations.KOperation op)
        {
            if (op.Apply(appState))
            {
                deferredOperations.Add(op);
                PushOperations();
                return true;
            }
            return false;
        }

        /// <summary>
        /// With nothing deferred this returns without consuming an Id, so an empty push adds no
        /// frame and leaves the redo history untouched.
        /// </summary>
        public void PushOperations()
        {
            if (deferredOperations.Count <= 0)
            {
                return;
            }
            // Every operation applied since the last push is merged into one composite. A single
            // Undo later reverses the whole group.
            Operations.KCompositeOp op = new Operations.KCompositeOp(deferredOperations);
            deferredOperations.Clear();
            // NextOperationId hands out the current value and then increments it. The first frame
            // gets Id 0, and CurrentOperationId afterwards reports 1.
            op.Id = NextOperationId();

            // The fix model is cloned for each frame. Later edits to ModifiableFixModel therefore
            // do not change what HeadFixModel reports for frames already pushed.
            KFixModel fm = (KFixModel)ModifiableFixModel.Clone();
            UndoRedoFrame frame = new UndoRedoFrame(op, fm);

            undoStack.Push(frame);
            // Any new frame invalidates the redo history, as in a usual undo/redo model.
            redoStack.Clear();

            if (OperationPerformed != null)
            {
                OperationPerformed(KMOperationType.Apply, op);
            }

            // While a session log is being played back, applied operations are not logged again,
            // so the log does not grow from its own replay.
            if (!sessionPlaying)
            {
                appState.Log.Add(KLEntryType.OperationApply, new object[] { op });
            }
        }

        /**
         * This method applies a single operation to the model, but doesn't add it to the 
         * undo/redo stack.
         */
        public bool ApplyOperation(ALDEREN.KSketch.Operations.KOperation op)
        {
            // A null operation is rejected here. Planning methods that return null, such as an
            // aborted PlanChangeOperation, can therefore be passed in directly.
            if (op == null)
            {
                return false;
            }
            if (op.Apply(appState))
            {
                deferredOperations.Add(op);
                return true;
            }
            return false;
        }

        /**
         * undo the topmost operation from the undoStack 
         *it returns false if the undoStack is empty.
         */
        public bool Undo()
        {
            // The frame moves to the redo stack only when its Undo reports success. A failed undo
            // leaves the frame on the undo stack and returns false.
            if ((CanUndo) && (((UndoRedoFrame)undoStack.Peek()).Operation.Undo(appState)))
            {
                //Move operation to redoStack
                redoStack.Push(undoStack.Pop());
                if (OperationPerformed != null)
                {
                    OperationPerformed(KMOperationType.Undo, null);
                }
                appState.Log.Add(KLEntryType.OperationUndo);
                return true;
            }
            return false;
        }

        /**
         * reapply the topmost operation in the redoStack.
         * It returns false if the redoStack is empty.
         * If redoing succeeds, the operation is moved back to the undoStack.
         */
        public bool Redo()
        {
            // A redo re-applies the frame's existing composite rather than replanning it. The
            // frame keeps its original Id and fix model.
            if ((CanRedo) && (((UndoRedoFrame)redoStack.Peek()).Operation.Apply(appState)))
            {
                undoStack.Push(redoStack.Pop());

                if (OperationPerformed != null)
                {
                    OperationPerformed(KMOperationType.Redo, null);
                }
                appState.Log.Add(KLEntryType.OperationRedo);
                return true;
            }
            return false;
        }


        public bool CanUndo
        {
            get { return !(undoStack.Count == 0); }
        }

        public bool CanRedo
        {
            get { return !(redoStack.Count == 0); }
        }

        /**
         * Adds the given stroke to the model.
         */
        public KStroke AddStroke(int startTime, KStrokeData strokeData)
        {
            // During session playback, user edits are refused and null is returned, so playback
            // cannot be mixed with new input.
            if (sessionPlaying)
            {
                return null;
            }
            // The stroke is instantaneous: its start and end time are both startTime.
            KStroke stroke = new KStroke(appState.Model.GenerateUniqueID(), startTime, startTime, strokeData);
            AddStroke(stroke);
            return stroke;
        }

        public void AddStroke(KStroke stroke)
        {
            AddStrokes(new KStroke[] { stroke });
        }

        public void AddStrokes(IList strokes)
        {
            this.appState.Log.Add(KLEntryType.OpTriggerDrawInk);
            // The instant is placed at the latest start time among the strokes, while the blank
            // change built in PlanAddStrokes uses the earliest one.
            int startTime = KUtilities.MaxStartTime(strokes);
            Operations.KCompositeOp nextOp = new Operations.KCompositeOp();
            PlanAddStrokes(nextOp, strokes);
            IssueOpInstant(nextOp, startTime);
        }

        public void PlanAddStrokes(Operations.KCompositeOp op, IList strokes)
        {
            PlanAddStrokes(op, strokes, RECORD);
        }

        public void PlanAddStrokes(Operations.KCompositeOp op, IList strokes, bool record)
        {
            // An empty list plans nothing and does not open a fix-model record.
            if (strokes.Count <= 0)
            {
                return;
            }
            // Each stroke must not already belong to a model. Adding one twice would otherwise
            // give it two owners, so this throws before anything is planned.
            foreach (KStroke stroke in strokes)
            {
                if (stroke.Model != null)
                {
                    throw new ArgumentException();
                }
            }
            if (sessionPlaying)
            {
                return;
            }
            if (record)
            {
                // The record is tagged with CurrentOperationId() + 1.
                ModifiableFixModel.OpenRecord(CurrentOperationId() + 1, FixMode.AddStroke);
            }
            PointF center = KGeometry.Centroid(strokes);
            int time = KUtilities.MinStartTime(strokes);
            foreach (KStroke stroke in strokes)
            {
                op.Add(new KOpAddObject(stroke, appState.Model));
            }
            // Every newly added stroke gets one blank parent change centred on the strokes'
            // centroid. The graphics therefore always have at least one change to hang later edits
            // on.
            KChange change = KChange.createBlank(appState.Model.GenerateUniqueID(), time, center, strokes, new KInteractorData(center, 0), "AddStrokes");
            // The strokes are added before the change that targets them, so they exist in the
            // model when the change links to them.
            op.Add(new KOpAddObject(change, appState.Model));
            if (record)
            {
                ModifiableFixModel.CloseRecord();
            }
        }

        public void SetStartingTransforms(int startTime, Hashtable matrices)
        {
            this.appState.Log.Add(KLEntryType.OpTriggerSetStartingTransform);
            SetStartingTransformsInner(startTime, matrices);
            PushOperations();
        }

        /// <summary>
        /// Each stroke is handled on its own with a single-stroke selection. Strokes sharing a
        /// change are separated first, so one stroke's starting matrix cannot move the others.
        /// </summary>
        public void SetStartingTransformsInner(int startTime, Hashtable matrices)
        {
            if (matrices.Count <= 0)
            {
                return;
            }
            foreach (DictionaryEntry entry in matrices)
            {
                KStroke stroke = (KStroke)entry.Key;
                PMatrix mod = (PMatrix)entry.Value;
                // An entry with a null matrix is skipped; that stroke keeps its current starting
                // transform.
                if (mod == null)
                {
                    continue;
                }

                IList strokeSet = new KStroke[] { stroke };
                KSelection selection = new KSelection(appState.Model, KSelectionType.STROKES, strokeSet, null, 0);
                KOperation op = SeparateSubgraphs(selection);
                ApplyOperation(op);
                EnsureLevelsExist(selection, new KInsertChangeInfo(startTime));

                // The identity-matrix instant transform is inserted as a placeholder change at
                // startTime. Its starting matrix is then replaced with the requested one through
                // KOpModifyChange, which keeps the step undoable.
                KInstantTransform noop = new KInstantTransform(appState.Model.GenerateUniqueID(), startTime, startTime, strokeSet, new PMatrix());
                // record is false, so this placeholder change is not written into the fix model.
                Operations.KOperation nextOp = PlanChangeOperation(selection, noop, false, false);
                ApplyOperation(nextOp);


                Operations.KOpModifyChange modOp =new KOpModifyChange(noop, appState.Model, null, null, noop.Center, noop.InteractorData, mod);

                ApplyOperation(modOp);
            }
        }

        public KStroke AddTimedStroke(int startTime, int endTime, KStrokeData strokeData)
        {
            if (sessionPlaying)
            {
                return null;
            }
            // The centre comes from the raw stroke points and is used only by the reveal branch.
            PointF center = KGeometry.Centroid(KGeometry.KStrokeDataToPointFs(strokeData));
            KStroke stroke = new KStroke(appState.Model.GenerateUniqueID(), startTime, endTime, strokeData);
            Operations.KCompositeOp op = new Operations.KCompositeOp();
            appState.Log.Add(KLEntryType.OpTriggerDrawInk);
            // USE_KREVEAL is a static switch. When it is off, a timed stroke is added like an
            // ordinary stroke under a blank change, but the frame is still bracketed by startTime
            // and endTime.
            if (!USE_KREVEAL)
            {
                PlanAddStrokes(op, new KStroke[] { stroke });
            }
            else
            {
                KReveal reveal = new KReveal(appState.Model.GenerateUniqueID(), startTime, endTime, center, new KObject[] { stroke }, new KInteractorData(center, 0));
                op.Add(new KOpAddObject(stroke, appState.Model));
                op.Add(new KOpAddObject(reveal, appState.Model));
            }
            // IssueOpRecorded extends the model end time if endTime goes past it, then moves the
            // time index to endTime when the frame is applied.
            IssueOpRecorded(op, startTime, endTime);
            return stroke;
        }

        public KInstantTransform AddITranslate(KSelection selection, int startTime, PMatrix transform)
        {
            if (sessionPlaying)
            {
                return null;
            }
            IList strokeSet = selection.Graphics; ;
            appState.Log.Add(KLEntryType.OpTriggerTranslate, new object[] { "Recorded: false" });
            KInstantTransform change = new KInstantTransform(appState.Model.GenerateUniqueID(), startTime, startTime, strokeSet, transform);
            // recorded only controls whether the selection is restored on apply; it does not mark
            // the change as recorded in time.
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            // InstantSelectionEnd pushes the frame. Everything deferred since the last push,
            // including nextOp, becomes one undo step.
            InstantSelectionEnd(startTime, selection, recorded);

            return change;
        }

        public KInstantTransform AddIRotate(KSelection selection, int startTime, PMatrix transform)
        {
            if (sessionPlaying)
            {
                return null;
            }
            IList strokeSet = selection.Graphics;
            appState.Log.Add(KLEntryType.OpTriggerRotate, new object[] { "Recorded: false" });
            KInstantTransform change = new KInstantTransform(appState.Model.GenerateUniqueID(), startTime, startTime, strokeSet, transform);
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            InstantSelectionEnd(startTime, selection, recorded);

            return change;
        }

        public KInstantTransform AddIScale(KSelection selection, int startTime, PMatrix transform, float handleRotation)
        {
            if (sessionPlaying)
            {
                return null;
            }
            IList strokeSet = selection.Graphics;
            appState.Log.Add(KLEntryType.OpTriggerScale, new object[] { "Recorded: false" });

            KInstantTransform change = new KInstantTransform(appState.Model.GenerateUniqueID(), startTime, startTime, strokeSet, transform);
            // This console line is printed on every instant scale.
            Console.Out.WriteLine("move this into planChangeOperation");
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }

            InstantSelectionEnd(startTime, selection, recorded);

            return change;
        }

        public KInstantTransform AddITransRot(KSelection selection, int startTime, PMatrix transform)
        {
            if (sessionPlaying)
            {
                return null;
            }
            PreManipulation(selection);
            IList strokeSet = selection.Graphics;
            appState.Log.Add(KLEntryType.OpTriggerTranslateScale, new object[] { "Recorded: false" });
            KInstantTransform change = new KInstantTransform(appState.Model.GenerateUniqueID(), startTime, startTime, strokeSet, transform);
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            InstantSelectionEnd(startTime, selection, recorded);

            PostManipulation(selection);
            return change;
        }

        public KPathTranslate AddTTranslate(KSelection selection, int startTime, int endTime, KStrokeData strokeData)
        {
            if (sessionPlaying)
            {
                return null;
            }
            PreManipulation(selection);

            // A path translation needs no target list up front; PlanChangeOperation sets the
            // targets from the hookup sets.
            IList strokeSet = null; /* strokeSet is irrelevant for a translation operation */
            appState.Log.Add(KLEntryType.OpTriggerTranslate, new object[] { "Recorded: true" });
            KPathTranslate change = new KPathTranslate(appState.Model.GenerateUniqueID(), startTime, endTime, strokeSet, strokeData);
            bool recorded = true;
            Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }

            // RecordedSelectionEnd extends the model end time if endTime passes it, moves to
            // endTime, and pushes the frame.
            RecordedSelectionEnd(endTime, selection, recorded);

            PostManipulation(selection);
            return change;
        }

        public KPathRotate AddTRotate(KSelection selection, int startTime, int endTime, KStrokeData strokeData)
        {
            if (sessionPlaying)
            {
                return null;
            }
            PreManipulation(selection);
            IList strokeSet = selection.Graphics;
            appState.Log.Add(KLEntryType.OpTriggerRotate, new object[] { "Recorded: true" });
            KPathRotate change = new KPathRotate(appState.Model.GenerateUniqueID(), startTime, endTime, strokeSet, strokeData);
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            RecordedSelectionEnd(endTime, selection, recorded);


            PostManipulation(selection);
            return change;
        }

        public KPathScale AddTScale(KSelection selection, int startTime, int endTime, KStrokeData strokeData, PMatrix transformAtEnd, float handleRotation, KScaleType scaleType)
        {
            if (sessionPlaying)
            {
                return null;
            }
            PreManipulation(selection);
            IList strokeSet = selection.Graphics; ;
            appState.Log.Add(KLEntryType.OpTriggerScale, new object[] { "Recorded: true" });


            KPathScale change = new KPathScale(appState.Model.GenerateUniqueID(), startTime, endTime, strokeSet, handleRotation, strokeData, scaleType);
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, change);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            RecordedSelectionEnd(endTime, selection, recorded);


            PostManipulation(selection);
            return change;
        }

        
        public KPathTransRot AddTTransRot(KSelection selection, int startTime, int endTime, KStrokeData strokeData, PointF[] translations, double[] rotations)
        {
            if (sessionPlaying)
            {
                return null;
            }
            PreManipulation(selection);
            IList strokeSet = selection.Graphics;
            appState.Log.Add(KLEntryType.OpTriggerTranslateScale, new object[] { "Recorded: true" });

            KPathTransRot trans = new KPathTransRot(appState.Model.GenerateUniqueID(), startTime, endTime, strokeSet, strokeData, translations, rotations);
            bool recorded = true;
            ALDEREN.KSketch.Operations.KOperation nextOp = PlanChangeOperation(selection, trans);
            if (nextOp != null)
            {
                ApplyOperation(nextOp);
            }
            RecordedSelectionEnd(endTime, selection, recorded);


            PostManipulation(selection);
            return trans;
        }

       
        public KHide EraseStrokes(KSelection selection, int startTime)
        {
            if (sessionPlaying)
            {
                return null;
            }

            // Erasing only works on stroke selections; any other selection type returns null and
            // changes nothing.
            if (selection.Type != KSelectionType.STROKES)
            {
                return null;
            }

            PreManipulation(selection);
            IList strokeSet = selection.Graphics;

            this.appState.Log.Add(KLEntryType.OpTriggerErase, new object[] { "Recorded: false" });

            // This brackets the erase with select-on-undo and goto-on-undo, and separates the
            // selected strokes from unselected ones at the selection depth before anything is
            // removed.
            __InstantSelectionStart(startTime, selection, true);

            KObjectSet removeObjects = new KObjectSet();
            foreach (KObject kobj in strokeSet)
            {
                // A stroke that first appears exactly at the erase time has no earlier visible
                // life, so it is removed outright rather than hidden.
                if (startTime == kobj.StartTime)
                {
                    removeObjects.Add(kobj);
                }
            }

            Operations.KCompositeOp removeOp = PlanRemoval(removeObjects);
            ApplyOperation(removeOp);

            KObjectSet hideObjects = selection.GraphicsSet;
            // GraphicsSet is expected to return a set that can be modified here. The strokes that
            // remain were visible before startTime, so they get a hide change at startTime and
            // stay visible before it.
            hideObjects.Difference(removeObjects);

            KHide hideChange = null;
            // A KHide is returned only when at least one stroke had to be hidden. When every
            // stroke was removed, the method returns null even though the erase succeeded.
            if (hideObjects.Count != 0)
            {
                hideChange = new KHide(appState.Model.GenerateUniqueID(), startTime, startTime, null);
                ApplyOperation(PlanChangeOperation(
                    new KSelection(appState.Model, KSelectionType.STROKES,
                        (KObject[])hideObjects.ToArray(typeof(KObject))), hideChange));
            }

            // selOnApply is false, so after the erase the selection becomes empty rather than
            // pointing at hidden or removed strokes.
            InstantSelectionEnd(startTime, selection, false);

            PostManipulation(selection);

            return hideChange;
        }

        public void SetEndTime(int newEndTime, KLEntryType logEntryType)
        {
            if (sessionPlaying)
            {
                return;
            }

            this.appState.Log.Add(logEntryType, new object[] {newEndTime});
            Operations.KCompositeOp op = new Operations.KCompositeOp();
            // GotoOnUndo records the old end time before the end time is modified. Undo then lands
            // the time index on the old end rather than past it.
            op.Add(new Operations.KOpGotoOnUndo(appState.Model.EndTime));
            op.Add(new Operations.KOpModifyEndTime(newEndTime, appState.Model));
            op.Add(new Operations.KOpGotoOnApply(newEndTime));
            ApplyAndPushOperation(op);
        }

        private PointF ChangeIDataGetTransformedDelta(PointF delta, int time, KChange deepestMatch)
        {
            if (deepestMatch != null)
            {
                // GetMatrix is expected to return a copy, since Invert changes it in place.
                PMatrix pm = deepestMatch.GetMatrix(time);
                pm.Invert();
                PointF[] pts = new PointF[] { delta };
                // TransformVectors applies only the linear part of the inverse matrix. The
                // screen-space drag becomes a local-space offset without being shifted by the
                // change's translation. For a change scaled by 2, a drag of (10, 0) becomes (5,
                // 0).
                pm.MatrixReference.TransformVectors(pts);
                return pts[0];
            }
            return delta;
        }

        /**
         * Called for both types of iData changes.  Handle the logic
         * separately.
         */
        private void ChangeInteractorData(KSelection selection, int startTime, PointF center, float handleRotation, PointF delta, float theta)
        {
            KInsertChangeInfo insertChangeInfo = new KInsertChangeInfo(startTime);
            bool selOnUndo = true;
            bool selOnApply = true;

            KChange deepestMatch = selection.FindDeepestMatch(startTime);
            // A depth of -1 means no such change was found.
            KChange matchingChange = KChange.GetCommonChange(selection.Graphics, startTime);

            int depthDeepestMatch = deepestMatch == null ? -1 : selection.GetDepth(deepestMatch);
            int depthOfCommon = matchingChange == null ? -1 : selection.GetDepth(matchingChange);

            // The selection is copied so that the DepthIndex edits below do not change the
            // caller's selection.
            selection = new KSelection(selection);

            if (deepestMatch != null)
            {
                selection.DepthIndex = depthDeepestMatch;
                __InstantSelectionStart(startTime, selection, selOnUndo);
            }
            else if (matchingChange != null)
            {
                selection.DepthIndex = depthOfCommon;
                InstantSelectionStart(startTime, selection, selOnUndo);
                KOperation separate = SeparateSubgraphs(selection, selection.DepthIndex, false);
                ApplyOperation(separate);
                EnsureLevelsExist(selection, new KInsertChangeInfo(startTime));

                int l;
                // If every graphic is blank at the common level, or the level ends by startTime,
                // the new change can sit at that level. Otherwise blanks are inserted below it and
                // the new change goes one level deeper.
                if (selection.AllBlankAtLevel(depthOfCommon) || selection.AllAtLevelEndBy(depthOfCommon, startTime))
                {
                    l = depthOfCommon;
                }
                else
                {
                    l = depthOfCommon + 1;
                    InsertBlankChangesBelow(selection, new KInsertChangeInfo(startTime), true);
                }

                selection.DepthIndex = l;
                KChange common = KChange.GetCommonChange(selection.Graphics, startTime);
                KChange change = KChange.createBlank(
                    appState.Model.GenerateUniqueID(),
                    startTime,
                    center,
                    selection.Graphics,
                    new KInteractorData(center, handleRotation),
                    "ChangeInteractorDataCenter");
                Operations.KOperation moveOp = PlanChangeOperation(selection, change);
                ApplyOperation(moveOp);

                if (l == depthOfCommon)
                {
                    // When the new change sits at the common level, no separate match remains to
                    // adjust. The new change already carries the requested centre and rotation.
                    deepestMatch = null;
                }
                else
                {
                    deepestMatch = selection.FindDeepestMatch(startTime);
                }
            }
            else
            {
                selection.DepthIndex = 0;
                InstantSelectionStart(startTime, selection, selOnUndo);
                KOperation separate = SeparateSubgraphs(selection, selection.DepthIndex, true);
                ApplyOperation(separate);
                EnsureLevelsExist(selection, insertChangeInfo);

                if (selection.AllBlankAtLevel(0) || selection.AllAtLevelEndBy(0, startTime))
                {
                    KChange change = KChange.createBlank(
                        appState.Model.GenerateUniqueID(),
                        startTime,
                        center,
                        selection.Graphics,
                        new KInteractorData(center, handleRotation),
                        "ChangeInteractorDataCenter");
                    Operations.KOperation moveOp = PlanChangeOperation(selection, change);
                    ApplyOperation(moveOp);
                    // The change just planned is the only one that exists at this level, so it is
                    // used as the match directly instead of searching again.
                    deepestMatch = change; //must use this as our match since a new match exists
                }
                else
                {
                    InsertBlankChangesAbove(selection, insertChangeInfo);
                    deepestMatch = selection.FindDeepestMatch(startTime);
                }
            }

            if (deepestMatch != null)
            {
                // The delta must be in the match's local space before it is added to the
                // interactor centre, which is stored in that space.
                delta = ChangeIDataGetTransformedDelta(delta, startTime, deepestMatch);
                KInteractorData idata = deepestMatch.InteractorData;
                PointF newCenter = new PointF(idata.Center.X + delta.X, idata.Center.Y + delta.Y);
                float newRotation = idata.Rotation + theta;
                Operations.KOperation op = new Operations.KOpModifyInteractorData(idata, appState.Model, idata.Type, newCenter, newRotation);
                ApplyOperation(op);
            }

            InstantSelectionEnd(startTime, selection, selOnApply);
        }

        public void ChangeInteractorDataRotation(KSelection selection, int startTime, PointF center, float handleRotation, float theta)
        {
            if (sessionPlaying)
            {
                return;
            }
            this.appState.Log.Add(KLEntryType.OpTriggerHandleMove);
            // A rotation-only edit passes PointF.Empty, so the centre stays where it is.
            ChangeInteractorData(selection, startTime, center, handleRotation, PointF.Empty, theta);
        }

        public void ChangeInteractorDataCenter(KSelection selection, int startTime, PointF center, float handleRotation, PointF delta)
        {
            if (sessionPlaying)
            {
                return;
            }
            this.appState.Log.Add(KLEntryType.OpTriggerHandleMove);
            // A centre-only edit passes zero rotation.
            ChangeInteractorData(selection, startTime, center, handleRotation, delta, 0);
        }

        public void MoveChanges(KSelection selection, int startTime, PointF center, PMatrix transform)
        {
            this.appState.Log.Add(KLEntryType.OpTriggerMoveChanges);
            Operations.KCompositeOp op = new Operations.KCompositeOp();
            // The caller's composite is applied as one piece. Goto and select are then added, so a
            // single undo restores both the change matrices and the time index.
            this.MoveChanges(op, selection, startTime, center, transform);
            ApplyOperation(op);
            this.ApplyOperation(new Operations.KOpGotoOnApply(startTime));
            this.ApplyAndPushOperation(new Operations.KOpSelectOnApply(selection));
        }

        public void MoveChanges(Operations.KCompositeOp operations, KSelection selection,
            int startTime, PointF center, PMatrix transform)
        {
            // Empty change sets and session playback return without adding anything to the
            // composite.
            if (sessionPlaying || selection.ChangesSet.Count == 0)
            {
                return;
            }
            bool selOnUndo = true;
            InstantSelectionStart(startTime, selection, selOnUndo);

            /*Get The Modifications */
            KStartMatrixModInfo[] mods = selection.ComputeStartMatrixModInfo(
                startTime, center, transform);

            /*For each of those modification do a modifyChanges operation*/
            for (int i = 0; i < mods.Length; i++)
            {
                KChange theChange = mods[i].Change;
                Operations.KOpModifyChange changeOp = new Operations.KOpModifyChange(theChange,
                    selection.Model, null, null,
                    theChange.Center, theChange.InteractorData,
                    mods[i].StartMatrix);
                operations.Add(changeOp);
            }
        }

        #region MAOIT HELPER METHODS and CLASSES

        /// <summary>
        /// Changes that share a target object end up in one set. Each set can then be moved in time
        /// without considering the others. Non-change objects stay in singleton sets.
        /// </summary>
        private DisjointSets MAOITPartition(Hashtable modifications)
        {
            DisjointSets sets = new DisjointSets();
            /* The Disjoint Set will hold change operations and will become
             * intersecting when they operate on the same objects.
             * 
             * Representatives of intersecting sets will be merged, so that the first
             * change in time will be the delegate next operations.  The delegate will 
             * either muddy the waters by being instantaneous when moved, or cause the
             * subsequent change to shift and change that subsequent change's time accordingly.
             */
            //              Make a set for each change.
            IDictionaryEnumerator enumerator = modifications.GetEnumerator();
            KObject kobj;
            while (enumerator.MoveNext())
            {
                kobj = (ALDEREN.KSketch.Model.KObject)enumerator.Key;
                sets.MakeSet(kobj);
            }

            // IDictionaryEnumerator.Reset restarts the same enumerator. Every object therefore has
            // a set before any union is attempted.
            enumerator.Reset();
            while (enumerator.MoveNext())
            {
                kobj = (ALDEREN.KSketch.Model.KObject)enumerator.Key;
                if (!typeof(ALDEREN.KSketch.Model.KChange).IsInstanceOfType(kobj))
                {
                    continue;
                }
                KChange change = (ALDEREN.KSketch.Model.KChange)kobj;
                foreach (KObject target in change.Targets)
                {
                    foreach (KChange targetChange in target.Changes)
                    {
                        // Only changes that are themselves being moved are joined. Unmoved changes
                        // on the same target are dealt with later as victims.
                        if (modifications.ContainsKey(targetChange))
                        {
                            sets.Union(change, targetChange);
                        }
                    }
                }
            }
            return sets;
        }

        private void MAOITChooseWinner(Hashtable modifications, IList modList,
            out Hashtable convertInstant, out KObjectSet remove, out Hashtable changeTime)
        {
            convertInstant = new Hashtable();
            remove = new KObjectSet();
            changeTime = new Hashtable();
            //ObjectToIntervalMap the KObjects by interval start time.
            KMultiMap map = new KMultiMap();
            // Objects are grouped by their new start time. Each group competes for a single slot
            // at that time.
            foreach (object o in modList)
            {
                KObject kobj = (KObject)o;
                KInterval interval = (KInterval)modifications[kobj];
                map.Add(interval.Start, new ObjectInterval(kobj, interval));
            }

            //Find out who wins each list
            IDictionaryEnumerator enumerator = map.GetEnumerator();
            while (enumerator.MoveNext())
            {
                int time = (int)enumerator.Key;
                KObjectSet possessors = (KObjectSet)enumerator.Value;
                ObjectInterval winner = null;
                // Choose the one which loses the fewest change operations.
                // That is the one which has the greatest interval in this case.
                foreach (ObjectInterval oi in possessors)
                {
                    if (winner == null)
                    {
                        winner = oi;
                    }
                    else if (oi.Object.EndTime > winner.Object.EndTime)
                    {
                        remove.Add(winner.Object);
                        winner = oi;
                    }
                    else
                    {
                        // this is the loser
                        remove.Add(oi.Object);
                    }
                }

                // A timed change that is being squashed into a zero-length interval is converted
                // into an instant change rather than just retimed. For example, a path change over
                // [10, 40] dragged to [25, 25] becomes an instant at 25.
                if (winner != null && typeof(KChange).IsInstanceOfType(winner.Object)
                    && winner.Interval.Start == winner.Interval.End
                    && winner.Object.StartTime != winner.Object.EndTime)
                {
                    convertInstant[winner.Object] = winner.Interval;
                }
                else if (winner != null)
                {
                    changeTime[winner.Object] = winner.Interval;
                }
            }
        }

        private Hashtable MAOITSearchForVictims(
            Hashtable convertInstant, KObjectSet remove, Hashtable changeTime)
        {
            Hashtable shorten = new Hashtable();
            KObjectSet alsoAffected = new KObjectSet();
            // allReferences holds every object that keeps a new interval, whether retimed or
            // converted to an instant.
            Hashtable allReferences = new Hashtable(changeTime);
            IDictionaryEnumerator enumerator = convertInstant.GetEnumerator();
            while (enumerator.MoveNext())
            {
                allReferences[enumerator.Key] = enumerator.Value;
            }
            // Removed objects and moved objects are excluded from victim search; only other
            // changes on the same targets can collide.
            KObjectSet removeNow = new KObjectSet(allReferences.Keys);
            removeNow.AddRange(remove);
            foreach (KObject kobj in allReferences.Keys)
            {
                if (!typeof(KChange).IsInstanceOfType(kobj))
                {
                    continue;
                }
                KChange change = (KChange)kobj;
                foreach (KObject target in change.Targets)
                {
                    foreach (KChange targetChange in target.Changes)
                    {
                        if (!removeNow.Contains(targetChange))
                        {
                            alsoAffected.Add(targetChange);
                        }
                    }
                }
            }
            //We might be against our time limit somewhere.
            bool foundCollision;
            int collideTime;
            foreach (KChange change in alsoAffected)
            {
                foundCollision = false;
                collideTime = int.MaxValue;

                IDictionaryEnumerator enumerator2 = allReferences.GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    KInterval interval = (KInterval)enumerator2.Value;
                    if (change.GetInterval().Overlaps(interval))
                    {
                        // A moved interval that starts at or before the victim's start covers the
                        // victim's beginning, so the victim is removed.
                        if (interval.Start <= change.StartTime)
                        {
                            remove.Add(change);
                            foundCollision = true;
                            break;
                        }
                        else collideTime = Math.Min(collideTime, interval.Start);
                    }
                }
                // Otherwise the victim is cut off at the earliest colliding start. For example, a
                // victim over [10, 30] overlapped by a moved interval starting at 20 becomes [10,
                // 20]. A victim that does not collide, or is already shorter, is left alone.
                if (!foundCollision && collideTime < change.EndTime)
                {
                    shorten[change] = new KInterval(change.StartTime, collideTime);
                }
            }

            return shorten;
        }

        /// <summary>
        /// Prints out a map of the form {<body_id|(interval) -> (interval)>}.
        /// </summary>
        /// <param name="map"></param>
        public void MAOITDebugPrintObjIntervalMap(string header, string trailer, Hashtable map, StringBuilder sb)
        {
            if (header != null)
            {
                sb.Append(header);
            }
            ArrayList keys = new ArrayList(map.Keys);
            keys.Sort(KObject.ID_COMPARER);
            foreach (KObject kobj in keys)
            {
                KInterval interval = (KInterval)map[kobj];
                sb.AppendFormat("<{0}| ({1}-{2}) -> ({3}-{4})> ", kobj.ID, kobj.StartTime, kobj.EndTime, interval.Start, interval.End);
            }
            if (trailer != null)
            {
                sb.AppendFormat(trailer);
            }
        }

        private void MAOITDebugPrintObjects(string header, string trailer, ICollection objects, StringBuilder sb)
        {
            if (header != null)
            {
                sb.Append(header);
            }

            ArrayList list = new ArrayList(objects);
            list.Sort(KObject.ID_COMPARER);

            foreach (KObject body in list)
            {
                sb.AppendFormat("{0}, ", body.ID);
            }
            if (trailer != null)
            {
                sb.AppendFormat(trailer);
            }
        }

        private void MAOITDebugPrintChangeObjSetMap(string header, string trailer, Hashtable map, StringBuilder sb)
        {
            if (header != null)
            {
                sb.Append(header);
            }
            ArrayList keys = new ArrayList(map.Keys);
            keys.Sort(KObject.ID_COMPARER);
            foreach (KChange kchange in keys)
            {
                KObjectSet list = (KObjectSet)map[kchange];
                MAOITDebugPrintObjects(string.Format("<{0}| ", kchange.ID), ">  ", list, sb);
            }

            if (trailer != null)
            {
                sb.AppendFormat(trailer);
            }
        }

        private void MAOITDebugPrint(KObjectSet remove, Hashtable convertInstant,
            Hashtable changeTime, Hashtable shorten)
        {
            StringBuilder sb = new StringBuilder();
            MAOITDebugPrintObjects("Remove: ", "\r\n", remove, sb);
            MAOITDebugPrintObjIntervalMap("ConvertInstant: ", "\r\n", convertInstant, sb);
            MAOITDebugPrintObjIntervalMap("ChangeTime: ", "\r\n", changeTime, sb);
            MAOITDebugPrintObjIntervalMap("Shorten: ", "\r\n", shorten, sb);
            Console.WriteLine("{0}-----------------",sb);
        }

        private void MAOITAddConvertInstantOps(KCompositeOp op, Hashtable convertInstant)
        {
            IDictionaryEnumerator enumer;

            enumer = convertInstant.GetEnumerator();
            while (enumer.MoveNext())
            {
                KChange change = (KChange)enumer.Key;
                KInterval interval = (KInterval)enumer.Value;

                // Only path transforms and reveals have a timed body that must be replaced with a
                // new object. Other kinds are simply retimed in place.
                if (typeof(KPathTransform).IsInstanceOfType(change) || typeof(KReveal).IsInstanceOfType(change))
                {
                    KChange newInstant;
                    if (typeof(KPathTransform).IsInstanceOfType(change))
                    {
                        //path transform description
                        newInstant = new KInstantTransform(change.ID, interval.Start, interval.Start, change.Targets, change.GetModMatrix(change.EndTime));
                    }
                    else
                    {
                        // The replacement keeps the old ID, so IDs seen elsewhere stay valid
                        // across the swap.
                        newInstant = new KChange(change.ID, interval.Start, interval.Start, change.Targets);
                    }
                    //carry over the properties of the old.
                    newInstant.StartingMatrix = change.StartingMatrix; // ALTERED TO NOT CLONE IT. BE VERY CAREFUL!
                    newInstant.Center = change.Center;
                    newInstant.InteractorData = change.InteractorData;

                    // Unlink the old change from each of its parents.
                    foreach (KChange parent in change.Changes)
                    {
                        // Parents are unlinked from the old change before it is removed, then
                        // linked to the new instant after it is added. This keeps the links
                        // consistent throughout.
                        op.Add(new KOpModifyChange(parent, parent.Model, null, new KChange[] { change }, parent.Center, parent.InteractorData, parent.StartingMatrix));
                    }

                    //Remove the old instant and set in the new.
                    op.Add(new KOpRemoveObject(change, change.Model));
                    op.Add(new KOpAddObject(newInstant, change.Model));
                    // Set each parent to point to the new instant instead of the old.
                    foreach (KChange parent in change.Changes)
                    {
                        op.Add(new KOpModifyChange(parent, parent.Model, new KChange[] { newInstant }, null, parent.Center, parent.InteractorData, parent.StartingMatrix));
                    }
                }
                else
                {
                    op.Add(new KOpModifyObject(change, change.Model, interval.Start, interval.End));
                }
            }
        }

        private void MAOITAddChangeTimeOps(KCompositeOp op, Hashtable changeTime)
        {
            IDictionaryEnumerator enumer;

            enumer = changeTime.GetEnumerator();
            while (enumer.MoveNext())
            {
                KObject kobj = (KObject)enumer.Key;
                KInterval interval = (KInterval)enumer.Value;
                op.Add(new KOpModifyObject(kobj, kobj.Model, interval.Start, interval.End));
            }
        }

        private void MAOITAddShortenOps(KCompositeOp op, Hashtable shorten)
        {
            IDictionaryEnumerator enumer;

            enumer = shorten.GetEnumerator();
            while (enumer.MoveNext())
            {
                KObject kobj = (KObject)enumer.Key;
                KInterval interval = (KInterval)enumer.Value;
                // A shortened object must be a change that keeps its start time. Anything else is
                // a planning error and throws instead of producing a partial edit.
                if (typeof(KChange).IsInstanceOfType(kobj) && kobj.StartTime == interval.Start)
                    TruncateChange(op, (KChange)kobj, interval.End);
                else
                    throw new System.InvalidOperationException(
                        "KOpController.MAOITAddShortenOps expects to truncate change objects.");
            }
        }

        #endregion

        /// <summary>
        /// Moves the given objects to new intervals in time, resolving the conflicts
        /// between changes which end up at the same time.
        /// </summary>
        /// <param name="modifications"></param>
        /// <param name="newEndTime"></param>
        /// <param name="draggedTicOldTime"></param>
        /// <param name="draggedTicNewTime"></param>
        public void MoveAllObjectsInTime(Hashtable modifications, int newEndTime, int draggedTicOldTime, int draggedTicNewTime)
        {
            if (sessionPlaying)
            {
                return;
            }
            appState.Log.Add(KLEntryType.OpTriggerTimeBarDrag);

            /* Majick Algorithm to Modify All Objects In Time
             * ==============================================
             * 
             * Assumes: 1. (The properties mean that the algorithm is complete.)
             *              KObjects     which do not overlap in space are independent
             *              Changes      which are independent do not overlap the same KObject
             *              KObjects     are completely defined at a time t
             *              Changes      fall within the properties that KChange already defines.
             *              Composition  Order of Changes changing a KObject matter
             * 
             *         2. Since all radial shifts are instantaneous, there is a case where two 
             *            stroke operations can steal from each other.  This case happens when
             *            the interval of an operation is (t, t) for some time t, on the shift to
             *            t.  Since this moves instantaneously, such an interval would drop to
             *            any location.
             * 
             * Proof-sketch: To prove completion, the properties of a completely defined KObject,
             * and ordered changes fall into the paradigm that they cannot conflict. 
             * 
             * In fact, a set of changes are partitioned into independent sets, which can be
             * "recombined", meaning change propogation can happen in any order.
             * 
             * The second assumption means finding who wins only happens in the first 
             * operation which happens at a time t which can be represented by the closed
             * interval: [t,t]
             * 
             */

            //Break up the changes into groups which can operate independently.
            DisjointSets sets = MAOITPartition(modifications);

            /*
             * Work with each Change set in 4 stages.
             * 
             * 1) Figure out who wins with MAOITChooseWinner.  This yields instant operations
             * which will be converted.
             * 
             * 2) Find the victims of the replaceable stroke fight.  The victims are changes which
             * yield different results since some of their targets are removed because they
             * lost in step 1.
             * 
             * 3) Plan the removal of the losers.
             * 
             * 4) The victims are computed and put into the (Undo, Apply) pair.
             * 
             */

            //Build the op.
            KCompositeOp op = new KCompositeOp();

            // The current selection is captured before anything moves, so it can be restored on
            // both undo and apply.
            KSelection selection = appState.SelMgr.SelectionExists ? appState.SelMgr.SelectionObject : null;
            if (selection != null)
            {
                //For redo
                op.Add(new KOpSelectOnUndo(selection));
            }

            //Undo
            op.Add(new KOpGotoOnUndo(draggedTicOldTime));

            //Apply
            if (newEndTime != appState.Model.EndTime)
            {
                op.Add(new KOpModifyEndTime(newEndTime, appState.Model));
            }

            //Get the operation ready.
            ApplyOperation(op);

            // Each independent set is applied before the next is planned. Later planning then sees
            // the model state left by earlier sets.
            foreach (IList modList in sets.Sets())
            {
                Hashtable convertInstant;
                KObjectSet remove;
                Hashtable changeTime;
                Hashtable shorten;

                // Step 1.
                MAOITChooseWinner(modifications, modList, out convertInstant, out remove, out changeTime);

                // Step 2.
                shorten = MAOITSearchForVictims(convertInstant, remove, changeTime);

                // Step 3.
                op = PlanRemoval(remove);

                // Step 4.
                MAOITAddConvertInstantOps(op, convertInstant);
                MAOITAddChangeTimeOps(op, changeTime);
                MAOITAddShortenOps(op, shorten);
                //Incrementally apply
                ApplyOperation(op);
            }

            //Create the end of the op.
            op = new KCompositeOp();
            //Move the tics back to the right place
            op.Add(new KOpGotoOnApply(draggedTicNewTime));
            //A: Reselect the previous selection
            if (selection != null)
            {
                //For undo
                op.Add(new KOpSelectOnApply(selection));
            }

            //Finish off the op creation.
            ApplyAndPushOperation(op);

        } //END MoveAllObjectsInTime

        /// <summary>
        /// TruncateChange truncates a change c so that it ends at newEndTime.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="c"></param>
        /// <param name="newEndTime"></param>
        private void TruncateChange(KCompositeOp op, KChange c, int newEndTime)
        {
            // The interval is shortened first. For path transforms, the stroke data is also
            // trimmed so the path does not hold points past the new end.
            op.Add(new KOpModifyObject(c, c.Model, c.StartTime, newEndTime));
            if (typeof(KPathTransform).IsInstanceOfType(c))
            {
                KPathTransform pt = (KPathTransform)c;
                // GetIndex maps newEndTime onto an index into the path's points in proportion to
                // the interval, and PartialClone keeps points 0 to that index.
                int indexOfTranslation = pt.StrokeData.GetIndex(newEndTime, c.StartTime, c.EndTime);
                KStrokeData translation = pt.StrokeData.PartialClone(0, indexOfTranslation);
                KOpModifyPathTransform opMPTr = new KOpModifyPathTransform(pt, pt.Model, translation);
                op.Add(opMPTr);
            }
        }

        /// <summary>
        /// This method will probably go away after ChangeIData is fixed, so that there
        /// is no third Dobule tap opeation.  It will probabaly become ChangeIterData again.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="selection"></param>
        public void StartSelectionOperation(int startTime, KSelection selection)
        {
            bool selOnUndo = true;

            // An empty selection is stored instead when there are no graphics, so undo clears the
            // selection rather than toggling it.
            if (selOnUndo && selection.GraphicsCount != 0)
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(selection));
            }
            else
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(new KSelection()));//Use empty selection. No xor in undo.
            }
            ApplyOperation(new Operations.KOpGotoOnUndo(startTime));

            KOperation separate = SeparateSubgraphs(selection);
            ApplyOperation(separate);
            EnsureLevelsExist(selection, new KInsertChangeInfo(startTime));
        }

        /**
         * **************************************************************************
         * ***                        SELECTION OPERATIONS                         ***
         * **************************************************************************
         * 
         * These methods represent go to and select for undo and redo.
         * There is an asymmetry between the instant selection and both recorded
         * and direct manipulation versions of the selection.  Instant selection
         * must always modify the endtime to at least the start of the instant
         * operation.
         * 
         * The methods are named consistently from defining a section to undoing it,
         * then performing the operation in a closed interval, and ending selecting
         * the undo.  This strategy is used for all operations on the opcontroller.
         */
        private void __RecordedSelectionStart(int startTime, KSelection selection,
            bool selOnUndo)
        {
            // The recorded and instant start methods differ only in naming; both select on undo,
            // go to startTime on undo, and with the double-underscore prefix also separate
            // subgraphs and ensure levels.
            RecordedSelectionStart(startTime, selection, selOnUndo);

            KOperation separate = SeparateSubgraphs(selection);
            ApplyOperation(separate);
            EnsureLevelsExist(selection, new KInsertChangeInfo(startTime));
        }

        private void RecordedSelectionStart(int startTime, KSelection selection,
            bool selOnUndo)
        {
            if (selOnUndo && selection.GraphicsCount != 0)
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(selection));
            }
            else
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(new KSelection()));//Use empty selection. No xor in undo.
            }
            ApplyOperation(new Operations.KOpGotoOnUndo(startTime));
        }

        private void RecordedSelectionEnd(int endTime, KSelection selection, bool selOnApply)
        {
            // The model end time only ever grows here; a recorded edit that ends inside the
            // timeline leaves it unchanged.
            if (endTime > appState.Model.EndTime)
            {
                ApplyOperation(new Operations.KOpModifyEndTime(endTime, appState.Model));
            }
            ApplyOperation(new Operations.KOpGotoOnApply(endTime));
            // The closing select uses ApplyAndPushOperation, so this call ends the frame.
            // Everything applied since the last push becomes one undo step.
            if (selOnApply && selection.GraphicsCount != 0)
            {
                ApplyAndPushOperation(new Operations.KOpSelectOnApply(selection));
            }
            else
            {
                ApplyAndPushOperation(new Operations.KOpSelectOnApply(new KSelection()));
            }
        }


        private void __InstantSelectionStart(int startTime, KSelection selection,
            bool selOnUndo)
        {
            InstantSelectionStart(startTime, selection, selOnUndo);

            KOperation separate = SeparateSubgraphs(selection);
            ApplyOperation(separate);
            EnsureLevelsExist(selection, new KInsertChangeInfo(startTime));
        }

        private void InstantSelectionStart(int startTime, KSelection selection, bool selOnUndo)
        {
            if (selOnUndo && selection.GraphicsCount != 0)
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(selection));
            }
            else
            {
                ApplyOperation(new Operations.KOpSelectOnUndo(new KSelection()));//Use empty selection. No xor in undo.
            }
            ApplyOperation(new Operations.KOpGotoOnUndo(startTime));
        }

        private void InstantSelectionEnd(int startTime, KSelection selection, bool selOnApply)
        {
            // An instant edit past the current end extends the timeline to the edit time, so the
            // edit stays reachable.
            if (startTime > appState.Model.EndTime)
            {
                ApplyOperation(new Operations.KOpModifyEndTime(startTime, appState.Model));
            }
            ApplyOperation(new Operations.KOpGotoOnApply(startTime));
            if (selOnApply && selection.GraphicsCount != 0)
            {
                ApplyAndPushOperation(new Operations.KOpSelectOnApply(selection));
            }
            else
            {
                ApplyAndPushOperation(new Operations.KOpSelectOnApply(new KSelection()));
            }
        }

        private void IssueOpInstantSelection(ALDEREN.KSketch.Operations.KOperation coreOp, int startTime,
            KSelection selection, bool selOnUndo, bool selOnApply)
        {
            InstantSelectionStart(startTime, selection, selOnUndo);
            if (coreOp != null)
            {
                ApplyOperation(coreOp);
            }
            InstantSelectionEnd(startTime, selection, selOnApply);
        }

        /// <summary>
        /// The unselected variants only record where undo should return in time.
        /// </summary>
        private void RecordedStart(int startTime)
        {
            ApplyOperation(new Operations.KOpGotoOnUndo(startTime));
        }

        private void RecordedEnd(int endTime)
        {
            if (endTime > appState.Model.EndTime)
            {
                ApplyOperation(new Operations.KOpModifyEndTime(endTime, appState.Model));
            }
            // Pushing here closes the frame for timed edits that have no selection.
            ApplyAndPushOperation(new Operations.KOpGotoOnApply(endTime));
        }

        private void IssueOpRecorded(ALDEREN.KSketch.Operations.KOperation coreOp, int startTime,
            int endTime)
        {
            RecordedStart(startTime);
            if (coreOp != null)
            {
                ApplyOperation(coreOp);
            }
            RecordedEnd(endTime);
        }

        private void InstantStart(int startTime)
        {
            ApplyOperation(new Operations.KOpGotoOnUndo(startTime));
        }

        private void InstantEnd(int startTime)
        {
            if (startTime > appState.Model.EndTime)
            {
                ApplyOperation(new Operations.KOpModifyEndTime(startTime, appState.Model));
            }
            // Pushing here closes the frame for instant edits that have no selection.
            ApplyAndPushOperation(new Operations.KOpGotoOnApply(startTime));
        }

        public void IssueOpInstant(ALDEREN.KSketch.Operations.KOperation coreOp,
            int startTime)
        {
            InstantStart(startTime);
            if (coreOp != null)
            {
                ApplyOperation(coreOp);
            }
            InstantEnd(startTime);
        }

        /**
         * Forward version; defaults to NOT putting blanks above metas.
         */
        public void EnsureLevelsExist(KSelection selection, KInsertChangeInfo insertChangeInfo)
        {
            EnsureLevelsExist(selection, insertChangeInfo, DEFAULT_INSERT_ABOVE_METAS);
        }

        /// <summary>
        /// This method takes a selection and ensures that for all selected graphics there
        /// is a matching change at each depth.  This method works for strokes at 
        /// this point in design.
        /// </summary>
        /// <param name="selection">A selection of graphics.</param>
        public void EnsureLevelsExist(KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertAboveMetas)
        {
            KCompositeOp operations = new KCompositeOp();
            EnsureLevelsExist(operations, selection, insertChangeInfo, insertAboveMetas);
            ApplyOperation(operations);
        }

        public void EnsureLevelsExist(KCompositeOp operations, KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertAboveMetas)
        {
            // Sometimes doing this can affect more than the current time.  Consider the case that O1 on T1
            // matches O3 on T2, but O4 on T2, which has the same parents as O1, has a shorter level.  Then
            // the lower level of O3 does not match O4.
            if (INSERT_LEVELS_AFFECTS_ALL_GRAPHICS)
            {
                KSelection wide = new KSelection(selection.Model, KSelectionType.STROKES,
                    selection.Model.GraphicalObjects,
                    null, selection.DepthIndex);
                selection = wide;
            }

            KModel model = selection.Model;
            int firstLevel = selection.DepthIndex;

            /* Create a list of Stripe objects whose interactor data together can
             * uniquely identiy a given stripe.*/
            IList selectedStruts = new ArrayList(selection.GraphicsCount);
            foreach (KGraphic struts in selection.Graphics)
            {
                // Only graphics at or above the target depth need new levels. Deeper ones already
                // have enough.
                if (selection.GetDepth(struts) <= firstLevel)
                {
                    selectedStruts.Add(struts);
                }
            }

            //Which levels are they at?
            Hashtable levelOf = new Hashtable();
            foreach (KGraphic kobj in selectedStruts)
            {
                // This is the number of blank levels to add above a graphic. With firstLevel 2 and
                // a graphic at depth 1, it is 2; a graphic already deeper than firstLevel gets 0.
                int levelsToAdd = Math.Max(0, firstLevel - selection.GetDepth(kobj) + 1);
                levelOf[kobj] = levelsToAdd;
            }

            //Which is the deepest selected stripe?
            int deepestLevelsToAdd = 0;
            foreach (int depth in levelOf.Values)
            {
                if (deepestLevelsToAdd < depth)
                {
                    deepestLevelsToAdd = depth;
                }
            }

            // Set the intra-level pointers to match up.
            KObjectSet parents = new KObjectSet();
            KObjectSet children = new KObjectSet();

            foreach (KGraphic kobj in selectedStruts)
                foreach (KChange kchg in kobj.Changes)
                {
                    // With insertAboveMetas, blanks go above the meta-change roots. Otherwise they
                    // go directly between each graphic and its changes.
                    if (insertAboveMetas)
                    {
                        parents.AddRange(kchg.MetaChangeRoots);
                        if (typeof(KMetaChange).IsInstanceOfType(kchg))
                        {
                            children.AddRange(kchg.PreMetaChangeRoots);
                        }
                        else
                        {
                            children.Add(kobj);
                        }
                    }
                    else
                    {
                        parents.Add(kchg);
                        children.Add(kobj);
                    }
                }

            //GROUP THE STRIPES
            IList HookupSets = new ArrayList();

            KObjectSet copiedChildren = new KObjectSet();
            foreach (KObject kobj in children)
            {
                // Children are reduced to keys, so graphics that share a key are grouped and each
                // group gets one blank, not one per graphic.
                copiedChildren.Add(KUtilities.Key(kobj));
            }
            foreach (object obj in copiedChildren)
            {
                KObjectSet genuineChildren, genuineParents;
                genuineChildren = new KObjectSet();
                genuineParents = new KObjectSet();
                KUtilities.KeyToObjects(obj, model, genuineChildren);

                foreach (KObject kObj in genuineChildren)
                {
                    genuineParents.AddRange(kObj.Changes);
                }
                HookupSets.Add(new ParentsAndChildren(genuineChildren, genuineParents));
            }

            /* Tier collections per level that we care to care about. */
            ArrayList tierCollection = new ArrayList(levelOf.Count);

            // Levels are filled from the deepest count down to 1. After each insert the group's
            // children become the new blank, so the next pass inserts above it.
            for (int level = deepestLevelsToAdd; 0 < level; level--)
            {
                // Store the stripes manipulated at this level.
                tierCollection.Clear();
                IDictionaryEnumerator enumer = levelOf.GetEnumerator();
                while (enumer.MoveNext())
                {
                    KGraphic graphic = (KGraphic)enumer.Key;
                    int value = (int)enumer.Value;
                    if (level <= value)
                    {
                        tierCollection.Add(graphic);
                    }
                }

                foreach (ParentsAndChildren t in HookupSets)
                {
                    parents = t.Parents;
                    children = t.Children;

                    // A group gets a blank at this level only if one of its selected graphics
                    // still needs at least this many levels.
                    if (selection.GetSelectedGraphics(parents).Overlaps(tierCollection))
                    {
                        KChange blank = InsertBlankChange(operations, parents, children, selection, insertChangeInfo);
                        // The group's child set is replaced in place. The next level then links
                        // its blank above this one rather than above the graphics.
                        children.Clear();
                        children.Add(blank);
                    }
                }
            }
        } //END EnsureLevelsExist(selection)


        private ALDEREN.KSketch.Model.KChange InsertBlankChange(ALDEREN.KSketch.Operations.KCompositeOp operations,
            ICollection parentStripes, ICollection childStripes, KSelection selection, KInsertChangeInfo insertChangeInfo)
        {
            // A blank with no children would be linked to nothing, so an empty child set throws.
            if (childStripes.Count <= 0)
            {
                throw new ArgumentException();
            }

            KModel model = selection.Model;
            int blankTime = insertChangeInfo.ComputeTime;

            bool matchChildren = true;
            KChange matchChange = null;
            {
                bool pickMatch = true;
                foreach (KObject kobj in childStripes)
                {
                    KChange childChange = kobj as KChange;
                    if (childChange == null)
                    {
                        matchChildren = false;
                        break;
                    }
                    if (pickMatch)
                    {
                        matchChange = childChange;
                        pickMatch = false;
                    }
                    else
                    {
                        // The children's interactor data is reused only when every child is a
                        // change with the same centre, rotation and type. A mix falls back to the
                        // parents' data or to a centroid.
                        if (childChange.InteractorData.Center != matchChange.InteractorData.Center
                            || childChange.InteractorData.Rotation != matchChange.InteractorData.Rotation
                            || childChange.InteractorData.Type != matchChange.InteractorData.Type)
                        {
                            matchChildren = false;
                            break;
                        }
                    }
                }
            }

            KInteractorData idata;

            if (matchChildren)
            {
                idata = (KInteractorData)matchChange.InteractorData.Clone();
            }
            else if (0 < parentStripes.Count)
            {
                KChangeList chgs = new KChangeList(parentStripes);
                KChange atTime = chgs.GetByTime(blankTime);
                // If no parent is active at blankTime, the first parent's meta root supplies the
                // interactor data instead.
                KInteractorData stdIdata = (atTime == null ? chgs[0].GetMetaChangeRoot(blankTime).InteractorData : atTime.GetMetaChangeRoot(blankTime).InteractorData);
                idata = new KInteractorData(stdIdata.Center, stdIdata.Rotation);
            }
            else
            {
                ICollection selectedGraphics = selection.GetSelectedGraphics(childStripes);
                IList generallySelectedGraphics = (selectedGraphics is IList) ? (IList)selectedGraphics : new ArrayList(selectedGraphics);
                // With no parents and mixed children, the blank is centred on the selected
                // graphics' positions at blankTime, with zero rotation.
                PointF selectedCenter = KGeometry.Centroid(KGeometry.KObjectsToPointFs(generallySelectedGraphics, blankTime));
                idata = new KInteractorData(new PointF(selectedCenter.X, selectedCenter.Y), 0);
            }

            //Select the minimum time if we have some parents.  If the blank is being
            //inserted below the deepest level, then select the earliest child of the blank.
            int blockTime = (0 < parentStripes.Count) ? KUtilities.MinStartTime(parentStripes)
                : ((childStripes.Count <= 0)? 0 : KUtilities.MinStartTime(childStripes));
            IList strokes = (childStripes is IList) ? (IList)childStripes : new ArrayList(childStripes);

            KChange change = KChange.createBlank(
                model.GenerateUniqueID(),
                blockTime,
                idata.Center,
                strokes,
                idata,
                "InsertBlankChange");

            IList changes = new KChange[] { change };
            foreach (KChange parent in parentStripes)
            {
                // Each parent is first unlinked from the children, then relinked to the blank
                // after it is added. The blank then sits between them.
                KOpModifyChange relinkToBlank = new KOpModifyChange(parent, model,
                    null, strokes, parent.Center, parent.InteractorData, parent.StartingMatrix);
                operations.Add(relinkToBlank);
            }
            KOpAddObject addBlank = new KOpAddObject(change, model);
            operations.Add(addBlank);

            if (KLogger.PRINT_DEBUGGING_INFO)
            {
                foreach (KObject child in childStripes)
                {
                    Console.Out.WriteLine(string.Format("Linking BLANK {0} to CHILD {1}", change.ID, child.ID));
                }
            }
            foreach (KChange parent in parentStripes)
            {
                if (KLogger.PRINT_DEBUGGING_INFO)
                {
                    Console.Out.WriteLine(
                        string.Format("Linking PARENT {0} to BLANK {1}", parent.ID, change.ID));
                }
                KOpModifyChange relinkToParentOp = new KOpModifyChange(parent, model, changes, null, parent.Center, parent.InteractorData, parent.StartingMatrix);
                operations.Add(relinkToParentOp);
            }

            return change;
        }

        /**
         * Given a selection, inserts blank changes above the selected things.
         */
        public void InsertBlankChangesAbove(KSelection selection, KInsertChangeInfo insertChangeInfo)
        {
            InsertBlankChangesAbove(selection, insertChangeInfo, DEFAULT_INSERT_ABOVE_METAS);
        }

        public void InsertBlankChangesAbove(KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertAboveMetas)
        {
            KCompositeOp operations = new KCompositeOp();
            InsertBlankChangesAbove(operations, selection, insertChangeInfo, insertAboveMetas);
            ApplyOperation(operations);
        }

        public void InsertBlankChangesAbove(KCompositeOp operations, KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertMetasAbove)
        {
            int level = selection.DepthIndex;
            // A negative depth has no level above it to insert into.
            if (level < 0)
            {
                throw new ArgumentException("Cannot handle a negative depth index. Check yourself and rework your move.");
            }
            if (level == 0)
            {
                // At depth 0 there are no parents, so one blank is placed over all changes at that
                // depth.
                InsertBlankChange(operations,
                    new KChange[] { },
                    selection.GetChangesAtDepth(level, false),
                    selection, insertChangeInfo);
            }
            else
            {
                //INSERT COMMON PARENTS
                int originalIndex = selection.DepthIndex;
                // Inserting above level n is the same as inserting below level n - 1. The depth is
                // restored in finally, so the caller's selection is unchanged even if the insert
                // throws.
                selection.DepthIndex = level - 1;
                try
                {
                    InsertBlankChangesBelow(operations, selection, insertChangeInfo, insertMetasAbove);
                }
                finally
                {
                    selection.DepthIndex = originalIndex;
                }
            }
        }

        /**
         * Forward version.
         */
        public void InsertBlankChangesBelow(KSelection selection, KInsertChangeInfo insertChangeInfo)
        {
            InsertBlankChangesBelow(selection, insertChangeInfo, DEFAULT_INSERT_ABOVE_METAS);
        }

        public void InsertBlankChangesBelow(KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertMetasAbove)
        {
            KCompositeOp operations = new KCompositeOp();
            InsertBlankChangesBelow(operations, selection, insertChangeInfo, insertMetasAbove);
            ApplyOperation(operations);
        }

        /**
         * Given a selection, inserts blank changes below the selected things.
         * 
         */
        public void InsertBlankChangesBelow(KCompositeOp operations, KSelection selection, KInsertChangeInfo insertChangeInfo, bool insertAboveMetas)
        {
            int level = selection.DepthIndex;
            if (level < 0)
            {
                throw new ArgumentException("Cannot handle a negative depth index. Check yourself and rework your move.");
            }
            // Below the deepest level are only the graphics themselves, so inserting there is
            // refused.
            if (selection.MaxDepth <= level)
            {
                throw new ArgumentException("Cannot insert below the deepest level (the selected objects).");
            }

            /* Insert blank changes ABOVE metas.*/
            if (insertAboveMetas)
            {
                //INSERT COMMON PARENTS
                KObjectSet originalParents = selection.GetChangesAtDepth(level, false);
                foreach (ICollection parentSet in KUtilities.ComputeStripes(originalParents))
                {
                    KObjectSet parents = new KObjectSet();
                    KObjectSet kids = new KObjectSet();
                    foreach (KObject o in parentSet)
                    {
                        KChange orginal = (KChange)o;
                        foreach (KObject q in orginal.Targets)
                        {
                            // Only targets cataloged in the selection are re-parented. Unselected
                            // targets stay linked to the original parents.
                            if (selection.IsCataloged(q))
                            {
                                kids.Add(q);
                                parents.Add(orginal);
                            }
                        }
                    }
                    InsertBlankChange(operations, parents, kids, selection, insertChangeInfo);
                }

            }
            /* Insert blank changes BELOW metas.*/
            else
            {
                Console.Out.WriteLine("this branch is buggy??? what happens when meta changes overlap!");
                //INSERT COMMON PARENTS
                KObjectSet parentCandidates = selection.GetChangesAtDepth(level + 1, false);
                foreach (KObject graphic in selection.GraphicsSet)
                {
                    if (level + 1 == selection.GetDepth(graphic))
                    {
                        // Graphics exactly one level below are also candidates, because they can
                        // be direct children of the new blank.
                        parentCandidates.Add(graphic);
                    }

                }
                foreach (ICollection parentSet in KUtilities.ComputeStripes(parentCandidates))
                {
                    KObjectSet parents = new KObjectSet();
                    KObjectSet kids = new KObjectSet();
                    foreach (KObject o in parentSet)
                    {
                        foreach (KChange change in o.Changes)
                        {
                            kids.Add(o);
                            parents.Add(change);
                        }
                    }
                    InsertBlankChange(operations, parents, kids, selection, insertChangeInfo);
                }
            }
        }

        private KOpModifyInteractorData FixHandleRotationAfterScale(KSelection selection,
            KInteractorData idata, int startTime, PMatrix transform, float handleRotation)
        {
            KOpModifyInteractorData op = null;

            //Get the nearest object
            PMatrix at = (PMatrix)transform.Clone();
            KChange deepestMatch = selection.FindDeepestMatch(startTime);
            if (deepestMatch != null)
            {
                at.Multiply(deepestMatch.GetMatrix(startTime));
            }

            //Set the rotation of the ClickHandle if its off
            float rotationAtStart = (at.Rotation + idata.Rotation) % 360;
            float deltaRotation = rotationAtStart - handleRotation;
            if (deltaRotation != 0 && deltaRotation != 360)
            {
                op = new KOpModifyInteractorData(idata, appState.Model,
                    idata.Type, idata.Center,
                    (handleRotation - at.Rotation) % 360);
            }

            return op;
        }

        public void PreOpInsertLevelAbove(KSelection selection, KInsertChangeInfo insertChangeInfo)
        {
            KCompositeOp operations = new KCompositeOp();
            EnsureLevelsExist(operations, selection, insertChangeInfo, DEFAULT_INSERT_ABOVE_METAS);
            ApplyOperation(operations);
            // The starting select and goto are applied after the level insert. They become part of
            // the same frame as the insert when it is pushed.
            InstantSelectionStart(appState.TimeCtrlr.TimeIndex, selection, true);
        }

        public void InsertLevelAboveAndPush(KSelection selection)
        {
            appState.Log.Add(KLEntryType.OpTriggerInsertLevelAbove);
            bool selOnUndo = true;
            bool selOnApply = true;
            int time = appState.TimeCtrlr.TimeIndex;

            InstantSelectionStart(time, selection, selOnUndo);
            KCompositeOp operations = new KCompositeOp();
            EnsureLevelsExist(operations, selection, new KInsertChangeInfo(time), DEFAULT_INSERT_ABOVE_METAS);
            ApplyOperation(operations);

            // InstantSelectionEnd pushes, so the level insert is a single undo step.
            InstantSelectionEnd(time, selection, selOnApply);
        }

 
        private class ParentsAndChildren
        {
            public KObjectSet Parents, Children;

            public ParentsAndChildren(ICollection _children, ICollection _parents)
            {
                Children = (_children is KObjectSet) ? (KObjectSet)_children : new KObjectSet(_children);
                Parents = (_parents is KObjectSet) ? (KObjectSet)_parents : new KObjectSet(_parents);
            }
        }

        private ALDEREN.KSketch.Operations.KOperation HookUpChange(
            ALDEREN.KSketch.Model.KChange change,
            Hashtable activeAtStart, ALDEREN.KSketch.Model.KChange matchingChange,
            KObjectSet hookupChildren, KObjectSet hookupParents,
            int hookupAddLevels)
        {
            // The change must not have parents yet, because HookUpChange is the one that links it
            // in.
            if (0 < change.Changes.Count)
            {
                throw new ArgumentException("Cannot add a change with parents.");
            }

            KModel model = appState.Model;
            KCompositeOp operations = new KCompositeOp();

            // The change's own targets are discarded and replaced by the hookup children. A
            // caller's target list is not kept.
            change.Targets.Clear();
            change.Targets.AddRange(hookupChildren);

            // With no matching change, children that were active at the start under the same
            // matrix get a meta change carrying that matrix. The new change targets the meta
            // instead of the children directly, which preserves their state.
            if (matchingChange == null)
            {
                Hashtable activeAtStartIntervalTable = KUtilities.ActiveAtStartToTargetToMatrixMap(activeAtStart);
                if (KLogger.PRINT_DEBUGGING_INFO)
                {
                    Console.Out.WriteLine("clean up map conversions");
                }
                //activeAtStartIntervalTable should be a PMatrix\Tag
                KMultiMap metaMap = new KMultiMap();
                KMultiMap.Reverse(activeAtStartIntervalTable, metaMap);

                IDictionaryEnumerator iter = metaMap.GetEnumerator();
                while (iter.MoveNext())
                {
                    PMatrix matrix = (PMatrix)iter.Key;
                    KObjectSet children = (KObjectSet)iter.Value;

                    KObject[] childrenArray = (KObject[])children.ToArray(typeof(KObject));

                    KInteractorData idata = (KInteractorData)change.InteractorData.Clone();
                    KMetaChange meta = new KMetaChange(model.GenerateUniqueID(),
                        change.StartTime, change.StartTime,
                        childrenArray, idata, matrix);
                    meta.Tag = "HookUpChange_activeAtStart";

                    operations.Add(new KOpAddObject(meta, model));

                    foreach (KObject childInChange in children)
                    {
                        // Children covered by a meta are removed from the change's direct targets,
                        // so each child is reached only once.
                        change.Targets.Remove(childInChange);
                    }
                    if (KLogger.PRINT_DEBUGGING_INFO)
                    {
                        Console.Out.WriteLine("Added meta {0} to change {1}",
                            meta.ID, change.ID);
                    }
                    change.Targets.Add(meta);
                }
            }
            // The change is added after its metas, so they exist when it links to them, and before
            // its parents link to it.
            operations.Add(new KOpAddObject(change, model));
            if (hookupParents != null)
            {
                foreach (KChange parent in hookupParents)
                {
                    KOpModifyChange op = new KOpModifyChange(
                        parent, model, new KObject[] { change }, null, parent.Center, parent.InteractorData, parent.StartingMatrix);
                    operations.Add(op);
                }
            }
            return operations;
        }

        private void DEBUG_PlanChangeOperation(KSelection selection, KChange change)
        {
            appState.Log.Add(KLEntryType.OpTriggerInsertChanges);
            PreManipulation(selection);

            // This runs on a derived copy of the app state. Its operations and push affect only
            // the copy's history.
            KOperation separate = SeparateSubgraphs(selection);
            ApplyOperation(separate);

            EnsureLevelsExist(selection, new KInsertChangeInfo(change.StartTime));
            KOperation op =
                 PlanChangeOperation(selection, change, true, false);
            ApplyOperation(op);
            PostManipulation(selection);
            PushOperations();
        }

        public void DEBUG_SetFailedState(KChange _DEBUG_failedChange, KSelection _DEBUG_failedSelection)
        {
            DEBUG_failedChange = _DEBUG_failedChange;
            DEBUG_failedSelection = _DEBUG_failedSelection;

            string prefix = "[DEBUG]  ";
            if (DEBUG_failedChange == null || DEBUG_failedSelection == null)
            {
                Console.Out.WriteLine(prefix + "No Failed state.");
                return;
            }
            Console.Out.WriteLine(prefix + string.Format("Failed to plan change {0} on interval {1}, level {2}.", DEBUG_failedChange.ID, DEBUG_failedChange.GetInterval(), DEBUG_failedSelection.DepthIndex));

            Console.Out.WriteLine(prefix + "    Graphics:");
            foreach (KObject graphic in DEBUG_failedSelection.GraphicsSet)
            {
                Console.Out.WriteLine(prefix + string.Format("        {0}", graphic.ID));
            }

            Console.Out.WriteLine(prefix + "    Targets:");
            foreach (KObject target in DEBUG_failedChange.Targets)
            {
                Console.Out.WriteLine(prefix + string.Format("        {0}", target.ID));
            }
        }

        public bool DEBUG_ApplyFailedState()
        {
            if (DEBUG_failedChange == null || DEBUG_failedSelection == null)
            {
                return false;
            }
            // With DEBUG_testBeforeApply set, the plan runs on a copy first. The planned operation
            // is not applied here.
            KOperation op = PlanChangeOperation(DEBUG_failedSelection, DEBUG_failedChange, true, true);

            return true;
        }

        /**
         * This sub operation will take the given changes and the given selection and
         * make it so that the given change object has the exact same parents and children
         * as the selected objects.  This method does not trim any matching changes that
         * it has to remove, even thought it could.
         * 
         * In this method, we assume that the targtes of the change are NO LONGER USED. So if you really
         * want to arbtirarily stick some objects deep in the middle of nowhere with some weird targets
         * and a weird interactor data, you can, since this operation just sticks your new stuff in the middle
         * and hooks up lots of stuff to you.
         * 
         * Hookup alters its arguments to set the relationships amongst the changes to those defined in
         * the stripe (the map to active at start thing).
         */
        public KOperation PlanChangeOperation(KSelection selection, KChange change)
        {
            bool DEBUG_testBeforeApply;
            // Both branches set false, so the pre-test never runs from this overload whatever the
            // flag says.
            if (PLAN_CHANGE_TEST_BEFORE_APPLY == true)
            {
                DEBUG_testBeforeApply = false;
            }
            else
            {
                DEBUG_testBeforeApply = false;
            }
            return PlanChangeOperation(selection, change, RECORD, DEBUG_testBeforeApply);
        }

        public KOperation PlanChangeOperation(KSelection selection, KChange change, bool record, bool DEBUG_testBeforeApply)
        {
            return PlanChangeOperation(selection, change, record, DEBUG_testBeforeApply, false);
        }


        public KOperation PlanChangeOperation(KSelection selection, KChange change, bool record, bool DEBUG_testBeforeApply, bool transformStrokeData)
        {
            /////Debugging///////
             if (DEBUG_testBeforeApply)
             {
                 /* Duplicate the system state and operate on the copy in order to check that it doesn't
                  * fail before issuing the operation.  This was added because of an analometer bug that
                  * deleted an object that was current with time and hung around at a time past the ending
                  * time of a move, and broke the system and deleted everything related to it. */
                 KAppState DEBUG_duplicateAppState;
                 KChange DEBUG_duplicateChange;
                 KSelection DEBUG_duplicateSelection;
                 try
                 {
                     DEBUG_duplicateAppState = appState.Derive();
                     DEBUG_duplicateChange = (KChange)change.Clone(DEBUG_duplicateAppState.Model);
                     DEBUG_duplicateSelection = selection.Derive(DEBUG_duplicateAppState.Model);
                     DEBUG_duplicateAppState.OpCtrlr.DEBUG_PlanChangeOperation(DEBUG_duplicateSelection, DEBUG_duplicateChange);
                 }
                 catch (Exception)
                 {
                     DEBUG_SetFailedState(change, selection);
                     return null;
                 }
                 DEBUG_SetFailedState(null, null);
             }
            /////Debugging///////


            bool print = false;
            if (record)
            {
                // The record is tagged with CurrentOperationId(), the Id the next pushed frame
                // will get.
                ModifiableFixModel.OpenRecord(appState.OpCtrlr.CurrentOperationId(), FixMode.PlanChange);
            }

            KInterval interval = change.GetInterval();
            KCompositeOp op = new KCompositeOp();
            /*
             * Find out if the target matches an existing stripe,
             * and determine the stripe depth based on step:
             * 
             * If there is no such change, then...
             * 
             * create a matching change with the desired order:
             *      persist active stripes, stripes of same depth, parents & children
             *      
             * else set the matching change to have the same order as the desired change.
             */
            Hashtable activeAtStart;
            KMultiMap levelParentsToLevelChildrenMap;
            int levelsToAdd;
            // Changes inside the interval are cleared first. activeAtStart keeps the matrices of
            // changes still running at the start, so HookUpChange can preserve them.
            KOperation clear = ClearInterval(
                selection, interval, true, out activeAtStart, out levelParentsToLevelChildrenMap, out levelsToAdd);
            op.Add(clear);

            /* i.e.   S --> S  S  S  S  S then S, P       ---- saved it to modify
             *         \           /        ---- remove the diagonals that are going to be overridden
             *           x          |                   ---- save that constraint as constant while hooking up
             *         /     \      |                   ---- restore S and points of S, add E, relink P                             
             *      P  P  P  P  P  then E, P
             *      
             */

            KObjectSet targets = new KObjectSet();

            //GROUP THE STRIPES
            ICollection hookupSets = selection.GetNewHookupSets(interval.Start);
            int hookupSetIndex = 0;
            KObjectSet nonpushedTargets = new KObjectSet();

            foreach (KHookupSet hookupSet in hookupSets)
            {
                KChange nextChange;
                // The last hookup set uses the caller's change object; earlier sets use clones.
                // The returned instance from the public Add methods is therefore the one linked to
                // the last set.
                if (++hookupSetIndex == hookupSets.Count)
                {
                    nextChange = change;
                }
                else
                {
                    nextChange = (KChange)change.Clone(selection.Model);
                }

                if (transformStrokeData && nextChange is KPathTransform)
                {
                    // For path changes being moved between parents, the path is re-expressed in
                    // the hookup's local frame. It is shifted to the hookup centre, then the
                    // starting matrix is undone and the ancestor correction applied.
                    PMatrix toLocal = new PMatrix(1, 0, 0, 1, -hookupSet.Center.X, -hookupSet.Center.Y);
                    PMatrix replacementInverse = (PMatrix)hookupSet.StartingMatrix.Clone();
                    replacementInverse.Invert();
                    toLocal.Multiply(replacementInverse);
                    toLocal.Multiply(hookupSet.AncestorCorrectionMatrix);

                    ((KPathTransform)nextChange).StrokeData = ((KPathTransform)nextChange).StrokeData.DeriveFromSource(toLocal);
                }

                nextChange.Center = hookupSet.Center;
                // The starting matrix is shared with the hookup set, not copied.
                nextChange.StartingMatrix = hookupSet.StartingMatrix; // NOT CLONED!
                nextChange.InteractorData = hookupSet.InteractorData;

                KChange matchingChange = hookupSet.Match;
                if (matchingChange != null &&
                    hookupSet.ChildrenObject.SameAs(matchingChange.Targets))
                {
                    /* This is a same hookup, so copy the interactor data to the new change. */
                    KInteractorData matchingIdata = matchingChange.InteractorData;
                    // A matching change's interactor data is reused by reference only once. A
                    // second hookup matching the same data gets a copy, so two stripes do not
                    // share one handle.
                    if (nonpushedTargets.Contains(matchingIdata))
                    {
                        matchingIdata = (KInteractorData)matchingIdata.Clone();
                    }
                    nextChange.InteractorData = matchingIdata;
                    nonpushedTargets.Add(matchingIdata);
                }
                else
                {
                    /* This is a unique hookup with the default interactor data. */
                    nextChange.InteractorData = (KInteractorData)nextChange.InteractorData.Clone();
                }
                // If not every child already uses this interactor data, it is cloned. Editing the
                // new change's handle then cannot move handles of siblings that do not share it.
                if (!__DoesStripeCoverAllChildren(hookupSet.ChildrenObject, nextChange.InteractorData))
                {
                    if (KLogger.PRINT_DEBUGGING_INFO)
                    {
                        Console.Out.WriteLine("document this case");
                    }
                    nextChange.InteractorData = (KInteractorData)nextChange.InteractorData.Clone();
                }

                nextChange.Targets.Clear();
                // Links from a cloned source are cleared here. HookUpChange requires a change with
                // no parents.
                nextChange.Changes.Clear();//in case they were passed in

                targets.Add(nextChange);

                KObjectSet inTargets = new KObjectSet(hookupSet.ChildrenObject);
                KObjectSet outTargets = new KObjectSet(hookupSet.ParentsObject);

                Hashtable filteredActiveAtStart = new Hashtable();
                __FilterActiveAtStart(activeAtStart, inTargets, filteredActiveAtStart);

                KOperation hookUp = HookUpChange(nextChange, filteredActiveAtStart, matchingChange, inTargets, outTargets, levelsToAdd);
                op.Add(hookUp);
            }

            if (record)
            {
                // All changes created by this plan, including the clones, are recorded into the
                // open fix-model record.
                ModifiableFixModel.PushRecordChanges(targets);
                ModifiableFixModel.CloseRecord();
            }

            if (print && KLogger.PRINT_DEBUGGING_INFO)
            {
                Console.Out.WriteLine(string.Format("DEBUG  planned change {0}",
                    change.ID));
                Console.Out.WriteLine(string.Format("DEBUG      center: {0}", change.Center));
                Console.Out.WriteLine(string.Format("DEBUG      starting matrix: {0}", change.StartingMatrix));
                if (change is KPathTransform)
                {
                    int debug_max_print = 1;
                    KPathTransform pt = (KPathTransform)change;
                    for (int i = 0; i < debug_max_print && i < pt.StrokeData.Count; i++)
                    {
                        PointF point = pt.StrokeData.GetPixelPoint(i);
                        Console.Out.WriteLine(string.Format("DEBUG      stroke point: {0}", point));
                    }
                }
            }
            return op;
        } //END PlanChangeOperation



        /**
         * Both possibilities are frustrated if some children have distinct idatas.
         * Return true if all children use the same idata.
         */
        private bool __DoesStripeCoverAllChildren(ICollection children, KInteractorData idata)
        {
            //If any children do not use the same idata as change
            foreach (KObject child in children)
            {
                //Check if none of the children use the same idata as the change
                bool seesMatchingIdata = false;
                foreach (KChange ownerOfChild in child.Changes)
                {
                    // This compares by reference: equal-valued but separate interactor data
                    // objects count as different.
                    if (Object.ReferenceEquals(idata, ownerOfChild.InteractorData))
                    {
                        seesMatchingIdata = true;
                        break;
                    }
                }
                if (!seesMatchingIdata)
                {
                    return false;
                }
            }
            return true;
        }

        private void __FilterActiveAtStart(
            Hashtable activeAtStart, KObjectSet inTargets, Hashtable filteredActiveAtStart)
        {
            KObjectSet leftoverTargets = new KObjectSet();
            IDictionaryEnumerator enumer = activeAtStart.GetEnumerator();
            while (enumer.MoveNext())
            {
                KChange src = (KChange)enumer.Key;
                ArbitrateActiveAtStartRecord bodyAndTick = (ArbitrateActiveAtStartRecord)enumer.Value;
                ArbitrateActiveAtStartRecord filteredBodyAndTick = new ArbitrateActiveAtStartRecord(bodyAndTick.Matrix);
                foreach (KObject dst in bodyAndTick.Targets)
                {
                    if (inTargets.Contains(dst))
                    {
                        filteredBodyAndTick.Targets.Add(dst);
                        // leftoverTargets is filled here but never read.
                        leftoverTargets.Add(dst);
                    }
                }
                // Sources left with no targets inside inTargets are dropped, so they produce no
                // meta change for this hookup.
                if (0 < filteredBodyAndTick.Targets.Count)
                {
                    filteredActiveAtStart[src] = filteredBodyAndTick;
                }
            }
        }

        private KObjectSet __ObjectsAtTime(ICollection kobjs, int time)
        {
            KObjectSet objectsAtTime = new KObjectSet();
            foreach (KObject kobj in kobjs)
            {
                if (kobj.GetInterval().Overlaps(time))
                {
                    objectsAtTime.Add(kobj);
                }
            }
            return objectsAtTime;
        }

        private KObjectSet __ObjectsNotAtTime(ICollection kobjs, int time)
        {
            KObjectSet objectsNotAtTime = new KObjectSet();
            foreach (KObject kobj in kobjs)
            {
                if (!kobj.GetInterval().Overlaps(time))
                {
                    objectsNotAtTime.Add(kobj);
                }
            }
            return objectsNotAtTime;
        }

        private bool __ContainsTime(ICollection kobjs, int time)
        {
            foreach (KObject kobj in kobjs)
            {
                if (kobj.GetInterval().Overlaps(time))
                {
                    return true;
                }
            }
            return false;
        }

        /**
         * This method will break apart a selection of graphics at a given level into
         * single path chains of clones.  Given a selection and an arbitrary level that
         * may not exist at each graphic, it will split off the stripes at that level
         * from the path to the root for each graphic.  If levels do not exist at the
         * given level, this method still behaves as expected from what is explained in
         * the the previous sentence.
         * 
         * Each graphic in the selection will become its own path for the depth of the 
         * lower split.
         */
        public KOperation SeparateSubgraphs(KSelection selection)
        {
            return SeparateSubgraphs(selection, selection.DepthIndex, false);
        }

        /// <summary>
        /// The level argument is not used; the separation depth always comes from
        /// selection.DepthIndex.
        /// </summary>
        public KOperation SeparateSubgraphs(KSelection selection, int level, bool inclusive)
        {
            Hashtable newVersionTable;
            return SeparateSubgraphs(selection, inclusive, out newVersionTable);
        }

        public KOperation SeparateSubgraphs(KSelection selection, bool inclusive,
            out Hashtable newVersionTable)
        {
            //Assume the selection is beyond the base case.
            //Separate at level of the selection.
            int level = selection.DepthIndex;

            // Inclusive separation starts from the changes at the level itself. Otherwise it
            // starts from the stripe's children.
            KObjectSet unfilteredSelStripeChildren = ((inclusive) ? selection.GetStripeSetChanges(level) :
                selection.GetStripeSetChildren(level, true));

            KObjectSet selectedStripeChildren = new KObjectSet();
            foreach (KObject maybeSelected in unfilteredSelStripeChildren)
            {
                // Only objects the selection catalogs are separated; the rest stay in the original
                // graph.
                if (selection.IsCataloged(maybeSelected))
                {
                    selectedStripeChildren.Add(maybeSelected);
                }
            }

            KMultiMap stripeSelectedTable = new KMultiMap();
            KMultiMap stripeUnselectedTable = new KMultiMap();

            foreach (KObject child in selectedStripeChildren)
            {
                if (typeof(KChange).IsInstanceOfType(child))
                {
                    KChange struts = (KChange)child;
                    KInteractorData idata = struts.InteractorData;
                    stripeSelectedTable.AddRange(idata, selection.GetSelectedGraphics(child));
                    stripeUnselectedTable.AddRange(idata, selection.GetUnselectedGraphics(child));
                }
            }
            newVersionTable = new Hashtable();
            KObjectSet separateSet = new KObjectSet();
            // The three steps run in order. First the changes to separate are marked, then clones
            // are made and linked within each level, then the clones are stitched to their old
            // parents.
            __MarkSubgraphsToSeparate(selectedStripeChildren, selection, level, separateSet, stripeSelectedTable, stripeUnselectedTable);
            KCompositeOp operations = new KCompositeOp();
            __GenerateAndIntraLinkClones(operations, selection, level, separateSet, newVersionTable, inclusive);
            __StitchClones(operations, selection, level, selectedStripeChildren, newVersionTable);

            return operations;
        }

        /**
         * Given selected children completely mapped out with new versions, connect the new
         * versions together as they were by taking all the deep most member of head set and
         * point it at the cloned version of itself.
         * 
         * INVARIANT: Parents of each stripe do not move.
         */
        private void __StitchClones(KCompositeOp operations, KSelection selection, int level,
            KObjectSet unfilteredSelStripeChildren, Hashtable newVersionTable)
        {
            bool print = false;
            KObjectSet outSelChangesSet = new KObjectSet();

            /* Load the children set with only the deepest meta change objects.*/
            int lowestMetaDepth = -1;
            int metaDepth;
            foreach (KObject child in unfilteredSelStripeChildren)
            {
                int depth = selection.GetDepth(child);
                metaDepth = selection.GetMetaDepth(child);
                // The smallest meta depth seen across the children is kept, and only children at
                // that depth are treated as heads.
                if (lowestMetaDepth < 0 || metaDepth < lowestMetaDepth)
                {
                    lowestMetaDepth = metaDepth;
                }
            }
            foreach (KObject child in unfilteredSelStripeChildren)
            {
                int depth = selection.GetDepth(child);
                metaDepth = selection.GetMetaDepth(child);
                if (metaDepth == lowestMetaDepth)
                {
                    outSelChangesSet.Add(child); //Head set is to be the new node.
                }
            }

            /*
             * For each head change inside the outSelChangeSet of the selection:
             *      Replace head change  with its modify changes holding onto the
             *          changes in the unfilteredSelStripeChildren parameter
             * Push the modified objects onto the head set so that it can be remapped.
             */
            KMultiMap losingHeadsTable = new KMultiMap();
            KMultiMap modifiedHeadsToWinningHeadsTable = new KMultiMap();
            foreach (KObject child in outSelChangesSet)
            {
                KObject winner = (KObject)newVersionTable[child];
                // A head with no clone, or one reused as itself, keeps its parent links.
                if (winner != null && child != winner)
                {
                    foreach (KChange oldHookup in child.Changes)
                    {
                        losingHeadsTable.Add(oldHookup, winner);
                    }
                }
            }

            /* Add the operations to the KCompositeOp operation.*/
            IDictionaryEnumerator pushOffStage = modifiedHeadsToWinningHeadsTable.GetEnumerator();
            while (pushOffStage.MoveNext())
            {
                //remap old to new
                KChange modifiedHead = (KChange)pushOffStage.Key;
                KObjectSet newWinners = (KObjectSet)pushOffStage.Value;
                if (print && KLogger.PRINT_DEBUGGING_INFO)
                {
                    foreach (KObject newWinner in newWinners)
                    {
                        Console.Out.WriteLine(string.Format("Unlinking {0} :: {1}",
                            modifiedHead.ID, newWinner.ID));
                    }
                }

                KOpModifyChange unhook = new KOpModifyChange(
                    modifiedHead, selection.Model,
                    null, (KObject[])newWinners.ToArray(typeof(KObject)),
                    modifiedHead.Center, modifiedHead.InteractorData, modifiedHead.StartingMatrix);

                operations.Add(unhook);
            }

            pushOffStage = losingHeadsTable.GetEnumerator();
            while (pushOffStage.MoveNext())
            {
                //remap old to new
                KChange oldHook = (KChange)pushOffStage.Key;
                KObjectSet winningHeads = (KObjectSet)pushOffStage.Value;
                if (print && KLogger.PRINT_DEBUGGING_INFO)
                {
                    foreach (KObject winner in winningHeads)
                    {
                        Console.Out.WriteLine(string.Format("Linking {0} :: {1}",
                            oldHook.ID, winner.ID));
                    }
                }

                // Each old parent of a separated head is linked to that head's new version.
                // Parents themselves are not moved, which keeps the stripe invariant above.
                KOpModifyChange hookup = new KOpModifyChange(
                    oldHook, selection.Model,
                    (KObject[])winningHeads.ToArray(typeof(KObject)), null,
                    oldHook.Center, oldHook.InteractorData, oldHook.StartingMatrix);

                operations.Add(hookup);
            }
        } //END void __StitchClones


        /// <summary>
        /// This private method will determine what graphics which need
        /// strokes and what do not.  Graphics which do not need new strokes
        /// are graphics whose strokes want to remain in the old graph.
        /// Other operations may rely on clone methods.
        /// </summary>
        /// <param name="change">The change of the actual hook up</param>
        /// <param name="selection">The overall selection of graphics.</param>
        /// <param name="separateSet">A separate of changes being separated away into different subgraph.</param>
        /// <returns></returns>
        private bool __StayInOldGraphNoClone(KChange change, KSelection selection, KObjectSet separateSet)
        {
            // A change stays unchanged in the old graph when it is not marked for separation or
            // holds no selected graphics.
            return !separateSet.Contains(change)
                || (selection.GetSelectedGraphicsCount(change) <= 0);
        }

        /// <summary>
        /// This private method will determine what graphics will need their strokes
        /// to be used by a new stroke but may not need to clone.  Biggest difference
        /// from __StayInOldGraphNoClone is that it uses the same selected graphic
        /// and no extra clone is needed.
        /// </summary>
        /// <param name="change">The change of the actual hook up</param>
        /// <param name="selection">The overall selection of graphics.</param>
        /// <param name="separateSet">A separate of changes being separated away into different subgraph.</param>
        /// <returns></returns>
        private bool __ReuseInNewGraph(KChange change,
            KSelection selection, KObjectSet separateSet)
        {
            // A marked change holding only selected graphics moves to the new graph as itself,
            // with no clone.
            return separateSet.Contains(change)
                && (0 < selection.GetSelectedGraphics(change).Count)
                && (selection.GetUnselectedGraphics(change).Count <= 0);
        }

        /// <summary>
        /// This private method will determine if a target is a hookup change
        /// and holds a selected target and unselected targets.  This is the
        /// target which also requires a clone so that the selected and
        /// unselected parts can both be used.
        /// </summary>
        /// <param name="change">The change of the actual hook up</param>
        /// <param name="selection">The overall selection of graphics.</param>
        /// <param name="separateSet">A separate of changes being separated away into different subgraph.</param>
        /// <returns></returns>
        private bool __StayInOldGraphWithClone(KChange change,
            KSelection selection, KObjectSet separateSet)
        {
            // A marked change holding both selected and unselected graphics is cloned. The
            // original keeps the unselected part and the clone takes the selected part.
            return separateSet.Contains(change)
                && (0 < selection.GetSelectedGraphics(change).Count)
                && (0 < selection.GetUnselectedGraphics(change).Count);
        }

        /// <summary>
        /// For each stripe of changes, clone off changes and their interactor data objects
        /// </summary>
        /// <param name="operations"></param>
        /// <param name="selection"></param>
        /// <param name="level"></param>
        /// <param name="separateSet"></param>
        /// <param name="newVersionTable"></param>
        /// <param name="inclusive"></param>
        private void __GenerateAndIntraLinkClones(KCompositeOp operations,
            KSelection selection, int level, KObjectSet separateSet,
            Hashtable newVersionTable, bool inclusive)
        {
            int minimumDepth = selection.GetMinMetaDepthForMaxDepth(level);
            Hashtable interactorDataClone = new Hashtable();
            // Stage 0 creates clones and records them in newVersionTable. Stage 1 links and adds
            // them. Every change at a depth then already has its clone recorded before any target
            // refers to it.
            for (int iterationStage = 0; iterationStage <= 1; iterationStage++)
            {
                // The walk starts one level above the graphics and moves up.
                int metaDepth = selection.MaxMetaDepth - 1; //SKIP GRAPHIC LAYER
                while (true)
                {
                    // Inclusive separation also processes minimumDepth itself; otherwise it stops
                    // just below it.
                    if ((inclusive) ? !(minimumDepth <= metaDepth) : !(minimumDepth < metaDepth))
                    {
                        break;
                    }
                    KObjectSet stripe = selection.GetChangesAtMetaDepth(metaDepth);
                    // Depending to which stage of iteration we are on, we perform diffent tasks.
                    foreach (KChange originalChange in stripe)
                    {
                        KObjectSet inTargets = new KObjectSet();
                        KObjectSet oldTargets = new KObjectSet();
                        KObjectSet inRemovedTargets = new KObjectSet();
                        foreach (KObject target in originalChange.Targets)
                        {
                            if (target is KGraphic)
                            {
                                // Selected graphics go with the new version and unselected ones
                                // stay with the original.
                                if (selection.Contains(target))
                                {
                                    oldTargets.Add(target);
                                }
                                else
                                {
                                    inTargets.Add(target);
                                }
                                continue;
                            }

                            if (__StayInOldGraphNoClone((KChange)target, selection, separateSet))
                            {
                                inTargets.Add(target);
                            }
                            else if (__ReuseInNewGraph((KChange)target, selection, separateSet))
                            {
                                oldTargets.Add(target);
                            }
                            else if (__StayInOldGraphWithClone((KChange)target, selection, separateSet))
                            {
                                inTargets.Add(target);
                                // A split child's clone is linked to this change's new version
                                // instead of the original child.
                                KChange cloneTarget = (KChange)newVersionTable[target];
                                if (cloneTarget != null)
                                {
                                    inRemovedTargets.Add(cloneTarget);
                                }
                            }
                        }
                        // Remember these two stages: 0 and 1. They help us setting and resetting
                        // the targets of the changes and the interactor data and setting
                        // properly the null pointers that we put in in the first phase.
                        if (iterationStage == 0)
                        {
                            KChange newChange = null;
                            if (__StayInOldGraphNoClone(originalChange, selection, separateSet))
                            {
                                /* Use the existing change; no remapping needed, */
                            }
                            else if (__ReuseInNewGraph(originalChange, selection, separateSet))
                            {
                                /* Use the existing change; remap of inTarget links is needed. */
                                newChange = originalChange;
                                KObjectSet removeLinks = inRemovedTargets;
                                if (0 < removeLinks.Count || 0 < inTargets.Count)
                                {
                                    KOpModifyChange removeLinksOp = new KOpModifyChange(
                                        originalChange, selection.Model,
                                        null, (KObject[])inTargets.ToArray(typeof(KObject)),
                                        originalChange.Center, originalChange.InteractorData, originalChange.StartingMatrix);
                                    operations.Add(removeLinksOp);
                                }
                            }
                            else if (__StayInOldGraphWithClone(originalChange, selection, separateSet))
                            {
                                /* Clone to create a new change; remap existing inTargets. */
                                if (0 < oldTargets.Count)
                                {
                                    KOpModifyChange removeExternalLinksOp = new KOpModifyChange(
                                        originalChange, selection.Model,
                                        null, (KObject[])oldTargets.ToArray(typeof(KObject)),
                                        originalChange.Center, originalChange.InteractorData, originalChange.StartingMatrix);
                                    operations.Add(removeExternalLinksOp);
                                }
                                KObjectSet cloneTargets = new KObjectSet();
                                cloneTargets.AddRange(oldTargets);
                                cloneTargets.AddRange(inRemovedTargets);
                                KChange clone = (KChange)originalChange.Clone(selection.Model);
                                clone.Changes.Clear();
                                clone.Targets.Clear();
                                clone.Targets.AddRange(cloneTargets);
                                KInteractorData iData = originalChange.InteractorData;
                                // Changes in the original sharing one interactor data get clones
                                // that share one cloned data. Handles that moved together still
                                // move together after separation.
                                KInteractorData newIData = (KInteractorData)interactorDataClone[iData];
                                if (newIData == null)
                                {
                                    newIData = (KInteractorData)iData.Clone();
                                    interactorDataClone[iData] = newIData;
                                }
                                clone.InteractorData = newIData;
                                newChange = clone;
                            }
                            if (newChange != null)
                            {
                                newVersionTable[originalChange] = newChange;
                            }
                            continue;
                        } //END if (iterationStage == 0)
                        // else we're on phase 1.
                        else if (__StayInOldGraphNoClone(originalChange, selection, separateSet))
                        {
                            /* Don't unlink the originalChanges since their targets remain complete. */
                        }
                        else if (__ReuseInNewGraph(originalChange, selection, separateSet))
                        {
                            KObjectSet kobjsToFastForwardIn = inRemovedTargets;

                            if (0 < kobjsToFastForwardIn.Count || 0 < inTargets.Count)
                            {
                                KOpModifyChange pointForward = new KOpModifyChange(
                                    originalChange, selection.Model,
                                    (KObject[])kobjsToFastForwardIn.ToArray(typeof(KObject)), null,
                                    originalChange.Center, originalChange.InteractorData, originalChange.StartingMatrix);
                                operations.Add(pointForward);
                            }
                        }
                        else if (__StayInOldGraphWithClone(originalChange, selection, separateSet))
                        {
                            /* Add the cloned new head to the model. */
                            KChange newHead = (KChange)newVersionTable[originalChange];
                            // The clone is only added in stage 1, after stage 0 has planned the
                            // removal of the moved links from the original.
                            KOpAddObject addNewHead = new KOpAddObject(newHead, selection.Model);
                            operations.Add(addNewHead);
                        }
                    } //END loop through stripe objects.
                    metaDepth--;
                }
            }
        }

        private void __MarkSubgraphsToSeparate(KObjectSet headSet, KSelection selection,
            int level, KObjectSet separateSet,
            KMultiMap stripeSelectedTable, KMultiMap stripeUnselectedTable)
        {
            KObjectSet activeSet = new KObjectSet();
            KObjectSet clobberSet = new KObjectSet();
            foreach (KObject kobj in headSet)
            {
                if (typeof(KChange).IsInstanceOfType(kobj))
                {
                    KChange change = (KChange)kobj;
                    KInteractorData idata = change.InteractorData;
                    // Only heads whose interactor data covers at least one selected graphic start
                    // the marking.
                    if (0 < stripeSelectedTable.CountValues(idata))
                    {
                        activeSet.AddRange(change.Targets);
                        separateSet.Add(change);
                    }
                }
            }

            // This is a breadth-first walk down the targets, marking every change reachable from
            // the marked heads. The two sets swap roles each round so no new set is allocated.
            while (0 < activeSet.Count)
            {
                foreach (KObject kobj in activeSet)
                {
                    if (!typeof(KChange).IsInstanceOfType(kobj) || separateSet.Contains(kobj))
                    {
                        continue;
                    }

                    KChange originalChange = (KChange)kobj;

                    separateSet.Add(originalChange);
                    clobberSet.AddRange(originalChange.Targets);
                }
                activeSet.Clear();
                KObjectSet holder = activeSet;
                activeSet = clobberSet;
                clobberSet = holder;

            }
        }

        /// <summary>
        /// Instead of removing the interval provided and all the intervals enclosed in it,
        /// this change now removees the intervals enclosed in the given interval for a given
        /// selection.
        /// </summary>
        /// <param name="selection"></param>
        /// <param name="interval"></param>
        /// <param name="preserveParents"></param>
        /// <returns></returns>
        private KOperation ClearInterval(KSelection selection, KInterval interval, bool preserveParents,
            out Hashtable activeAtStart, out KMultiMap levelParentsToLevelChildrenMap, out int levelsToAdd)
        {
            if (!preserveParents)
            {
                // Only true is accepted for preserveParents.
                throw new ArgumentException("Always pass true. This argument is deprecated. TODO: REMOVE IT FROM THE ARG LIST");
            }

            if (selection.Type != KSelectionType.STROKES)
            {
                throw new ArgumentException("#ClearInterval accepts STROKES selections only.");
            }
            if (selection.Model == null)
            {
                throw new ArgumentException("ClearInterval: selection must have a model!");
            }
            levelsToAdd = 0;
            //out
            activeAtStart = new Hashtable();
            KObjectSet removeObjects = new KObjectSet();
            Hashtable targetsToRemove = new Hashtable();
            Hashtable toModify = new Hashtable();
            KCompositeOp operations = new KCompositeOp();
            //out
            levelParentsToLevelChildrenMap = new KMultiMap();

            KObjectSet children = selection.GetNewChildren(interval.Start);
            // With nothing to clear, this returns null rather than an empty composite.
            // PlanChangeOperation adds that null to its composite.
            if (children.Count <= 0)
            {
                return null;
            }

            // Get a set of the parents at the current selection.
            KObjectSet parentsAtLevel = new KObjectSet();
            levelParentsToLevelChildrenMap = selection.GetNewParentsToChildrenMap(interval.Start);
            if (preserveParents)
            {
                foreach (KObject kobj in levelParentsToLevelChildrenMap.Keys)
                {
                    // MISSING_CHANGE is a placeholder key for children without a parent at this
                    // level, so it is not protected from removal.
                    if (kobj != KSelection.MISSING_CHANGE)
                    {
                        parentsAtLevel.Add(kobj);
                    }
                }
            }
            __RemoveAtLevel(
                operations, selection, interval,
                children, removeObjects, targetsToRemove, toModify);
            if (0 < removeObjects.Count || 0 < targetsToRemove.Count)
            {
                // Parents at the selected level are passed as suppressRemoval. Clearing their
                // children unlinks them instead of deleting them.
                KOperation planRemoval = PlanRemoval(removeObjects, targetsToRemove, parentsAtLevel);
                operations.Add(planRemoval);
            }
            __Cleanup(operations, selection, interval, removeObjects, toModify, out activeAtStart);
            return operations;

        } //END KOpController#ClearInterval

        private bool AllGraphicsAffected(KSelection selection,
            KObjectSet children)
        {
            KObjectSet actualGraphics = new KObjectSet();
            foreach (KObject kobj in children)
            {
                actualGraphics.AddRange(selection.GetSelectedGraphics(kobj));
            }

            if (KLogger.PRINT_DEBUGGING_INFO)
            {
                foreach (KObject kobj in selection.GraphicsSet)
                {
                    if (!actualGraphics.Contains(kobj))
                    {
                        Console.Out.WriteLine(string.Format(
                            "[WARNING]  Not affecting graphic {0}.", kobj.ID));
                    }
                }
            }
            // The result depends only on set equality; the warnings are printed only with
            // debugging on.
            return selection.GraphicsSet.SameAs(actualGraphics);
        }

        private void __RemoveAtLevel(KCompositeOp operations,
            KSelection selection, KInterval interval,
            KObjectSet children,
            KObjectSet objectsToRemove, Hashtable targetsToRemove, Hashtable toModify)
        {
            KModel model = selection.Model;
            int level = selection.DepthIndex;

            /* For each child ( a.k.a. Change ) at a given level in the
             * current selection we are going to get their changes in the givne interval,
             * identifying the first and last index of some such changes. */
            foreach (KObject child in children)
            {
                int firstIndex, lastIndex;
                // GetOverlap returns the index range of the child's changes that overlap the
                // interval. Each change in that range is either removed or truncated.
                if (child.Changes.GetOverlap(interval, out firstIndex, out lastIndex))
                {
                    for (int i = firstIndex; i <= lastIndex; i++)
                    {
                        KChange change = child.Changes[i];
                        __RemoveLevelChange(operations, selection,
                            interval, children, child, change,
                            objectsToRemove, targetsToRemove, toModify);
                    }
                }
            }
        }

        private void __RemoveLevelChange(KCompositeOp operations,
            KSelection selection, KInterval interval,
            KObjectSet children,
            KObject child, KChange levelChange,
            KObjectSet objectsToRemove, Hashtable targetsToRemove, Hashtable toModify)
        {
            /* If the change we are currently on starts before the time that we remove
             * an operation, then we should push our changes from the current node that
             * is past the clearInterval point to the defaultChange. */

            /* if the time of the level change is past the time that we remove all 
             * changes, then the target which is the selected stroke should be
             * removed from the model.*/
            if (levelChange.StartTime >= interval.Start)
            {
                KObjectSet setOfTargetsToRemove =
                    (KObjectSet)targetsToRemove[levelChange];
                if (setOfTargetsToRemove == null)
                {
                    setOfTargetsToRemove = new KObjectSet();
                    targetsToRemove.Add(levelChange, setOfTargetsToRemove);
                }
                setOfTargetsToRemove.Add(child);
            }
            /* Clear the targets so that they point to the defaultChange. */
            else
            {
                ArbitrateToModifyRecord record =
                    (ArbitrateToModifyRecord)toModify[levelChange];

                if (record == null)
                {
                    record = new ArbitrateToModifyRecord();
                    // A change that started earlier is cut back to end at the interval start. Its
                    // record collects every child it must give up.
                    record.NewStartTime = levelChange.StartTime;
                    record.NewEndTime = interval.Start;
                    toModify.Add(levelChange, record);

                }
                record.Targets.Add(child);
            }
        }

        private void __Cleanup(
            KCompositeOp operations,
            KSelection selection, KInterval interval,
            KObjectSet objectsToRemove, Hashtable toModify,
            out Hashtable activeAtStart)
        {
            KModel model = selection.Model;
            int level = selection.DepthIndex;

            // activeAtStart is recomputed from the selection, not carried over from the removal
            // planning.
            activeAtStart = selection.GetNewActiveAtStart(interval.Start);
            KChange[] toRemove = new KChange[activeAtStart.Count];
            activeAtStart.Keys.CopyTo(toRemove, 0);

            /* Clear any active at start models, don't change them.
             * The current selection's change within a selected time must be active at the
             * the change after the end of the current selection.
             */
            ArrayList toKeep = new ArrayList();
            foreach (KChange change in toRemove)
            {
                ArbitrateActiveAtStartRecord record =
                    (ArbitrateActiveAtStartRecord)activeAtStart[change];
                toKeep.Clear();
                foreach (KObject target in record.Targets)
                {
                    if (!objectsToRemove.Contains(target))
                    {
                        toKeep.Add(target);
                    }
                }
                // A change with no surviving active targets is dropped from activeAtStart, so no
                // meta is made for it later.
                if (toKeep.Count == 0)
                {
                    activeAtStart.Remove(change);
                }
                else
                {
                    record.Targets = new ArrayList(toKeep);
                }
            }



            /* Iterate through the changes to modify in the head child's changes
             * field.  Determine if the overlap still results in a contiguous change.
             */
            IDictionaryEnumerator enumer = toModify.GetEnumerator();
            while (enumer.MoveNext())
            {
                KChange candidate = (KChange)enumer.Key;
                ArbitrateToModifyRecord record =
                    (ArbitrateToModifyRecord)enumer.Value;

                if (objectsToRemove.Contains(candidate))
                {
                    continue;
                }
                /* If the target objects are equal, then the change needs only
                 * to be truncated.  These changes are on the active elem head.*/
                if (record.Targets.SameAs(candidate.Targets))
                {

                    if (record.NewStartTime != candidate.StartTime)
                    {
                        // SANITY:  We should not reach this point!
                        throw new System.InvalidOperationException();
                    }
                    TruncateChange(operations, candidate, record.NewEndTime);
                }
                //The targets are not the same, that means to pull off arc away
                //instead of modifying the original arc.  That is add a new arc
                //and modify the original arc's target list.
                else if (typeof(KPathTransform).IsInstanceOfType(candidate))
                {
                    KPathTransform ptc = (KPathTransform)candidate;
                    KStrokeData sd = ptc.StrokeData;
                    int firstindex = sd.GetIndex(record.NewEndTime,
                        candidate.StartTime, candidate.EndTime);
                    int lastindex = sd.Count - 1;

                    KStrokeData forward = sd.PartialClone(0, firstindex);
                    KStrokeData back = sd.PartialClone(firstindex, lastindex);
                    // The back half is re-expressed relative to where the path is at NewEndTime,
                    // and the clone starts from the level matrix at that time. The untouched
                    // targets then follow the same motion with no jump.
                    PMatrix matrix = candidate.GetModMatrix(record.NewEndTime);
                    matrix.Invert();
                    back = new KStrokeData(back, matrix);

                    KPathTransform pathClone = (KPathTransform)candidate.Clone(model);
                    pathClone.StartTime = record.NewEndTime;
                    pathClone.Targets.AddRange(
                        (new KObjectSet(candidate.Targets))
                            .Subtract(record.Targets));
                    //carry over the properties of the old.
                    pathClone.InternallyCloneInteractorData();
                    pathClone.StrokeData = back;
                    pathClone.StartingMatrix = candidate.GetLevelMatrix(record.NewEndTime);
                    if (typeof(KPathTransRot).IsInstanceOfType(candidate))
                    {
                        KPathTransRot pathTransRot = (KPathTransRot)candidate;
                        PointF[] forwardTranslations = pathTransRot.PartialTranslationsClone(0, firstindex, null);
                        PointF[] backTranslations = pathTransRot.PartialTranslationsClone(firstindex, lastindex, matrix);
                        double[] forwardRotations = pathTransRot.PartialRotationsClone(0, firstindex);
                        double[] backRotations = pathTransRot.PartialRotationsClone(firstindex, lastindex);
                        
                        ((KPathTransRot)pathClone).Translations = backTranslations;
                        ((KPathTransRot)pathClone).Rotations = backRotations;

                        KOpModifyPathTransRot modPTROp = new KOpModifyPathTransRot((KPathTransRot)candidate, model, forwardTranslations, forwardRotations);
                        operations.Add(modPTROp);
                    }

                    KOpModifyPathTransform modPTOp = new KOpModifyPathTransform((KPathTransform)candidate, model, forward);
                    operations.Add(modPTOp);
                    KOpModifyObject mopOp = new KOpModifyObject(candidate, model,
                        record.NewStartTime, record.NewEndTime);
                    operations.Add(mopOp);

                    //NOTE: these operations can't be reversed normally.
                    //added new change
                    KOpAddObject addCloneOp = new KOpAddObject(pathClone, model);
                    operations.Add(addCloneOp);
                    // Each parent of the original also gets the clone as a target.
                    foreach (KChange parent in candidate.Changes)
                    {
                        KOpModifyChange linkCloneOp = new KOpModifyChange(
                            parent, model, new KObject[] { pathClone }, null, parent.Center, parent.InteractorData, parent.StartingMatrix);
                        operations.Add(linkCloneOp);
                    }

                    //Reclone interactor data before truncating a meta change.
                    KChange[] hookupChanges = model.GetStripe(candidate.InteractorData);
                    // The interactor data is recloned only when this change is not the last one in
                    // its stripe. The truncated change then no longer shares a handle with the
                    // stripe.
                    if (candidate != hookupChanges[hookupChanges.Length - 1])
                    {
                        KOpModifyChange interactorDataCloneOp =
                            new KOpModifyChange(candidate, candidate.Model,
                                null, null, candidate.Center,
                                (KInteractorData)candidate.InteractorData.Clone(),candidate.StartingMatrix);
                        operations.Add(interactorDataCloneOp);
                    }
                }

                else
                {
                    operations.Add(
                        new KOpModifyObject(candidate, model,
                            record.NewStartTime, record.NewEndTime));
                }
            }//END while (enumer.MoveNext())

        } //END private void __Cleanup(... out Hashtable activeAtStart)

        private static bool __IsZeroLength(KInterval interval)
        {
            return interval.Start == interval.End;
        }


        /// <summary>
        /// A static method to remove objects.
        /// </summary>
        /// <param name="objectsToRemove"></param>
        /// <returns>A compound operation to remove the objects.</returns>
        public static KCompositeOp PlanRemoval(KObjectSet objectsToRemove)
        {
            Hashtable targetsToRemove = new Hashtable();
            KObjectSet suppressRemoval = new KObjectSet();
            return PlanRemoval(objectsToRemove, targetsToRemove, suppressRemoval);
        }

        public static KCompositeOp PlanRemoval(
            KObjectSet objectsToRemove, Hashtable targetsToRemove, KObjectSet suppressRemoval)
        {
            /* Bubble up targts to remove/objects to remove, so that objects that would have had at least
             * one target removed in the model will have all targets removed, and thus can be
             * removed themselves.
             * 
             * The critical objects are holders, which can be scanned for targets to see if they should
             * be added to the object map.*/
            __BubbleRemove(objectsToRemove, targetsToRemove, suppressRemoval);

            KObject[] kobjArray =
                (KObject[])objectsToRemove.ToArray(typeof(KObject));

            Hashtable ordering = new Hashtable();
            for (int i = 0; i < kobjArray.Length; i++)
            {
                ordering[kobjArray[i]] = i;
            }
            // This reorders kobjArray so each object's parent change comes before it, swapping
            // until no parent is found later in the array. For example, with [stroke, change]
            // where change is the stroke's parent, they swap to [change, stroke]. Parents are
            // therefore removed before their children.
            int previousSpot = 0;
            while (previousSpot < kobjArray.Length)
            {
                bool dirtied = false;
                KObject first = kobjArray[previousSpot];
                for (int i = 0; i < first.Changes.Count; i++)
                {
                    KChange change = first.Changes[i];
                    if (ordering[change] != null)
                    {
                        int changeSpot = (int)ordering[change];
                        if (previousSpot < changeSpot)
                        {
                            kobjArray[changeSpot] = first;
                            ordering[first] = changeSpot;

                            kobjArray[previousSpot] = change;
                            ordering[change] = previousSpot;
                            dirtied = true;
                            break;
                        }
                    }
                }
                if (!dirtied)
                {
                    previousSpot++;
                }
            }
            KCompositeOp unlinkOp = new KCompositeOp();

            // Partial unlinks are issued before any removal, so no change still points at an
            // object when that object is removed.
            IDictionaryEnumerator enumer = targetsToRemove.GetEnumerator();
            while (enumer.MoveNext())
            {
                KChange change = (KChange)enumer.Key;
                KOpModifyChange opUnlink =
                    new KOpModifyChange(change, change.Model,
                     null, (KObject[])((KObjectSet)(enumer.Value)).ToArray(typeof(KObject)),
                   change.Center, change.InteractorData, change.StartingMatrix);
                unlinkOp.Add(opUnlink);
            }

            for (int i = 0; i < kobjArray.Length; i++)
            {
                KOpRemoveObject removeOp =
                    new KOpRemoveObject(kobjArray[i], kobjArray[i].Model);
                unlinkOp.Add(removeOp);
            }

            return unlinkOp;
        }

        /**
         * A method to find out if change parents should be added to the objectsToRemove set.
         * The method performs the following feats:
         *          1. all parents which should become remove objects are found and pushed onto
         *          the objectsToRemove set by:
         *          A. All targets removed, causing the parent to be removed:
         *          B. Parent ordered after a child which must be removed, forcing it to be removed.
         *          2. a change's parent in other cases (partial intersection) is mapped to targets
         *          to remove.
         * 
         * As a side effect, if the targetsToRemove table is non-empty when passed into this method
         * then on return, the targetsToRemove will have more modifications on the given hastable.
         * In this way we can run the bubbling multipule times while gradually clearing out the
         * mapping to targets.
         * 
         * Changes in the suppressRemoval set are never removed; their removed targets are
         * unlinked instead.
         */
        private static void __BubbleRemove(
            KObjectSet objectsToRemove, Hashtable targetsToRemove, KObjectSet suppressRemoval)
        {
            /* Add parents which have all of their targets as objects to remove. */
            KChange[] arrayOfPartiallyMapped = new KChange[targetsToRemove.Keys.Count];
            targetsToRemove.Keys.CopyTo(arrayOfPartiallyMapped, 0);
            // A change whose every target is marked for removal is itself removed, unless
            // suppressRemoval keeps it.
            for (int i = 0; i < arrayOfPartiallyMapped.Length; i++)
            {
                KObjectSet set = (KObjectSet)targetsToRemove[arrayOfPartiallyMapped[i]];
                if (set.SameAs(arrayOfPartiallyMapped[i].Targets)
                    && !(suppressRemoval.Contains(arrayOfPartiallyMapped[i])))
                {
                    objectsToRemove.Add(arrayOfPartiallyMapped[i]);
                    targetsToRemove.Remove(arrayOfPartiallyMapped[i]);
                }
            }

            /* Add parents to models which have removed parents and would detach old children if
             * not removed */
            bool addedObject = true;
            // The loop repeats until no new parent is added, so removal spreads up through all
            // ancestor levels.
            while (addedObject)
            {
                addedObject = false;
                foreach (KObject kobj in (KObject[])
                    objectsToRemove.ToArray(typeof(KObject)))
                {
                    for (int i = 0; i < kobj.Changes.Count; i++)
                    {
                        KChange change = kobj.Changes[i];
                        if (!objectsToRemove.Contains(change))
                        {
                            //Children should be removed when all children are removed
                            bool removeChild = true;
                            KObjectSet set = (KObjectSet)
                                targetsToRemove[change];

                            /* Should analyze this case again, but a force active
                             * may not remove itself, since it was front-most change
                             * at a particular time when the object was drawn. */
                            if (suppressRemoval.Contains(change))
                            {
                                removeChild = false;
                            }
                            else
                            {
                                for (int j = 0; j < change.Targets.Count; j++)
                                {
                                    if (!objectsToRemove.Contains(
                                        change.Targets[j]))
                                    {
                                        // A parent is removed only when every target is either
                                        // being removed or listed for unlinking. Otherwise the
                                        // current object is recorded as a target to unlink from
                                        // it.
                                        if (set == null || !set.Contains(change.Targets[j]))
                                        {
                                            removeChild = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (removeChild)
                            {
                                addedObject = true;
                                objectsToRemove.Add(change);
                                if (targetsToRemove.Contains(change))
                                {
                                    targetsToRemove.Remove(change);
                                }
                            }
                            else
                            {
                                if (set == null)
                                {
                                    set = new KObjectSet();
                                    targetsToRemove[change] = set;
                                }
                                set.Add(kobj);
                            }
                        }
                    }
                }
            }
        }//end __BubbleRemove

        /// <summary>
        /// Load every single session event into an array of strings.
        /// </summary>
        /// <returns>An array of strings containing each session event, or null if the events have already been played.</returns>
        public string[] FullSessionPlayback()
        {
            ArrayList stringList = new ArrayList();
            // If playback has already reached the last event, this returns null rather than
            // repeating the log.
            if (lastSessionEvent >= appState.Model.NumSessionEvents - 1)
            {
                return null;
            }
            for (int i = 0; i < appState.Model.NumSessionEvents; i++)
            {
                KLEntry entry = appState.Model.GetSessionEvent(i);
                stringList.Add(entry.ToString());
            }
            return (string[])stringList.ToArray(typeof(string));
        }

        /// <summary>
        /// Prepare the UI for stepping through log information.  In string format, that means that
        /// when you call StepForward and StepBackward, you'll be stepped through the log.  In GUI
        /// mode, that means that when you press the forward and backward buttons, you'll be stepped
        /// through the session log.
        /// </summary>
        public void StartSessionPlayback()
        {
            if (appState.Model != null && appState.Model.HasSessionData)
            {
                ResetSessionPlayback();
            }
        }

        /// <summary>
        /// Cause forward and backward stepping to do nothing.
        /// </summary>
        public void StopSessionPlayback()
        {
            // Next "forward" step will restart the system on 0.
            lastSessionEvent = -1;
        }

        /// <summary>
        /// Reset the session playback to be at the time before the beginning, so
        /// you can call StepForward to latch onto the first operation.
        /// </summary>
        public void ResetSessionPlayback()
        {
            if (appState.Model != null && appState.Model.HasSessionData)
            {
                // -1 means before the first event, so the next advance reads event 0.
                lastSessionEvent = -1;
            }
        }

        /// <summary>
        /// Note: to be used by GUI commands.
        /// 
        /// This calls a series of SessionStep forwards until an undo, redo or apply
        /// log has been found.  This way each issued KOperation will progress the system.
        /// </summary>
        public string[] SessionStepForward()
        {
            ArrayList stringList = new ArrayList();
            KLEntry entry = null;
            // Stepping forward continues until an apply, undo or redo entry, or the end of the
            // log. Trigger and other entries are returned along with it.
            do
            {
                entry = SessionAdvance();
                if (entry != null)
                {
                    stringList.Add(entry.ToString());
                }
            } while (entry != null && (entry.Type != KLEntryType.OperationApply &&
                entry.Type != KLEntryType.OperationUndo && entry.Type != KLEntryType.OperationRedo));
            return (string[])(stringList.ToArray(typeof(string)));
        }

        private KLEntry SessionAdvance()
        {
            // At the last event this returns null and the index stays put.
            if (lastSessionEvent >= appState.Model.NumSessionEvents - 1)
            {
                return null;
            }
            // The index is advanced before the read, so lastSessionEvent always points at the
            // entry just returned.
            return appState.Model.GetSessionEvent(
                lastSessionEvent = lastSessionEvent + 1);
        }

        /// <summary>
        /// Step backward until the last operation is not found.
        /// </summary>
        public string[] SessionStepBackward()
        {
            // At index 0 or before, there is nothing earlier to step back to.
            if (lastSessionEvent <= 0)
            {
                return new string[0];
            }
            // The first rewind moves back past the current operation, and the forward step replays
            // the previous group of entries. The second rewind leaves the index before that group
            // again, so repeated backward steps keep moving earlier.
            rew();
            string[] result = SessionStepForward();
            rew();
            return result;
        }

        private void rew()
        {
            KLEntry entry;
            do
            {
                entry = SessionDeAdvance();
            } while (entry != null && (entry.Type != KLEntryType.OperationApply &&
                entry.Type != KLEntryType.OperationUndo && entry.Type != KLEntryType.OperationRedo));
        }

        private KLEntry SessionDeAdvance()
        {
            // Rewinding stops at index 0, so event 0 is never returned by stepping back.
            if (lastSessionEvent <= 0)
            {
                return null;
            }
            return appState.Model.GetSessionEvent(
                lastSessionEvent = lastSessionEvent - 1);
        }
        
        /// <summary>
        /// This counts how many levels of parent changes sit above the given changes, including the
        /// given level. A change with one parent that has none gives 2. An empty set gives 0.
        /// </summary>
        private static int MaxDepth(KObjectSet changes)
        {
            KObjectSet active = new KObjectSet();
            KObjectSet nextActive = new KObjectSet();
            active.AddRange(changes);

            int maxStackDepth = 0;
            while (0 < active.Count)
            {
                foreach (KChange change in active)
                {
                    nextActive.AddRange(change.Changes);
                }
                active.Clear();

                KObjectSet holder = active;
                active = nextActive;
                nextActive = holder;

                maxStackDepth++;
            }

            return maxStackDepth;
        }

        /**
         * Add the given strokes to merge up the given changes as children of the changes.
         * The added changes are to be placed a depth level lower than the minimum depth
         * of the given original changes.
         * 
         * The graphic calling this method cannot have any changes.
         */
        public void MergeUp(IList sourceStrokes,
            IList strokes, KObjectSet baseChanges, int baseDepth,
            KInsertChangeInfo insertChangeInfo)
        {
            appState.Log.Add(KLEntryType.MergeStroke, "Recorded: false");
            int maxDeadline = -1;

            KObjectSet active = new KObjectSet();
            KObjectSet nextActive = new KObjectSet();
            active.AddRange(baseChanges);

            // Merging starts at least at baseDepth, and deeper when the base changes have a longer
            // parent chain. It then moves up one level for each parent level copied.
            int startingDepth = Math.Max(baseDepth, MaxDepth(baseChanges) - 1);
            while (0 < active.Count)
            {
                KSelection selection = new KSelection(appState.Model, KSelectionType.STROKES,
                    strokes, null, startingDepth);
                // Separation and level insurance run at each depth before cloning, so each cloned
                // change has its own slot on the merged strokes.
                KOperation op = SeparateSubgraphs(selection);
                ApplyOperation(op);
                foreach (KChange change in active)
                {
                    nextActive.AddRange(change.Changes);
                    // Each base change is cloned without links, so PlanChangeOperation can hook it
                    // onto the merged strokes without disturbing the original graph.
                    KChange clone = (KChange)change.Clone(appState.Model);
                    clone.Changes.Clear();
                    clone.Targets.Clear();
                    EnsureLevelsExist(selection, insertChangeInfo);
                    ApplyOperation(PlanChangeOperation(selection, clone));
                    if (maxDeadline < clone.EndTime)
                    {
                        maxDeadline = clone.EndTime;
                    }
                }
                active.Clear();
                KObjectSet holder = active;
                active = nextActive;
                nextActive = holder;
                startingDepth--;
            }

            // maxDeadline stays -1 when there are no base changes. The end time is only extended,
            // never shortened.
            if (0 <= maxDeadline && appState.Model.EndTime < maxDeadline)
            {
                ApplyOperation(new KOpModifyEndTime(maxDeadline, appState.Model));
            }
            // All merge steps go into one frame.
            PushOperations();
        }

        /// <summary>
        /// Removes a level for the given selection.  Will not remove it for a default
        /// level selection.
        /// </summary>
        /// <param name="selection">The selection to do them matter upon.</param>
        public void RemoveLevel(KSelection selection, bool expandStripes)
        {
            KObjectSet changesToRemove =
                selection.GetChangesAtDepth(selection.DepthIndex, expandStripes);
            RemoveChanges(changesToRemove, selection);
        }

        /// <summary>
        /// This method is used to remove given KObjects in the given selection.
        /// The operation does clean up for dangling meta changes and changes
        /// which only contained eliminated graphics.
        /// </summary>
        /// <param name="objectsToRemove"></param>
        /// <param name="selection"></param>
        public void RemoveObjects(KObjectSet objectsToRemove,
            KObjectSet suppressRemoval,
            KSelection selection)
        {
            appState.Log.Add(KLEntryType.OpTriggerRemoveObject, new object[] { "" });

            KCompositeOp operations = new KCompositeOp();
            RemoveObjects(operations, objectsToRemove, suppressRemoval, selection);
            ApplyAndPushOperation(operations);
        }

        public void RemoveObjects(KCompositeOp operations,
            KObjectSet objectsToRemove, KObjectSet suppressRemoval, KSelection selection)
        {
            if (selection == null)
            {
                throw new ArgumentException();
            }
            KModel model = appState.Model;
            // Objects from another model would give operations that act on the wrong model, so
            // this throws before planning.
            if (selection.Model != model)
            {
                throw new ArgumentException(
                    "The given selection must use the same model as this controller.");
            }
            foreach (KObject kobj in objectsToRemove)
            {
                if (!selection.IsCataloged(kobj))
                {
                    throw new ArgumentException(
                        "The given selection must contain all objects to remove.");
                }
            }
            if (suppressRemoval == null)
            {
                suppressRemoval = new KObjectSet();
            }
            
            KObjectSet activeParents = new KObjectSet();
            KObjectSet nextActiveParents = new KObjectSet();
            KObjectSet swap;
            foreach (KObject kobj in objectsToRemove)
            {
                activeParents.AddRange(kobj.Changes);
            }
            int maxParentDepth;
            // Parents are examined deepest first. A parent is removed only once all its targets
            // are removed; shallower parents wait for a later round, when their deeper children
            // have been decided.
            while (0 < activeParents.Count)
            {
                maxParentDepth = 0;
                foreach (KChange parent in activeParents)
                {
                    int depth = selection.GetDepth(parent);
                    if (maxParentDepth < depth)
                    {
                        maxParentDepth = depth;
                    }
                }
                foreach (KChange parent in activeParents)
                {
                    if (selection.GetDepth(parent) != maxParentDepth)
                    {
                        nextActiveParents.Add(parent);
                    }
                    else if (!suppressRemoval.Contains(parent) && objectsToRemove.ContainsAll(parent.Targets))
                    {
                        objectsToRemove.Add(parent);
                        nextActiveParents.AddRange(parent.Changes);
                    }
                }
                activeParents.Clear();
                swap = activeParents;
                activeParents = nextActiveParents;
                nextActiveParents = swap;
            }

            //FIND THE PARENTS OF THE TARGETS, REMOVE TARGETS FROM PARENTS
            IList metaParentsAscendingHeight = selection.MetaDepthAscending(objectsToRemove);
            foreach (KObject deleting in metaParentsAscendingHeight)
            {
                foreach (KChange parent in deleting.Changes)
                {
                    if (objectsToRemove.Contains(parent))
                    {
                        continue;
                    }
                    KOpModifyChange relinkOp = new KOpModifyChange(parent, model,
                        null, new KObject[] { deleting },
                        parent.Center, parent.InteractorData, parent.StartingMatrix);
                    operations.Add(relinkOp);
                }
                KOpRemoveObject removeOp = new KOpRemoveObject(deleting, model);
                operations.Add(removeOp);
            }

            {
                KObjectSet graphicsSet = new KObjectSet();
                foreach (KGraphic graphic in selection.GraphicsSet)
                {
                    graphicsSet.Add(graphic);
                }

                //FIND AND REMOVE ALL DANGLING META CHANGES
                __CleanDanglingMetaChanges(operations, graphicsSet, objectsToRemove);

                //CLEAN OUT ALL GRAPHICS
                __EnsureGraphicsHaveChanges(operations, graphicsSet, objectsToRemove);
            }
        }

        public void RemoveChanges(KObjectSet changesToRemove, KSelection selection)
        {
            appState.Log.Add(KLEntryType.RemoveChanges, new object[] { "" });
            KCompositeOp operations = new KCompositeOp();
            RemoveChanges(operations, changesToRemove, selection);
            ApplyAndPushOperation(operations);
        }

        /**
         * This method removes given KChanges in the given selection.
         * The operation does clean up for dangling meta changes and changes
         * which only contained eliminated changes.
         */
        public void RemoveChanges(KCompositeOp operations, KObjectSet changesToRemove, KSelection selection)
        {
            if (selection == null)
            {
                throw new ArgumentException();
            }
            foreach (KChange change in changesToRemove)
            {
                if (!selection.IsCataloged(change))
                {
                    throw new ArgumentException(
                        "The given selection should contain all changes to remove");
                }
            }
            /* Do the remove changes and hookup basic changes to remove. */
            KModel model = appState.Model;
            KObjectSet changesForCover = new KObjectSet();
            KObjectSet removedChanges = new KObjectSet();
            // Changes are processed from the lowest meta depth upward, so a parent's removal is
            // planned before its children's.
            IList metaDepthAscending = selection.MetaDepthAscending(changesToRemove);

            foreach (KChange deletingChange in metaDepthAscending)
            {
                KInterval interval = deletingChange.GetInterval();
                changesForCover.Clear();
                foreach (KChange candidateCovingChange in deletingChange.Changes)
                {
                    if (!changesToRemove.Contains(candidateCovingChange))
                    {
                        changesForCover.Add(candidateCovingChange);
                    }
                }

                // If every surviving parent's interval lies inside the removed change's interval,
                // the parents can take its targets directly. Otherwise a zero-length meta change
                // at the removed change's start stands in for it, which keeps the targets'
                // ordering under parents that extend past it.
                bool noTooBigNonremovedChange = true;
                foreach (KChange possibleCoveringChange in changesForCover)
                {
                    if (!interval.Contains(possibleCoveringChange.GetInterval()))
                    {
                        noTooBigNonremovedChange = false;
                        break;
                    }
                }
                if (noTooBigNonremovedChange)
                {
                    //Push off subchanges
                    foreach (KChange subchange in changesForCover)
                    {
                        KOpModifyChange relinkOp = new KOpModifyChange(subchange, model,
                                null, new KObject[] { deletingChange },
                                subchange.Center, subchange.InteractorData, subchange.StartingMatrix);
                        operations.Add(relinkOp);
                    }

                    //Remove change
                    KOpRemoveObject removeOp = new KOpRemoveObject(deletingChange, model);
                    operations.Add(removeOp);

                    //Push off targets
                    foreach (KChange subchange in changesForCover)
                    {
                        KOpModifyChange relinkOp = new KOpModifyChange(subchange, model,
                                (KObject[])deletingChange.Targets.ToArray(typeof(KObject)), null,
                                subchange.Center, subchange.InteractorData, subchange.StartingMatrix);
                        operations.Add(relinkOp);
                    }
                }
                else
                {
                    //Push off subchanges
                    foreach (KChange subchange in changesForCover)
                    {
                        KOpModifyChange relinkOp = new KOpModifyChange(subchange, model,
                                null, new KObject[] { deletingChange },
                                subchange.Center, subchange.InteractorData, subchange.StartingMatrix);
                        operations.Add(relinkOp);
                    }

                    //Remove change
                    KOpRemoveObject removeOp = new KOpRemoveObject(deletingChange, model);
                    operations.Add(removeOp);

                    //Create Targets change
                    KInteractorData iData = (KInteractorData)deletingChange.InteractorData.Clone();
                    KMetaChange metaChange = new KMetaChange(model.GenerateUniqueID(),
                        interval.Start, interval.Start, (KObject[])deletingChange.Targets.ToArray(typeof(KObject)), iData);
                    metaChange.Tag = "RemoveChanges";
                    KOpAddObject metaChangeOp = new KOpAddObject(metaChange, model);
                    operations.Add(metaChangeOp);

                    foreach (KChange subchange in changesForCover)
                    {
                        KOpModifyChange relinkOp = new KOpModifyChange(subchange, model,
                                new KObject[] { metaChange }, null,
                                subchange.Center, subchange.InteractorData, subchange.StartingMatrix);
                        operations.Add(relinkOp);
                    }
                }

                // Only changes with no surviving parents count as removed for the meta and graphic
                // cleanup.
                if (changesForCover.Count <= 0)
                {
                    removedChanges.Add(deletingChange);
                }
            }//end foreach(KChange deletingChange)

            //FIND AND REMOVE ALL DANGLING META CHANGES
            __CleanDanglingMetaChanges(operations, selection.GraphicsSet, removedChanges);

            //CLEAN OUT ALL GRAPHICS
            __EnsureGraphicsHaveChanges(operations, selection.GraphicsSet, removedChanges);
        }

        private void __CleanDanglingMetaChanges(KCompositeOp operations,
            ICollection graphicsSet, KObjectSet removedChanges)
        {
            KObjectSet changes = new KObjectSet();
            KUtilities.FindChanges(graphicsSet, changes);
            KObjectSet toEliminate = new KObjectSet();
            KObjectSet toPropogate = new KObjectSet();
            foreach (KChange change in changes)
            {
                if (!removedChanges.Contains(change))
                {
                    // A meta change whose parents are all removed no longer has any effect, so it
                    // is eliminated.
                    if (change is KMetaChange && removedChanges.ContainsAll(change.Changes))
                    {
                        toEliminate.Add(change);
                    }
                }
                else
                {
                    foreach (KObject targetOfRemovedChange in change.Targets)
                    {
                        if (targetOfRemovedChange is KChange
                            && targetOfRemovedChange is KMetaChange
                            && removedChanges.ContainsAll(targetOfRemovedChange.Changes))
                        {
                            toEliminate.Add(targetOfRemovedChange);
                        }
                    }
                }
            }

            /* Remove all intermittent meta changes that have no eliminated parents */
            while (0 < toEliminate.Count)
            {
                foreach (KChange toElim in toEliminate)
                {
                    KOpRemoveObject removeOp = new KOpRemoveObject(toElim, toElim.Model);
                    operations.Add(removeOp);
                    removedChanges.Add(toElim);
                }

                foreach (KChange change in toEliminate)
                {
                    foreach (KObject targetOfRemovedChange in change.Targets)
                    {
                        if (targetOfRemovedChange is KChange
                            && targetOfRemovedChange is KMetaChange
                            && removedChanges.ContainsAll(targetOfRemovedChange.Changes))
                        {
                            toPropogate.Add(targetOfRemovedChange);
                        }
                    }
                }
                toEliminate.Clear();
                KObjectSet swap = toEliminate;
                toEliminate = toPropogate;
                toPropogate = swap;
            }
        }

        private void __EnsureGraphicsHaveChanges(KCompositeOp operations, ICollection graphics, KObjectSet removedObjects)
        {
            //CLEAN OUT ALL GRAPHICS
            foreach (KGraphic graphic in graphics)
            {
                if (removedObjects.Contains(graphic))
                {
                    continue;

                }

                bool haveChange = false;
                foreach (KChange graphicChange in graphic.Changes)
                {
                    // A graphic is still attached if any parent survives. A graphic left with none
                    // gets a blank change at time 0 centred on itself, so every graphic keeps at
                    // least one change.
                    if (!removedObjects.Contains(graphicChange))
                    {
                        haveChange = true;
                    }
                }
                if (!haveChange)
                {
                    KModel model = graphic.Model;
                    KStroke[] asArray = new KStroke[] { (KStroke)graphic };
                    PointF center = KGeometry.Centroid(asArray);
                    KChange blank = KChange.createBlank(model.GenerateUniqueID(),
                        0, center, asArray,
                        new KInteractorData(center, 0),
                        "EnsureGraphicsHaveChanges");
                    KOpAddObject blankOp = new KOpAddObject(blank, appState.Model);
                    operations.Add(blankOp);
                }
            }
        }

        /// <summary>
        /// Inserts clones of the given changes on the given selection.
        /// </summary>
        /// <param name="selection"></param>
        /// <param name="changes"></param>
        /// <param name="record"></param>
        /// <param name="insertChangeInfo"></param>
        /// <param name="transformStrokeData"></param>
        public void InsertChanges(KSelection selection, ICollection changes, bool record,
            KInsertChangeInfo insertChangeInfo, bool transformStrokeData)
        {
            // An empty collection returns without logging or pushing anything.
            if (changes.Count <= 0)
            {
                return;
            }
            appState.Log.Add(KLEntryType.OpTriggerInsertChanges);
            PreManipulation(selection);

            ICollection sortedList = new ArrayList(changes);
            ((ArrayList)sortedList).Sort(KObject.TIME_COMPARER);

            int newEndTime = appState.Model.EndTime;
            // The sorted list is only used to pick first, and first is not used afterwards. The
            // clones are still inserted in the original collection order.
            KChange first = (KChange)((ArrayList)sortedList)[0];

            /* Clone the changes so that we cn play with it. */
            foreach (KChange change in changes)
            {
                KChange clone = (KChange)change.Clone(appState.Model);
                clone.Changes.Clear();
                clone.Targets.Clear();
                // Separation and level insurance are repeated for each change, so each inserted
                // clone gets its own slot at the selection depth.
                KOperation op = SeparateSubgraphs(selection);
                ApplyOperation(op);

                EnsureLevelsExist(selection, insertChangeInfo);
                ApplyOperation(PlanChangeOperation(selection, clone, record, false, transformStrokeData));
                if (newEndTime < change.EndTime)
                {
                    newEndTime = change.EndTime;
                }
            }

            // The model end time is only extended, so inserted changes past the current end stay
            // reachable.
            if (appState.Model.EndTime < newEndTime)
            {
                ApplyOperation(new KOpModifyEndTime(newEndTime, appState.Model));
            }

            PostManipulation(selection);
            // All insertions go into one frame.
            PushOperations();
        }

        public void PreManipulation(KSelection selection)
        {
            if (KLogger.PRINT_DEBUGGING_INFO)
            {
                Console.Out.WriteLine("----- PRE MANIPULATION: ");
                selection.Model.PrintIndex(Console.Out);
            }
        }

        public void PostManipulation(KSelection selection)
        {
            if (KLogger.PRINT_DEBUGGING_INFO)
            {
                Console.Out.WriteLine("----- POST MANIPULATION: ");
                selection.Model.PrintIndex(Console.Out);
            }
        }

        public KFixModel HeadFixModel
        {
            get
            {
                // With an empty undo stack, a new fix model in Empty mode is returned rather than
                // null.
                if (undoStack.Count <= 0)
                {
                    KFixModel empty = new KFixModel();
                    empty.Mode = FixMode.Empty;
                    return empty;
                }
                else
                {
                    UndoRedoFrame frame = (UndoRedoFrame)(undoStack.Peek());
                    //The FixModel helds the mode of the operation.
                    return frame.FixModel;
                }
            }

        }

        /// <summary>
        /// Records opened by PlanAddStrokes and PlanChangeOperation write here. PushOperations
        /// saves a clone of it with each frame.
        /// </summary>
        public KFixModel ModifiableFixModel
        {
            get
            {
                return modifiableFixModel;
            }
            set
            {
                modifiableFixModel = value;
            }
        }

        // Fields
        /** insert a dummy change if we are inserting a "non-interfering change"
         * which is not changing the appearance of the object -------- this setting
         * makes is that we always want to insert new changes even if we explode.
         * (which is currently ON)
         */
        private static bool INSERT_NON_INTERFERING_MATCHING_CHANGE = true;
        private static bool USE_CONSERVATIVE_BLANK_START_TIME = true;
        private static bool USE_SMALLEST_META_INTERVAL = true;
        private static bool CLEAR_INTERVAL_ALWAYS_ADD_CHILD = true;
        private static bool PLAN_CHANGE_TEST_BEFORE_APPLY = false;
        private static bool INSERT_LEVELS_AFFECTS_ALL_GRAPHICS = false;
        /*Ensure levels exist puts metas above metas. */
        public static bool DEFAULT_INSERT_ABOVE_METAS = false;
        public static bool USE_KREVEAL = false;

        private class ObjectInterval
        {
            public KObject Object;
            public KInterval Interval;

            public ObjectInterval(KObject _object, KInterval _interval)
            {
                Object = _object;
                Interval = _interval;
            }
        }


        /// <summary>
        /// This orders objects by their intervals through KInterval.CompareTo.
        /// </summary>
        private class AscendingChangeComparer : IComparer
        {
            public int Compare(object a, object b)
            {
                KObject kobjA = (KObject)a;
                KObject kobjB = (KObject)b;
                return kobjA.GetInterval().CompareTo(kobjB.GetInterval());
            }
        }


        /// <summary>
        /// NewStartTime and NewEndTime hold the truncated interval for a change. Targets holds the
        /// children it gives up.
        /// </summary>
        private class ArbitrateToModifyRecord
        {
            public int NewStartTime, NewEndTime;
            public KObjectSet Targets;

            public ArbitrateToModifyRecord()
            {
                this.NewStartTime = 0;
                this.NewEndTime = 0;
                this.Targets = new KObjectSet();
            }
        }
    }
}
