// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo): PNode, the scene-graph node (children, local
// PMatrix transform, visibility, picking, input listeners, painting through System.Drawing),
// PPaintContext and PCamera.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;

namespace UMD.HCIL.Piccolo
{
	public class PPaintContext
	{
		private Graphics graphics;

		public PPaintContext(Graphics g) { graphics = g; }

		/// <summary>The Graphics, already carrying the painted node's global transform.</summary>
		public Graphics Graphics { get { return graphics; } }
	}

	public class PNode : IDisposable
	{
		private ArrayList children = new ArrayList();
		private ArrayList listeners = new ArrayList();
		private PNode parent;
		private PMatrix matrix = new PMatrix();
		private bool visible = true;
		private bool pickable = true;
		private bool childrenPickable = true;
		private Brush brush;
		private object tag;
		/// <summary>Set on root nodes (layer, camera) so repaint requests reach the control.</summary>
		internal System.Windows.Forms.Control owner;

		public PNode() { }

		public void AddChild(PNode child) { AddChild(children.Count, child); }

		public void AddChild(int index, PNode child)
		{
			if (child.parent != null) child.parent.RemoveChild(child);
			child.parent = this;
			children.Insert(index, child);
			InvalidatePaint();
		}

		public void RemoveChild(PNode child) { RemoveChild(children.IndexOf(child)); }

		public PNode RemoveChild(int index)
		{
			if (index < 0) return null;
			PNode child = (PNode)children[index];
			children.RemoveAt(index);
			child.parent = null;
			InvalidatePaint();
			return child;
		}

		public void RemoveAllChildren()
		{
			while (children.Count > 0) RemoveChild(children.Count - 1);
		}

		/// <summary>The child's index, or -1 when the node is not a child.</summary>
		public int IndexOfChild(PNode child) { return children.IndexOf(child); }

		public int ChildrenCount { get { return children.Count; } }

		/// <summary>Gets a child; the setter replaces the child at that index.</summary>
		public PNode this[int i]
		{
			get { return (PNode)children[i]; }
			set
			{
				RemoveChild(i);
				AddChild(i, value);
			}
		}

		public PNode Parent { get { return parent; } }

		public bool Visible { get { return visible; } set { visible = value; InvalidatePaint(); } }

		public bool Pickable { get { return pickable; } set { pickable = value; } }

		public bool ChildrenPickable { get { return childrenPickable; } set { childrenPickable = value; } }

		/// <summary>Fill of the node's content; null paints no fill.</summary>
		public Brush Brush { get { return brush; } set { brush = value; InvalidatePaint(); } }

		public object Tag { get { return tag; } set { tag = value; } }

		/// <summary>A copy of the local transform; the setter copies its argument.</summary>
		public PMatrix Matrix
		{
			get { return (PMatrix)matrix.Clone(); }
			set { matrix = (PMatrix)value.Clone(); InvalidatePaint(); }
		}

		/// <summary>The live local transform.</summary>
		public PMatrix MatrixReference { get { return matrix; } }

		/// <summary>Composes m onto the local transform, acting before it (like PMatrix.Multiply).</summary>
		public void TransformBy(PMatrix m) { matrix.Multiply(m); InvalidatePaint(); }

		public void TranslateBy(float dx, float dy) { matrix.TranslateBy(dx, dy); InvalidatePaint(); }

		/// <summary>Moves the node's offset by dx, dy in its parent's coordinates.</summary>
		public void OffsetBy(float dx, float dy) { OffsetX += dx; OffsetY += dy; }

		public float OffsetX
		{
			get { return matrix.Offset.X; }
			set { matrix.Offset = new PointF(value, matrix.Offset.Y); InvalidatePaint(); }
		}

		public float OffsetY
		{
			get { return matrix.Offset.Y; }
			set { matrix.Offset = new PointF(matrix.Offset.X, value); InvalidatePaint(); }
		}

		/// <summary>The local-to-global transform: the parents' transforms act after this node's.</summary>
		internal PMatrix GlobalMatrix
		{
			get
			{
				PMatrix m = parent == null ? new PMatrix() : parent.GlobalMatrix;
				m.Multiply(matrix);
				return m;
			}
		}

		/// <summary>Bounds of the node's own content in local coordinates (empty for a plain node).</summary>
		protected virtual RectangleF ContentBounds { get { return RectangleF.Empty; } }

		/// <summary>Bounds of the node and its subtree in global coordinates.</summary>
		public RectangleF GlobalBounds
		{
			get
			{
				RectangleF r = ContentBounds;
				r = r.IsEmpty ? RectangleF.Empty : GlobalMatrix.Transform(r);
				foreach (PNode child in children)
				{
					RectangleF c = child.GlobalBounds;
					if (c.IsEmpty) continue;
					r = r.IsEmpty ? c : RectangleF.Union(r, c);
				}
				return r;
			}
		}

		/// <summary>Whether a local point lies on the node's content.</summary>
		protected virtual bool ContentContains(PointF local) { return ContentBounds.Contains(local); }

		/// <summary>Asks the control showing this node's tree to repaint.</summary>
		public void InvalidatePaint()
		{
			PNode root = this;
			while (root.parent != null) root = root.parent;
			if (root.owner != null) root.owner.Invalidate();
		}

		public void AddInputEventListener(PInputEventListener l) { listeners.Add(l); }

		public void RemoveInputEventListener(PInputEventListener l) { listeners.Remove(l); }

		internal IList Listeners { get { return listeners; } }

		/// <summary>Paints the node's own content; the default fills its content bounds with Brush.</summary>
		protected virtual void Paint(PPaintContext paintContext)
		{
			RectangleF r = ContentBounds;
			if (brush != null && !r.IsEmpty) paintContext.Graphics.FillRectangle(brush, r);
		}

		/// <summary>Paints this node and its subtree in child order, under the node's transform.</summary>
		internal void FullPaint(PPaintContext paintContext)
		{
			if (!visible) return;
			Graphics g = paintContext.Graphics;
			GraphicsState state = g.Save();
			g.MultiplyTransform(matrix.MatrixReference);
			Paint(paintContext);
			foreach (PNode child in children.ToArray()) child.FullPaint(paintContext);
			g.Restore(state);
		}

		/// <summary>
		/// The topmost pickable node under a point given in the parent's coordinates. Visibility does
		/// not matter: callers hide nodes that still catch input (the canvas-wide single-drag node).
		/// </summary>
		internal PNode Pick(PointF p)
		{
			// A node scaled to nothing covers no point.
			if (!matrix.MatrixReference.IsInvertible) return null;
			PMatrix inv = (PMatrix)matrix.Clone();
			inv.Invert();
			PointF local = inv.Transform(p);
			if (childrenPickable)
			{
				for (int i = children.Count - 1; i >= 0; i--)
				{
					PNode hit = ((PNode)children[i]).Pick(local);
					if (hit != null) return hit;
				}
			}
			return pickable && ContentContains(local) ? this : null;
		}

		public virtual void Dispose() { }
	}

	/// <summary>The viewpoint of a canvas; its children paint over the layer.</summary>
	public class PCamera : PNode
	{
		private PCanvas canvas;

		public PCamera(PCanvas canvas)
		{
			this.canvas = canvas;
			owner = canvas;
		}

		public PCanvas Canvas { get { return canvas; } }
	}
}
