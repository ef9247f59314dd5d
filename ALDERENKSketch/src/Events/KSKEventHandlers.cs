/*
 * Turns stylus and mouse input on the canvas into app state changes and into transform operations
 * on the current selection. The stylus range and stylus button handlers only set flags and pen
 * mode overrides on the canvas and its app state. The repeat button handler swaps a feedback brush
 * on hover and forwards clicks and mouse events to subscribers. The widget handlers share one drag
 * cycle. OnStartDrag picks the selection depth, builds a correction matrix and starts the widget
 * interaction; each OnDrag rebuilds a rotate, scale or translate matrix from the drag and previews
 * it. OnEndDrag commits it through the operation controller as a motion move, a recorded stroke or
 * an instant transform, then CleanupAfterOperation resets the shared per-drag fields.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using UMD.HCIL.PiccoloX;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;
using System.Drawing.Imaging;

namespace ALDEREN.KSketch.Events{
	/// <summary>
	/// This class tracks whether the stylus is in range of the canvas.
	/// </summary>
	public class KStylusEnterLeaveEventHandler : PBasicInputEventHandler{
		#region Members
		/// <summary>
		/// Canvas whose app state holds the time controller that receives the in-range flag.
		/// </summary>
		KCanvas canvas;
		#endregion

		#region Constructors
		public KStylusEnterLeaveEventHandler(KCanvas canvas){
			this.canvas = canvas;
		}
		#endregion

		#region Methods
		public override void OnStylusInRange(object sender, PInputEventArgs e) {
			base.OnStylusInRange(sender, e);
			// Stays true until OnStylusOutOfRange clears it again.
			canvas.AppState.TimeCtrlr.StylusInRange = true;
		}

		public override void OnStylusOutOfRange(object sender, PInputEventArgs e) {
			base.OnStylusOutOfRange(sender, e);
			canvas.AppState.TimeCtrlr.StylusInRange = false;
		}

		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}
		#endregion
	}

	/// <summary>
	/// This class handles pen button actions
	/// </summary>
	public class KStylusEventHandler : PBasicInputEventHandler{
		#region Members
		KCanvas canvas;
		#endregion

		#region Constructors
		public KStylusEventHandler(KCanvas _canvas, bool enabled){canvas = _canvas;}

		#endregion

		#region Methods
		/// <summary>
		/// Reads the stylus button value on each event and maps exactly 3 to the lasso override and
		/// exactly 4 to the erase override. Any other value, including no buttons, clears the
		/// override. When pen buttons are disabled, it returns before touching the override, so
		/// whatever override is set stays in place.
		/// </summary>
		void __Process(PInputEventArgs e){
			if(!canvas.AppState.PenButtonsEnabled)
				return;

			int buttons = e.StylusButtons;
			if(3 == buttons) {
				canvas.SetOverrideLasso();
			} else if(4 == buttons) {
				canvas.SetOverridePenMode(KCanvasPenMode.Erase);
			} else {
				canvas.ClearOverridePenMode();
			}
		}

		/// <summary>
		/// All four entry points share the same mapping, so a move with no buttons pressed also
		/// clears an active override.
		/// </summary>
		public override void OnSystemGesture(object sender, PInputEventArgs e){ __Process(e); }
		public override void OnStylusButtonDown(object sender, PInputEventArgs e){ __Process(e); }
		public override void OnStylusButtonUp(object sender, PInputEventArgs e){ __Process(e); }
		//this one moves this mode back to normal
		public override void OnMouseMove(object sender, PInputEventArgs e){ __Process(e); } 
		#endregion
	}

	/// <summary>
	/// This class handles mouse actions on the repeat buttons for selected objects.
	/// </summary>
	public class KWButtonEventHandler : KDragEventHandler{
		#region Members
		KSelectionWidget widget;
		/// <summary>
		/// Node whose brush shows hover state; its brush at construction time is kept as normBrush.
		/// </summary>
		PNode feedbackNode;
		Brush normBrush, hoverBrush;
		#endregion

		#region Constructors
		public KWButtonEventHandler(bool enabled, KSelectionWidget widget, Cursor cursor, PNode feedbackNode, Brush hoverBrush) : base(enabled){
			this.widget = widget;
			this.Cursor = cursor;
			this.feedbackNode = feedbackNode;
			// Captured once here, so deactivation restores the brush the node had when the handler
			// was built, not any brush set later.
			normBrush = feedbackNode.Brush;
			this.hoverBrush = hoverBrush;
		}
		#endregion

		#region Methods
		protected override void OnActivate(object sender, PInputEventArgs e){
			base.OnActivate(sender, e);
			feedbackNode.Brush = hoverBrush;
		}

		protected override void OnDeactivate(object sender, PInputEventArgs e){
			base.OnDeactivate(sender, e);
			feedbackNode.Brush = normBrush;
		}
		
		/// <summary>
		/// ButtonClicked takes no arguments; the null check covers the case where no one has
		/// subscribed.
		/// </summary>
		public override void OnClick(object sender, PInputEventArgs e){
			base.OnClick(sender, e);

			//fire an event outside of event scope
			if(ButtonClicked != null)
				ButtonClicked();
		}
		#endregion

		public event KDelegate ButtonClicked;

		/// <summary>
		/// MouseDown, MouseUp and MouseDrag each pass the raw event args on after the base handler
		/// has run.
		/// </summary>
		public override void OnMouseDown(object sender, PInputEventArgs e) {
			base.OnMouseDown(sender, e);
			if(MouseDown != null) MouseDown(e);
		}
		public event KInputDelegate MouseDown;

		public override void OnMouseUp(object sender, PInputEventArgs e) {
			base.OnMouseUp(sender, e);
			if(MouseUp != null) MouseUp(e);
		}
		public event KInputDelegate MouseUp;

		public override void OnMouseDrag(object sender, PInputEventArgs e) {
			base.OnMouseDrag(sender, e);
			if(MouseDrag != null) MouseDrag(e);
		}
		public event KInputDelegate MouseDrag;

		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}
	}

	/// <summary>
	/// This is the base event handler for all widget interactions.
	/// </summary>
	public abstract class KWidgetEventHandler : KRecordableDragEventHandler {
		#region Members
		protected KCanvas canvas;  //the canvas
		protected KSelectionWidget widget;  //the widget to talk to

		protected KHookupSet[] hookupSets; //hookups in group mode
		protected PMatrix ghostAncestorMatrix; //to convert event args to be with respect to ghost.
		protected float widgetHandleRotation; //the angle of the widget handle during this interaction.
		protected PMatrix newStrokeCorrectionMatrix; //to convert event args to be with respect to these new input event args

		//used for rotate and scale modes
		protected PointF dragStartPos;
		/// <summary>
		/// In group mode this stays at the origin, because positions are already mapped relative to
		/// the hookup center; otherwise it is the widget center.
		/// </summary>
		protected PointF center;

		Cursor mainCursor, draggingCursor;

		/// <summary>
		/// Delegate instances are kept so OnDeactivate can remove the very same instances it added.
		/// </summary>
		KBoolDelegate altModeChangedDelegate;
		KDelegate recordModeChangedDelegate;
		KBoolDelegate showMotionPathsChangedDelegate;

		PNode feedbackNode;
		/// <summary>
		/// normBrush when inactive, hoverBrush when active, and hoverBrushRecord when active and a
		/// drag would be recorded.
		/// </summary>
		Brush normBrush, hoverBrush, hoverBrushRecord;
		#endregion

		#region Constructors
		public KWidgetEventHandler(bool enabled, KCanvas canvas, KSelectionWidget widget, Cursor mainCursor, Cursor draggingCursor,
			PNode feedbackNode, Brush hoverBrush, Brush hoverBrushRecord) : base(enabled){
			this.canvas = canvas;
			this.widget = widget;
			this.mainCursor = mainCursor;
			this.draggingCursor = draggingCursor;
			this.Cursor = mainCursor;
			this.feedbackNode = feedbackNode;
			normBrush = feedbackNode.Brush;
			this.hoverBrush = hoverBrush;
			this.hoverBrushRecord = hoverBrushRecord;
			this.hookupSets = null;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Subscribes to alternate mode, record mode and motion path changes so the hover brush and
		/// ink preview update while the pointer stays over the feedback node.
		/// </summary>
		protected override void OnActivate(object sender, PInputEventArgs e){
			base.OnActivate(sender, e);
			altModeChangedDelegate = new KBoolDelegate(canvas_UseAlternateModeChanged);
			recordModeChangedDelegate = new KDelegate(TimeCtrlr_RecordModeChanged);
			showMotionPathsChangedDelegate = new KBoolDelegate(Model_ShowMotionPathsChanged);
			canvas.AppState.UseAlternateModeChanged += altModeChangedDelegate;
			canvas.AppState.TimeCtrlr.RecordModeChanged += recordModeChangedDelegate;
			canvas.AppState.Model.ShowMotionPathsChanged += showMotionPathsChangedDelegate;
			CheckFeedback();
			
		}

		/// <summary>
		/// Removes the three handlers added in OnActivate; without this, the app state would keep
		/// calling CheckFeedback after the pointer has left.
		/// </summary>
		protected override void OnDeactivate(object sender, PInputEventArgs e){
			base.OnDeactivate(sender, e);
			canvas.AppState.UseAlternateModeChanged -= altModeChangedDelegate;
			canvas.AppState.TimeCtrlr.RecordModeChanged -= recordModeChangedDelegate;
			canvas.AppState.Model.ShowMotionPathsChanged -= showMotionPathsChangedDelegate;
			CheckFeedback();
		}

		protected override void OnStartDrag(object sender, PInputEventArgs e){
			base.OnStartDrag(sender, e);

			// Time index is read once, so the depth choice, the hookup sets and StartInteracting
			// all use the same time.
			int time = canvas.AppState.TimeCtrlr.TimeIndex;

			//Choose the right selection
			KSelection sel = ChooseDepth(time);			

			//and change the mouse pointer
			Cursor = draggingCursor;
			widgetHandleRotation = widget.HandleRotation;

			// For a group, the correction matrix is composed from the first hookup set: a
			// translation by the negative center, the inverted starting matrix, then the ancestor
			// correction matrix. It maps canvas positions into the group's own frame about its
			// center. Index 0 requires at least one hookup set.
			if(sel.Type == KSelectionType.GROUP){
				IList tempList = sel.GetNewHookupSets(time);
				hookupSets = new KHookupSet[tempList.Count];

				for(int i=0; i<tempList.Count; i++) {
					hookupSets[i] = (KHookupSet)tempList[i];
				}

				newStrokeCorrectionMatrix = new PMatrix(1f,0f,0f,1f,-hookupSets[0].Center.X,-hookupSets[0].Center.Y);
				// Cloned before Invert so the hookup set's own starting matrix is left unchanged.
				PMatrix tempMatrix = (PMatrix)hookupSets[0].StartingMatrix.Clone();
				tempMatrix.Invert();
				newStrokeCorrectionMatrix.Multiply(tempMatrix);
				newStrokeCorrectionMatrix.Multiply(hookupSets[0].AncestorCorrectionMatrix);

				dragStartPos = newStrokeCorrectionMatrix.Transform(e.CanvasPosition);
				center = PointF.Empty;
			} else {
				hookupSets = null;
				// Identity matrix, so Move works directly in canvas coordinates around
				// widget.Center.
				newStrokeCorrectionMatrix = new PMatrix();

				dragStartPos = e.CanvasPosition;
				center = widget.Center;
			}
			// Recomputed for both branches; with the identity matrix of the non-group branch this
			// equals the raw canvas position.
			dragStartPos = newStrokeCorrectionMatrix.Transform(e.CanvasPosition);
			// The widget gets the same correction matrix that Move uses, so its preview matches
			// the committed transform.
			widget.StartInteracting(time, sel, newStrokeCorrectionMatrix.Matrix);

			// While time runs, the manipulator is hidden; otherwise the group feedback node is
			// hidden, and OnEndDrag shows it again when the drag was not recorded.
			if(canvas.AppState.TimeCtrlr.Running) {
				widget.HideManipulator();
			} else {
				canvas.GroupFeedbackNode.Visible = false;
			}
		}

		protected override void OnDrag(object sender, PInputEventArgs e){
			base.OnDrag(sender, e);
		}

		protected override void OnDragSystemGesture(object sender, PInputEventArgs e) {
			base.OnDragSystemGesture(sender, e);
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e){
			base.OnEndDrag(sender, e);
			
			//restore original mouse pointer
			if(!LastDragRecorded) {
				canvas.GroupFeedbackNode.Visible = true;
			}
			Cursor = mainCursor;
		}

		/// <summary>
		/// Subclasses call this after IssueOperation, because the operation still needs
		/// newStrokeCorrectionMatrix and widgetHandleRotation. With NewHandle, the depth index goes
		/// back to 0, undoing the depth ChooseDepth may have picked.
		/// </summary>
		protected void CleanupAfterOperation() {
			if(canvas.AppState.NewHandle){
				//set the new selection position back to selected object
				canvas.AppState.SelMgr.DepthIndex = 0;
			}
			ghostAncestorMatrix = null;
			newStrokeCorrectionMatrix = new PMatrix(); hookupSets = null;
			widgetHandleRotation = 0f; widget.ShowManipulator();
		}

		/// <summary>
		/// Motion selections are never recorded. Otherwise a drag is recorded when interaction is
		/// possible and alternate mode is on, or when the base rule says so.
		/// </summary>
		protected override bool ShouldRecord(KCanvas canvas) {
			KSelection selection = canvas.AppState.SelMgr.SelectionObject;
			if(selection != null && selection.Type == KSelectionType.MOTIONS)
				return false;
			else return (canvas.AppState.TimeCtrlr.InteractionPossible && canvas.AppState.UseAlternateMode) || base.ShouldRecord(canvas);
		}
		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}

		private void canvas_UseAlternateModeChanged(bool b) {
			CheckFeedback();
		}

		private void TimeCtrlr_RecordModeChanged() {
			CheckFeedback();
		}

		private void Model_ShowMotionPathsChanged(bool b) {
			CheckFeedback();
		}

		/// <summary>
		/// Example: while active with alternate mode on and interaction possible, a non-motion
		/// selection gets hoverBrushRecord; turning alternate mode off (if the base rule also says
		/// no) switches back to hoverBrush through canvas_UseAlternateModeChanged.
		/// </summary>
		private void CheckFeedback() {
			if(!Active) {
				feedbackNode.Brush = normBrush;
			}else if(ShouldRecord(canvas)) {
				feedbackNode.Brush = hoverBrushRecord;
			}else {
				feedbackNode.Brush = hoverBrush;
			}
			CheckRecordMode();
		}

		/// <summary>
		/// Live ink preview in the light cyan pen is turned on only when motion paths are shown,
		/// the handler is active and the drag would be recorded; in every other case dynamic
		/// rendering is disabled.
		/// </summary>
		private void CheckRecordMode() {
			if(this.canvas.AppState.Model.ShowMotionPaths && Active && ShouldRecord(canvas)) {
				canvas.InkDrawingAttributes = canvas.LtCyanPen;
				canvas.DynamicRenderingType = PDynamicRenderingType.PreviewOnly;
			}else {
				canvas.DynamicRenderingType = PDynamicRenderingType.Disabled;
			}
		}

		/// <summary>
		/// This tries to determine the depth level at which the user intends this operation to occur.
		/// </summary>
		/// <param name="time">The index of the controller time.</param>
		private KSelection ChooseDepth(int time) {
			// Only group selections are changed. Without NewHandle, the operation starts on the
			// current selection. With NewHandle, the suggested level is applied to the selection
			// manager, the selection is read again (its SelectionObject changes with DepthIndex),
			// and blank changes are inserted above when suggested. Non-group selections come back
			// unchanged and no operation is started here.
			KAppState state = canvas.AppState;
			KSelection sel = state.SelMgr.SelectionObject;
			if(sel.Type == KSelectionType.GROUP) {
				if(!state.NewHandle) {
					canvas.AppState.OpCtrlr.StartSelectionOperation(time, sel);
				} else {
					// Instant unless LastDragRecorded; then the handler's own subclass picks the
					// timed motion type, with TTransRot as the fallback for any other subclass.
					KMotionType motType = KMotionType.Instant;
					if(LastDragRecorded) {
						if(this is KWTranslateEventHandler) {
							motType = KMotionType.TTrans;
						} else if(this is KWRotateEventHandler) {
							motType = KMotionType.TRot;
						} else if(this is KWScaleEventHandler) {
							motType = KMotionType.TScale;
						} else {
							motType = KMotionType.TTransRot;
						}
					}
					KLevelPointer ptr = sel.SuggestInteractLocation(time, motType);
					canvas.AppState.SelMgr.DepthIndex = ptr.Level;
					sel = canvas.AppState.SelMgr.SelectionObject;

					canvas.AppState.OpCtrlr.StartSelectionOperation(time, sel);
					if(ptr.InsertAbove) {
						// The blank changes are gathered in one composite op and applied at once,
						// before the drag's own transform.
						KCompositeOp compOp = new KCompositeOp();
						canvas.AppState.OpCtrlr.InsertBlankChangesAbove(compOp, sel, new KInsertChangeInfo(time), true);
						canvas.AppState.OpCtrlr.ApplyOperation(compOp);
					}
				}
			}
			return sel;
		}
		#endregion
	}
	/// <summary>
	/// This class interprets mouse input over widget feedback when widget is in rotate mode.
	/// </summary>
	public class KWRotateEventHandler : KWidgetEventHandler {
		#region Members
		/// <summary>
		/// Rebuilt from scratch on each Move and reset to null after the drag is committed.
		/// </summary>
		Matrix rotMatrix;
		#endregion
		#region Constructors
		public KWRotateEventHandler(bool enabled, KCanvas canvas, KSelectionWidget widget, Cursor mainCursor, Cursor draggingCursor,
			PNode feedbackNode, Brush hoverBrush, Brush hoverBrushRecord) : 
			base(enabled, canvas, widget, mainCursor, draggingCursor, feedbackNode, hoverBrush, hoverBrushRecord) {
			rotMatrix = null;
		}
		#endregion

		#region Methods
		protected override void OnDrag(object sender, PInputEventArgs e){
			base.OnDrag(sender, e);
			Move(e);
		}

		/// <summary>
		/// One last Move uses the release position, so the committed matrix matches where the
		/// pointer was let go.
		/// </summary>
		protected override void OnEndDrag(object sender, PInputEventArgs e){
			base.OnEndDrag(sender, e);
			Move(e);
			widget.StopInteracting();
			KCanvas canvas = (KCanvas)e.TopCamera.Canvas;
			IssueOperation();
			CleanupAfterOperation();
			rotMatrix = null;
		}

		/// <summary>
		/// Moving motions uses the widget center and the rotation matrix. A recorded drag is
		/// committed as a timed rotate spanning StartTimeIndex to the current time index. Otherwise
		/// an instant rotate carries only the matrix.
		/// </summary>
		private void IssueOperation(){
			KSelection selection = canvas.AppState.SelMgr.SelectionObject;
			if(selection.Type == KSelectionType.MOTIONS){
				canvas.AppState.OpCtrlr.MoveChanges(selection, StartTimeIndex, widget.Center, new PMatrix(rotMatrix));
			}else if(LastDragRecorded){
				// Ink points are copied into an array sized by InkBufferCount and stored with the
				// bounds, drawing attributes, tablet properties, scale and correction matrix that
				// give them meaning.
				int[] inkBuffer = new int[canvas.InkBufferCount];
				canvas.CopyInkBufferTo(inkBuffer);
				KStrokeData data = new KStrokeData(inkBuffer, canvas.InkBufferBounds,
					canvas.InkDrawingAttributes, canvas.InkTabletProperties, canvas.InkSpaceToPixelScale, newStrokeCorrectionMatrix);
				canvas.AppState.OpCtrlr.AddTRotate(selection, StartTimeIndex, canvas.AppState.TimeCtrlr.TimeIndex, data);
			}else{
				canvas.AppState.OpCtrlr.AddIRotate(selection, StartTimeIndex, new PMatrix(rotMatrix));
			}
		}

		/// <summary>
		/// The angle is the difference between the start and current vectors around center.
		/// Example: center (0,0), start (10,0) gives 0 and current (0,10) gives π/2; realDelta is
		/// -π/2 and rotAmt is 90 degrees. Atan2 lies in (-π, π], so crossing the negative x axis
		/// from 170° to -170° yields -340 degrees, the same turn as +20.
		/// </summary>
		private void Move(PInputEventArgs e){
			PointF currPos = newStrokeCorrectionMatrix.Transform(e.CanvasPosition);

			PointF mouseDownVect = new PointF(dragStartPos.X-center.X, dragStartPos.Y-center.Y);
			PointF mouseMoveVect = new PointF(currPos.X-center.X, currPos.Y-center.Y);
			
			//calculate the angle of rotation
			double prevAngle = System.Math.Atan2(mouseDownVect.Y, mouseDownVect.X);
			double currAngle = System.Math.Atan2(mouseMoveVect.Y, mouseMoveVect.X);
			double realDelta = prevAngle-currAngle;
			float rotAmt = (float)(-(realDelta) / System.Math.PI*180);

			// A new matrix on every call keeps the rotation absolute from the drag start rather
			// than accumulated.
			rotMatrix = new Matrix();
			rotMatrix.Rotate(rotAmt);

			//pretransform stroke so there's no jump when we commit to doing this.
			widget.ContinueInteracting(rotMatrix,PointF.Empty,rotAmt);
		}
		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}
		#endregion
	}

	/// <summary>
	/// This class interprets mouse input over widget feedback when widget is in scale mode.
	/// </summary>
	public class KWScaleEventHandler : KWidgetEventHandler {
		#region Members
		/// <summary>
		/// Built as rotate into handle axes, scale, rotate back; type picks horizontal, vertical or
		/// uniform scaling.
		/// </summary>
		Matrix scaleMatrix;
		KScaleType type;
		#endregion
		#region Constructors
		public KWScaleEventHandler(bool enabled, KCanvas canvas, KSelectionWidget widget, Cursor mainCursor,
			Cursor draggingCursor, PNode feedbackNode, Brush hoverBrush, Brush hoverBrushRecord, KScaleType type) : 
				base(enabled, canvas, widget, mainCursor, draggingCursor, feedbackNode, hoverBrush, hoverBrushRecord) {
			scaleMatrix = null;
			this.type = type;
		}
		#endregion

		#region Methods
		/// <summary>
		/// The scale handler hides the manipulator on every drag start, not only while time is
		/// running.
		/// </summary>
		protected override void OnStartDrag(object sender, PInputEventArgs e) {
			base.OnStartDrag(sender, e);
			widget.HideManipulator();
		}

		protected override void OnDrag(object sender, PInputEventArgs e){
			base.OnDrag(sender, e);
			Move(e);
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e){
			base.OnEndDrag(sender, e);
			Move(e);
			widget.StopInteracting();
			KCanvas canvas = (KCanvas)e.TopCamera.Canvas;
			IssueOperation();
			CleanupAfterOperation();
			scaleMatrix = null;
		}

		
		private void IssueOperation() {
			KSelection selSelection = canvas.AppState.SelMgr.SelectionObject;
			if(selSelection.Type == KSelectionType.MOTIONS) {
				canvas.AppState.OpCtrlr.MoveChanges(selSelection, StartTimeIndex, widget.Center, new PMatrix(scaleMatrix));
			} else if(LastDragRecorded){
				int[] inkBuffer = new int[canvas.InkBufferCount];
				canvas.CopyInkBufferTo(inkBuffer);
				KStrokeData data = new KStrokeData(inkBuffer, canvas.InkBufferBounds,
					canvas.InkDrawingAttributes, canvas.InkTabletProperties, canvas.InkSpaceToPixelScale, newStrokeCorrectionMatrix);
				canvas.AppState.OpCtrlr.AddTScale(selSelection, StartTimeIndex, canvas.AppState.TimeCtrlr.TimeIndex, data, new PMatrix(scaleMatrix), widgetHandleRotation, type);
			} else{
				canvas.AppState.OpCtrlr.AddIScale(selSelection, StartTimeIndex, new PMatrix(scaleMatrix), widgetHandleRotation);
			}
		}

		private void Move(PInputEventArgs e){
			// For a group, the group's starting rotation is removed, since positions are already
			// in the group's frame.
			float actualHandleRot = widgetHandleRotation;
			if(hookupSets != null){
				actualHandleRot -= hookupSets[0].StartingMatrix.Rotation;
			}

			PointF currPos = newStrokeCorrectionMatrix.Transform(e.CanvasPosition);

			PointF mouseDownVect = new PointF(dragStartPos.X-center.X, dragStartPos.Y-center.Y);
			PointF mouseMoveVect = new PointF(currPos.X-center.X, currPos.Y-center.Y);

			scaleMatrix = new Matrix();
			// At this point the matrix is a pure rotation by the negative handle angle; it is used
			// to turn both vectors into handle-aligned axes before the scale is appended.
			scaleMatrix.Rotate(-actualHandleRot, MatrixOrder.Append);

			PointF[] transPts = new PointF[]{mouseDownVect, mouseMoveVect};
			scaleMatrix.TransformVectors(transPts);
			PointF transDownVect = transPts[0];
			PointF transMoveVect = transPts[1];

			//calculate the scale amount from the distance from the starting point to the end point.
			switch(type){
				// Example: a down X of 20 and a current X of 30 give 1.5, and a current X of -10
				// gives -0.5, which mirrors. Ratios in (0, 0.0001) are raised to 0.0001, and 0
				// becomes -0.0001, so the matrix never scales by zero. A zero start component
				// skips scaling, and the two rotations cancel.
				case KScaleType.Horizontal: if(transDownVect.X != 0){
						double realScaleAmt = (transMoveVect.X) / (transDownVect.X);
						realScaleAmt = realScaleAmt > 0 ? 
							System.Math.Max(realScaleAmt, 0.0001) : 
							System.Math.Min(realScaleAmt, -0.0001);
						scaleMatrix.Scale((float)(realScaleAmt), 1f, MatrixOrder.Append);
					}break;
				case KScaleType.Vertical: if(transDownVect.Y != 0){
						double realScaleAmt = (transMoveVect.Y) / (transDownVect.Y);
						realScaleAmt = realScaleAmt > 0 ? 
							System.Math.Max(realScaleAmt, 0.0001) : 
							System.Math.Min(realScaleAmt, -0.0001);
						scaleMatrix.Scale(1.0f, (float)(realScaleAmt), MatrixOrder.Append);
					}break;
				// Uniform scale is the ratio of distances from center, for example 100 over 50
				// gives 2. It is never negative, and it is exactly zero only with the pointer on
				// the center, where the clamp turns it into -0.0001.
				default: double prevDist = System.Math.Sqrt(mouseDownVect.X*mouseDownVect.X+mouseDownVect.Y*mouseDownVect.Y);
						double currDist = System.Math.Sqrt(mouseMoveVect.X*mouseMoveVect.X+mouseMoveVect.Y*mouseMoveVect.Y);
						if(prevDist != 0){
							double realScaleAmt = (currDist)/(prevDist);
							realScaleAmt = realScaleAmt > 0 ? 
								System.Math.Max(realScaleAmt, 0.0001) : 
								System.Math.Min(realScaleAmt, -0.0001);
							scaleMatrix.Scale((float)(realScaleAmt), (float)(realScaleAmt), MatrixOrder.Append);
						}
						break;
			}
			
			// Rotating back puts the scale along the handle's axes in the same frame as the drag.
			scaleMatrix.Rotate(actualHandleRot, MatrixOrder.Append);
			// Rotation argument is 0 because the matrix already contains both rotations, which
			// cancel apart from the scale.
			widget.ContinueInteracting(scaleMatrix,PointF.Empty,0f);
		}

		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}
		#endregion
	}
	/// <summary>
	/// This class interprets mouse input over widget feedback when widget is in translate mode.
	/// </summary>
	public class KWTranslateEventHandler : KWidgetEventHandler {

		#region Members
		/// <summary>
		/// Pure translation by the drag delta; null between drags.
		/// </summary>
		Matrix transMatrix;
		#endregion

		#region Constructors
		public KWTranslateEventHandler(bool enabled, KCanvas canvas, KSelectionWidget widget, Cursor mainCursor,
			Cursor draggingCursor,PNode feedbackNode, Brush hoverBrush, Brush hoverBrushRecord) : 
			base(enabled, canvas, widget, mainCursor, draggingCursor, feedbackNode, hoverBrush, hoverBrushRecord) {
			transMatrix = null;
		}
		#endregion

		#region Methods
		protected override void OnDrag(object sender, PInputEventArgs e){
			base.OnDrag(sender, e);
			Move(e);
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e){
			base.OnEndDrag(sender, e);
			Move(e);
			widget.StopInteracting();
			KCanvas canvas = (KCanvas)e.TopCamera.Canvas;
			IssueOperation();
			CleanupAfterOperation();
			transMatrix = null;
		}

		private void IssueOperation() {
			KSelection selection = canvas.AppState.SelMgr.SelectionObject;
			if(selection.Type == KSelectionType.MOTIONS) {
				canvas.AppState.OpCtrlr.MoveChanges(selection, StartTimeIndex, widget.Center, new PMatrix(transMatrix));
			} else if(LastDragRecorded) {
				int[] inkBuffer = new int[canvas.InkBufferCount];
				canvas.CopyInkBufferTo(inkBuffer);
				KStrokeData data = new KStrokeData(inkBuffer, canvas.InkBufferBounds, 
					canvas.InkDrawingAttributes, canvas.InkTabletProperties, canvas.InkSpaceToPixelScale, newStrokeCorrectionMatrix);
				canvas.AppState.OpCtrlr.AddTTranslate(selection, StartTimeIndex,canvas.AppState.TimeCtrlr.TimeIndex, data);
			}else{
				canvas.AppState.OpCtrlr.AddITranslate(selection, StartTimeIndex, new PMatrix(transMatrix));
			}
		}
		/// <summary>
		/// Delta is taken in the corrected frame. Example: start (5,5) and current (12,9) give a
		/// delta of (7,4) and a matrix that translates by (7,4). It is rebuilt from the start each
		/// call, not accumulated.
		/// </summary>
		private void Move(PInputEventArgs e){
			PointF currPos = newStrokeCorrectionMatrix.Transform(e.CanvasPosition);

			PointF currentDragDelta = new PointF(currPos.X - dragStartPos.X,
								currPos.Y - dragStartPos.Y);
			transMatrix = new Matrix(1f,0f,0f,1f,currentDragDelta.X,currentDragDelta.Y);

			//pretransform stroke so there's no jump when we commit to doing this.
			widget.ContinueInteracting(transMatrix,currentDragDelta,0f);
		}

		protected override string ParamString {
			get {
				StringBuilder result = new StringBuilder();
				result.Append(base.ParamString);
				return result.ToString();
			}
		}
		#endregion
	}
}
