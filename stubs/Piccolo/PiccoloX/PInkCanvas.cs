// Stand-in for PiccoloX.NET (UMD.HCIL.PiccoloX.Components): PInkCanvas, a PCanvas that collects
// the ink of every mouse drag into a packet buffer (X, Y in HIMETRIC ink units at 96 dpi, a
// constant pressure, ms since the press), draws that ink live as DynamicRenderingType asks, keeps
// the registry of strokes created for PStroke nodes and hit-tests them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.PiccoloX.Events;
using UMD.HCIL.PiccoloX.Nodes;
using UMD.HCIL.PiccoloX.Util;

namespace UMD.HCIL.PiccoloX.Components
{
	/// <summary>
	/// Live ink: REALTIME and SPRITE draw the ink of the InkCollectionEventHandler's drags,
	/// PreviewOnly draws the ink of any drag, Disabled draws none.
	/// </summary>
	public enum PDynamicRenderingType { REALTIME, SPRITE, PreviewOnly, Disabled }

	public class PInkCanvas : PCanvas
	{
		/// <summary>Ink units per inch (HIMETRIC) and the screen resolution the canvas assumes.</summary>
		private const float INK_PER_INCH = 2540, DPI = 96;
		private const int PRESSURE = 127;

		private bool allowInteraction;
		private PInkAttributes inkDrawingAttributes = PInkAttributes.CreateDefaultInkAttributes();
		private PTabletProperties inkTabletProperties = PTabletProperties.CreateDefaultTabletProperties();
		private PDynamicRenderingType dynamicRenderingType = PDynamicRenderingType.REALTIME;
		private PStylusDragSequenceEventHandler inkCollectionEventHandler;
		private List<int> inkBuffer = new List<int>();
		private int[] lastInkDataEventData;
		private Stopwatch inkClock = new Stopwatch();
		private ArrayList strokes = new ArrayList();

		public PInkCanvas(bool allowInteraction)
		{
			this.allowInteraction = allowInteraction;
		}

		protected override bool InputEnabled { get { return allowInteraction; } }

		/// <summary>Attributes of the ink being collected.</summary>
		public PInkAttributes InkDrawingAttributes { get { return inkDrawingAttributes; } set { inkDrawingAttributes = value; } }

		/// <summary>Layout of the ink buffer's packets.</summary>
		public PTabletProperties InkTabletProperties { get { return inkTabletProperties; } }

		public PDynamicRenderingType DynamicRenderingType { get { return dynamicRenderingType; } set { dynamicRenderingType = value; Invalidate(); } }

		/// <summary>Ink units to pixels: 96 / 2540 on both axes, whatever the display.</summary>
		public PointF InkSpaceToPixelScale { get { return new PointF(DPI / INK_PER_INCH, DPI / INK_PER_INCH); } }

		public PointF GetInkSpaceToPixelScale(Graphics g) { return InkSpaceToPixelScale; }

		/// <summary>An ink point in pixels; the Graphics' transform is not applied.</summary>
		public PointF InkSpaceToPixel(Graphics g, PointF inkPoint)
		{
			PointF s = GetInkSpaceToPixelScale(g);
			return new PointF(inkPoint.X * s.X, inkPoint.Y * s.Y);
		}

		/// <summary>The handler that collects ink; the setter installs it as a canvas listener.</summary>
		public PStylusDragSequenceEventHandler InkCollectionEventHandler
		{
			get { return inkCollectionEventHandler; }
			set
			{
				if (inkCollectionEventHandler != null) RemoveInputEventListener(inkCollectionEventHandler);
				inkCollectionEventHandler = value;
				if (value != null) AddInputEventListener(value);
			}
		}

		/// <summary>Number of ints in the buffer of the current (or last) drag.</summary>
		public int InkBufferCount { get { return inkBuffer.Count; } }

		public void CopyInkBufferTo(int[] destination) { inkBuffer.CopyTo(destination); }

		/// <summary>Bounds of the buffer's points in ink units.</summary>
		public Rectangle InkBufferBounds
		{
			get
			{
				PTabletProperties tp = inkTabletProperties;
				int n = tp.PropertiesCount;
				if (inkBuffer.Count == 0) return Rectangle.Empty;
				int x0 = inkBuffer[tp.XIndex], y0 = inkBuffer[tp.YIndex], x1 = x0, y1 = y0;
				for (int i = 0; i < inkBuffer.Count; i += n)
				{
					x0 = Math.Min(x0, inkBuffer[i + tp.XIndex]); x1 = Math.Max(x1, inkBuffer[i + tp.XIndex]);
					y0 = Math.Min(y0, inkBuffer[i + tp.YIndex]); y1 = Math.Max(y1, inkBuffer[i + tp.YIndex]);
				}
				return Rectangle.FromLTRB(x0, y0, x1, y1);
			}
		}

		/// <summary>The packets of the latest ink event (one packet per mouse event).</summary>
		public int[] LastInkDataEventData { get { return lastInkDataEventData; } }

		/// <summary>Packets are taken synchronously from mouse events, so none are ever delayed.</summary>
		public void ProcessDelayedPacketsData() { }

