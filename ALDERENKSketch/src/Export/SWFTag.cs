/*
 * Builds the tagged records of an SWF file. Each tag subclass sets tagCode and the byte length of
 * its body in its constructor. Its Write emits the shared tag header from SWFTag.Write, then its
 * own fields in the same order the length was summed from. Bytes gives the full size including the
 * header, so a caller can add it to a running file length before writing. The tags cover frames,
 * the end marker, background colour, placing, moving and removing objects by depth, and defining
 * stroked shapes, ARGB bitmaps, bitmap-filled rectangles and pressure-shaped filled outlines.
 */
namespace ALDEREN.KSketch.Export
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.IO;

	public class SWFTag
	{
		/// <summary>
		/// Tag type, shifted into the top ten bits of the 16-bit header.
		/// </summary>
		protected ushort tagCode	= 0;
		/// <summary>
		/// Body length in bytes, not counting the header. Each subclass sets it from the sizes of
		/// the fields its Write emits, so the two must change together.
		/// </summary>
		protected int	length		= 0;

		/// <summary>
		/// The header is 2 bytes when the body is under 63 bytes. Otherwise it is 6 bytes: the
		/// 2-byte header plus a 32-bit length. A body of 80 bytes gives 86.
		/// </summary>
		public int Bytes
		{
			get
			{
				if (length < 0x3F)
					return length + 2;

				else
					return length + 6;
			}
		}

		public virtual void Write(BinaryWriter writer)
		{
			// Lengths up to 62 fit in the low six bits. 0x3F there marks the long form, so a
			// length of exactly 63 also takes the long form. For ShowFrame, code 1 and length 0
			// give the header value 0x0040.
			if (length < 0x3F)
			{
				SWF_UI16 tagHeader = new SWF_UI16((ushort)((tagCode << 6) | length));

				tagHeader.Write(writer);
			}
			else
			{
				// In the long form the low bits hold 0x3F and the real length follows as a signed
				// 32-bit value. For example, code 0x1A with an 80-byte body writes 0x06BF, then
				// 80.
				SWF_UI16 tagHeader = new SWF_UI16((ushort)((tagCode << 6) | 0x3F));
				SWF_SI32 tagLength = new SWF_SI32(length);

				tagHeader.Write(writer);
				tagLength.Write(writer);
			}
		}
	}

	public class SWFTagShowFrame : SWFTag
	{
		public static readonly ushort TagType = 0x01;

		/// <summary>
		/// No body, so Bytes is 2.
		/// </summary>
		public SWFTagShowFrame()
		{
			tagCode = SWFTagShowFrame.TagType;
			length = 0;
		}

		public override string ToString()
		{
			return string.Format("SWFTagShowFrame [{0}] ({1} bytes)", tagCode, Bytes);
		}
	}

	public class SWFTagEnd : SWFTag
	{
		public static readonly ushort TagType = 0x00;

		/// <summary>
		/// No body, so Bytes is 2.
		/// </summary>
		public SWFTagEnd()
		{
			tagCode = SWFTagEnd.TagType;
			length = 0;
		}

		public override string ToString()
		{
			return string.Format("SWFTagEnd [{0}] ({1} bytes)", tagCode, Bytes);
		}
	}

	public class SWFTagSetBackgroundColor : SWFTag
	{
		public static readonly ushort TagType = 0x09;

		private SWF_RGB color;

		public SWFTagSetBackgroundColor(Color color)
		{
			tagCode = SWFTagSetBackgroundColor.TagType;
			this.color = new SWF_RGB(color);
			// The body is just the colour, so the length is the colour's size.
			length = this.color.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			color.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagSetBackgroundColor [{0}] ({1} bytes)\n     {2}", tagCode, Bytes, color);
		}
	}

	public class SWFTagPlaceObject2 : SWFTag
	{
		public static readonly ushort TagType = 0x1A;

		private SWFBitValueChain placeFlags;

		private	SWF_UI16	depth;
		private	SWF_UI16	charID;
		private	SWF_MATRIX	m;

		/// <summary>
		/// Places character charId at an empty depth.
		/// </summary>
		public SWFTagPlaceObject2(ushort depth, ushort charId, Matrix matrix) : this(depth, charId, true, matrix)
		{
		}

		/// <summary>
		/// Moves the character already at the depth to the given matrix.
		/// </summary>
		public SWFTagPlaceObject2(ushort depth, Matrix matrix) : this(depth, 0, false, matrix)
		{
		}

		/// <summary>
		/// Both public constructors come here. hasCharacter picks between placing a new character
		/// and moving the one already at the depth.
		/// </summary>
		private SWFTagPlaceObject2(ushort depth, ushort charId, bool hasCharacter, Matrix matrix)
		{
			tagCode = SWFTagPlaceObject2.TagType;

			placeFlags = new SWFBitValueChain(8);
			// These are eight one-bit flags, in the order the properties below read them. The
			// matrix flag is always set. Exactly one of the character and move flags is set,
			// chosen by hasCharacter.
			uint[] flags = { 0, 0, 0, 0, 0, 1, hasCharacter ? 1u : 0u, hasCharacter ? 0u : 1u };
			foreach (uint flag in flags)
				placeFlags.Add(new SWF_UB(flag, 1));

			this.depth	= new SWF_UI16(depth);
			charID		= new SWF_UI16(charId);
			m			= new SWF_MATRIX(matrix);
			// charID counts towards the length only when the character flag is set, matching
			// Write, which writes it only then. The move form still stores a charID of 0 but never
			// writes it.
			length		= placeFlags.Bytes + this.depth.Bytes + (hasCharacter ? charID.Bytes : 0) + m.Bytes;
		}

		/// <summary>
		/// Each of these properties returns the flag the constructor added at that position in
		/// placeFlags.
		/// </summary>
		private SWF_UB HasClipActions
		{
			get { return (SWF_UB)placeFlags[0]; }
		}

		private SWF_UB HasClipDepth
		{
			get { return (SWF_UB)placeFlags[1]; }
		}

		private SWF_UB HasName
		{
			get { return (SWF_UB)placeFlags[2]; }
		}

		private SWF_UB HasRatio
		{
			get { return (SWF_UB)placeFlags[3]; }
		}

		private SWF_UB HasColorXForm
		{
			get { return (SWF_UB)placeFlags[4]; }
		}

		private SWF_UB HasMatrix
		{
			get { return (SWF_UB)placeFlags[5]; }
		}

		private SWF_UB HasCharacter
		{
			get { return (SWF_UB)placeFlags[6]; }
		}

		private SWF_UB Move
		{
			get { return (SWF_UB)placeFlags[7]; }
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			placeFlags.Write(writer);

			depth.Write(writer);

			// The written fields follow the stored flag bits, so the flags and the length computed
			// in the constructor must stay in step.
			if (HasCharacter.Value == 1)
				charID.Write(writer);

			if (HasMatrix.Value == 1)
				m.Write(writer);
		}

		public override string ToString()
		{
			string ret = string.Format("SWFTagPlaceObject2 [{0}] ({1} bytes)", tagCode, Bytes);

			ret += string.Format("\n     Place Flags: {0}", placeFlags);
			ret += string.Format("\n     Depth: {0}", depth);
			ret += string.Format("\n     CharID: {0}", charID);
			ret += string.Format("\n     Matrix: {0}", m);

			return ret;
		}
	}

	public class SWFTagRemoveObject2 : SWFTag
	{
		public static readonly ushort TagType = 0x1C;

		private SWF_UI16	depth;

		public SWFTagRemoveObject2(ushort depth)
		{
			tagCode		= SWFTagRemoveObject2.TagType;
			this.depth	= new SWF_UI16(depth);
			// The body is only the depth.
			length		= this.depth.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			depth.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagRemoveObject2 [{0}] ({1} bytes)", tagCode, Bytes);
		}
	}

	public class SWFTagDefineShape : SWFTag
	{
		public static readonly ushort TagType = 0x02;

		private SWF_UI16				shapeID;
		private SWF_RECT				bounds;
		private SWF_SHAPEWITHSTYLE		shapeWithStyle;

		/// <summary>
		/// A polyline through points (pixels) drawn with one line style of the given pixel width.
		/// </summary>
		public SWFTagDefineShape(ushort id, float width, Color color, PointF[] points)
		{
			tagCode			= SWFTagDefineShape.TagType;
			shapeID			= new SWF_UI16(id);
			// Adds one line style, which AddLineStyle converts to twips. It has index 1, which the
			// AddLine call below selects.
			shapeWithStyle	= new SWF_SHAPEWITHSTYLE(width, color);

			// The bounds cover the pen as well as the points.
			RectangleF box = shapeWithStyle.AddLine(1, points);
			// For width 4 and points from (10,10) to (30,10), AddLine returns (10,10,20,0) and
			// this inflates it to (8,8,24,4).
			box.Inflate(width / 2, width / 2);
			bounds	= new SWF_RECT(box);
			// The body is the ID, the bounds and the shape, in the order Write emits them.
			length	= shapeID.Bytes + bounds.Bytes + shapeWithStyle.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			shapeID.Write(writer);
			bounds.Write(writer);
			shapeWithStyle.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagDefineShape [{0}] ({1} bytes)\n     ShapeID: {2}\n     Bounds: {3}\n     Shape: {4}\n",
				tagCode, Bytes, shapeID, bounds, shapeWithStyle);
		}
	}

	public class SWFTagDefineImage : SWFTag
	{
		public static readonly ushort TagType = 0x24;

		private	SWF_UI16				shapeID;
		private SWF_ALPHABITMAPDATA		alphaBitMapData;
		private SWF_UI8					bitmapFormat;
		private	SWF_UI16				bitmapWidth;
		private SWF_UI16				bitmapHeight;

		public SWFTagDefineImage(ushort id, Image image)
		{
			tagCode			= SWFTagDefineImage.TagType;
			shapeID			= new SWF_UI16(id);
			// Format 5: 32-bit ARGB pixels.
			bitmapFormat	= new SWF_UI8(5);
			// Width and height are cast to 16 bits, so dimensions over 65535 wrap.
			bitmapWidth		= new SWF_UI16((ushort)image.Width);
			bitmapHeight	= new SWF_UI16((ushort)image.Height);
			// The pixel data is compressed in the constructor of SWF_ALPHABITMAPDATA, so its Bytes
			// is already final when the length is summed.
			alphaBitMapData	= new SWF_ALPHABITMAPDATA(image);
			length			= shapeID.Bytes + bitmapFormat.Bytes + bitmapWidth.Bytes + bitmapHeight.Bytes + alphaBitMapData.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			shapeID.Write(writer);
			bitmapFormat.Write(writer);
			bitmapWidth.Write(writer);
			bitmapHeight.Write(writer);
			alphaBitMapData.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagDefineImage [{0}] ({1} bytes)\n     ShapeID: {2}\n     Format: {3}\n     Width: {4}\n     Height: {5}\n     Data: {6}\n",
				tagCode, Bytes, shapeID, bitmapFormat, bitmapWidth, bitmapHeight, alphaBitMapData);
		}
	}

	public class SWFTagDefineImageHolder : SWFTag
	{
		public static readonly ushort TagType = 0x02;

		private SWF_UI16				shapeID;
		private SWF_RECT				bounds;
		private SWF_SHAPEWITHSTYLE		shapeWithStyle;

		/// <summary>
		/// A rectangle over bounds (pixels) filled with bitmap bitmapId placed by matrix, without
		/// a line.
		/// </summary>
		public SWFTagDefineImageHolder(ushort id, RectangleF bounds, ushort bitmapId, Matrix matrix)
		{
			tagCode			= SWFTagDefineImageHolder.TagType;
			shapeID			= new SWF_UI16(id);
			// There are no line styles; the bitmap fill added next becomes fill index 1.
			shapeWithStyle	= new SWF_SHAPEWITHSTYLE(1, 0);
			shapeWithStyle.AddFillStyle(bitmapId, matrix);

			// The rectangle is traced clockwise on screen from the top left and then closed, which
			// adds the edge back to the start.
			SWFGraphicsPath path = new SWFGraphicsPath();
			path.MoveTo(new PointF(bounds.Left, bounds.Top));
			path.LineTo(new PointF(bounds.Right, bounds.Top));
			path.LineTo(new PointF(bounds.Right, bounds.Bottom));
			path.LineTo(new PointF(bounds.Left, bounds.Bottom));
			path.Close();

			// Fill index 1 and NEG_ONE for the line, so the style-change record sets only the
			// fill. The returned bounds come from the path itself.
			this.bounds	= new SWF_RECT(shapeWithStyle.AddSWFGraphicsPath(1, KExport.NEG_ONE, path));
			length		= shapeID.Bytes + this.bounds.Bytes + shapeWithStyle.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			shapeID.Write(writer);
			bounds.Write(writer);
			shapeWithStyle.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagDefineImageHolder [{0}] ({1} bytes)\n     ShapeID: {2}\n     Bounds: {3}\n     Shape: {4}\n",
				tagCode, Bytes, shapeID, bounds, shapeWithStyle);
		}
	}

	public class	AlternateSWFTagDefineShape : SWFTag
	{
		public static readonly ushort TagType = 0x02;

		private SWF_UI16				shapeID;
		private SWF_RECT				bounds;
		private SWF_SHAPEWITHSTYLE		shapeWithStyle;

		/// <summary>
		/// The pressure KStrokeData reports when the tablet gives none; at it the outline is as
		/// wide as the pen.
		/// </summary>
		private const float NORMAL_PRESSURE = 100f;

		/// <summary>
		/// A filled outline around points (pixels) whose width follows the pressures.
		/// </summary>
		public AlternateSWFTagDefineShape(ushort id, float width, Color color, PointF[] points, float[] pressures)
		{
			tagCode			= AlternateSWFTagDefineShape.TagType;
			shapeID			= new SWF_UI16(id);
			// The shape is filled, not stroked: one solid fill style at index 1 and no line style.
			shapeWithStyle	= new SWF_SHAPEWITHSTYLE(1, 0);
			shapeWithStyle.AddFillStyle(color);

			// Half the width on each side; points closer than half a pixel are merged. The negative
			// multiplier makes the outline run clockwise on screen, so its inside is on the right,
			// the side of the FillStyle1 index that AddStyleChange writes.
			QuadEnvelopeFitter fitter = new QuadEnvelopeFitter(0, 1f, 0.5f, 1f, -width / 2 / NORMAL_PRESSURE, 0f, 0.5f, false);
			SWFGraphicsPath path = fitter.fit(points, pressures, points.Length);

			// As in SWFTagDefineImageHolder, the outline is filled with index 1 and has no line.
			// The bounds are the fitted path's bounding box.
			bounds	= new SWF_RECT(shapeWithStyle.AddSWFGraphicsPath(1, KExport.NEG_ONE, path));
			length	= shapeID.Bytes + bounds.Bytes + shapeWithStyle.Bytes;
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			shapeID.Write(writer);
			bounds.Write(writer);
			shapeWithStyle.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFTagDefineShape [{0}] ({1} bytes)\n     ShapeID: {2}\n     Bounds: {3}\n     Shape: {4}\n",
				tagCode, Bytes, shapeID, bounds, shapeWithStyle);
		}
	}
}
