/*
 * Pen drag handlers for the sketch canvas. The base class stamps the app state's input service
 * time on every drag event. The eraser hides or erases strokes under a 20 by 20 square around the
 * pen, and a recordable base starts and stops drag recording on the time controller. The ink
 * handler turns the collected ink buffer into a stroke operation, timed when the drag was
 * recorded. Overrides call base first, so recording stops before the ink stroke is issued; a
 * separate handler forwards mouse-move positions to listeners.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.PiccoloX.Events;
using Microsoft.Ink;
using UMD.HCIL.PiccoloX.Nodes;
using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.PiccoloX.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.View;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Events
{
	/// <summary>
	/// DragEvents implement low-level dragging behavior
	/// These do non-dragging subclass-specific behavior 
	/// in their OnStart, OnEnd, and OnDrag methods
	/// Don't subclass this for new kinds of drag events
	/// Instead, subclass dragevent below.
	/// </summary>
	public abstract class KDragEventHandler:PStylusDragSequenceEventHandler 
	{
		public KDragEventHandler(bool enabled):base(enabled)
		{
		}

		protected override void OnStartDrag(Object sender, PInputEventArgs e)
		{
			base.OnStartDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			DebugInputServiceTime(canvas.AppState);
		}

		protected override void OnDrag(object sender, PInputEventArgs e)
		{
			base.OnDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			DebugInputServiceTime(canvas.AppState);
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e)
		{
			base.OnEndDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			DebugInputServiceTime(canvas.AppState);
		}

		/// <summary>
		/// Stores the current clock in milliseconds on the app state at drag start, at each drag
		/// step and at drag end.
		/// </summary>
		private void DebugInputServiceTime(KAppState appState)
		{
			long time = PUtil.CurrentTimeMillis;
			appState.InputServiceTime = time;
		}
	}

	public class KEraseEventHandler : KDragEventHandler
	{
		private KObjectSet toDelete;

		public KEraseEventHandler(bool enabled):base(enabled)
		{
			// Loads the eraser cursor from embedded resources; the finalizer disposes it.
			Cursor = new System.Windows.Forms.Cursor(System.Type.GetType("ALDEREN.KSketch.Resources.Resource"), "CErase.cur");
		}

		~KEraseEventHandler()
		{
			Cursor.Dispose();
		}
		
		protected override void OnActivate( Object sender, PInputEventArgs e )
		{
			base.OnActivate(sender, e);
      
			PInkCanvas canvas = (PInkCanvas) e.TopCamera.Canvas;
			canvas.DynamicRenderingType = PDynamicRenderingType.REALTIME;
		}

		protected override void OnDeactivate(object sender, PInputEventArgs e)
		{
			base.OnDeactivate ( sender, e );
		}

		protected override void OnStartDrag( Object sender, PInputEventArgs e )
		{
			base.OnStartDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			canvas.AppState.SelMgr.Selection = null;

			// When the model records drawing and no recording is running, the erase drag starts a
			// drag recording itself; OnEndDrag stops it.
			if (canvas.AppState.Model.RecDraw && !canvas.AppState.TimeCtrlr.Recording)
			{
				canvas.AppState.TimeCtrlr.DragRecordStartRequest();
			}

			// A 20 by 20 square centered on the pen. Passing it to StartSelection and EndSelection
			// yields the strokes it hits.
			RectangleF erasure = new RectangleF(e.CanvasPosition.X-10, e.CanvasPosition.Y-10, 20, 20);

            canvas.StartSelection(erasure, 0);
            StartErasure(canvas, canvas.EndSelection(erasure, 0));
		}

		protected override void OnDrag( object sender, PInputEventArgs e )
		{
			base.OnDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;

			RectangleF erasure = new RectangleF(e.CanvasPosition.X-10, e.CanvasPosition.Y-10, 20, 20);
            canvas.StartSelection(erasure, 0);
            UpdateErasure(canvas, canvas.EndSelection(erasure, 0));
		}

		protected override void OnEndDrag( Object sender, PInputEventArgs e )
		{
			base.OnEndDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;

			RectangleF erasure = new RectangleF(e.CanvasPosition.X-10, e.CanvasPosition.Y-10, 20, 20);
            canvas.StartSelection(erasure, 0);
            // FinishErasure runs before the recording stop below, so it still sees DragRecording
            // as true.
            FinishErasure(canvas, canvas.EndSelection(erasure, 0));
			
			if (canvas.AppState.TimeCtrlr.DragRecording)
			{
				canvas.AppState.TimeCtrlr.DragRecordStopRequest();
			}
		}

		void StartErasure(KCanvas canvas, PStroke[] strokes)
		{
			// toDelete collects hidden strokes across the whole drag; FinishErasure sets it back
			// to null.
			this.toDelete = new KObjectSet();
			this.UpdateErasure(canvas, strokes);
		}

		void UpdateErasure(KCanvas canvas, PStroke[] strokes)
		{
			strokes = FilterChanges(strokes);

			if (null != strokes)
			{
				// While recording, hit strokes are erased at the current time right away and are
				// never collected. Otherwise they are only hidden now and erased together at drag
				// end.
				if (canvas.AppState.TimeCtrlr.Recording)
				{
					this.IssueErasureOperation(canvas,strokes);
				}
				else
				{
					for (int i = 0; i < strokes.Length; i++)
					{
						KTimedPStroke pstroke = (KTimedPStroke)strokes[i];
						KStroke stroke = (KStroke)pstroke.Tag;
						// A stroke that starts at the current time is made fully transparent; an
						// older stroke is flagged as just disappeared instead.
						if (canvas.AppState.TimeCtrlr.TimeIndex == stroke.StartTime)
						{
							DrawingAttributes da = new DrawingAttributes();
							da.Transparency=255;
							pstroke.AttributesOverride = new PInkAttributes(da);
						}
						else
						{
							pstroke.JustDisappeared = true;
						}

						// Kept so that FinishErasure can erase all hidden strokes in one
						// operation.
						this.toDelete.Add(strokes[i]);
					}
				}
			}
		}

		void FinishErasure(KCanvas canvas, PStroke[] strokes)
		{
			this.UpdateErasure(canvas, strokes);

			// Outside drag recording, all hidden strokes go out as a single erase operation.
			if ((0 < this.toDelete.Count)
				&& (!canvas.AppState.TimeCtrlr.DragRecording))
            {
                this.IssueErasureOperation(
					canvas, 
					(PStroke[])this.toDelete.ToArray(typeof(PStroke)));
            }
			// When a drag recording collected nothing, as happens when strokes were erased while
			// recording, only the model's end time may change.
			if ((0 >= this.toDelete.Count)
				&& canvas.AppState.TimeCtrlr.DragRecording)
			{
				IssueSetEndTimeOperation(canvas);
			}
            this.toDelete = null;
		}

		private void IssueSetEndTimeOperation(KCanvas canvas)
		{
			// Only moves the end time forward. With the time index at 50 and the model end time at
			// 40, the end time becomes 50; with the index at 30, nothing changes.
			if (canvas.AppState.TimeCtrlr.TimeIndex 
				> canvas.AppState.Model.EndTime)
			{
				canvas.AppState.OpCtrlr.SetEndTime(
				canvas.AppState.TimeCtrlr.TimeIndex, 
				KLEntryType.OpTriggerFinishDragRecordErase);
			}
		}

		private void IssueErasureOperation(KCanvas canvas, PStroke[] strokes)
		{
			// Maps the canvas strokes back to model objects; nothing is issued for a null or empty
			// result.
			KObject[] target = canvas.PNodesToKObjects(strokes);
			if (null != target)
			{
				if (0 < target.Length)
				{
					canvas.AppState.OpCtrlr.EraseStrokes(
						new KSelection(canvas.AppState.Model, 
						KSelectionType.STROKES,
						target),
						canvas.AppState.TimeCtrlr.TimeIndex);
				}
			}
		}

		/// <summary>
		/// given an erasure selection, choose the strokes and only the strokes.
		/// </summary>
		/// <param name="selection">if a stroke and a change are hit</param>
		/// <returns>just the strokes in selection, or null if none.</returns>
		private PStroke[] FilterChanges(PStroke[] selection)
		{
			if (null == selection) { return null; }
			int count = 0;
			for (int i = 0; i < selection.Length; i++)
			{
				KObject ko = (KObject)(selection[i].Tag);
				if (ko is KChange) { count++; }
			}
			// An empty array also returns null, because its length equals the zero change count.
			if (selection.Length == count) { return null; } //all changes that were hit aren't allowed to be erased, so we choose none.
			
			// Example: hits of stroke, change, stroke give a two-element array holding both
			// strokes in their original order. With no changes, the same array is returned.
			if (0 != count)
			{
				PStroke[] result = new PStroke[selection.Length - count];
				int resultIndex = 0;

				for (int i = 0; i < selection.Length; i++)
				{
					KObject ko = (KObject)(selection[i].Tag);
					if (!(ko is KChange))
					{
						result[resultIndex] = selection[i];
						resultIndex++;
					}
				}

				return result;
			}
			else
			{
				return selection;
			}
		}

		protected override string ParamString
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(base.ParamString);

				return sb.ToString();
			}
		}
	}

	public abstract class KRecordableDragEventHandler : KDragEventHandler
	{
		private int startTimeIndex;
		private bool lastDragRecorded;

		public KRecordableDragEventHandler(bool enabled)
			: base(enabled)
		{
			// -1 means no drag has started yet.
			this.startTimeIndex = -1;
			this.lastDragRecorded = false;
		}

		protected int StartTimeIndex { get { return startTimeIndex; } }
		protected bool LastDragRecorded { get { return lastDragRecorded; } }
		protected override void OnStartDrag(Object sender, PInputEventArgs e)
		{
			base.OnStartDrag(sender, e);
			KCanvas canvas = (KCanvas)e.TopCamera.Canvas;

			// The time index at drag start becomes the start time of a timed stroke.
			this.startTimeIndex = canvas.AppState.TimeCtrlr.TimeIndex;
			if (this.ShouldRecord(canvas))
			{
				// Set even when recording was already running, so the drag counts as recorded
				// either way.
				this.lastDragRecorded = true;
				if (!canvas.AppState.TimeCtrlr.Recording)
				{
					canvas.AppState.TimeCtrlr.DragRecordStartRequest();
				}
			}
			else
			{
				this.lastDragRecorded = false;
			}
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e)
		{
			// Subclasses do their end-of-drag work after this call, so any drag recording has
			// already stopped by then.
			base.OnEndDrag(sender, e);
			KCanvas canvas = (KCanvas)e.TopCamera.Canvas;
			if (canvas.AppState.TimeCtrlr.DragRecording)
			{
				canvas.AppState.TimeCtrlr.DragRecordStopRequest();
			}
		}

		/// <summary>
		/// Can onverride with another behavior in order to not record when you shouldn't
		/// Please reference the click event of PointerToggle in KCanvas to see one use.
		/// </summary>
		/// <param name="canvas">Reference to probably use canvas.AppState.TimeCtrlr in some way.</param>
		protected virtual bool ShouldRecord(KCanvas canvas)
		{
			// By default, records whenever the time controller is set to record drags.
			return (canvas.AppState.TimeCtrlr.RecordDrags);
		}

		protected override string ParamString
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(base.ParamString);

				return sb.ToString();
			}
		}
	}

	/// <summary>
	/// record and strokes added in the timeline, so they're persisted.
	/// </summary>
	public class KInkCollectionEventHandler:KRecordableDragEventHandler
	{
		private KModel model;

		public KInkCollectionEventHandler(bool enabled, KModel model)
			: base(enabled)
		{
			this.model = model;

			Cursor = new System.Windows.Forms.Cursor(System.Type.GetType("ALDEREN.KSketch.Resources.Resource"), "CDraw.cur");
		}
		
		~KInkCollectionEventHandler()
		{
			Cursor.Dispose();
		}

		protected override void OnActivate( Object sender, PInputEventArgs e )
		{
			base.OnActivate(sender, e);
      
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			// Picks the pen from the app state's pen mode; any mode other than the four drawing
			// colors gets the transparent pen.
			switch(canvas.AppState.PenMode)
            {
                case KPenMode.DrawBlack:
                    canvas.InkDrawingAttributes = canvas.BlackPen;
                    break;
                case KPenMode.DrawRed:
                    canvas.InkDrawingAttributes = canvas.RedPen;
                    break;
                case KPenMode.DrawGreen:
                    canvas.InkDrawingAttributes = canvas.GreenPen;
                    break;
                case KPenMode.DrawBlue:
                    canvas.InkDrawingAttributes = canvas.BluePen;
                    break;
                default:
                    canvas.InkDrawingAttributes = canvas.TransparentPen;
                    break;
            }

			// Uses sprite rendering while drawing; OnDeactivate restores realtime rendering.
			canvas.DynamicRenderingType = PDynamicRenderingType.SPRITE;
		}

		protected override void OnDeactivate(object sender, PInputEventArgs e)
		{
			base.OnDeactivate ( sender, e );

			PInkCanvas canvas = (PInkCanvas)e.TopCamera.Canvas;
			canvas.DynamicRenderingType = PDynamicRenderingType.REALTIME;
		}

		protected override void OnStartDrag( Object sender, PInputEventArgs e )
		{
			base.OnStartDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;

			canvas.AppState.SelMgr.Selection = null;
		}

		protected override void OnEndDrag( Object sender, PInputEventArgs e )
		{
			base.OnEndDrag( sender, e );
			KCanvas canvas = (KCanvas) e.TopCamera.Canvas;
			
			// base.OnEndDrag has already stopped any drag recording, but LastDragRecorded and
			// StartTimeIndex still describe this drag.
			IssueOperation(canvas);
		}

		#region internal machinery

		/// <summary>
		/// The snapshot pattern -- no time to think about this, just get the drawing
		/// buffer and push it to the model
		/// </summary>
		protected void IssueOperation(KCanvas canvas)
		{
			if (0 < canvas.InkBufferCount)
			{
				// Copies the point buffer into a new array before building the stroke data.
				int[] points = new int[canvas.InkBufferCount];
				canvas.CopyInkBufferTo(points);

				KStrokeData newStroke = new KStrokeData(
					points, 
					canvas.InkBufferBounds, 
					canvas.InkDrawingAttributes,
					canvas.InkTabletProperties,
					canvas.InkSpaceToPixelScale);
				int timeIndex = canvas.AppState.TimeCtrlr.TimeIndex;

                // An unrecorded drag adds a stroke at the current time. A recorded drag spans from
                // its start index to the current index; a drag recorded from time 10 to 40 gives
                // AddTimedStroke(10, 40, newStroke).
                if (!this.LastDragRecorded)
                {
                    canvas.AppState.OpCtrlr.AddStroke(timeIndex, newStroke);
                }
                else
                {
                    canvas.AppState.OpCtrlr.AddTimedStroke(this.StartTimeIndex, timeIndex, newStroke);
                }
			}
		}

		protected override bool ShouldRecord(KCanvas canvas)
		{
			// Records when the model's draw-recording flag is set, even if the time controller
			// does not record drags.
			return (canvas.AppState.Model.RecDraw || base.ShouldRecord(canvas));
		}

		#endregion

		protected override string ParamString
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(base.ParamString);

				return sb.ToString();
			}
		}
	}

	public class KMouseMoveEventHandler:PBasicInputEventHandler
	{
		/// <summary>
		/// initialize me with a node in another canvas and i'll send
		/// the mouse positions of this canvas to that node
		/// for synchronization
		/// </summary>
		public KMouseMoveEventHandler(PNode _node)
		{
			node = _node;
		}

		public PNode node;
		public event KPointFDelegate MouseMoved;
		
		public override void OnMouseMove(object sender, PInputEventArgs e)
		{
			// Nothing is computed unless a listener is attached.
			if (null != MouseMoved)
			{
				// With a null node, the event's position is sent as it is; otherwise it is
				// converted into the node's coordinates.
				if (null == node)
				{
					MouseMoved(e.Position);
				}
				else
				{
					MouseMoved(e.GetPositionRelativeTo(node));
				}
			}
		}
		public override bool DoesAcceptEvent(PInputEventArgs e)
		{
			// Accepts only mouse-move events, so all other input passes this handler by.
			return (e.Type==PInputType.MOUSE_MOVE)?true:false;
		}
	}

	
}
