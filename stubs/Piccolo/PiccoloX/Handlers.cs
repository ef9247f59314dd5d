// Stand-in for PiccoloX.NET (UMD.HCIL.PiccoloX.Events): PStylusDragSequenceEventHandler turns
// press/drag/release into start-drag/drag/end-drag (and hover into activate/deactivate with its
// Cursor); PInkSelectionEventHandler is the lasso: SelectedStrokes are the strokes inside the loop.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.PiccoloX.Nodes;

namespace UMD.HCIL.PiccoloX.Events
{
	public class PStylusDragSequenceEventHandler : PBasicInputEventHandler
	{
		// Handlers in the middle of a drag.
		private static Hashtable dragging = new Hashtable();

		private bool enabled;
		private bool active;
		private Cursor cursor;
		private PCanvas canvas;

		public PStylusDragSequenceEventHandler(bool enabled) { this.enabled = enabled; }

		/// <summary>Forgets every drag in progress.</summary>
		public static void Reset() { dragging.Clear(); }

		/// <summary>A disabled handler takes no drags and is not activated.</summary>
		public bool Enabled { get { return enabled; } set { enabled = value; } }

		/// <summary>True between OnActivate and OnDeactivate.</summary>
		public bool Active { get { return active; } }

		/// <summary>The cursor shown while the handler is active.</summary>
		public Cursor Cursor
		{
			get { return cursor; }
			set
			{
				cursor = value;
				if (active && canvas != null) canvas.Cursor = value ?? Cursors.Default;
			}
		}

		internal bool Dragging { get { return dragging.Contains(this); } }

		internal override bool IsDragHandler { get { return true; } }

		internal override bool AcceptsDrag { get { return enabled; } }

		internal override Cursor HoverCursor { get { return cursor; } }

		public override bool DoesAcceptEvent(PInputEventArgs e)
		{
			return enabled || active || Dragging;
		}

		public override void OnMouseEnter(object sender, PInputEventArgs e)
		{
			base.OnMouseEnter(sender, e);
			if (active || !enabled) return;
			active = true;
			canvas = e.TopCamera.Canvas;
			OnActivate(sender, e);
		}

		public override void OnMouseLeave(object sender, PInputEventArgs e)
		{
			base.OnMouseLeave(sender, e);
			if (!active) return;
			active = false;
			OnDeactivate(sender, e);
		}

		public override void OnMouseDown(object sender, PInputEventArgs e)
		{
			base.OnMouseDown(sender, e);
			if (Dragging || !enabled) return;
			dragging[this] = true;
			OnStartDrag(sender, e);
		}

		public override void OnMouseDrag(object sender, PInputEventArgs e)
		{
			base.OnMouseDrag(sender, e);
			if (Dragging) OnDrag(sender, e);
		}

		public override void OnMouseUp(object sender, PInputEventArgs e)
		{
			base.OnMouseUp(sender, e);
			if (!Dragging) return;
			dragging.Remove(this);
			OnEndDrag(sender, e);
		}

		public override void OnSystemGesture(object sender, PInputEventArgs e)
		{
			base.OnSystemGesture(sender, e);
			if (Dragging) OnDragSystemGesture(sender, e);
		}

		protected virtual void OnActivate(object sender, PInputEventArgs e) { }
		protected virtual void OnDeactivate(object sender, PInputEventArgs e) { }
		protected virtual void OnStartDrag(object sender, PInputEventArgs e) { }
		protected virtual void OnDrag(object sender, PInputEventArgs e) { }
		protected virtual void OnEndDrag(object sender, PInputEventArgs e) { }
		/// <summary>A system gesture (a Tap for a press-release without movement) during the drag.</summary>
		protected virtual void OnDragSystemGesture(object sender, PInputEventArgs e) { }

		protected override string ParamString
		{
			get { return base.ParamString + "enabled=" + enabled + ",active=" + active; }
		}
	}

	public class PInkSelectionEventHandler : PStylusDragSequenceEventHandler
	{
		private PStroke[] selectedStrokes = new PStroke[0];
		private ArrayList loop = new ArrayList();
		private PPath loopNode;

		public PInkSelectionEventHandler(bool enabled) : base(enabled) { }

		/// <summary>The strokes shown as selected; the setter moves the highlight to them.</summary>
		public PStroke[] SelectedStrokes
		{
			get { return selectedStrokes; }
			set
			{
				PStroke[] next = value ?? new PStroke[0];
				foreach (PStroke s in selectedStrokes)
				{
					if (Array.IndexOf(next, s) < 0) s.Selected = false;
				}
				foreach (PStroke s in next) s.Selected = true;
				selectedStrokes = next;
			}
		}

		/// <summary>Whether any of these strokes is selected.</summary>
		public bool SelectionContains(PStroke[] strokes)
		{
			foreach (PStroke s in strokes)
			{
				if (Array.IndexOf(selectedStrokes, s) >= 0) return true;
			}
			return false;
		}

		protected override void OnStartDrag(object sender, PInputEventArgs e)
		{
			base.OnStartDrag(sender, e);
			loop.Clear();
			loop.Add(e.CanvasPosition);
			loopNode = new PPath();
			loopNode.Brush = null;
			loopNode.Pen = new Pen(Color.Gray, 1);
			loopNode.Pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
			e.TopCamera.AddChild(loopNode);
			SelectedStrokes = null;
		}

		protected override void OnDrag(object sender, PInputEventArgs e)
		{
			base.OnDrag(sender, e);
			Extend(e);
		}

		protected override void OnEndDrag(object sender, PInputEventArgs e)
		{
			base.OnEndDrag(sender, e);
			Extend(e);
			e.TopCamera.RemoveChild(loopNode);
			loopNode = null;
		}

		private void Extend(PInputEventArgs e)
		{
			loop.Add(e.CanvasPosition);
			PointF[] pts = (PointF[])loop.ToArray(typeof(PointF));
			if (pts.Length >= 3)
			{
				PPath shown = PPath.CreatePolygon(pts);
				shown.Brush = null;
				shown.Pen = loopNode.Pen;
				int i = e.TopCamera.IndexOfChild(loopNode);
				if (i >= 0) e.TopCamera[i] = shown;
				loopNode = shown;
			}
			SelectedStrokes = ((PInkCanvas)e.TopCamera.Canvas).StrokesInLasso(pts);
		}
	}
}
