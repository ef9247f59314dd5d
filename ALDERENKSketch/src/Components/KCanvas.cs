using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using Microsoft.Ink;

using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.PiccoloX.Events;
using UMD.HCIL.PiccoloX.Nodes;
using UMD.HCIL.PiccoloX.Util;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Event;

using ALDEREN.KSketch.View;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Events;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Components
{
	///<summary>
	///Contains visualization of K-Sketch objects
	///</summary>
	public class KCanvas : PInkCanvas
	{
		// private instance variables
		private Hashtable kObjTable;
		private KGroupNodeManager kGrpMgr;
		
		private KCanvasPenMode penMode;
		private KCanvasPenMode normalPenMode;
		private KCanvasPenMode alternatePenMode;
		
		private KAppState appState;
		
		private bool allowInteraction;

		///<summary>
		///for UMD.HCIL.PiccoloX.Util.PInkAttributes ink pen for use with feedback
		///</summary>
		private PInkAttributes feedbackPen;
		
		#region Interaction Event Handlers		
		///<summary>
		///ink selection handler
		///</summary>
		private KSelectionEventHandler inkSelectionEventHandler;
		
		///<summary>
		///erase stroke event handler
		///</summary>
		private KEraseEventHandler eraseEventHandler;
		
		///<summary>
		///stylus enter/leave event handler
		///</summary>
		private KStylusEnterLeaveEventHandler stylusEnterLeaveEventHandler;
		
		///<summary>
		///selection widget
		///</summary>
		private KSelectionWidget selectionWidget;
		
		///<summary>
		///handles barrel button events
		///</summary>
		private KStylusEventHandler barrelButtonEventHandler;
		
		///<summary>
		///node covering the entire canvas to select a region on it
		///</summary>
		private PPath singleDragNode;
		
		///<summary>
		///used with canvas node to select region on entire canvas
		///</summary>
		private Brush singleDragBrush;
		#endregion
		
		#region Event Handlers
		///<summary>
		///fires when scene graph is updated
		///</summary>
		public event KDelegate SceneGraphUpdated;
		
		///<summary>
		///fires when pen mode is updated
		///</summary>
		public event KCanvasPenModeDelegate PenModeUpdated;
		#endregion
		
		#region Pens
		// Pens
		public readonly PInkAttributes BlackPen;
		public readonly PInkAttributes RedPen;
		public readonly PInkAttributes GreenPen;
		public readonly PInkAttributes BluePen;
		public readonly PInkAttributes TransparentPen;
		
		// for stylus node
		public readonly PInkAttributes LtCyanPen;
		#endregion
		
		#region Constructors
		///<summary>
		///Constructs a KCanvas
		///</summary>
		///<param name="appState">application state</param>
		public KCanvas(KAppState appState) : this (appState, true) { }
		
		
		///<summary>
		///Constructs a KCanvas
		///</summary>
		///<param name="appState">application state</param>
		///<param name="_allowInteraction">whether to allow interaction</param>
		public KCanvas(KAppState appState, bool _allowInteraction) : base(_allowInteraction)
		{
			// Global
			this.appState = appState;
			appState.Canvas = this;
			
			allowInteraction = _allowInteraction;
			
			appState.TimeCtrlr.TimeIndexChanged += new KIntDelegate(
				TimeCtrlr_TimeIndexChanged);
			
			appState.ModelChanged += new KModelDelegate(appState_ModelChanged);
			appState.ModelChanging += new KModelDelegate(appState_ModelChanging);
			
			appState.TimeCtrlr.RecordModeChanged +=
				new KDelegate(TimeCtrlr_RecordModeChanged);
			
			if (allowInteraction)
			{
				// Subscribed only with interaction, because pen-mode changes switch handlers that
				// exist only then.
				appState.UseAlternateModeChanged += new KBoolDelegate(
					appState_UseAlternateModeChanged);
			}
			
			// Feedback Pen
			feedbackPen = new PInkAttributes(new DrawingAttributes(Color.Cyan));

			// Render at high quality while animating and interacting
			AnimatingRenderQuality = RenderQuality.HighQuality;
			InteractingRenderQuality = RenderQuality.HighQuality;
			
			// Initialize pens
			// 75% of maximum allowed size
			BlackPen = new PInkAttributes(new DrawingAttributes(Color.Black));
			BlackPen.Width = 75;
			
			RedPen = new PInkAttributes(new DrawingAttributes(Color.Red));
			RedPen.Width = 75;
			
			GreenPen = new PInkAttributes(new DrawingAttributes(Color.Green));
			GreenPen.Width = 75;
			
			BluePen = new PInkAttributes(new DrawingAttributes(Color.Blue));
			BluePen.Width = 75;
			
			// Make transparent pen with 100% transparency
			TransparentPen = new PInkAttributes(new DrawingAttributes(Color.Black));
			// Ink transparency runs from 0, opaque, to 255, invisible.
			TransparentPen.Transparency = 255;
			
			// For stylus node
			// Transparency -> 196; Color -> Cyan
			LtCyanPen = new PInkAttributes(new DrawingAttributes(Color.Cyan));
			LtCyanPen.Width = 75;
			// 196 of 255 is about 77 percent transparent.
			LtCyanPen.Transparency = 196;
			// Keeps a constant width whatever the stylus pressure.
			LtCyanPen.IgnorePressure = true;

			// Starts with the invisible pen. Here only the PenMode setter puts a coloured pen in
			// place, and only while ink collection is active.
			this.InkDrawingAttributes = TransparentPen;
			
			penMode = KCanvasPenMode.DrawBlack;
			normalPenMode = KCanvasPenMode.DrawBlack;
			alternatePenMode = KCanvasPenMode.Lasso;

			// Alpha is 0, so the full-canvas region node fills nothing visible.
			singleDragBrush = new SolidBrush(Color.FromArgb(0, 0, 0, 0));
			
			InitializeFromModel();
		}		
		#endregion
		
		///<summary>
		///initializes KCanvas from model
		///</summary>
		private void InitializeFromModel()
		{
			// Clear ink layers
			ResetInk();
			
			// Maps each model object to its node: KStroke to KTimedPStroke, KPathTransform to
			// KMotionPathPStroke. Other objects have no entry.
			kObjTable = new Hashtable();
			
			// Create group manager
			if (allowInteraction)
			{
				// Created only with interaction, and every use checks it for null.
				kGrpMgr = new KGroupNodeManager(this);
			}
			
			// Reset StylusDragSequenceEvent because the map
			// (DragIdMap, TimeMap) will no longer work after
			// a new canvas is installed
			PStylusDragSequenceEventHandler.Reset();
			
			InkCollectionEventHandler = null;
			
			InitializePTree();
			
			#region Add graphics and changes
			// Graphics are added before changes. When each change refreshes its targets, their
			// nodes are then already in kObjTable.
			foreach (KGraphic kGraph in appState.Model.GraphicalObjects)
			{
				ObjectAdded(kGraph);
			}
			
			foreach (KChange kChange in appState.Model.ChangeObjects)
			{
				ObjectAdded(kChange);
			}
			#endregion
			
			#region Interaction components
			// Activate interaction event handlers to interact with
			// ink and selections
			
			interactionOverrides = null;
			if (allowInteraction)
			{
				// Selection Widget
				selectionWidget = new KSelectionWidget(this);
				selectionWidget.ActivateSingleDragHandler +=
					new KDragHandlerDelegate(
						selectionWidget_ActivateSingleDragHandler);
				
				// Ink Collection
				bool enabled = false;
				bool selEnable = false;
				bool eraseEnable = false;
				
				// Alternate mode wins, then Erase. Any app pen mode other than Select starts with
				// ink collection on; Select leaves all three handlers off.
				if (appState.UseAlternateMode)
					selEnable = true;
				else if (AppState.PenMode == KPenMode.Erase)
					eraseEnable = true;
				else if (AppState.PenMode != KPenMode.Select)
					enabled = true;
				
				InkCollectionEventHandler = 
					new KInkCollectionEventHandler(enabled, appState.Model);
				selectionWidget.CollectionHandler = InkCollectionEventHandler;	
				
				// Selection
				inkSelectionEventHandler = new KSelectionEventHandler(selEnable, this);
				AddInputEventListener(inkSelectionEventHandler);
				selectionWidget.SelectionHandler = inkSelectionEventHandler;
				
				// Erase Strokes
				eraseEventHandler = new KEraseEventHandler(eraseEnable);
				AddInputEventListener(eraseEventHandler);
				selectionWidget.EraseHandler = eraseEventHandler;
				
				// Stylus Enter/Leave
				stylusEnterLeaveEventHandler = new KStylusEnterLeaveEventHandler(this);
				AddInputEventListener(stylusEnterLeaveEventHandler);
				selectionWidget.EnterLeaveHandler = stylusEnterLeaveEventHandler;
				
				barrelButtonEventHandler = new KStylusEventHandler(this, true);
				AddInputEventListener(barrelButtonEventHandler);
			}
			else
			{
				InkCollectionEventHandler = null;
				inkSelectionEventHandler = null;
				eraseEventHandler = null;
				stylusEnterLeaveEventHandler = null;
				barrelButtonEventHandler = null;
			}
			#endregion
			
			appState.Model.KObjectAdded += new KObjectDelegate(ObjectAdded);
			appState.Model.KObjectRemoved += new KObjectDelegate(ObjectRemoved);
			appState.Model.KObjectModified += new KObjectModifiedDelegate(ObjectModified);
			appState.Model.KChangeModified += new KChangeModifiedDelegate(ChangeModified);
			appState.Model.KPathTransformModified += new KPathTransformDelegate(PathTransformModified);
			appState.Model.KInteractorDataModified += new KInteractorDataModifiedDelegate(InteractorDataModified);
			appState.Model.ShowMotionPathsChanged += new KBoolDelegate(ShowMotionPathsModified);
			
			singleDragNode = null;
			
			UpdateSceneGraph();
			Invalidate();
		}
		
		#region Initializing the PTree
		///<summary>
		///Initialize PTree
		///</summary>
		private void InitializePTree()
		{
			// Group layer
			PNode groupLayer = new PNode();
			// With ChildrenPickable off, Piccolo picking returns nothing under this layer, strokes
			// included.
			groupLayer.Pickable = false;
			groupLayer.ChildrenPickable = false;
			Layer.AddChild(groupLayer);
			
			// CreateRecordingFeedback reads brush and visibility from the node at
			// RecordingFeedbackNode's index and then replaces it, so that index must already be
			// filled before the call.
			PNode backgroundNode = new PNode();
			groupLayer.AddChild(backgroundNode);
			CreateRecordingFeedback();
			
			// 2009-12-10 ghost node
			PNode ghostNode = new PNode();
			ghostNode.Pickable = false;
			ghostNode.ChildrenPickable = false;
			groupLayer.AddChild(ghostNode);
			
			// 2009-08-09 motion path node
			PNode motionPathNode = new PNode();
			motionPathNode.Pickable = false;
			motionPathNode.ChildrenPickable = false;
			groupLayer.AddChild(motionPathNode);
			
			PNode drawingNode = new PNode();
			groupLayer.AddChild(drawingNode);
			
			// Create feedback nodes
			CreateHoverFeedback();
			
			PNode hoverFeedbackNode = new PNode();
			groupLayer.AddChild(hoverFeedbackNode);
			
			CreateHighlight();
			
			PNode groupFeedbackNode = new PNode();
			groupFeedbackNode.Pickable = false;
			groupFeedbackNode.ChildrenPickable = false;
			Layer.AddChild(groupFeedbackNode);
			
			PNode foregroundNode = new PNode();
			foregroundNode.Pickable = false;
			foregroundNode.ChildrenPickable = false;
			Layer.AddChild(foregroundNode);
			
			PNode inkForegroundNode = new PNode();
			Layer.AddChild(inkForegroundNode);
		}
		#endregion

		#region Dispose
		/// <summary>
		/// <see cref="UMD.HCIL.Piccolo.PCamera.Dispose(bool)"/>
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// Clean up any event handlers
				appState.TimeCtrlr.TimeIndexChanged -= new KIntDelegate(
					TimeCtrlr_TimeIndexChanged);
				
				// Removing with a new delegate works because delegates compare equal by target and
				// method.
				appState.ModelChanged -= new KModelDelegate(
					appState_ModelChanged);
				appState.ModelChanging -= new KModelDelegate(appState_ModelChanging);
				appState.TimeCtrlr.RecordModeChanged -= new KDelegate(TimeCtrlr_RecordModeChanged);
				appState.UseAlternateModeChanged -= new KBoolDelegate(appState_UseAlternateModeChanged);
	
				// Clean up model event listeners
				appState_ModelChanging(appState.Model);
			}
			
			// Call base
			base.Dispose(disposing);
		}
		#endregion
		
		#region Transformation Methods
		///<summary>
		///accumulated transformation applied by KTransform
		///</summary>
		private PMatrix ktAccum = new PMatrix();
		
		///<summary>
		///Changes the transformation matrix for the K-Sketch match between model
		///and view
		///</summary>
		///<param name="matrix">transformation matrix</param>
		public void KTransform(PMatrix matrix)
		{
			ktAccum.Multiply(matrix);
			// Propogate changes to these layers
			PNode[] arr = {GhostNode, MotionPathNode, DrawingNode, GroupFeedbackNode};
			foreach (PNode node in arr)
			{
				node.TransformBy(matrix);
			}
		}
		
		///<summary>
		///Undoes the transformations accumulated by KTransform
		///</summary>
		public void KClearTransform()
		{
			// 1. remember that m1 * m1.Inverse just returns identity matrix
			// 2. multiplication by inverse is cumulative
			//    (x.Multiply(y).Multiply(y.Inverse()) == x)
			ktAccum.Invert();
			// Applying the inverse of the accumulated product undoes every KTransform since the
			// last clear. The product must be invertible, so a zero scale passed to KTransform
			// cannot be undone here.
			PNode[] arr = {GhostNode, MotionPathNode, DrawingNode, GroupFeedbackNode};
			foreach (PNode node in arr)
			{
				node.TransformBy(ktAccum);
			}
			// Reset to identity so the next KTransform starts a fresh accumulation.
			ktAccum = new PMatrix();
		}
		#endregion
		
		#region Properties and Members

		#region Feedback members
		public bool Hovered
		{
			get { return HoverFeedbackNode.Visible; }
			set
			{
				// The brush is reset on every set, and each set refreshes the whole scene graph.
				HoverFeedbackNode.Brush = Brushes.DarkMagenta;
				HoverFeedbackNode.Visible = value;
				UpdateSceneGraph();
			}
		}
		
		public bool Highlighted
		{
			get { return HighlightNode.Visible; }
			set
			{
				HighlightNode.Brush = Brushes.DarkOrange;
				HighlightNode.Visible = value;
				UpdateSceneGraph();
			}
		}
		
		private Hashtable interactionOverrides;
		public Hashtable InteractionOverridesObject
		{
			get { return interactionOverrides; }
			set
			{
				interactionOverrides = value;
			}
		}
		#endregion
		
		#endregion
		
		#region Constructors, Pen, Selection Member
		///<summary>
		///creates recording feedback
		///</summary>
		private void CreateRecordingFeedback()
		{
			PPath recordingFeedbackNode = new PPath();
			
			// Surround the KSketch window with 15-pixel wide red border
			recordingFeedbackNode.AddRectangle(-15, -15, 30, Height + 30);
			// Each strip is 30 wide and centred on an edge line, so 15 pixels show inside the
			// window. With Width 800 the right strip spans x 784 to 814 around the last column,
			// 799.
			recordingFeedbackNode.AddRectangle(Width-1 - 15, -15, 30, Height + 30);
			recordingFeedbackNode.AddRectangle(-15, -15, Width + 30, 30);
			recordingFeedbackNode.AddRectangle(
				-15, Height-1 - 15, Width + 30, 30);
			
			recordingFeedbackNode.CloseFigure();
			// Winding fill keeps the corners filled where two strips overlap. With alternate fill
			// the overlaps would cancel and leave gaps.
			recordingFeedbackNode.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
			
			// Brush and visibility are copied from the node being replaced, so a resize keeps
			// whatever recording state is showing.
			recordingFeedbackNode.Brush = RecordingFeedbackNode.Brush;
			recordingFeedbackNode.Visible = RecordingFeedbackNode.Visible;
			// Not pickable, so the border never takes stylus input from the strokes under it.
			recordingFeedbackNode.Pickable = false;
			recordingFeedbackNode.Pen = null;
			
			RecordingFeedbackNode = recordingFeedbackNode;
		}
		
		///<summary>
		///creates hover feedback
		///</summary>
		private void CreateHoverFeedback()
		{
			PPath hoverFeedbackNode = new PPath();
			
			// Surround the KSketch window with 4-pixel wide purple border
			hoverFeedbackNode.AddRectangle(-2, -2, 4, Height + 4);
			// The strips are 4 wide and centred on the edges, so 2 pixels show inside. This uses
			// the same copy-and-swap as the recording border.
			hoverFeedbackNode.AddRectangle(Width-1 - 2, -2, 4, Height + 4);
			hoverFeedbackNode.AddRectangle(-2, -2, Width + 4, 4);
			hoverFeedbackNode.AddRectangle(-2, Height-1 - 2, Width + 4, 4);
			
			hoverFeedbackNode.CloseFigure();
			hoverFeedbackNode.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
			
			hoverFeedbackNode.Brush = HoverFeedbackNode.Brush;
			hoverFeedbackNode.Visible = HoverFeedbackNode.Visible;
			hoverFeedbackNode.Pickable = false;
			hoverFeedbackNode.Pen = null;
			
			HoverFeedbackNode = hoverFeedbackNode;
		}
		
		///<summary>
		///creates highlight
		///</summary>
		private void CreateHighlight()
		{
			PPath highlightNode = new PPath();
			
			// Surround the K-Sketch window with 2-pixel wide orange border
			highlightNode.AddRectangle(-1, -1, 2, Height + 2);
			// The strips are 2 wide, so 1 pixel shows inside the window.
			highlightNode.AddRectangle(Width-1 - 1, -1, 2, Height + 2);
			highlightNode.AddRectangle(-1, -1, Width + 2, 2);
			highlightNode.AddRectangle(-1, Height-1 - 1, Width + 2, 2);
			
			highlightNode.CloseFigure();
			highlightNode.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
			
			highlightNode.Brush = HighlightNode.Brush;
			highlightNode.Visible = HighlightNode.Visible;
			highlightNode.Pickable = false;
			highlightNode.Pen = null;
			
			HighlightNode = highlightNode;			
		}
		#endregion
		
		#region PNode Members
		///<summary>
		///foreground node for interaction
		///</summary>
		public PNode ForegroundNode
		{
			// These getters read fixed child indices of Layer and BackgroundNode. Reordering the
			// AddChild calls in InitializePTree changes which node each property returns, and
			// which node the setters replace.
			get { return Layer[3]; }
		}
		
		///<summary>
		///relevant PNode for writing on KGroups
		///</summary>
		public PNode GroupFeedbackNode
		{
			get { return Layer[2]; }
		}
		
		public PNode DrawingNode
		{
			get { return Layer[1]; }
		}
		
		public PNode BackgroundNode
		{
			get { return Layer[0]; }
		}
		
		public PNode RecordingFeedbackNode
		{
			get { return this.BackgroundNode[0];}
			set { this.BackgroundNode[0] = value;}
		}
		
		public PNode GhostNode
		{
			get { return this.BackgroundNode[1];}
		}
		
		public PNode MotionPathNode
		{
			get { return this.BackgroundNode[2];}
		}
		
		public PNode HoverFeedbackNode
		{
			get { return this.BackgroundNode[3];}
			set { this.BackgroundNode[3] = value;}
		}

		public PNode HighlightNode
		{
			get { return this.BackgroundNode[4];}
			set { this.BackgroundNode[4] = value;}
		}
		#endregion
		
		#region Event Handler Properties
		///<summary>
		///ink selection handler
		///</summary>
		public KSelectionEventHandler InkSelectionEventHandler
		{
			get { return inkSelectionEventHandler; }
		}
		
		///<summary>
		///current selection widget
		///</summary>
		public KSelectionWidget SelWidget
		{
			get { return selectionWidget; }
		}
		#endregion
		
		#region Application state members
		///<summary>
		///current app state
		///</summary>
		public KAppState AppState
		{
			get { return appState; }
		}
		#endregion
		
		#region Pen Mode
		///<summary>
		///normal pen mode
		///</summary>
		public KCanvasPenMode NormalPenMode
		{
			get { return normalPenMode; }
			set
			{
				normalPenMode = value;
				
				// Modify current pen mode
				UpdatePenMode();
			}
		}
		
		///<summary>
		///pen mode when the other mode is active
		///</summary>
		public KCanvasPenMode AlternatePenMode
		{
			get { return alternatePenMode; }
			set
			{
				alternatePenMode = value;
				
				// Modify current pen mode
				UpdatePenMode();
			}
		}
		
		private bool overrideLasso = false;

		private bool savePenModeSet = false;

		private KCanvasPenMode savePenMode = KCanvasPenMode.DrawBlack;

		///<summary>
		///Overrides pen mode with Lasso
		///</summary>
		public void SetOverrideLasso()
		{
			if (!overrideLasso)
			{
				// This guard makes repeated calls a no-op until ClearOverridePenMode runs.
				overrideLasso = true;
				
				// The current mode is cached before UseAlternateMode is switched, so the saved
				// mode is the one in use before the lasso.
				SetOverridePenMode(KCanvasPenMode.Lasso);
				AppState.UseAlternateMode = true;
			}
		}
		
		///<summary>
		///Overrides current pen mode with the passed mode
		///</summary>
		///<param name="mode">pen mode to override with</param>
		public void SetOverridePenMode(KCanvasPenMode mode)
		{
			// Cache current pen mode if not already overridden
			if (!savePenModeSet)
			{
				// Only the first override in a chain saves the mode. Nested overrides therefore
				// still restore the mode in use before any of them.
				savePenMode = PenMode;
				savePenModeSet = true;
			}
			
			// Override mode
			PenMode = mode;
		}
		
		///<summary>
		///Restores the overridden pen mode (if any) to be the current pen mode
		///</summary>
		public void ClearOverridePenMode()
		{
			if (overrideLasso)
			{
				overrideLasso = false;

				AppState.UseAlternateMode = false;
			}

			if (savePenModeSet)
			{
				// The saved mode is written last, so it is the mode left in place after
				// UseAlternateMode goes back to false.
				PenMode = savePenMode;
				savePenModeSet = false;
			}
		}
		
		///<summary>
		///current pen mode
		///</summary>
		private KCanvasPenMode PenMode
		{
			get { return penMode; }
			set
			{
				// Assigning the current mode does nothing and fires no PenModeUpdated. The three
				// handlers switched below are created only when interaction is allowed.
				if (penMode != value)
				{
					// Set current pen mode
					switch (value)
					{
						case KCanvasPenMode.DrawBlack:
							InkCollectionEventHandler.Enabled = true;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = false;
							
							// Active gestures need to update pens immediately
							// Don't overwrite other active gestures like selections
							// And erase strokes
							if (InkCollectionEventHandler.Active)
							{
								InkDrawingAttributes = BlackPen;
							}
							break;
						case KCanvasPenMode.DrawRed:
							InkCollectionEventHandler.Enabled = true;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = false;
							
							// Active gestures need to update pens immediately
							// Don't overwrite other active gestures like selections
							// And erase strokes
							if (InkCollectionEventHandler.Active)
							{
								InkDrawingAttributes = RedPen;
							}
							break;
						case KCanvasPenMode.DrawGreen:
							InkCollectionEventHandler.Enabled = true;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = false;
							
							// Active gestures need to update pens immediately
							// Don't overwrite other active gestures like selections
							// And erase strokes
							if (InkCollectionEventHandler.Active)
							{
								InkDrawingAttributes = GreenPen;
							}
							break;
						case KCanvasPenMode.DrawBlue:
							InkCollectionEventHandler.Enabled = true;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = false;
							
							// Active gestures need to update pens immediately
							// Don't overwrite other active gestures like selections
							// And erase strokes
							if (InkCollectionEventHandler.Active)
							{
								InkDrawingAttributes = BluePen;
							}
							break;
						case KCanvasPenMode.Erase:
							InkCollectionEventHandler.Enabled = false;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = true;
							break;
						case KCanvasPenMode.Lasso:
							InkCollectionEventHandler.Enabled = false;
							inkSelectionEventHandler.Enabled = true;
							eraseEventHandler.Enabled = false;
							break;
						default:
							// Any other mode turns all three handlers off, so the pen then draws,
							// selects and erases nothing.
							InkCollectionEventHandler.Enabled = false;
							inkSelectionEventHandler.Enabled = false;
							eraseEventHandler.Enabled = false;
							break;
					}
					
					// The mode is stored only after the handlers are switched, so PenModeUpdated
					// listeners see them in their new state.
					penMode = value;
					
					// Call delegate
					if (PenModeUpdated != null)
						PenModeUpdated(penMode);
				}
			}
		}
		#endregion
		
		#region Model-graphical Object Mapper

		///<summary>
		///adds object from model
		///</summary>
		///<param name="obj">object to add</param>
		public void ObjectAdded(KObject obj)
		{
			if (obj is KChange)
			{
				KChange change = (KChange)obj;
				
				// Refreshes the change's targets, plus the Affected objects of any target that is
				// itself a change.
				CheckTargetStatus(change.Targets, null);
				
				// Only path transforms get a node. Other changes are only registered with the
				// group manager.
				if (change is KPathTransform)
				{
					KMotionPathPStroke kmpp = 
						new KMotionPathPStroke(((KPathTransform)change).StrokeData, this);
					
					// Path transform object and graphic object
					MotionPathNode.AddChild(kmpp);
					kObjTable[change] = kmpp;
					// Tag points back at the model object, and PNodesToKObjects reads it.
					kmpp.Tag = change;
				}
				
				// Register changed with GroupNodeManager
				if (kGrpMgr != null)
				{
					kGrpMgr.AddChange(change);
				}
			}
			else if (obj is KStroke)
			{
				KStroke kstroke = (KStroke)obj;
				
				KTimedPStroke kps = new KTimedPStroke(kstroke.Data, this);
				DrawingNode.AddChild(kps);
				
				kObjTable[kstroke] = kps;
				kps.Tag = kstroke;

				appState.OpCtrlr.HACK_CONTROLLER.PushToPNode(kstroke);
			}
		}
		
		///<summary>
		///removes object from model
		///</summary>
		///<param name="obj">object to remove</param>
		public void ObjectRemoved(KObject obj)
		{
			// Looked up before anything is removed. The group manager is still told about a change
			// that has no node.
			PNode pnode = (PNode)kObjTable[obj];
			
			if (obj is KChange)
			{
				KChange ksketchChange = (KChange)obj;
				
				// Unregister change with GroupManager
				if (kGrpMgr != null)
				{
					kGrpMgr.RemoveChange(ksketchChange);
				}
				
				if (pnode != null)
				{
					if (ksketchChange is KPathTransform)
					{
						KMotionPathPStroke kmpp = (KMotionPathPStroke)pnode;
						
						MotionPathNode.RemoveChild(kmpp);
						kmpp.Dispose();
					}
				}
			}
			else if (obj is KStroke)
			{
				if (pnode != null)
				{
					PStroke pstroke = (PStroke)pnode;
					DrawingNode.RemoveChild(pstroke);
					pstroke.Dispose();
				}
			}
			
			// Remove the object from the table
			if (pnode != null)
			{
				kObjTable.Remove(obj);
			}
		}
		
		///<summary>
		///notifies of modified object
		///</summary>
		///<param name="obj">object modified</param>
		///<param name="startTimeModified">if start time is modified</param>
		///<param name="endTimeModified">if end time is modified</param>
		public void ObjectModified(KObject obj, 
		                           bool startTimeModified, bool endTimeModified)
		{
			UpdateSceneGraphItems(obj);
		}
		
		///<summary>
		///fires when change is modified
		///</summary>
		///<param name="change">modified change</param>
		///<param name="targetsAdded">targets added to the change</param>
		///<param name="targetsRemoved">targets removed from the change</param>
		///<param name="centerModified">if center is modified</param>
		///<param name="interactorDataModified">if interactor data is modified</param>
		public void ChangeModified(KChange change, 
		                           KObject[] targetsAdded,
		                           KObject[] targetsRemoved,
		                           bool centerModified,
		                           bool interactorDataModified)
		{
			CheckTargetStatus(targetsAdded, targetsRemoved);
			
			// Notify Group Manager
			if (kGrpMgr != null)
			{
				kGrpMgr.ModifyChange(change, targetsAdded, targetsRemoved);
			}
		}
		
		///<summary>
		///notifies that path transformation has been modified
		///</summary>
		///<param name="obj">modified pathtransformation object</param>
		private void PathTransformModified(KPathTransform obj)
		{
			KMotionPathPStroke kmpp = 
				(KMotionPathPStroke)kObjTable[obj];
			
			if (kmpp != null)
			{
				kmpp.StrokeDataObject = obj.StrokeData;
			}
			
			UpdateSceneGraphItems(obj);
		}
		
		public void InteractorDataModified(KInteractorData data,
		                                   bool typeModified,
		                                   bool centerModified,
		                                   bool rotationModified)
		{
		}
	
		///<summary>
		///toggles motion path
		///</summary>
		///<param name="b">whether motion paths are shown</param>
		private void ShowMotionPathsModified(bool b)
		{
			// Redraw canvas
			UpdateSceneGraph();
		}
		#endregion
		
		#region Updating scene graph methods
		// Method is invoked when target(s) is added/removed
		// Method will check for changed target status and invoke
		// PNode-level functionality
		private void CheckTargetStatus(IList targetsAdded, IList targetsRemoved)
		{
			// Possible PNodes affected as a result of changed target status
			int addedSize = targetsAdded == null ? 0 : targetsAdded.Count;
			int removedSize = targetsRemoved == null ? 0 : targetsRemoved.Count;
			// Null lists count as empty. An object found in both lists, or in another target's
			// Affected list, is updated once per appearance.
			ArrayList arrChanged = new ArrayList(addedSize + removedSize);
			
			// Recursively get all K-Objects and collect them
			for (int i = 0; i < addedSize; i++)
			{
				// If target is KChange, add all the changed object
				// in the group with it as well
				if (targetsAdded[i] is KChange)
				{
					// A KChange target brings its Affected objects along. A KMetaChange target is
					// itself left out, but Affected objects added here stay in.
					arrChanged.AddRange(((KChange)targetsAdded[i]).Affected);
				}
				
				// Exclude meta changes
				if (!(targetsAdded[i] is KMetaChange))
				{
					// Add KObject
					arrChanged.Add(targetsAdded[i]);
				}
			}
			
			for (int i = 0; i < removedSize; i++)
			{
				// If target is KChange, add all the changed object
				// in the group with it as well
				if (targetsRemoved[i] is KChange)
				{
					arrChanged.AddRange(((KChange)targetsRemoved[i]).Affected);
				}
				
				// Exclude meta changes
				if (!(targetsRemoved[i] is KMetaChange))
				{
					// Add KObject
					arrChanged.Add(targetsRemoved[i]);
				}
			}
			
			// Invoke update methods
			for (int i = 0; i < arrChanged.Count; i++)
			{
				// Passing KObject -> PNode
				UpdateSceneGraphItems((KObject)arrChanged[i]);
			}
		}
		
		///<summary>
		///updates scene graph
		///</summary>
		public void UpdateSceneGraph()
		{
			// Invoke update methods
			for (int i = 0; i < appState.Model.GraphicalObjects.Count; i++)
			{
				// Visits every model object, so each time-index change, hover toggle or highlight
				// toggle costs one pass over the whole model.
				UpdateSceneGraphItems((KObject)appState.Model.GraphicalObjects[i]);
			}
			
			for (int i = 0; i < appState.Model.ChangeObjects.Count; i++)
			{
				UpdateSceneGraphItems((KObject)appState.Model.ChangeObjects[i]);
			}
			
			// Update group manager
			// If the group is not visible, the strokes comprising the group
			// will be invisible as well because its parent node will be
			// invisible... so no need to call that method to optimize.
			if (GroupFeedbackNode.Visible && kGrpMgr != null)
			{
				kGrpMgr.Update();
			}
			
			// Fires only after every node and the group manager have been updated.
			if (SceneGraphUpdated != null)
				SceneGraphUpdated();
		}
		
		///<summary>
		///updates scene graph based off of object
		///</summary>
		///<param name="obj">given object</param>
		private void UpdateSceneGraphItems(KObject obj)
		{
			// Search and retreive appropriate PNode based on K-Sketch object
			KUpdatable kpn = (KUpdatable)kObjTable[obj];
			
			// Not all KObject will have a corresponding PNode;
			// if PNode not found, just ignore
			if (kpn != null)
			{
				// Every value in kObjTable must implement KUpdatable, or the cast above throws.
				// Nodes get the current time index and the interaction overrides, which may be
				// null.
				kpn.Update(this, appState.TimeCtrlr.TimeIndex, InteractionOverridesObject);
			}
		}
		#endregion
		
		#region Helper Methods
		private void UpdatePenMode()
		{
			// Update current pen mode
			if (appState.UseAlternateMode)
			{
				PenMode = AlternatePenMode;
			}
			else
			{
				PenMode = NormalPenMode;
			}
		}
		#endregion
		
		#region Event Handler Methods
		///<summary>
		///toggles recording mode
		///</summary>
		private void TimeCtrlr_RecordModeChanged()
		{
			// Recording takes precedence over RecordReady: the border is red while recording,
			// light green when ready, and hidden otherwise.
			if (appState.TimeCtrlr.Recording)
			{
				RecordingFeedbackNode.Brush = Brushes.Red;
				RecordingFeedbackNode.Visible = true;
			}
			else if (appState.TimeCtrlr.RecordReady)
			{
				RecordingFeedbackNode.Brush = Brushes.LightGreen;
				RecordingFeedbackNode.Visible = true;
			}
			else
			{
				RecordingFeedbackNode.Visible = false;
			}
			
			// Motion paths are hidden only during playback without interaction. Group feedback is
			// hidden whenever the clock is running.
			if (appState.TimeCtrlr.Playing && !appState.TimeCtrlr.InteractionPossible)
			{
				MotionPathNode.Visible = false;
			}
			else
			{
				MotionPathNode.Visible = true;
			}
			
			if (appState.TimeCtrlr.Running)
			{
				GroupFeedbackNode.Visible = false;
			}
			else
			{
				GroupFeedbackNode.Visible = true;
			}
			
			// Update scene graph
			UpdateSceneGraph();
		}
		
		///<summary>
		///updates canvas for new time index
		///</summary>
		///<param name="i">current time clock index</param>
		private void TimeCtrlr_TimeIndexChanged(int i)
		{
			UpdateSceneGraph();
		}

		///<summary>
		///stops listening to the model that is being replaced
		///</summary>
		///<param name="model">old model</param>
		private void appState_ModelChanging(KModel model)
		{
			model.KObjectAdded -= new KObjectDelegate(ObjectAdded);
			model.KObjectRemoved -= new KObjectDelegate(ObjectRemoved);
			model.KObjectModified -= new KObjectModifiedDelegate(ObjectModified);
			model.KChangeModified -= new KChangeModifiedDelegate(ChangeModified);
			model.KPathTransformModified -= new KPathTransformDelegate(PathTransformModified);
			model.KInteractorDataModified -= new KInteractorDataModifiedDelegate(InteractorDataModified);
			model.ShowMotionPathsChanged -= new KBoolDelegate(ShowMotionPathsModified);
		}
		
		///<summary>
		///changes model and initializes from model
		///</summary>
		///<param name="model">new model</param>
		private void appState_ModelChanged(KModel model)
		{
			appState.TimeCtrlr.StopRequest();
			
			// Install event listeners
			InitializeFromModel();
		}
		
		private void appState_UseAlternateModeChanged(bool b)
		{
			// Update current pen mode
			UpdatePenMode();
		}
		
		///<summary>
		///Selection widget event handler
		///</summary>
		///<param name="handler">handler for dragging over the whole canvas</param>
		private void selectionWidget_ActivateSingleDragHandler(PStylusDragSequenceEventHandler handler)
		{
			// Only one region node exists at a time. Further activations are ignored until a click
			// removes it.
			if (singleDragNode == null)
			{
				// Sized to the canvas at activation; OnResize does not resize it.
				singleDragNode = PPath.CreateRectangle(0, 0, Width, Height);
				singleDragNode.Pen = null;
				singleDragNode.Brush = singleDragBrush;
				singleDragNode.Visible = false;
				singleDragNode.AddInputEventListener(handler);
				
				// Disable canvas selection during region selection
				selectionWidget.Enabled = false;
				
				ForegroundNode.AddChild(singleDragNode);
			}
		}
		
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			
			// Disable all nodes covering the canvas
			if (singleDragNode != null)
			{
				// Re-enable selection widget
				selectionWidget.Enabled = true;
				
				// Any click on the canvas ends region selection and re-enables the widget.
				ForegroundNode.RemoveChild(singleDragNode);
				singleDragNode = null;
			}
		}
		
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// The borders are built from Width and Height, so they are rebuilt at the new size,
			// each keeping its old brush and visibility.
			CreateRecordingFeedback();
			CreateHoverFeedback();
			CreateHighlight();
		}
		
		protected override void OnPaint (System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint (e);
			// Stamped in milliseconds, after the base paint has finished.
			appState.WindowPaintTime = PUtil.CurrentTimeMillis;
		}
		#endregion

		#region Model - View Method Signatures

		#region PNode mapping
		// Method will convert PNodes to KSketch objects
		public KObject[] PNodesToKObjects(IList nodes)
		{
			if (nodes == null)
				return null;
			
			// Copy objects into new array
			KObject[] copy = new KObject[nodes.Count];
			
			for (int i = 0; i < nodes.Count ; i++)
			{
				// A Tag that is not a KObject throws InvalidCastException here.
				KObject obj = (KObject)((PNode)nodes[i]).Tag;
				
				if (obj == null)
				{
					System.Console.Error.WriteLine(
						"WARNING: There is no object associated with the PNode!");
				}
				
				// The result always has one slot per input node. A node without a Tag leaves null
				// in its slot, so callers must expect null entries.
				if (obj != null)
				{
					copy[i] = obj;
				}
			}
			
			return copy;
		}
		
		// Method will convert KSketch objects to PNodes
		public PNode[] KObjectsToPNodes(IList objects)
		{
			if (objects == null)
				return null;
			
			ArrayList arr = new ArrayList(objects.Count);
			
			for (int i = 0; i < objects.Count; i++)
			{
				// If KObject, retrieve PNode. If no PNode exists,
				// it will be ignored. For instance, updating a group does
				// not invoke any updates on a PNode counterpart
				if (objects[i] is KObject)
				{
					// Order is kept, but the result can be shorter than the input: non-KObject
					// entries and objects without a node are dropped.
					PNode pnode = (PNode)kObjTable[objects[i]];
					
					if (pnode != null)
					{
						arr.Add(pnode);
					}
				}
			}
			
			return (PNode[])arr.ToArray(typeof(PNode));
		}
		
		///<summary>
		///Returns the PNode associated with the given K-Sketch object
		///Returns null if the no correspondence exist
		///For instance, changes do not have a PNode object.
		///</summary>
		///<param name="obj">K-Sketch object</param>
		///<returns>PNode corresponding to the object</returns>
		public PNode KObjectToPNode(KObject obj)
		{
			// obj must not be null, because the Hashtable indexer throws on a null key.
			PNode node = (PNode)kObjTable[obj];
			if (node != null)
			{
				return node;
			}
			
			return null;
		}
		#endregion

		#region PStroke mapping
		public PStroke[] KObjectsToPStrokes(IList objects)
		{
			if (objects == null)
				return null;
			
			ArrayList arr = new ArrayList(objects.Count);
			
			for (int i = 0; i < objects.Count; i++)
			{
				// Search through hash table for corresponding PNodes
				if (objects[i] is KObject)
				{
					PNode pnode = (PNode)kObjTable[objects[i]];
					
					// Nodes that are not PStrokes are dropped, along with unmapped objects.
					if (pnode != null && pnode is PStroke)
					{
						arr.Add(pnode);
					}
				}
			}
			
			return (PStroke[])arr.ToArray(typeof(PStroke));
		}
		
		///<summary>
		///Returns the PStroke associated with the given K-Sketch object
		///Returns null if the no correspondence exist
		///For instance, data for KMotionPaths are not rendered on screen with pstroke
		///</summary>
		///<param name="obj">K-Sketch object</param>
		///<returns>PStroke corresponding to the object</returns>
		public PStroke KObjectToPStroke(KObject obj)
		{
			object node = kObjTable[obj];
			
			if (node != null && node is PStroke)
			{
				return (PStroke)node;
			}
			
			return null;
		}
		#endregion
		
		///<summary>
		///finds the center of array of nodes
		///</summary>
		///<param name="nodes">nodes to find center of</param>
		///<returns>center</returns>
		public static PointF ComputeCenter(PNode[] nodes)
		{
			RectangleF bounds = RectangleF.Empty;
			foreach (PNode pnode in nodes)
			{
				// RectangleF.IsEmpty is true when width or height is zero or less. A running union
				// that is still flat, such as one vertical line, is replaced by the next node's
				// bounds instead of joined.
				if (bounds.IsEmpty)
				{
					bounds = pnode.GlobalBounds;
				}
				else
				{
					bounds = RectangleF.Union(bounds, pnode.GlobalBounds);
				}
			}
			
			// The centre is truncated toward zero into a Point, so it holds whole numbers only. X
			// 10 and Width 31 give 25, and an empty array gives (0, 0).
			return new Point((int)(bounds.X + bounds.Width / 2),
			                 (int)(bounds.Y + bounds.Height / 2));
		}
		#endregion

		#region Order of Presentation
		///<summary>
		///Move corresponding PNodes to be above of the siblings
		///almost in the most recent stroke group succession
		///</summary>
		///<param name="kobjects"></param>
		public bool MoveUp(ICollection kobjects)
		{
			bool success = false;
			
			ArrayList arr = new ArrayList(kobjects);
			
			// Key( KObject ) -> Value( Integer=> Index # of PNode in the sibling tree )
			Hashtable hash = new Hashtable();
			
			// Get actual index order of PNodes
			foreach (KObject kobj in arr)
			{
				PNode node = KObjectToPNode(kobj);
				// Every object must already have a node with a parent. Unlike the single-object
				// MoveUp, a missing one throws here instead of returning false.
				int index = node.Parent.IndexOfChild(node);
				hash[kobj] = index;
			}
			
			// Order the selected kobjects least to greatest by index on PNode sibling tree
			arr.Sort(new MapComparer(hash, true));
			
			// Rather than adding MoveUp method to PStroke class, essentially
			// the same effect is incorporated in KCanvas instance method. (Because
			// we would like to make a guarantee that we preserve the group's order)
			
			// For condition when the head of the array needs to be skipped like
			//  [ 2 0 1 ]
			// The next stoke with index "0" should not be moved to the right place
			int stuckIndex = -1;
			
			// Call the updated method "MoveUp()" appropriately;
			// not only replaces the stroke's parent
			// but also makes sure siblings are grouped together
			for (int i = 0; i < arr.Count; i++)
			{
				// The indices in hash are read before any move. A successful move only swaps a
				// node with its predecessor, so later recorded indices still hold. With selected 2
				// and 3, both move down one and stay adjacent in their old order.
				KObject kobj = (KObject)arr[i];

				// Get array index
				int index = (int)hash[kobj];
				
				// Occurs when at least one item in the selection
				// was shown to be unable to be reparented.
				if (stuckIndex + 1 == index)
				{
					// A selected node directly after one that stayed put stays as well, because
					// passing it would break the selection's order. With selected indices 0, 1 and
					// 3, nodes 0 and 1 stay and 3 moves to 2.
					stuckIndex = index;

					continue;
				}
				
				// Move the K-Sketch object up or return false if failed to reparent.
				if (!MoveUp(kobj))
				{
					// A failed move makes this index the new stop, so the node right after it is
					// skipped too.
					stuckIndex = index;

					continue;
				}
				
				success = true;
				// After a successful move the chain is broken, so the next node is tried on its
				// own.
				stuckIndex = -1;
			}
			
			return success;
		}
		
		///<summary>
		///Move corresponding PNode to be above of the siblings
		///almost in the most recent stroke group succession
		///</summary>
		///<param name="kobject">kobject to move up</param>
		///<returns>whether move succeeds</returns>
		public bool MoveUp(KObject kobject)
		{
			PNode node = KObjectToPNode(kobject);
			
			// Skip if PNode does not exist
			if (node == null)
				return false;

			PNode parent = node.Parent;
			
			// Skip if parent does not exist
			if (parent == null)
				return false;
			
			int index = parent.IndexOfChild(node);
			
			// If the index is 0, no more nodes can be shifted upward
			// Occurs when the visual ordering is unchanged
			if (index <= 0)
				return false;
			
			// Remove PNode from its parent and re-add at lower index in the list
			parent.RemoveChild(index);
			// Removing first shifts the later siblings down by one, so inserting at index-1 swaps
			// the node with its previous sibling. A node at 3 ends at 2, and the old 2 moves to 3.
			// Piccolo paints lower child indices first, so this puts the node behind that sibling.
			parent.AddChild(index-1, node);
			
			return true;
		}
		
		///<summary>
		///Move corresponding PNodes to be below of the siblings
		///almost in the most recent stroke group succession
		///</summary>
		///<param name="kobjects"></param>
		public bool MoveDown(ICollection kobjects)
		{
			bool success = false;
			
			ArrayList arr = new ArrayList(kobjects);
			
			// Key( KObject ) -> Value( Integer=> Index # of PNode in the sibling tree )
			Hashtable hash = new Hashtable();
			
			// Get actual index order of PNodes
			foreach (KObject kobj in arr)
			{
				PNode node = KObjectToPNode(kobj);
				// Same rule as MoveUp: every object needs a node with a parent, or this line
				// throws.
				int index = node.Parent.IndexOfChild(node);
				hash[kobj] = index;
			}
			
			// Order the selected kobjects greatest to least by index on PNode sibling tree
			arr.Sort(new MapComparer(hash, false));
			
			// Rather than adding MoveDown method to PStroke class, essentially
			// the same effect is incorporated in KCanvas instance method. (Because
			// we would like to make a guarantee that we preserve the group's order)
			
			// For condition when the head of the array needs to be skipped like
			//  [ 2 0 1 ]
			// The next stoke with index "0" should not be moved to the right place
			int stuckIndex = -1;
			
			// Call the updated method "MoveDown()" appropriately;
			// not only replaces the stroke's parent
			// but also makes sure siblings are grouped together
			for (int i = 0; i < arr.Count; i++)
			{
				KObject kobj = (KObject)arr[i];

				// Get array index
				int index = (int)hash[kobj];
				
				// Occurs when at least one item in the selection
				// was shown to be unable to be reparented.
				if (stuckIndex - 1 == index)
				{
					// This mirrors MoveUp with indices taken from the top down. The last child
					// fails in MoveDown and so starts the chain: with five children and selected
					// 4, 3 and 1, nodes 4 and 3 stay and 1 moves to 2.
					stuckIndex = index;

					continue;
				}
				
				// Move the K-Sketch object down or return false if failed to reparent.
				if (!MoveDown(kobj))
				{
					stuckIndex = index;

					continue;
				}
				
				success = true;
				stuckIndex = -1;
			}
			
			return success;
		}
		
		///<summary>
		///Move corresponding PNode to be below of the siblings
		///almost in the most recent stroke group succession
		///</summary>
		///<param name="kobject">kobject to move down</param>
		///<returns>whether move succeeds</returns>
		public bool MoveDown(KObject kobject)
		{
			PNode node = KObjectToPNode(kobject);
			
			// Skip if PNode does not exist
			if (node == null)
				return false;

			PNode parent = node.Parent;
			
			// Skip if parent does not exist
			if (parent == null)
				return false;
			
			int index = parent.IndexOfChild(node);
			
			// IndexOfChild gives a negative value when the node is not among the parent's
			// children.
			if (index < 0)
				return false;
			
			// If the index is at maximum, no more nodes can be shifted downward
			// Occurs when the visual ordering is unchanged
			if (parent.ChildrenCount - 1 <= index)
				return false;
			
			// Remove PNode from its parent and re-add at higher index in the list
			parent.RemoveChild(index);
			// After removal the next sibling slides into index, so inserting at index+1 places the
			// node just after it: with children A B C, moving B gives A C B.
			parent.AddChild(index+1, node);
			
			return true;
		}
		#endregion
	}
}
