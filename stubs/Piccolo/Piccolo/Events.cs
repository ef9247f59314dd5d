// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo.Event): input events as the canvas dispatches them
// (PInputEventArgs, PInputType), the listener interface and PBasicInputEventHandler, whose
// virtual callbacks the project overrides.
using System;
using System.Drawing;
using Microsoft.Ink;
using UMD.HCIL.Piccolo.Util;

namespace UMD.HCIL.Piccolo.Event
{
	public enum PInputType
	{
		MOUSE_MOVE, MOUSE_DOWN, MOUSE_DRAG, MOUSE_UP, CLICK, MOUSE_ENTER, MOUSE_LEAVE,
		STYLUS_IN_RANGE, STYLUS_OUT_OF_RANGE, STYLUS_BUTTON_DOWN, STYLUS_BUTTON_UP, SYSTEM_GESTURE
	}

	public interface PInputEventListener
	{
		void ProcessEvent(object sender, PInputEventArgs e);
	}

	public class PInputEventArgs : EventArgs
	{
		private PCamera camera;
		private PointF canvasPosition;
		private PInputType type;
		private SystemGesture gesture;
		internal PNode listenerNode;

		public PInputEventArgs(PCamera camera, PointF canvasPosition, PInputType type, SystemGesture gesture)
		{
			this.camera = camera;
			this.canvasPosition = canvasPosition;
			this.type = type;
			this.gesture = gesture;
		}

		public PCamera TopCamera { get { return camera; } }

		/// <summary>The pointer in canvas (global) coordinates.</summary>
		public PointF CanvasPosition { get { return canvasPosition; } }

		/// <summary>The pointer in the coordinates of the node whose listener gets the event.</summary>
		public PointF Position { get { return listenerNode == null ? canvasPosition : GetPositionRelativeTo(listenerNode); } }

		public PointF GetPositionRelativeTo(PNode node)
		{
			PMatrix m = node.GlobalMatrix;
			m.Invert();
			return m.Transform(canvasPosition);
		}

		public PInputType Type { get { return type; } }

		/// <summary>Pressed stylus buttons; the mouse stands in for a stylus with none pressed.</summary>
		public int StylusButtons { get { return 0; } }

		public SystemGesture SystemGestureData { get { return gesture; } }
	}

	public class PBasicInputEventHandler : PInputEventListener
	{
		public PBasicInputEventHandler() { }

		/// <summary>Filter applied before an event reaches the callbacks.</summary>
		public virtual bool DoesAcceptEvent(PInputEventArgs e) { return true; }

		public void ProcessEvent(object sender, PInputEventArgs e)
		{
			if (!DoesAcceptEvent(e)) return;
			switch (e.Type)
			{
				case PInputType.MOUSE_MOVE: OnMouseMove(sender, e); break;
				case PInputType.MOUSE_DOWN: OnMouseDown(sender, e); break;
				case PInputType.MOUSE_DRAG: OnMouseDrag(sender, e); break;
				case PInputType.MOUSE_UP: OnMouseUp(sender, e); break;
				case PInputType.CLICK: OnClick(sender, e); break;
				case PInputType.MOUSE_ENTER: OnMouseEnter(sender, e); break;
				case PInputType.MOUSE_LEAVE: OnMouseLeave(sender, e); break;
				case PInputType.STYLUS_IN_RANGE: OnStylusInRange(sender, e); break;
				case PInputType.STYLUS_OUT_OF_RANGE: OnStylusOutOfRange(sender, e); break;
				case PInputType.STYLUS_BUTTON_DOWN: OnStylusButtonDown(sender, e); break;
				case PInputType.STYLUS_BUTTON_UP: OnStylusButtonUp(sender, e); break;
				case PInputType.SYSTEM_GESTURE: OnSystemGesture(sender, e); break;
			}
		}

		public virtual void OnMouseMove(object sender, PInputEventArgs e) { }
		public virtual void OnMouseDown(object sender, PInputEventArgs e) { }
		public virtual void OnMouseDrag(object sender, PInputEventArgs e) { }
		public virtual void OnMouseUp(object sender, PInputEventArgs e) { }
		public virtual void OnClick(object sender, PInputEventArgs e) { }
		public virtual void OnMouseEnter(object sender, PInputEventArgs e) { }
		public virtual void OnMouseLeave(object sender, PInputEventArgs e) { }
		public virtual void OnStylusInRange(object sender, PInputEventArgs e) { }
		public virtual void OnStylusOutOfRange(object sender, PInputEventArgs e) { }
		public virtual void OnStylusButtonDown(object sender, PInputEventArgs e) { }
		public virtual void OnStylusButtonUp(object sender, PInputEventArgs e) { }
		public virtual void OnSystemGesture(object sender, PInputEventArgs e) { }

		/// <summary>Drag handlers take the press; only the first one on an event's route gets it.</summary>
		internal virtual bool IsDragHandler { get { return false; } }

		internal virtual bool AcceptsDrag { get { return false; } }

		/// <summary>The cursor shown while this handler is hovered, if any.</summary>
		internal virtual System.Windows.Forms.Cursor HoverCursor { get { return null; } }

		protected virtual string ParamString { get { return ""; } }

		public override string ToString() { return GetType().Name + "[" + ParamString + "]"; }
	}
}
