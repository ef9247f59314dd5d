/*
 * Builds a complete shape body: fill styles, line styles, the two index bit counts, then the edge
 * records, written in that order. Callers add styles first, because each Add*Style call bumps the
 * bit count that AddSWFGraphicsPath and AddLine pass on to the style-change records. They then add
 * one path or polyline, which converts pixel coordinates to twips (×20) and returns its bounds in
 * the caller's units.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ALDEREN.KSketch.Export
{
	public partial struct SWF_SHAPEWITHSTYLE : SWFRecord
	{
		private SWF_FILLSTYLEARRAY	fillStyles;
		private	SWF_LINESTYLEARRAY	lineStyles;

		/// <summary>
		/// Two 4-bit fields, fill index bits then line index bits, written as one byte.
		/// </summary>
		private SWFBitValueChain	indexBits;
		private SWF_SHAPERECORDS	shapeRecords;
		
		/// <summary>
		/// An empty shape with both index counts at 0. The line array is made with room for
		/// lineStyleCapacity styles, since its Bytes needs it even when empty; the fill array is
		/// made on its first Add.
		/// </summary>
		public SWF_SHAPEWITHSTYLE(int fillStyleCapacity, int lineStyleCapacity) : this()
		{
			lineStyles	= new SWF_LINESTYLEARRAY(lineStyleCapacity);
			indexBits	= new SWFBitValueChain(2);
			indexBits.Add(new SWF_UB(0, 4));
			indexBits.Add(new SWF_UB(0, 4));
			shapeRecords = new SWF_SHAPERECORDS();
		}

		/// <summary>
		/// A shape with one line style of the given pixel width; that style's index is 1.
		/// </summary>
		public SWF_SHAPEWITHSTYLE(float width, Color color) : this(0, 1)
		{
			AddLineStyle(width, color);
		}

		public SWF_UB NFillBits	 { get { return (SWF_UB)indexBits[0]; } }
		public SWF_UB NLineBits  { get { return (SWF_UB)indexBits[1]; } }

		public int Bytes
		{
			get
			{
				// The 1 is the byte written by indexBits.
				int	bytes = 1 /* fill/line index counts */ + fillStyles.Bytes + lineStyles.Bytes;
				bytes += shapeRecords.Bytes;
				return bytes;
			}
		}

		public void Write(BinaryWriter writer)
		{
			fillStyles.Write(writer);
			lineStyles.Write(writer);
			indexBits.Write(writer);
			shapeRecords.Write(writer);
		}

		public void AddFillStyle(Color color)
		{
			fillStyles.Add(new SWF_FILLSTYLE_RGB(color));
			// NFillBits returns the element stored in indexBits, so this changes the value
			// written. The value counts the styles added, and as a bit count it holds the largest
			// index: one style gives 1 bit for index 1, two give 2 bits. Bits = 4 is the width of
			// the field itself.
			NFillBits.Value	+= 1;
			NFillBits.Bits	 = 4;
		}

		public void AddFillStyle(ushort bitmapId, Matrix matrix)
		{			
			fillStyles.Add(new SWF_FILLSTYLE_BITMAP_CLIPPED(bitmapId, matrix));
			NFillBits.Value	+= 1;
			NFillBits.Bits	 = 4;
		}

		public void AddLineStyle(float width, Color color)
		{
			// Converts pixels to twips: 2.5 becomes 50.
			lineStyles.Add(new SWF_LINESTYLE((ushort)Math.Round(width * 20f), color));
			NLineBits.Value	+= 1;
			NLineBits.Bits	 = 4;
		}

		/* Helper functions for shifting by a factor of 20 */
		private static Point ToSWFPoint(PointF point)			{ return new Point((int)Math.Round(point.X * 20f), (int)Math.Round(point.Y * 20f)); }
		private static PointF Delta(PointF point0, PointF point1)	{ return new PointF(point1.X - point0.X, point1.Y - point0.Y); }
		private static Point SWFDelta(Point point0, Point point1)	{ return new Point(point1.X - point0.X, point1.Y - point0.Y); }

		/// <summary>
		/// fillStyleIdx 0 means no fill; lineStyleIdx NEG_ONE means no line.
		/// </summary>
		public RectangleF AddSWFGraphicsPath(uint fillStyleIdx, uint lineStyleIdx, SWFGraphicsPath path)
		{
			int		state	= -1;
			PointF[]	pts	= new PointF[] { PointF.Empty, PointF.Empty, PointF.Empty };
			Point	last	= new Point(0, 0);
			Point	prev	= new Point(0, 0);
			Point	delta	= Point.Empty;

			for (int i = 0; i < path.Size; i++)
			{
				state = path.GetCoords(i, pts);

				switch (state)
				{
					case SWFGraphicsPath.MOVE_TO:	// move
						// A move sends the absolute twip position as its delta and resets the pen.
						// It also remembers the point that CLOSE returns to.
						last = ToSWFPoint(pts[0]);
						prev.X = last.X;
						prev.Y = last.Y;

						if (fillStyleIdx != 0)
							shapeRecords.AddStyleChange(last, fillStyleIdx, NFillBits.Value, true, lineStyleIdx, NLineBits.Value);
						else
							shapeRecords.AddStyleChange(last, lineStyleIdx, NLineBits.Value);
						break;

					case SWFGraphicsPath.LINE_TO:	// line
						// Each target is rounded to twips on its own and the delta is taken from
						// the rounded pen, so rounding errors never build up.
						delta = SWFDelta(prev, ToSWFPoint(pts[0]));
						prev.X += delta.X;
						prev.Y += delta.Y;

						shapeRecords.AddStraightEdge(delta); break;

					case SWFGraphicsPath.QUAD_TO:	// quadratic curve
						delta = SWFDelta(prev, ToSWFPoint(pts[0]));
						prev.X += delta.X;
						prev.Y += delta.Y;

						// The anchor delta is measured from the control point, not from the start.
						Point delta2 = SWFDelta(prev, ToSWFPoint(pts[1]));
						prev.X += delta2.X;
						prev.Y += delta2.Y;

						shapeRecords.AddQuadCurve(delta, delta2);
						break;

					case SWFGraphicsPath.CLOSE:	// close
						// Closes back to the last move point; a close that is already there adds
						// nothing.
						delta = SWFDelta(prev, last);
						prev.X += delta.X;
						prev.Y += delta.Y;

						shapeRecords.AddStraightEdge(delta);
						break;
				}
				
			}
			shapeRecords.AddEnd();

			// The bounds come from the path in its own coordinates, not in twips.
			RectangleF	bounds = path.BoundingBox();

			return bounds;
		}

		public RectangleF AddLine(uint lineStyleIdx, PointF[] pts)
		{
			Point		last	= Point.Empty;
			Point		prev	= Point.Empty;
			Point		delta	= Point.Empty;
			Rectangle	bounds	= Rectangle.Empty;

			for (int i = 0; i < pts.Length; i++)
			{
				// The first delta is measured from the origin, so it is the absolute twip
				// position: (1,1) gives (20,20), and a next point (3,2) gives (40,20).
				delta.X = (int)Math.Round(pts[i].X *20 - last.X);
				delta.Y = (int)Math.Round(pts[i].Y *20 - last.Y);

				last.X += delta.X;
				last.Y += delta.Y;

				if (i == 0)
				{
					shapeRecords.AddStyleChange(delta, lineStyleIdx, NLineBits.Value);
					bounds = new Rectangle(last.X, last.Y, 0, 0);
				}
				else if (delta != Point.Empty)
				{
					// Repeated points that round to the same twip are skipped and don't widen the
					// bounds.
					shapeRecords.AddStraightEdge(delta);
					bounds = Rectangle.Union(bounds, new Rectangle(last, Size.Empty));
				}
			}
			shapeRecords.AddEnd();
			
			// Converts twips back to pixels: the example bounds (20,20,40,20) become (1,1,2,1).
			return new RectangleF(bounds.X / 20f, bounds.Y / 20f, bounds.Width / 20f, bounds.Height / 20f);
		}

		public override string ToString()
		{
			string ret = string.Format(
				"SWF_SHAPEWITHSTYLE [{0} bytes]\n          FillStyles: {1}\n          LineStyles: {2}\n          FillBits: {3}\n          LineBits: {4}\n          ShapeRecords: {5}",
				Bytes, fillStyles, lineStyles, NFillBits, NLineBits, shapeRecords.Count);
			ret += shapeRecords.ToString();
			return ret;
		}
	}
}
