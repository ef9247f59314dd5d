/*
 * A time slider control built on Windows Forms. It draws second labels and their tics across the
 * top, a row of event tics or selection boxes in the middle, and a sunken channel with a draggable
 * thumb along the bottom. Times map to pixels linearly through TimeToThumbLeft and
 * ThumbLeftToTime, which use maximum and the channel width. Configure rebuilds that layout and
 * every cached event pixel position, so it runs after any change to size or range. Dragging the
 * thumb snaps it to nearby events and raises TimeChanged and Scroll. Dragging an event tic shows a
 * retimed preview and, on release, issues a move-in-time operation through the app state.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Components
{
	public partial class KTimeBar : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Supplies the log, the model end time, the selection manager and the operation
		/// controller. The mouse handlers and the snap computations read it without a null check,
		/// so it must be set before events are assigned or the user clicks.
		/// </summary>
		private KAppState appState;

		// Value support
		private static readonly int boxTop = 29;
		/// <summary>
		/// Y position of the second labels, measured from the top of the control.
		/// </summary>
		private static readonly int numTop = 4;
		/// <summary>
		/// Gap between each side of the control and the ends of the slider channel.
		/// </summary>
		private static readonly int borderLeftRight = 2;
		/// <summary>
		/// Width of one selection box. DrawSelectionEvent centres the box on the event's pixel and
		/// starts the following bar half this width to the right.
		/// </summary>
		private static readonly int boxWidth = 10;
		/// <summary>
		/// Height of the event tic row, which starts at boxTop; the selection bar runs through its
		/// middle.
		/// </summary>
		private static readonly int boxHeight = 20;
		private static readonly int snapThreshold = 6;// How close (in pixels) do we have to be to the event to snap to it
		private static readonly int selectThreshold = 6; // How close (in pixels) do we have to be to the event to select it
		/// <summary>
		/// Kept in raw units, not seconds. With the default TimeScale of .001, a time of 5000 is
		/// labelled as 5 s.
		/// </summary>
		private int time;// The time value of the time bar
		private int minimum;// The minimum value of the time bar
		/// <summary>
		/// Time at the right end of the channel and the divisor in TimeToThumbLeft, so the Maximum
		/// setter rejects anything not above zero.
		/// </summary>
		private int maximum = 5000;// The maximum value of the time bar
		/// <summary>
		/// Configure converts this to dragMaxX, the right limit for the thumb's centre. Event tic
		/// drags are not held to it.
		/// </summary>
		private int dragMaximum = 4000;// The maximum value that we can drag THE THUMB to
		private double timeScale = .001;// Scales the time values to seconds, for labeling, etc

		// Graphic Selection
		private bool showGraphicSelection = false;
		/// <summary>
		/// When both flags are on, ShowGraphicSelection wins in every choice of list except the
		/// colours picked in DrawEventTics.
		/// </summary>
		private bool showChangeSelection = false;
		private bool showTimeTics = true;
		/// <summary>
		/// Each event list has a matching snap list: the pixel x of every event, in the same index
		/// order. FindClosestIdx binary-searches a snap list, so snaps must stay in ascending
		/// order, and an index found there is then used directly on the event list.
		/// </summary>
		private KEventList graphicSelectionEvents = null;
		private KEventList changeSelectionEvents = null;
		private KEventList events = null;
		private ArrayList graphicSelectionEventSnaps = null;
		private ArrayList changeSelectionEventSnaps = null;
		private ArrayList eventSnaps = null;

		// Graphic Selection Dragging
		private KEventList dragEvents = null;
		/// <summary>
		/// Shared by thumb drags and event tic drags. draggedEventTime tells them apart: it is -1
		/// during a thumb drag.
		/// </summary>
		private bool dragging = false;
		/// <summary>
		/// In control coordinates for an event tic drag. For a thumb drag it is in thumb
		/// coordinates, because the thumb's own mouse events set it.
		/// </summary>
		private Point mouseDownPt, mousePrevPt;
		/// <summary>
		/// Taken at the press, so switching the alternate mode mid-drag does not change how the
		/// current drag moves events. False selects the pivot behaviour in UpdateEventDrag.
		/// </summary>
		private bool altModeWhenDragStarted;
		/// <summary>
		/// -1 means no tic was grabbed, and the mouse move and mouse up handlers then leave the
		/// events alone.
		/// </summary>
		private int draggedEventTime;
		/// <summary>
		/// Pixel x of the grabbed tic; the mouse's offset from the press point is added to it to
		/// get the new position.
		/// </summary>
		private int draggedEventPos;

		// Relative coordinates
		private KThumb thumb;
		/// <summary>
		/// Y of the selection bar and the dashed line: boxTop + boxHeight / 2 = 29 + 10 = 39.
		/// </summary>
		private int lineTop;
		private int boxLeft;
		/// <summary>
		/// The channel is drawn four pixels tall from channelTop, between channelLeft and
		/// channelRight.
		/// </summary>
		private int channelTop;
		private int channelLeft;
		private int channelRight = 0;
		/// <summary>
		/// Pixel limits for the thumb's centre, derived from minimum and dragMaximum and clamped to
		/// in SnapToEvents.
		/// </summary>
		private int dragMinX = 0;
		private int dragMaxX = 0;
		/// <summary>
		/// Baseline of the time tics, two pixels above the event row (27 with boxTop at 29).
		/// </summary>
		private int numTicBottom;

		// Relative rectangles
		private Rectangle eventTicRect = new Rectangle();
		/// <summary>
		/// These areas are hit-tested by the mouse handlers and used to limit repaints. Configure
		/// rebuilds them whenever the size or range changes.
		/// </summary>
		private Rectangle numTicRect = new Rectangle();
		private Rectangle upperRect = new Rectangle();
		private Rectangle sliderRect = new Rectangle();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public KTimeBar()
		{
			// InitializeComponent has to come first because Configure reads the thumb's size and
			// moves it.
			InitializeComponent();
			this.Configure();
			this.dragging = false;
			// Double buffering together with user painting lets OnPaint and OnPaintBackground
			// redraw only their regions without flicker.
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.UserPaint, true);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region propertiesAndDelegates
		[Description("The the value of time bar")]
		[Category("Behavior")]
		[DefaultValue(0)]
		[Bindable(true)]
		public int Time
		{
			get
			{
				return this.time;
			}
			set
			{
				// Assigning the current value raises nothing. The value is not clamped to Minimum
				// or DragMaximum here, and Scroll is not raised, because that event is reserved
				// for moves the user makes.
				if (this.time != value)
				{
					this.time = value;
					this.thumb.Left = TimeToThumbLeft(this.time);
					if (this.TimeChanged != null)
					{
						this.TimeChanged(this, new EventArgs());
					}
				}
			}
		}

		[Description("Scales time to seconds for labeling purposes")]
		[Category("Behavior")]
		[Bindable(true)]
		[DefaultValue(.001)]
		public double TimeScale {
			get {
				return this.timeScale;
			}
			set {
				// Only the label strip depends on the scale, so only numTicRect is repainted.
				if (this.timeScale != value) {
					this.timeScale = value;
					this.Invalidate(this.numTicRect);
				}
			}
		}

		[Description("The maximum value of the time bar")]
		[Category("Behavior")]
		[Bindable(true)]
		[DefaultValue(5000)]
		public int Maximum
		{
			get
			{
				return this.maximum;
			}
			set
			{
				// Values of zero or less are ignored, which keeps the divisor in TimeToThumbLeft
				// positive. A maximum below minimum pulls minimum to maximum - 1.
				if (this.maximum != value && value > 0)
				{
					this.maximum = value;
					if (this.maximum < this.minimum)
					{
						this.minimum = this.maximum - 1;
					}
					this.Configure();
				}
			}
		}

		[Description("The minimum value of the time bar")]
		[Category("Behavior")]
		[Bindable(true)]
		[DefaultValue(5000)]
		public int Minimum
		{
			get
			{
				return this.minimum;
			}
			set
			{
				// Negative values are ignored. If the new minimum passes maximum, maximum becomes
				// minimum + 1; for example, setting 6000 while maximum is 5000 makes maximum 6001.
				if (this.minimum != value && value >= 0)
				{
					this.minimum = value;
					if (this.minimum > this.maximum)
					{
						this.maximum = this.minimum + 1;
					}
					this.Configure();
				}
			}
		}

		[Description("The maximum value that the user can drag the thumb to")]
		[Category("Behavior")]
		[Bindable(true)]
		[DefaultValue(5000)]
		public int DragMaximum
		{
			get
			{
				return this.dragMaximum;
			}
			set
			{
				// Accepted only within 0 to maximum. Configure runs first so dragMaxX matches. If
				// the current time is now past the limit, it is pulled back through the Time
				// setter; for example, lowering the limit to 3000 at time 4000 moves the thumb and
				// raises TimeChanged.
				if (this.dragMaximum != value && value <= this.maximum && value >= 0)
				{
					this.dragMaximum = value;
					this.Configure();
					if (this.time > this.dragMaximum) {
						this.Time = this.dragMaximum;
					}
				}
			}
		}

		/// <summary>
		/// Raised by the Time setter and by thumb drags, before Scroll, whenever the time actually
		/// changes.
		/// </summary>
		[Description("Occurs when the time bar is moved")]
		[Category("Action")]
		public event System.EventHandler TimeChanged;

		/// <summary>
		/// Raised only by user actions, namely thumb drags and gutter jumps, after any TimeChanged.
		/// </summary>
		[Description("Occurs when the user drags the thumb")]
		[Category("Action")]
		public event System.EventHandler Scroll;

		public KEventList AllEvents
		{
			get
			{
				return this.events;
			}
			set
			{
				// The snaps are recomputed at once, and that reads the model end time, so AppState
				// must already be set when a non-empty list is assigned.
				if (this.events != value)
				{
					this.events = value;
					this.ComputeEventSnaps();
					// When a selection is shown, the highlighted boxes come from the selection
					// list, so the row is not repainted here.
					if (!this.showGraphicSelection && !this.showChangeSelection)
					{
						this.Invalidate(this.eventTicRect);
					}
				}
			}
		}

		public int NextEvent
		{
			get
			{
				// A linear scan for the first time strictly after Time, which relies on the time
				// list being ascending. It returns -1 when there is no later event or no list.
				if (this.events != null)
				{
					IList evts = this.events.GetTimeList();
					for (int i = 0; i < evts.Count; ++i)
					{
						if ((int)evts[i] > this.Time)
						{
							return (int)evts[i];
						}
					}
				}
				return -1;
			}
		}

		public int PrevEvent
		{
			get
			{
				// Scans backwards for the last time strictly before Time, or returns -1.
				if (this.events != null)
				{
					IList evts = this.events.GetTimeList();
					for (int i = evts.Count - 1; i >= 0; --i)
					{
						if ((int)evts[i] < this.Time)
						{
							return (int)evts[i];
						}
					}
				}
				return -1;
			}
		}

		public bool ShowGraphicSelection
		{
			get
			{
				return this.showGraphicSelection;
			}
			set
			{
				// The tic row is drawn differently in selection mode, so a change repaints it.
				if (this.showGraphicSelection != value)
				{
					this.showGraphicSelection = value;
					this.Invalidate(this.eventTicRect);
				}
			}
		}

		/// <summary>
		/// Whether the second labels and their tics are drawn; the event tics are drawn either way.
		/// </summary>
		public bool ShowTimeTics
		{
			get
			{
				return this.showTimeTics;
			}
			set
			{
				if (this.showTimeTics != value)
				{
					this.showTimeTics = value;
					this.Invalidate(this.numTicRect);
				}
			}
		}

		public KEventList GraphicSelectionEvents
		{
			get
			{
				return this.graphicSelectionEvents;
			}
			set
			{
				// The snaps are computed on assignment, so the other ways of changing the list,
				// such as StartEventDrag, go through this setter to keep them in step.
				if (this.graphicSelectionEvents != value)
				{
					this.graphicSelectionEvents = value;
					this.graphicSelectionEventSnaps = this.ComputeSelectionEventSnaps(this.graphicSelectionEvents);
					if (this.showGraphicSelection)
					{
						this.Invalidate(this.eventTicRect);
					}
				}
			}
		}

		public int NextGraphicSelectionEvent
		{
			get
			{
				// May return int.MaxValue when the list holds an event at that time; GotoNextEvent
				// skips such a result.
				if (this.graphicSelectionEvents != null)
				{
					for (int i = 0; i < this.graphicSelectionEvents.Count; ++i)
					{
						KEvent e = this.graphicSelectionEvents.GetByIndex(i);
						if (e.Time > this.Time)
						{
							return e.Time;
						}
					}
				}
				return -1;
			}
		}

		public int PrevGraphicSelectionEvent
		{
			get
			{
				// Walks from the end and returns the latest event before Time, or -1.
				if (this.graphicSelectionEvents != null)
				{
					for (int i = this.graphicSelectionEvents.Count - 1; i >= 0; --i)
					{
						KEvent e = this.graphicSelectionEvents.GetByIndex(i);
						if (e.Time < this.Time)
						{
							return e.Time;
						}
					}
				}
				return -1;
			}
		}

		public bool ShowChangeSelection
		{
			get
			{
				return this.showChangeSelection;
			}
			set
			{
				// Repaints only the tic row, as ShowGraphicSelection does.
				if (this.showChangeSelection != value)
				{
					this.showChangeSelection = value;
					this.Invalidate(this.eventTicRect);
				}
			}
		}

		public KEventList ChangeSelectionEvents
		{
			get
			{
				return this.changeSelectionEvents;
			}
			set
			{
				// As with GraphicSelectionEvents, the snaps are rebuilt here and the row is
				// repainted only while this selection is shown.
				if (this.changeSelectionEvents != value)
				{
					this.changeSelectionEvents = value;
					this.changeSelectionEventSnaps = this.ComputeSelectionEventSnaps(this.changeSelectionEvents);
					if (this.showChangeSelection)
					{
						this.Invalidate(this.eventTicRect);
					}
				}
			}
		}

		public int NextChangeSelectionEvent
		{
			get
			{
				// Same search as NextGraphicSelectionEvent, but over the change selection.
				if (this.changeSelectionEvents != null)
				{
					for (int i = 0; i < this.changeSelectionEvents.Count; ++i)
					{
						KEvent e = this.changeSelectionEvents.GetByIndex(i);
						if (e.Time > this.Time)
						{
							return e.Time;
						}
					}
				}
				return -1;
			}
		}

		public int PrevChangeSelectionEvent
		{
			get
			{
				// Same search as PrevGraphicSelectionEvent, but over the change selection.
				if (this.changeSelectionEvents != null)
				{
					for (int i = this.changeSelectionEvents.Count - 1; i >= 0; --i)
					{
						KEvent e = this.changeSelectionEvents.GetByIndex(i);
						if (e.Time < this.Time)
						{
							return e.Time;
						}
					}
				}
				return -1;
			}
		}

		public KAppState AppState
		{
			get
			{
				return this.appState;
			}
			set
			{
				// Reassigning the same state returns early, so the handler is never subscribed
				// twice.
				if (this.appState != value)
				{
					if (this.appState != null)
					{
						this.appState.UseAlternateModeChanged -= new KBoolDelegate(appState_UseAlternateModeChanged);
					}
					this.appState = value;
					// The handler is detached from the old state and attached to the new one.
					if (this.appState != null)
					{
						this.appState.UseAlternateModeChanged += new KBoolDelegate(appState_UseAlternateModeChanged);
					}
				}
			}
		}
		#endregion

		#region GUIOverrides
		/// <summary>
		/// A press on the event tics grabs the closest tic, if it is near enough, for retiming;
		/// a press in the slider beside the thumb jumps to the next or previous event.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			this.mouseDownPt = new Point(e.X, e.Y);
			this.mousePrevPt = this.mouseDownPt;
			// Cleared on every press, so a press outside the tic row cannot let later moves retime
			// a tic grabbed earlier.
			this.draggedEventTime = -1;
			if (this.eventTicRect.Contains(this.mouseDownPt))
			{
				this.AppState.Log.Add(KLEntryType.TimeBarEventTicMouseDown, e.X.ToString());
				this.altModeWhenDragStarted = this.AppState.UseAlternateMode;
				// Set even when no tic turns out to be close enough; draggedEventTime then stays
				// -1, and the moves and the release change nothing.
				this.dragging = true;
				this.StartEventDrag(e.X, e.Y);
			}
			else if (this.sliderRect.Contains(this.mouseDownPt))
			{
				this.AppState.Log.Add(KLEntryType.TimeBarGutterMouseDown, e.X.ToString());
				// In the slider strip but outside the thumb, since presses on the thumb go to the
				// thumb's own handlers.
				this.GotoNextEvent(e.X, e.Y);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
			// Only tic drags are handled here; thumb drags arrive through the thumb's events.
			if (this.dragging && this.draggedEventTime != -1)
			{
				this.UpdateEventDrag(e, false);
				// Updated after UpdateEventDrag, which compares against the previous point to skip
				// moves with no horizontal change.
				this.mousePrevPt = new Point(e.X, e.Y);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
			if (this.dragging && this.draggedEventTime != -1)
			{
				// The last update passes true, and that alone turns the preview into an operation.
				this.UpdateEventDrag(e, true);
			}
			this.dragging = false;

			// Reset the state of the drag events
			this.dragEvents = null;
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Direction depends on which side of the thumb's left edge the press falls; y is not used.
		/// The list searched follows the shown mode. A result of -1 (none), the current time or
		/// int.MaxValue leaves the time alone, but the jump is logged either way.
		/// </summary>
		private void GotoNextEvent(int x, int y)
		{
			int time;
			string direction;
			if (x > this.thumb.Location.X)
			{
				time = this.showGraphicSelection ? this.NextGraphicSelectionEvent :
					this.showChangeSelection ? this.NextChangeSelectionEvent : this.NextEvent;
				direction = "Forward";
			}
			else
			{
				time = this.showGraphicSelection ? this.PrevGraphicSelectionEvent :
					this.showChangeSelection ? this.PrevChangeSelectionEvent : this.PrevEvent;
				direction = "Back";
			}
			if (time != -1 && time != this.Time && time != int.MaxValue)
			{
				this.Time = time;
				if (this.Scroll != null)
				{
					this.Scroll(this, new EventArgs());
				}
			}
			this.AppState.Log.Add(KLEntryType.KUITimeBarJump, direction, this.AppState.TimeCtrlr.TimeIndex.ToString());
		}

		private void StartEventDrag(int x, int y)
		{
			bool found = false;
			// The same mode order as elsewhere picks which snap list is searched, and closest is
			// an index into the matching event list.
			int closest = this.showGraphicSelection ? this.FindClosestIdx(this.graphicSelectionEventSnaps, x) :
				this.showChangeSelection ? this.FindClosestIdx(this.changeSelectionEventSnaps, x) : this.FindClosestIdx(this.eventSnaps, x);
			if (closest != -1)
			{
				int evtX, evtTime;
				if (this.showGraphicSelection)
				{
					KEvent evt = this.GraphicSelectionEvents.GetByIndex(closest);
					evtX = (int)this.graphicSelectionEventSnaps[closest];
					evtTime = evt.Time;
					found = true;
				}
				else if (this.showChangeSelection)
				{
					KEvent evt = this.ChangeSelectionEvents.GetByIndex(closest);
					evtX = (int)this.changeSelectionEventSnaps[closest];
					evtTime = evt.Time;
					found = true;
				}
				else
				{
					KEvent evt = this.events.GetByIndex(closest);
					evtX = (int)this.eventSnaps[closest];
					evtTime = evt.Time;
					// With no selection shown, the first event cannot be grabbed when it holds no
					// objects; every other event can.
					found = (closest != 0 || evt.Objects.Count != 0);
				}

				// The press must be within selectThreshold pixels: a press at x 100 grabs a tic at
				// 104 but not one at 108.
				if (found && Math.Abs(x - evtX) <= KTimeBar.selectThreshold)
				{
					this.draggedEventTime = evtTime;
					this.draggedEventPos = evtX;
					this.AppState.Log.Add(KLEntryType.KUITimeBarBeginDrag,
						this.showGraphicSelection ? "(Graphic Selection)" : this.showChangeSelection ? "(Change Selection)" : "(No Selection)",
						this.draggedEventTime.ToString(), this.altModeWhenDragStarted ? "(This Tic Only)" : "(All After)");

					// Separate the objects?
					if (this.showGraphicSelection)
					{
						KSelection selection = this.appState.SelMgr.SelectionObject;
						selection.DepthIndex = 0;

						// Get the appliable graphics for the change without invoking it
						KChange change = null;
						foreach (KObject obj in this.GraphicSelectionEvents.GetByIndex(0).Objects)
						{
							if (obj is KChange)
							{
								change = (KChange)obj;
								break;
							}
						}
						// The first KChange on the earliest graphic selection event gives the
						// graphics it would affect at its start time. When the selection's
						// graphics differ, their subgraphs are separated by an applied operation,
						// the selection is refreshed with the returned modifications, and the
						// events are recomputed through the property setter, which also rebuilds
						// their snaps.
						if (!selection.GraphicsSet.SameAs(change.GetAffectedGraphics(change.StartTime)))
						{
							Hashtable modifications;
							KOperation op = this.appState.OpCtrlr.SeparateSubgraphs(selection, true, out modifications);
							this.appState.OpCtrlr.ApplyOperation(op);
							selection = selection.Freshen(modifications);
							this.GraphicSelectionEvents = selection.ComputeGraphicEvents(this.GraphicSelectionEvents.ReferenceTime);
						}
					}
				}
			}
		}

		private void thumb_MouseDown(object sender, MouseEventArgs e)
		{
			// Thumb coordinates: the thumb follows the pointer, so later moves measure from here.
			this.mouseDownPt = new Point(e.X, e.Y);
			// -1 marks this as a thumb drag, so the control's own mouse handlers do not retime any
			// event.
			this.draggedEventTime = -1;
			this.dragging = true;
			this.AppState.Log.Add(KLEntryType.TimeBarSlider, this.AppState.TimeCtrlr.TimeIndex.ToString());
		}

		private void thumb_MouseMove(object sender, MouseEventArgs e)
		{
			// e.X is in thumb coordinates, and the thumb moves under the pointer. For a press at
			// 20 inside the thumb, a move to 25 gives a delta of 5; the thumb shifts 5 pixels and
			// the pointer is back near 20, so each delta is the step since the last move.
			if (this.dragging && sender == this.thumb)
			{
				this.MoveThumb(e.X - this.mouseDownPt.X);
			}
		}

		private void thumb_MouseUp(object sender, MouseEventArgs e)
		{
			// Applied even when dragging is false, which lets the release settle the final
			// position.
			this.MoveThumb(e.X - this.mouseDownPt.X);
			this.dragging = false;
			this.AppState.Log.Add(KLEntryType.KUITimeBarEndDrag, this.AppState.TimeCtrlr.TimeIndex.ToString());
		}

		private void thumb_LocationChanged(object sender, EventArgs e)
		{
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// The channel ends, the drag limits and every snap position depend on the width.
			this.Configure();
			this.Invalidate();
		}

		#endregion

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// Only the slider area is erased here, then the channel is drawn; the upper area is
			// erased in OnPaint.
			base.OnPaintBackground (new PaintEventArgs(pevent.Graphics, Rectangle.Intersect(pevent.ClipRectangle, this.sliderRect)));
			this.DrawGutter(pevent.Graphics);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaintBackground (new PaintEventArgs(e.Graphics, Rectangle.Intersect(e.ClipRectangle, this.upperRect)));
			base.OnPaint (e);

			Graphics g = e.Graphics;
			// Event tics need a list, and the labels can be hidden with ShowTimeTics.
			if (e.ClipRectangle.IntersectsWith(this.eventTicRect) && this.events != null)
			{
				this.DrawEventTics(g);
			}
			if (this.showTimeTics && e.ClipRectangle.IntersectsWith(this.numTicRect))
			{
				this.DrawTimeTics(g);
			}
		}

		private void appState_UseAlternateModeChanged(bool b)
		{
		}

		#region drawingCode
		/// <summary>
		/// Picks the spacing from the current scale. With the default 328 by 94 size, the channel
		/// spans 284 pixels for 5000 units. 14 pixels cover about 0.246 s, so drawInterval rounds
		/// up to 1 s, and 56 pixels cover 0.985 s, so labelInterval is also 1. A quarter second
		/// measures 14 pixels and half a second 28, so both finer tic kinds are drawn, and the
		/// labels read 0 s to 5 s.
		/// </summary>
		private void DrawTimeTics(Graphics g)
		{
			int smallTicHeight = 1;
			int midTicHeight = 2;
			int bigTicHeight = 3;
			int minLabelTicWidth = 14;
			int minBigTicWidth = 56;
			int x = this.ScaledTimeToX(0);
			bool drawFourthTics = (this.ScaledTimeToX(.25) - x >= minLabelTicWidth);
			bool drawHalfTics = (this.ScaledTimeToX(.5) - x >= minLabelTicWidth);
			int drawInterval = (int)Math.Ceiling(this.XToScaledTime(x + minLabelTicWidth));
			int labelInterval = drawInterval * (int)Math.Ceiling(this.XToScaledTime(x + minBigTicWidth) / drawInterval);
			// Starts at the first multiple of the interval at or above the minimum time in
			// seconds.
			double scaledTime = drawInterval * Math.Ceiling(this.Minimum * this.TimeScale / drawInterval);
			
			// A zero interval would never advance scaledTime, so these guards keep the loops from
			// running forever.
			if (drawInterval > 0)
			{
				do
				{
					g.DrawLine(Pens.Black, this.ScaledTimeToX(scaledTime), this.numTicBottom, this.ScaledTimeToX(scaledTime), this.numTicBottom - bigTicHeight);
					if (drawInterval == 1)
					{
						if (drawFourthTics && scaledTime + .25 <= this.Maximum * this.TimeScale)
						{
							g.DrawLine(Pens.Black, this.ScaledTimeToX(scaledTime + .25), this.numTicBottom, this.ScaledTimeToX(scaledTime + .25), this.numTicBottom - smallTicHeight);
						}
						if (drawHalfTics && scaledTime + .5 <= this.Maximum * this.TimeScale)
						{
							g.DrawLine(Pens.Black, this.ScaledTimeToX(scaledTime + .5), this.numTicBottom, this.ScaledTimeToX(scaledTime + .5), this.numTicBottom - midTicHeight);
						}
						if (drawFourthTics && scaledTime + .75 <= this.Maximum * this.TimeScale)
						{
							g.DrawLine(Pens.Black, this.ScaledTimeToX(scaledTime + .75), this.numTicBottom, this.ScaledTimeToX(scaledTime + .75), this.numTicBottom - smallTicHeight);
						}
					}
				} while ((scaledTime += drawInterval) <= this.Maximum * this.TimeScale);
			}

			Font f = new Font("Arial", 10);
			// Labels are placed the same way, on multiples of labelInterval, and shifted five
			// pixels left of their tic.
			scaledTime = labelInterval * Math.Ceiling(this.Minimum * this.TimeScale / labelInterval);
			if (labelInterval > 0)
			{
				do
				{
					g.DrawString(string.Format("{0} s", (int)scaledTime), f, Brushes.Black,
						this.ScaledTimeToX(scaledTime) - 5,
						numTop);
				} while ((scaledTime += labelInterval) <= this.Maximum * this.TimeScale);
			}
			f.Dispose();
		}
		
		/// <summary>
		/// Draws a dashed line at lineTop from time 0 to the last event, then a tic the full height
		/// of the row at each event's time, taken from the enumerator's keys.
		/// </summary>
		private void DrawAllEventTics(Graphics g, KEventList drawEvents, Color color)
		{
			if (drawEvents != null && drawEvents.Count > 0)
			{
				Pen pLine = new Pen(color, 1);
				Pen pDash = new Pen(color, 1);
				pDash.DashStyle = DashStyle.Dash;

				int lastTime;
				// The dashed line runs from time 0 to the last event.
				lastTime = drawEvents.GetTime(drawEvents.Count - 1);
				g.DrawLine(pDash, this.TimeToX(0), this.lineTop, this.TimeToX(lastTime), this.lineTop);

				IDictionaryEnumerator etr = drawEvents.GetEnumerator();
				int evtTime;
				while (etr.MoveNext())
				{
					evtTime = (int)etr.Key;
					g.DrawLine(pLine, this.TimeToX(evtTime), KTimeBar.boxTop, this.TimeToX(evtTime), KTimeBar.boxTop + boxHeight);
				}
				pLine.Dispose();
				pDash.Dispose();
			}
		}

		/// <summary>
		/// Pairs each event with the next, so each box gets a bar running to its neighbour. The
		/// last event is paired with a new event at maxTime, and times past maxTime are drawn at
		/// maxTime. Callers pass only non-empty lists, since index 0 is read before the loop.
		/// </summary>
		private void DrawSelectionEvents(Graphics g, KEventList drawSelectionEvents,
			int maxTime, Pen pLine, Brush bLine, Pen pSymbol, Brush bSymbol)
		{
			if (drawSelectionEvents != null)
			{
				// Get all of the information for this event
				KEvent evt = new KEvent(-1);
				KEvent curEvt = null;
				KEvent nextEvt = new KEvent(-1);
				int curX = 0, nextX = 0;
				curEvt = drawSelectionEvents.GetByIndex(0);
				curX = this.TimeToX(Math.Min(curEvt.Time, maxTime));
				for (int i = 0; i < drawSelectionEvents.Count; ++i)
				{
					if (i + 1 < drawSelectionEvents.Count)
					{
						// Normal Case
						nextEvt = drawSelectionEvents.GetByIndex(i + 1);
					}
					else
					{
						// The last event is always invisible
						nextEvt = new KEvent(maxTime);
					}
					nextX = this.TimeToX(Math.Min(nextEvt.Time, maxTime));

					this.DrawSelectionEvent(g, pLine, bLine, pSymbol, bSymbol, curEvt, curX, nextEvt, nextX);

					// The next pixel is carried forward, so each event's position is computed
					// once.
					curEvt = nextEvt;
					curX = nextX;
				}
			}
		}

		/// <summary>
		/// The box is centred on curX: with boxWidth 10 it starts at curX - 4 and is 9 wide, one
		/// pixel inside the row. The bar starts at curX + 5 and is drawn only if the event is
		/// VisibleAfter and there is room before nextX. With a brush, the bar is a filled rectangle
		/// twice the pen width tall, centred on lineTop; a 2-pixel pen spans lineTop - 2 to lineTop
		/// + 2.
		/// </summary>
		private void DrawSelectionEvent(Graphics g, Pen pLine, Brush bLine, Pen pSymbol, Brush bSymbol,
			KEvent evt, int curX, KEvent nextEvt, int nextX)
		{
			Rectangle rect = Rectangle.Empty;
			rect = new Rectangle(curX + 1 - KTimeBar.boxWidth / 2, KTimeBar.boxTop + 1, KTimeBar.boxWidth - 1, KTimeBar.boxHeight - 1);
			if (bSymbol != null)
			{
				g.FillRectangle(bSymbol, rect);
			}
			if (pSymbol != null)
			{
				g.DrawRectangle(pSymbol, rect);
			}
			int startX = curX + KTimeBar.boxWidth / 2;
			int endX = nextX;
			if (evt.VisibleAfter && startX < endX)
			{
				if (bLine == null)
				{
					g.DrawLine(pLine, startX, this.lineTop, endX, this.lineTop);
				}
				else
				{
					int w = (int)pLine.Width;
					rect = new Rectangle(startX + w / 2 - 1, this.lineTop - w, endX - startX - w, w*2);
					g.FillRectangle(bLine, rect);
					g.DrawRectangle(pLine, rect);
				}
			}
		}

		private void DrawEventTics (Graphics g)
		{
			// Priority: the drag preview, then the graphic selection, then the change selection,
			// then all events.
			KEventList highlightEvents = this.events;
			if (this.dragEvents != null)
			{
				highlightEvents = this.dragEvents;
			}
			else if (this.ShowGraphicSelection)
			{
				highlightEvents = this.graphicSelectionEvents;
			}
			else if (this.showChangeSelection)
			{
				highlightEvents = this.changeSelectionEvents;
			}

			Color base_color = Color.DarkGray;

			Pen p_black_thin = new Pen(Color.Black, 1);
			Pen p_black_medium = new Pen(Color.Black, 2);
			Pen p_black_thick = new Pen(Color.Black, 3);
			Pen p_gray_thin = new Pen(Color.FromArgb(198, 198, 198), 1);
			Pen p_gray_medium = new Pen(Color.FromArgb(198, 198, 198), 2);
			Pen p_gray_thick = new Pen(Color.FromArgb(198, 198, 198), 3);
			Pen p_red_thin = new Pen(Color.Magenta, 1);
			Pen p_red_medium = new Pen(Color.Magenta, 2);
			Pen p_red_thick = new Pen(Color.Magenta, 3);
			Pen p_pink_thin = new Pen(Color.FromArgb(255, 180, 255), 1);
			Pen p_pink_medium = new Pen(Color.FromArgb(255, 180, 255), 2);
			Pen p_pink_thick = new Pen(Color.FromArgb(255, 180, 255), 3);
			SolidBrush b_white = new SolidBrush(Color.FromArgb(232, 232, 232));

			// Bars for the unselected lists run to the last of all events, while the highlighted
			// list stops at its own last event.
			int absEndTime = this.events.GetTime(this.events.Count - 1);
			int highlightEndTime = (highlightEvents != null && highlightEvents.Count > 0) ? highlightEvents.GetTime(highlightEvents.Count - 1) : 0;
			// Layers are painted bottom up: all events in dark gray, then the faded selection
			// lists, then the highlighted list on top.
			if (this.showChangeSelection && highlightEvents != null && highlightEvents.Count > 0)
			{
				this.DrawAllEventTics(g, this.events, base_color);
				this.DrawSelectionEvents(g, this.graphicSelectionEvents, absEndTime, p_gray_medium, b_white, p_gray_medium, b_white);
				// During a drag, the undragged change selection shows in pink beneath the magenta
				// preview.
				if (highlightEvents == this.dragEvents)
				{
					this.DrawSelectionEvents(g, this.changeSelectionEvents, absEndTime, p_pink_medium, b_white, p_pink_medium, b_white);
				}
				this.DrawSelectionEvents(g, highlightEvents, highlightEndTime, p_red_medium, Brushes.White, p_red_medium, Brushes.White);
			}
			else if (this.showGraphicSelection && highlightEvents != null && highlightEvents.Count > 0)
			{
				this.DrawAllEventTics(g, this.events, base_color);
				if (highlightEvents == this.dragEvents)
				{
					this.DrawSelectionEvents(g, this.graphicSelectionEvents, absEndTime, p_gray_medium, b_white, p_gray_medium, b_white);
				}
				this.DrawSelectionEvents(g, highlightEvents, highlightEndTime, p_black_medium, Brushes.White, p_black_medium, Brushes.White);
			}
			else
			{
				// With no selection, the original tics stay visible in gray only during a drag,
				// behind the black preview.
				if (highlightEvents == this.dragEvents)
				{
					this.DrawAllEventTics(g, this.events, base_color);
				}
				this.DrawAllEventTics(g, highlightEvents, Color.Black);
			}
			
			// Every pen and the brush are created on each paint, so all are disposed before
			// returning.
			p_black_thin.Dispose();
			p_black_medium.Dispose();
			p_black_thick.Dispose();
			p_gray_thin.Dispose();
			p_gray_medium.Dispose();
			p_gray_thick.Dispose();
			p_red_thin.Dispose();
			p_red_medium.Dispose();
			p_red_thick.Dispose();
			p_pink_thin.Dispose();
			p_pink_medium.Dispose();
			p_pink_thick.Dispose();
			b_white.Dispose();
		}

		/// <summary>
		/// Paints a sunken channel with system colours: dark lines on the top edge and left end,
		/// light lines on the bottom edge and right end.
		/// </summary>
		private void DrawGutter(Graphics g)
		{
			Pen pLightGrey = new Pen(Color.FromKnownColor(KnownColor.Control), 1);
			Pen pLight = new Pen(Color.FromKnownColor(KnownColor.ControlLight), 1);
			Pen pLight2 = new Pen(Color.FromKnownColor(KnownColor.ControlLightLight), 1);
			Pen pDark = new Pen(Color.FromKnownColor(KnownColor.ControlDark), 1);
			Pen pDarkDark = new Pen(Color.FromKnownColor(KnownColor.ControlDarkDark), 1);

			g.DrawLine(pDark,  this.channelLeft, this.channelTop, this.channelRight, this.channelTop);
			g.DrawLine(pDarkDark,  this.channelLeft, this.channelTop + 1,  this.channelRight, this.channelTop + 1);
			g.DrawLine(pLight, this.channelLeft,  this.channelTop + 2, this.channelRight,  this.channelTop + 2);
			g.DrawLine(pLight2,  this.channelLeft, this.channelTop + 3, this.channelRight, this.channelTop + 3);
			g.DrawLine(pDark, this.channelLeft, this.channelTop, this.channelLeft, this.channelTop + 2);
			g.DrawLine(pLight,  this.channelRight - 1, this.channelTop + 1, this.channelRight - 1, this.channelTop + 2);
			g.DrawLine(pLight2,  this.channelRight, this.channelTop,  this.channelRight, this.channelTop + 3);

			pLightGrey.Dispose();
			pLight.Dispose();
			pLight2.Dispose();
			pDark.Dispose();
			pDarkDark.Dispose();
		}
		#endregion

		#region calculationCode

		/// <summary>
		/// Lays the control out from its size: the time labels with their tics just above the
		/// event boxes, the selection bar through the middle of the boxes, and below them the
		/// slider, whose channel runs through the middle of the thumb. Pixel positions of the
		/// events and the thumb are recomputed to match.
		/// </summary>
		private void Configure()
		{
			// 29 + 20 + 1 = 50, the same y the designer gives the thumb.
			int sliderTop = KTimeBar.boxTop + KTimeBar.boxHeight + 1;
			this.numTicBottom = KTimeBar.boxTop - 2;
			this.lineTop = KTimeBar.boxTop + KTimeBar.boxHeight / 2;
			this.channelLeft = KTimeBar.borderLeftRight;
			this.channelRight = this.Width - KTimeBar.borderLeftRight - 1;
			// Centres the channel on the thumb: 50 + 39 / 2 - 2 = 67.
			this.channelTop = sliderTop + this.thumb.Height / 2 - 2;
			// The channel ends must be set first, because TimeToX depends on them.
			this.dragMinX = this.TimeToX(this.minimum);
			this.dragMaxX = this.TimeToX(this.dragMaximum);

			this.numTicRect = new Rectangle(0, 0, this.Width, this.numTicBottom + 1);
			this.eventTicRect = new Rectangle(0, KTimeBar.boxTop, this.Width, KTimeBar.boxHeight + 1);
			this.upperRect = new Rectangle(0, 0, this.Width, sliderTop);
			this.sliderRect = new Rectangle(0, sliderTop, this.Width, this.Height - sliderTop);

			// Places the thumb for the current time without raising any event.
			this.thumb.Location = new Point(this.TimeToThumbLeft(this.time), sliderTop);
			// The cached pixel positions depend on the width, so they are all recomputed.
			this.ComputeEventSnaps();
			this.graphicSelectionEventSnaps = this.ComputeSelectionEventSnaps(this.graphicSelectionEvents);
			this.changeSelectionEventSnaps = this.ComputeSelectionEventSnaps(this.changeSelectionEvents);
			this.Invalidate();
		}

		/**
		 * Moves the thumb a given number of pixels and invokes the appropriate
		 * events if necessary.
		 * 
		 * delta :  The number of pixels to move the thumb
		 */
		private void MoveThumb(int delta)
		{
			if (delta != 0)
			{
				// Snapping works on the thumb's centre, which is where TimeToX places an event.
				int snapPosition = this.thumb.Location.X + this.thumb.Width / 2 + delta;
				int snapTime;
				this.SnapToEvents(ref snapPosition, out snapTime, true);
				// A move can change the pixel without changing the time, or the reverse when
				// snapping, so each is compared on its own. Scroll is raised if either changed.
				if (this.thumb.Left != snapPosition - this.thumb.Width / 2 || this.time != snapTime)
				{
					if (this.thumb.Left != snapPosition - this.thumb.Width / 2)
					{// Snap the thumb
						this.thumb.Left = snapPosition - this.thumb.Width / 2;
					}
					if (snapTime != this.time) {
						this.time = snapTime;
						if (this.TimeChanged != null) {
							this.TimeChanged(this, new EventArgs ());
						}
					}
					if (this.Scroll != null)
					{
						this.Scroll(this, new EventArgs());
					}
				}
			}
		}

		/**
		 * Modifies the snapPosition to be the pixel position of the event
		 * snapx is the position to check against.
		 * 
		 * snapPosition :  The position to snap to the nearest event.  If uses as an
		 *				he will input the current position and output the new position.
		 * 
		 * snapTime : The time to snap to.
		 * 
		 * snapToDragMax : Whether or not to snap to the maximum dragging time.
		 */
		private void SnapToEvents(ref int snapPosition, out int snapTime, bool snapToDragMax)
		{
			// Clamped to the drag range first, so the time read back always lies within minimum
			// and, when asked, dragMaximum.
			snapPosition = Math.Max(this.dragMinX, snapPosition);
			if (snapToDragMax)
			{
				snapPosition = Math.Min(this.dragMaxX, snapPosition);
			}
			snapTime = this.XToTime(snapPosition);
			int closest = this.showGraphicSelection ? this.FindClosestIdx(this.graphicSelectionEventSnaps, snapPosition) :
				this.showChangeSelection ? this.FindClosestIdx(this.changeSelectionEventSnaps, snapPosition) : this.FindClosestIdx(this.eventSnaps, snapPosition);
			if (closest != -1)
			{			
				int evtX, evtTime;
				if (this.showGraphicSelection)
				{
					KEvent evt = this.GraphicSelectionEvents.GetByIndex(closest);
					evtX = (int)this.graphicSelectionEventSnaps[closest];
					// Selection events at int.MaxValue stand for the end of the model, so they
					// snap to the model end time.
					evtTime = evt.Time == int.MaxValue ? this.appState.Model.EndTime : evt.Time;
				}
				else if (this.showChangeSelection)
				{
					KEvent evt = this.ChangeSelectionEvents.GetByIndex(closest);
					evtX = (int)this.changeSelectionEventSnaps[closest];
					evtTime = evt.Time == int.MaxValue ? this.appState.Model.EndTime : evt.Time;
				}
				else
				{
					evtX = (int)this.eventSnaps[closest];
					evtTime = this.events.GetTime(closest);
				}
				// Within snapThreshold (6) pixels the position and time jump to the event;
				// otherwise the raw position's time is kept.
				if (Math.Abs(snapPosition - evtX) <= KTimeBar.snapThreshold)
				{
					snapPosition = evtX;
					snapTime = evtTime;
				}
			}
			// At the drag limit the time is forced to exactly dragMaximum, whatever event is near;
			// for example, with dragMaxX at 250, a position of 260 becomes 250.
			if (snapToDragMax && snapPosition >= this.dragMaxX)
			{// Ignore showing the graphic selection or not
				snapPosition = this.dragMaxX;
				snapTime = this.dragMaximum;
			}
		}

		private void UpdateEventDrag(MouseEventArgs e, bool issueOperation)
		{
			// Moves with no horizontal change are skipped, but the final call always runs.
			if (this.mousePrevPt.X - e.X != 0 || issueOperation)
			{
				int newEndTime = this.appState.Model.EndTime;
				int deltaX = e.X - this.mouseDownPt.X;
				bool pivot = !this.altModeWhenDragStarted;

				// Snap the event position to the nearest snappable position
				int newTimePosition = this.draggedEventPos + deltaX;
				int snapTime;
				// No upper clamp here, so a tic can be dragged past DragMaximum.
				this.SnapToEvents(ref newTimePosition, out snapTime, false);
				int deltaTime = snapTime - this.draggedEventTime;

				// Modifications are collected only on release; before that only the preview list
				// is built.
				Hashtable modifications = issueOperation ? new Hashtable() : null;
				KEventList modifyEvents = this.events;
				// Only the all-events list may carry the model end time along with a moved event;
				// see EventDragAddEvent.
				bool useEndTimeEvent = true;
				if (this.showGraphicSelection)
				{
					modifyEvents = this.graphicSelectionEvents;
					useEndTimeEvent = false;
				}
				else if (this.showChangeSelection)
				{
					modifyEvents = this.changeSelectionEvents;
					useEndTimeEvent = false;
				}

				// Rebuilt from the unmodified list on every move, so the previews do not add up.
				this.dragEvents = new KEventList(modifyEvents.ReferenceTime);
				IDictionaryEnumerator etr = modifyEvents.GetEnumerator();
				int evtTime;
				KEvent evt;
				KObjectSet evtObjs;
				while (etr.MoveNext())
				{
					evtTime = (int)etr.Key;
					evt = (KEvent)etr.Value;
					evtObjs = evt.Objects;

					// In pivot mode, with events at 1000, 2000 and 3000 and the 2000 tic dragged
					// to 1500: 1000 stays, 2000 becomes 1500, and 3000 shifts to 2500. Dragged to
					// 2500 instead, 2000 becomes 2500 and 3000 becomes 3500. Events that are
					// overtaken collapse onto snapTime.
					if (pivot)
					{
						if (evtTime == int.MaxValue || (evtTime <= snapTime && evtTime < this.draggedEventTime))
						{// On the far left or far right of a selection, do nothing
							this.EventDragAddEvent(this.dragEvents, evtTime, evtTime, evtObjs, modifications, ref newEndTime, useEndTimeEvent);
						}
						else if (evtTime > snapTime && evtTime <= this.draggedEventTime)
						{
							this.EventDragAddEvent(this.dragEvents, evtTime, snapTime, evtObjs, modifications, ref newEndTime, useEndTimeEvent);
						}
						else
						{
							this.EventDragAddEvent(this.dragEvents, evtTime, evtTime + deltaTime, evtObjs, modifications, ref newEndTime, useEndTimeEvent);
						}
					}
					// Default applies the operation evenly over the time line so we don't do anything if we don't pivot
					else
					{
						// Only events between the old and new times move, onto snapTime. Dragging
						// the 2000 tic to 3500 moves both 2000 and 3000 to 3500 and leaves 1000 in
						// place.
						if (evtTime != int.MaxValue && ((evtTime > snapTime && evtTime <= this.draggedEventTime ) || (evtTime < snapTime && evtTime >= this.draggedEventTime)))
						{
							this.EventDragAddEvent(this.dragEvents, evtTime, snapTime, evtObjs, modifications, ref newEndTime, useEndTimeEvent);
						}
						else
						{
							this.EventDragAddEvent(this.dragEvents, evtTime, evtTime, evtObjs, modifications, ref newEndTime, useEndTimeEvent);
						}
					}
				}
				
				// Issue the operation
				if (issueOperation)
				{
					// One operation carries every object interval, the new end time, and the old
					// and new times of the dragged tic.
					this.appState.OpCtrlr.MoveAllObjectsInTime(modifications, newEndTime, this.draggedEventTime, snapTime);
				}
				this.Invalidate(this.eventTicRect);
			}
		}

		/**
		 * dragEvts :  The event list we are modifying.
		 *
		 * oldTime : The old time of the event.
		 *
		 * newTime : The new time of the event.
		 *
		 * evtObjs : The set of selections at this event.
		 *
		 * modifications : The list of objects to modify when issued.
		 *
		 * newEndTime : The new end time in case we move beyond the end.
		 *
		 * endTimeEvent : Whether or not this event is the end time event.
		 */
		private void EventDragAddEvent(KEventList dragEvts, int oldTime, int newTime, KObjectSet evtObjs, Hashtable modifications, ref int newEndTime, bool endTimeEvent)
		{
			// The preview always gets the event at its new time, even when nothing is collected.
			dragEvts.AddRange(newTime, evtObjs);
			if (modifications != null && oldTime != newTime)
			{
				// The end time grows to cover any later new time. For the all-events list, an
				// event sitting on the end time also carries it; for example, end 5000, with its
				// event dragged to 4000, gives 4000.
				if (newEndTime < newTime || (endTimeEvent && newEndTime == oldTime))
				{
					newEndTime = newTime;
				}

				KInterval interval;
				foreach (KObject obj in evtObjs)
				{
					// An object reached through two events reuses its earlier interval, so both
					// changes are kept. For an object spanning 1000 to 3000, moving 1000 to 1500
					// gives 1500 to 3000, and then moving 3000 to 3500 gives 1500 to 3500.
					interval = (KInterval)modifications[obj];
					if (interval == null)
					{
						interval = new KInterval(obj.StartTime, obj.EndTime);
					}
					interval = new KInterval(interval.Start == oldTime ? newTime : interval.Start,
						interval.End == oldTime ? newTime : interval.End);
					modifications[obj] = interval;
				}
			}
		}

		/// <summary>
		/// Returns null for a null or empty list, which FindClosestIdx treats as having no events.
		/// Times are capped at the model end time, so an event at int.MaxValue gets the end time's
		/// pixel.
		/// </summary>
		private ArrayList ComputeSelectionEventSnaps(KEventList selectionEvents)
		{
			ArrayList list = null;
			if (selectionEvents != null && selectionEvents.Count > 0)
			{
				list = new ArrayList(selectionEvents.Count);
				for (int i = 0; i < selectionEvents.Count; ++i)
				{
					int time = selectionEvents.GetByIndex(i).Time;
					list.Add(this.TimeToX(Math.Min(time, this.appState.Model.EndTime)));
				}
			}
			return list;
		}

		private void ComputeEventSnaps()
		{
			// Cleared first, so an empty or missing list leaves no stale positions behind.
			this.eventSnaps = null;
			if (this.events != null && this.events.Count > 0)
			{
				this.eventSnaps = new ArrayList(this.events.Count);
				IList evtTimes = this.events.GetTimeList();
				for (int i = 0; i < evtTimes.Count; ++i)
				{
					int time = (int)evtTimes[i];
					this.eventSnaps.Add(this.TimeToX(Math.Min(time, this.appState.Model.EndTime)));
				}
			}
		}

		/// <summary>
		/// Returns the index of the snap nearest x, or -1 for no list.
		/// </summary>
		private int FindClosestIdx(ArrayList list, int x)
		{
			if (list == null || list.Count == 0)
			{
				return -1;
			}
			else
			{
				int idx = list.BinarySearch(x);
				if (idx == list.Count)
				{
					return list.Count - 1;
				}
				else if (idx >= 0)
				{
					return idx;
				}
				else
				{
					// Not found: ~idx is the first larger element. With snaps 100 and 140, x 118
					// is 18 from 100 and 22 from 140, so index 0 is returned. A tie, such as x
					// 120, goes to the smaller index.
					int bigger = ~idx;
					int smaller = bigger - 1;
					bool validBigIdx = (bigger >= 0 && bigger < list.Count);
					bool validSmallIdx = (smaller >= 0 && smaller < list.Count);
					if (validBigIdx && !validSmallIdx)
					{
						return bigger;
					}
					else if (validSmallIdx && !validBigIdx)
					{
						return smaller;
					}
					else
					{
						int bigElem = (int)list[bigger];
						int smallElem = (int)list[smaller];
						if (Math.Abs(bigElem - x) < Math.Abs(smallElem - x))
						{
							return bigger;
						}
						else
						{
							return smaller;
						}
					}
				}
			}
		}

		private int TimeToX(int time)
		{
			// Pixel of the thumb's centre when the thumb sits at that time.
			return this.TimeToThumbLeft(time) + this.thumb.Width / 2;
		}

		private int XToTime(int x)
		{
			return this.ThumbLeftToTime(x - this.thumb.Width / 2);
		}

		private int ScaledTimeToX(double scaledTime)
		{
			// Seconds are converted back to raw units and rounded before mapping.
			return this.TimeToX((int)Math.Round(scaledTime / TimeScale));
		}

		private double XToScaledTime(int x)
		{
			return this.XToTime(x) * TimeScale;
		}

		/**
		 * This gives the local position the thumb SHOULD be at
		 * and not necessarily the actual position.
		 * 
		 * Example:
		 *		ThumbLeftToTime(thumb.Left) != time always
		 */
		private int TimeToThumbLeft(int time)
		{
			// Integer math, multiplying before dividing to keep precision. With channel ends 2 and
			// 325, a 39-pixel thumb and maximum 5000, time 2500 gives 2 + 284 * 2500 / 5000 = 144.
			// Time 2501 also gives 144, because the division truncates.
			return this.channelLeft + (this.channelRight - (this.channelLeft + this.thumb.Width)) * time / this.maximum;
		}

		/**
		 * This translates the local thumb position to
		 * the value it represents.
		 */
		private int ThumbLeftToTime(int x)
		{
			// The inverse of TimeToThumbLeft, also truncating: 144 gives 5000 * 142 / 284 = 2500,
			// so a time of 2501 reads back as 2500.
			return this.maximum * (x - this.channelLeft) / (this.channelRight - (this.channelLeft + this.thumb.Width)); 
		}
		#endregion

		#region CSharpComponents
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.thumb = new KThumb();
			this.SuspendLayout();
			// 
			// thumb
			// 
			this.thumb.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.thumb.Location = new System.Drawing.Point(25, 50);
			this.thumb.Name = "thumb";
			this.thumb.Size = new System.Drawing.Size(39, 39);
			this.thumb.TabIndex = 1;
			this.thumb.LocationChanged += new System.EventHandler(this.thumb_LocationChanged);
			this.thumb.MouseUp += new System.Windows.Forms.MouseEventHandler(this.thumb_MouseUp);
			this.thumb.MouseMove += new System.Windows.Forms.MouseEventHandler(this.thumb_MouseMove);
			this.thumb.MouseDown += new System.Windows.Forms.MouseEventHandler(this.thumb_MouseDown);
			// 
			// KTimeBar
			// 
			this.Controls.Add(this.thumb);
			this.Name = "KTimeBar";
			this.Size = new System.Drawing.Size(328, 94);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
