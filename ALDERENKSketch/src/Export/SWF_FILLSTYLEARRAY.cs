/*
 * Serialises the fill style list of a shape. It writes a count, either one byte or the escape byte
 * 0xFF followed by a 16-bit count, then each style's type byte and payload. SWF_FILLSTYLE writes
 * the type byte, and its subclasses append a solid colour or a bitmap ID and matrix. Bytes sums
 * the same fields Write emits.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ALDEREN.KSketch.Export
{
	/// <summary>
	/// The count lives in the struct's own fields, so a copy made before an Add keeps the old
	/// count.
	/// </summary>
	public struct SWF_FILLSTYLEARRAY : SWFRecord
	{
		private	SWF_UI8		fillStyleCount;
		private SWF_UI16	fillStyleCountExtended;

		private ArrayList	fillStyles;

		public ushort Count
		{
			get
			{
				return fillStyleCount.Value == 0xFF ? fillStyleCountExtended.Value : fillStyleCount.Value;
			}

			set
			{
				if (value != Count)
				{
					// Counts of 255 and up use the escape form, since 0xFF in the first byte means
					// the real count follows. For example, 300 styles write 0xFF, then 300.
					if (value >= 0xFF)
					{
						fillStyleCount.Value = 0xFF;
						fillStyleCountExtended.Value = value;
					}
					else
					{
						fillStyleCount.Value = (byte)value;
						fillStyleCountExtended.Value = 0;
					}
				}
			}
		}

		public int Bytes
		{
			get
			{
				// One count byte, plus 2 when the extended count is in use. An array that was
				// never added to is 1 byte.
				int bytes = 1 +
					(fillStyleCount.Value == 0xFF ? 2 : 0);

				if (fillStyles != null)
					for (int i = 0; i < fillStyles.Count; i++)
						bytes += ((SWF_FILLSTYLE)fillStyles[i]).Bytes;

				return bytes;
			}
		}

		public void Write(BinaryWriter writer)
		{
			fillStyleCount.Write(writer);
			if (fillStyleCount.Value == 0xFF)
				fillStyleCountExtended.Write(writer);

			if (fillStyles != null)
				for (int i = 0; i < fillStyles.Count; i++)
					((SWF_FILLSTYLE)fillStyles[i]).Write(writer);
		}

		public void Add(SWF_FILLSTYLE style)
		{
			// The list is made on the first Add, so a default array writes just a zero count.
			if (fillStyles == null)
				fillStyles = new ArrayList(1);

			fillStyles.Add(style);
			// Keeps the written count equal to the number of stored styles.
			Count += 1;
		}

		public override string ToString()
		{
			string ret = string.Format("SWF_FILLSTYLEARRAY [{0} bytes]: {1} Entries", Bytes, fillStyles == null ? 0 : fillStyles.Count);

			if (fillStyles != null)
				for (int i = 0; i < fillStyles.Count; i++)
					ret += string.Format("\n               {0}: {1}", i, fillStyles[i]);

			return ret;
		}
	}

	public class SWF_FILLSTYLE : SWFRecord
	{
		private	SWF_UI8	fillType;

		/// <summary>
		/// This is the type byte written before each subclass's payload; subclasses call base.Write
		/// first.
		/// </summary>
		protected SWF_FILLSTYLE(byte fillType)
		{
			this.fillType = new SWF_UI8(fillType);
		}

		public virtual int Bytes
		{
			get
			{
				return fillType.Bytes;
			}
		}

		public virtual void Write(BinaryWriter writer)
		{
			fillType.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWF_FILLSTYLE [{0} bytes]", Bytes);
		}
	}

	public class SWF_FILLSTYLE_RGB : SWF_FILLSTYLE
	{
		private	SWF_RGB			rgb;

		/// <summary>
		/// Fill type 0x00, solid colour.
		/// </summary>
		public SWF_FILLSTYLE_RGB(Color color) : base(0x00)
		{
			rgb = new SWF_RGB(color);
		}

		public override int Bytes
		{
			get
			{
				return base.Bytes + rgb.Bytes;
			}
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			rgb.Write(writer);
		}
	}

	public class SWF_FILLSTYLE_BITMAP_CLIPPED : SWF_FILLSTYLE
	{
		private	SWF_UI16	bitmapId;
		private SWF_MATRIX	matrix;

		/// <summary>
		/// Fill type 0x41, clipped bitmap; the matrix maps bitmap pixels to the shape.
		/// </summary>
		public SWF_FILLSTYLE_BITMAP_CLIPPED(ushort bitmapId, Matrix matrix) : base(0x41)
		{
			this.bitmapId	= new SWF_UI16(bitmapId);
			this.matrix		= new SWF_MATRIX(matrix);
		}

		public override int Bytes
		{
			get
			{
				// Type byte, 16-bit bitmap ID, then the matrix: the same order Write uses.
				return base.Bytes + bitmapId.Bytes + matrix.Bytes;
			}
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);

			bitmapId.Write(writer);
			matrix.Write(writer);
		}
	}
}