		protected override void OnCanvasInput(PInputType type, PointF p)
		{
			if (type == PInputType.MOUSE_DOWN)
			{
				inkBuffer.Clear();
				inkClock.Reset();
				inkClock.Start();
			}
			PTabletProperties tp = inkTabletProperties;
			int[] packet = new int[tp.PropertiesCount];
			PointF s = InkSpaceToPixelScale;
			packet[tp.XIndex] = (int)Math.Round(p.X / s.X);
			packet[tp.YIndex] = (int)Math.Round(p.Y / s.Y);
			packet[tp.NormalPressureIndex] = PRESSURE;
			packet[tp.TimerTickIndex] = (int)inkClock.ElapsedMilliseconds;
			inkBuffer.AddRange(packet);
			lastInkDataEventData = packet;
			if (LiveInkShown) Invalidate();
		}

		private bool LiveInkShown
		{
			get
			{
				if (!Dragging || dynamicRenderingType == PDynamicRenderingType.Disabled) return false;
				if (dynamicRenderingType == PDynamicRenderingType.PreviewOnly) return true;
				return inkCollectionEventHandler != null && inkCollectionEventHandler.Dragging;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (!LiveInkShown || inkBuffer.Count == 0 || inkDrawingAttributes.Transparency == 255) return;
			PInkStroke live = new PInkStroke(inkBuffer.ToArray(), inkDrawingAttributes, inkTabletProperties, null);
			PStroke.DrawLines(e.Graphics, Color.FromArgb(255 - inkDrawingAttributes.Transparency, inkDrawingAttributes.Color),
				Math.Max(1, inkDrawingAttributes.Width * InkSpaceToPixelScale.X), live.GetPixelPoints(InkSpaceToPixelScale));
		}

		/// <summary>Registers ink for a PStroke; the result is what DeleteStroke takes.</summary>
		public PInkStroke CreateStroke(int[] data, PInkAttributes attributes, PTabletProperties properties, PStroke owner)
		{
			PInkStroke s = new PInkStroke(data, attributes, properties, owner);
			strokes.Add(s);
			return s;
		}

		public void DeleteStroke(PInkStroke stroke) { strokes.Remove(stroke); }

		/// <summary>Clears the ink, the registered strokes, the layer's children and the canvas listeners.</summary>
		public void ResetInk()
		{
			strokes.Clear();
			inkBuffer.Clear();
			lastInkDataEventData = null;
			Layer.RemoveAllChildren();
			foreach (PInputEventListener l in new ArrayList(Camera.Listeners))
			{
				RemoveInputEventListener(l);
			}
			inkCollectionEventHandler = null;
			Invalidate();
		}

		/// <summary>Begins a rectangle selection; EndSelection gives its result.</summary>
		public void StartSelection(RectangleF region, int mode) { }

		/// <summary>The PStrokes whose drawn ink meets the region (canvas coordinates).</summary>
		public PStroke[] EndSelection(RectangleF region, int mode)
		{
			ArrayList hits = new ArrayList();
			foreach (PInkStroke s in strokes)
			{
				PointF[] pts = GlobalPoints(s);
				if (pts == null) continue;
				RectangleF r = region;
				float half = Math.Max(1, s.Attributes.Width * InkSpaceToPixelScale.X) / 2;
				r.Inflate(half, half);
				for (int i = 0; i < pts.Length; i++)
				{
					if (r.Contains(pts[i]) || (i > 0 && SegmentMeets(pts[i - 1], pts[i], r)))
					{
						hits.Add(s.Owner);
						break;
					}
				}
			}
			return (PStroke[])hits.ToArray(typeof(PStroke));
		}

		/// <summary>The PStrokes with at least half their points inside the closed loop (canvas coordinates).</summary>
		internal PStroke[] StrokesInLasso(PointF[] loop)
		{
			ArrayList hits = new ArrayList();
			if (loop.Length < 3) return new PStroke[0];
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddPolygon(loop);
				foreach (PInkStroke s in strokes)
				{
					PointF[] pts = GlobalPoints(s);
					if (pts == null || pts.Length == 0) continue;
					int inside = 0;
					foreach (PointF p in pts) if (path.IsVisible(p)) inside++;
					if (inside * 2 >= pts.Length) hits.Add(s.Owner);
				}
			}
			return (PStroke[])hits.ToArray(typeof(PStroke));
		}

		/// <summary>A shown, pickable stroke's points in canvas coordinates, else null.</summary>
		private PointF[] GlobalPoints(PInkStroke s)
		{
			PNode n = s.Owner;
			if (!n.Pickable) return null;
			for (; n.Parent != null; n = n.Parent)
			{
				if (!n.Visible) return null;
			}
			if (n != Layer) return null;
			PointF[] pts = s.GetPixelPoints(InkSpaceToPixelScale);
			s.Owner.GlobalMatrix.TransformPoints(pts);
			return pts;
		}

		private static bool SegmentMeets(PointF a, PointF b, RectangleF r)
		{
			float length = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
			int steps = (int)Math.Ceiling(length);
			for (int i = 1; i < steps; i++)
			{
				float t = (float)i / steps;
				if (r.Contains(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y))) return true;
			}
			return false;
		}
	}
}
