// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo): PCanvas, the WinForms control that paints its
// Layer (then its camera's overlay children) and turns mouse input into PInputEventArgs for the
// listeners of the node under the pointer, its ancestors and the canvas itself. The mouse stands
// in for a stylus: in range while over the control, no stylus buttons, and a press-release
// without movement is reported as a Tap system gesture.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Ink;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;

namespace UMD.HCIL.Piccolo
{
	public class PCanvas : Control
	{
		private const float TAP_TOLERANCE = 2;

		private PNode layer = new PNode();
		private PCamera camera;
		private RenderQuality animatingRenderQuality = RenderQuality.HighQuality;
		private RenderQuality interactingRenderQuality = RenderQuality.HighQuality;

		// Route (pairs of listener and node) of the press being dragged, or null.
		private ArrayList captured;
		private PointF pressPosition;
		private bool moved;
		// Pair of the drag handler the pointer hovers, or null.
		private object[] hovered;

		public PCanvas()
		{
			camera = new PCamera(this);
			layer.owner = this;
			BackColor = Color.White;
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		}

		/// <summary>The root of the painted scene; it starts empty.</summary>
		public PNode Layer { get { return layer; } }

		public PCamera Camera { get { return camera; } }

		public RenderQuality AnimatingRenderQuality { get { return animatingRenderQuality; } set { animatingRenderQuality = value; } }

		public RenderQuality InteractingRenderQuality { get { return interactingRenderQuality; } set { interactingRenderQuality = value; } }

		/// <summary>Adds a canvas-level listener: it gets every event after the nodes' listeners.</summary>
		public void AddInputEventListener(PInputEventListener l) { camera.AddInputEventListener(l); }

		public void RemoveInputEventListener(PInputEventListener l) { camera.RemoveInputEventListener(l); }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			// Mono's GDI+ clips rotated node transforms wrongly against a set clip (a rotated handle
			// shows as a stray sliver); the whole scene is repainted anyway.
			g.ResetClip();
			if ((captured != null ? interactingRenderQuality : animatingRenderQuality) == RenderQuality.HighQuality)
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
			}
			PPaintContext pc = new PPaintContext(g);
			layer.FullPaint(pc);
			camera.FullPaint(pc);
		}

		/// <summary>Called for each press, drag and release before the event is dispatched.</summary>
		protected virtual void OnCanvasInput(PInputType type, PointF canvasPosition) { }

		/// <summary>Whether mouse input is turned into events.</summary>
		protected virtual bool InputEnabled { get { return true; } }

		/// <summary>
		/// Listeners of the picked node, its ancestors and the canvas, in that order. Only the first
		/// drag handler that takes drags stays on the route.
		/// </summary>
		private ArrayList Route(PointF p)
		{
			ArrayList route = new ArrayList();
			bool dragTaken = false;
			for (PNode n = layer.Pick(p); n != null; n = n.Parent)
			{
				AddRoute(route, n.Listeners, n, ref dragTaken);
			}
			AddRoute(route, camera.Listeners, null, ref dragTaken);
			return route;
		}

		private static void AddRoute(ArrayList route, IList listeners, PNode node, ref bool dragTaken)
		{
			foreach (PInputEventListener l in listeners)
			{
				PBasicInputEventHandler h = l as PBasicInputEventHandler;
				if (h != null && h.IsDragHandler)
				{
					if (dragTaken || !h.AcceptsDrag) continue;
					dragTaken = true;
				}
				route.Add(new object[] { l, node });
			}
		}

		private void Dispatch(IList route, PInputType type, PointF p, SystemGesture gesture)
		{
			PInputEventArgs e = new PInputEventArgs(camera, p, type, gesture);
			foreach (object[] pair in route)
			{
				e.listenerNode = (PNode)pair[1];
				((PInputEventListener)pair[0]).ProcessEvent(pair[1] ?? (object)this, e);
			}
		}

		private object[] DragHandlerOf(IList route)
		{
			foreach (object[] pair in route)
			{
				PBasicInputEventHandler h = pair[0] as PBasicInputEventHandler;
				if (h != null && h.IsDragHandler) return pair;
			}
			return null;
		}

		/// <summary>Activates the drag handler that would take a press here; deactivates the previous one.</summary>
		private void UpdateHover(IList route, PointF p)
		{
			object[] next = route == null ? null : DragHandlerOf(route);
			if (hovered != null && (next == null || hovered[0] != next[0]))
			{
				Dispatch(new object[] { hovered }, PInputType.MOUSE_LEAVE, p, SystemGesture.None);
				hovered = null;
			}
			if (next != null && hovered == null)
			{
				hovered = next;
				Dispatch(new object[] { next }, PInputType.MOUSE_ENTER, p, SystemGesture.None);
			}
			Cursor c = hovered == null ? null : ((PBasicInputEventHandler)hovered[0]).HoverCursor;
			Cursor = c ?? Cursors.Default;
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			if (!InputEnabled) return;
			PointF p = PointToClient(MousePosition);
			Dispatch(Route(p), PInputType.STYLUS_IN_RANGE, p, SystemGesture.None);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (!InputEnabled || captured != null) return;
			PointF p = PointToClient(MousePosition);
			UpdateHover(null, p);
			Dispatch(Route(p), PInputType.STYLUS_OUT_OF_RANGE, p, SystemGesture.None);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (!InputEnabled) return;
			PointF p = new PointF(e.X, e.Y);
			if (captured != null)
			{
				if (Math.Abs(p.X - pressPosition.X) > TAP_TOLERANCE || Math.Abs(p.Y - pressPosition.Y) > TAP_TOLERANCE) moved = true;
				OnCanvasInput(PInputType.MOUSE_DRAG, p);
				Dispatch(captured, PInputType.MOUSE_DRAG, p, SystemGesture.None);
			}
			else
			{
				ArrayList route = Route(p);
				UpdateHover(route, p);
				Dispatch(route, PInputType.MOUSE_MOVE, p, SystemGesture.None);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (!InputEnabled || e.Button != MouseButtons.Left || captured != null) return;
			Focus();
			PointF p = new PointF(e.X, e.Y);
			ArrayList route = Route(p);
			UpdateHover(route, p);
			captured = route;
			pressPosition = p;
			moved = false;
			OnCanvasInput(PInputType.MOUSE_DOWN, p);
			Dispatch(captured, PInputType.MOUSE_DOWN, p, SystemGesture.None);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (!InputEnabled || e.Button != MouseButtons.Left || captured == null) return;
			PointF p = new PointF(e.X, e.Y);
			ArrayList route = captured;
			OnCanvasInput(PInputType.MOUSE_UP, p);
			if (!moved) Dispatch(route, PInputType.SYSTEM_GESTURE, p, SystemGesture.Tap);
			Dispatch(route, PInputType.MOUSE_UP, p, SystemGesture.None);
			captured = null;
			if (!moved) Dispatch(route, PInputType.CLICK, p, SystemGesture.None);
			if (ClientRectangle.Contains(e.X, e.Y))
			{
				UpdateHover(Route(p), p);
			}
			else
			{
				UpdateHover(null, p);
				Dispatch(Route(p), PInputType.STYLUS_OUT_OF_RANGE, p, SystemGesture.None);
			}
			Invalidate();
		}

		/// <summary>Whether a press is being dragged.</summary>
		protected bool Dragging { get { return captured != null; } }
	}
}
