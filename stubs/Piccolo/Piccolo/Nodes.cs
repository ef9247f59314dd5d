// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo.Nodes): PPath (a GraphicsPath filled with Brush and
// outlined with Pen), PText and PImage.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace UMD.HCIL.Piccolo.Nodes
{
	public class PPath : PNode
	{
		private GraphicsPath path = new GraphicsPath();
		private Pen pen = new Pen(Color.Black);

		public PPath() { }

		public static PPath CreateRectangle(float x, float y, float w, float h)
		{
			PPath p = new PPath();
			p.AddRectangle(x, y, w, h);
			return p;
		}

		public static PPath CreateLine(float x1, float y1, float x2, float y2)
		{
			PPath p = new PPath();
			p.path.AddLine(x1, y1, x2, y2);
			return p;
		}

		public static PPath CreatePolygon(PointF[] pts)
		{
			PPath p = new PPath();
			p.path.AddPolygon(pts);
			return p;
		}

		public void AddRectangle(float x, float y, float w, float h)
		{
			path.AddRectangle(new RectangleF(x, y, w, h));
			InvalidatePaint();
		}

		public void CloseFigure() { path.CloseFigure(); }

		public FillMode FillMode { get { return path.FillMode; } set { path.FillMode = value; InvalidatePaint(); } }

		/// <summary>The outline pen; null draws no outline.</summary>
		public Pen Pen { get { return pen; } set { pen = value; InvalidatePaint(); } }

		protected override RectangleF ContentBounds
		{
			get
			{
				if (path.PointCount == 0) return RectangleF.Empty;
				RectangleF r = path.GetBounds();
				if (pen != null) r.Inflate(pen.Width / 2, pen.Width / 2);
				// A horizontal or vertical line still has an area to hit and to bound.
				if (r.Width == 0 || r.Height == 0) r.Inflate(r.Width == 0 ? 0.5f : 0, r.Height == 0 ? 0.5f : 0);
				return r;
			}
		}

		protected override bool ContentContains(PointF local)
		{
			if (path.PointCount == 0) return false;
			if (Brush != null && path.IsVisible(local)) return true;
			return pen != null && path.IsOutlineVisible(local, pen);
		}

		protected override void Paint(PPaintContext paintContext)
		{
			Graphics g = paintContext.Graphics;
			if (Brush != null) g.FillPath(Brush, path);
			if (pen != null) g.DrawPath(pen, path);
		}
	}

	public class PText : PNode
	{
		private string text;
		private Font font = new Font(FontFamily.GenericSansSerif, 8);

		public PText(string text) { this.text = text; }

		public string Text { get { return text; } set { text = value; InvalidatePaint(); } }

		protected override RectangleF ContentBounds
		{
			get
			{
				using (Bitmap b = new Bitmap(1, 1))
				using (Graphics g = Graphics.FromImage(b))
				{
					return new RectangleF(PointF.Empty, g.MeasureString(text ?? "", font));
				}
			}
		}

		protected override void Paint(PPaintContext paintContext)
		{
			base.Paint(paintContext);
			// This stub always draws in black with a fixed 8-point sans-serif font at the node's
			// origin, unlike Piccolo.NET's PText, whose brush and font come from settable
			// properties.
			paintContext.Graphics.DrawString(text, font, Brushes.Black, 0, 0);
		}
	}

	public class PImage : PNode
	{
		private Image image;

		public PImage(Image image) { this.image = image; }

		protected override RectangleF ContentBounds { get { return new RectangleF(0, 0, image.Width, image.Height); } }

		protected override void Paint(PPaintContext paintContext)
		{
			paintContext.Graphics.DrawImage(image, 0, 0, image.Width, image.Height);
		}
	}
}
