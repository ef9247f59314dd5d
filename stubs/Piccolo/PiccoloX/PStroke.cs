// Stand-in for PiccoloX.NET (UMD.HCIL.PiccoloX.Nodes): PStroke, a node that draws one ink stroke
// (points in ink units, drawn in pixels through the node transform) with its PInkAttributes or
// AttributesOverride, with a selection highlight; PInkStroke is the ink a canvas registers for it.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using UMD.HCIL.Piccolo;
using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.PiccoloX.Util;

namespace UMD.HCIL.PiccoloX.Nodes
{
	/// <summary>Ink registered with a PInkCanvas: the packets, their layout and the owning node.</summary>
	public class PInkStroke
	{
		public readonly int[] Data;
		public readonly PInkAttributes Attributes;
		public readonly PTabletProperties Properties;
		public readonly PStroke Owner;

		public PInkStroke(int[] data, PInkAttributes attributes, PTabletProperties properties, PStroke owner)
		{
			Data = data;
			Attributes = attributes;
			Properties = properties;
			Owner = owner;
		}

		public int Count { get { return Properties.PropertiesCount == 0 ? 0 : Data.Length / Properties.PropertiesCount; } }

		/// <summary>The points in pixels of the owner's local coordinates.</summary>
		public PointF[] GetPixelPoints(PointF inkToPixel)
		{
			PointF[] pts = new PointF[Count];
			int n = Properties.PropertiesCount;
			for (int i = 0; i < pts.Length; i++)
			{
				pts[i] = new PointF(Data[i * n + Properties.XIndex] * inkToPixel.X, Data[i * n + Properties.YIndex] * inkToPixel.Y);
			}
			return pts;
		}
	}

	public class PStroke : PNode
	{
		protected PInkCanvas canvas;
		protected PInkStroke stroke;
		protected bool selected;
		private bool secondarySelected;
		private PInkAttributes attributesOverride;
		private RectangleF bounds = RectangleF.Empty;

		public PStroke(int[] data, PInkAttributes attributes, PTabletProperties properties, PInkCanvas canvas)
		{
			this.canvas = canvas;
			stroke = canvas.CreateStroke(data, attributes, properties, this);
			UpdateBounds();
		}

		public bool Selected { get { return selected; } set { selected = value; InvalidatePaint(); } }

		/// <summary>Drawn with a second highlight colour (strokes selected along with motions).</summary>
		public bool SecondarySelected { get { return secondarySelected; } set { secondarySelected = value; InvalidatePaint(); } }

		/// <summary>Attributes drawn instead of the stroke's own; null restores them.</summary>
		public PInkAttributes AttributesOverride { get { return attributesOverride; } set { attributesOverride = value; InvalidatePaint(); } }

		private PInkAttributes DrawingAttributes { get { return attributesOverride ?? stroke.Attributes; } }

		/// <summary>Recomputes the bounds from the stroke's points and pen width.</summary>
		protected virtual void UpdateBounds()
		{
			PointF[] pts = stroke.GetPixelPoints(canvas.InkSpaceToPixelScale);
			if (pts.Length == 0)
			{
				bounds = RectangleF.Empty;
			}
			else
			{
				float x0 = pts[0].X, y0 = pts[0].Y, x1 = x0, y1 = y0;
				foreach (PointF p in pts)
				{
					x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
					x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
				}
				float half = Math.Max(1, stroke.Attributes.Width * canvas.InkSpaceToPixelScale.X) / 2 + 1;
				bounds = RectangleF.FromLTRB(x0 - half, y0 - half, x1 + half, y1 + half);
			}
			InvalidatePaint();
		}

		protected override RectangleF ContentBounds { get { return bounds; } }

		protected override bool ContentContains(PointF local)
		{
			if (stroke == null || !bounds.Contains(local)) return false;
			PointF[] pts = stroke.GetPixelPoints(canvas.InkSpaceToPixelScale);
			float half = Math.Max(1, DrawingAttributes.Width * canvas.InkSpaceToPixelScale.X) / 2 + 1;
			using (GraphicsPath path = new GraphicsPath())
			using (Pen pen = new Pen(Color.Black, half * 2))
			{
				if (pts.Length == 1) return bounds.Contains(local);
				path.AddLines(pts);
				return path.IsOutlineVisible(local, pen);
			}
		}

		protected override void Paint(PPaintContext paintContext)
		{
			if (stroke == null) return;
			Graphics g = paintContext.Graphics;
			PointF scale = canvas.GetInkSpaceToPixelScale(g);
			PointF[] pts = stroke.GetPixelPoints(scale);
			if (pts.Length == 0) return;
			PInkAttributes a = DrawingAttributes;
			float width = Math.Max(1, a.Width * scale.X);
			if (selected)
			{
				Color halo = secondarySelected ? Color.FromArgb(160, Color.Orange) : Color.FromArgb(160, Color.DeepSkyBlue);
				DrawLines(g, halo, width + 6, pts);
			}
			if (a.Transparency < 255)
			{
				DrawLines(g, Color.FromArgb(255 - a.Transparency, a.Color), width, pts);
			}
		}

		/// <summary>Draws a polyline with round caps and joins; a single point becomes a dot.</summary>
		internal static void DrawLines(Graphics g, Color color, float width, PointF[] pts)
		{
			if (pts.Length == 1)
			{
				using (Brush b = new SolidBrush(color)) g.FillEllipse(b, pts[0].X - width / 2, pts[0].Y - width / 2, width, width);
				return;
			}
			using (Pen pen = new Pen(color, width))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				g.DrawLines(pen, pts);
			}
		}

		/// <summary>Unregisters the stroke's ink from the canvas.</summary>
		public override void Dispose()
		{
			canvas.DeleteStroke(stroke);
			stroke = null;
		}
	}
}
