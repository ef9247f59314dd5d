/*
 * Serialises the line style list of a shape in the same count-then-entries form as the fill style
 * array. Each entry is a 16-bit width followed by a colour.
 */
using System.IO;
using System.Collections;
using System.Drawing;

namespace ALDEREN.KSketch.Export
{
	public partial struct	SWF_LINESTYLEARRAY : SWFRecord
	{
		private	SWF_UI8			lineStyleCount;
		private SWF_UI16		lineStyleCountExtended;

		private	ArrayList		lineStyles;

		/// <summary>
		/// An empty array with room for capacity styles.
		/// </summary>
		public SWF_LINESTYLEARRAY(int capacity) : this()
		{
			lineStyles = new ArrayList(capacity);
		}

		/// <summary>
		/// Makes a single style. Its width is written as given, with no unit conversion here.
		/// </summary>
		public SWF_LINESTYLEARRAY(ushort width, Color color) : this(1)
		{
			Add(new SWF_LINESTYLE(width, color));
		}

		public ushort	Count
		{
			get
			{
				// 255 or more styles use 0xFF as an escape, with the real count in
				// lineStyleCountExtended.
				return lineStyleCount.Value == 0xFF ? lineStyleCountExtended.Value : lineStyleCount.Value;
			}

			set
			{
				if (value != Count)
				{
					if (value >= 0xFF)
					{
						lineStyleCount.Value = 0xFF;
						lineStyleCountExtended.Value = value;
					}
					else
					{
						lineStyleCount.Value = (byte)value;
						lineStyleCountExtended.Value = 0;
					}
				}
			}
		}

		public int Bytes
		{
			get
			{
				int bytes = 1 +
					(lineStyleCount.Value == 0xFF ? 2 : 0);

				// lineStyles is read without a null check, so Bytes and Write need it set first,
				// either by the capacity constructor or by an Add.
				for (int i = 0; i < lineStyles.Count; i++)
					bytes += ((SWF_LINESTYLE)lineStyles[i]).Bytes;

				return bytes;
			}
		}

		public void Add(SWF_LINESTYLE style)
		{
			if (lineStyles == null)
				lineStyles = new ArrayList(1);
			
			lineStyles.Add(style);
			// Updating Count after each Add keeps the count header equal to the list size.
			Count += 1;
		}

		public void Write(BinaryWriter writer)
		{
			lineStyleCount.Write(writer);
			if (lineStyleCount.Value == 0xFF)
				lineStyleCountExtended.Write(writer);

			for (int i = 0; i < lineStyles.Count; i++)
				((SWF_LINESTYLE)lineStyles[i]).Write(writer);
		}

		public override string ToString()
		{
			string ret = string.Format("SWF_LINESTYLEARRAY [{0} bytes]: {1} Entries", Bytes, Count);

			if (lineStyles != null)
				for (int i = 0; i < lineStyles.Count; i++)
					ret += string.Format("\n               {0}: {1}", i, lineStyles[i]);

			return ret;
		}
	}

	public class	SWF_LINESTYLE : SWFRecord
	{
		private SWF_UI16	width;
		private SWF_RGB		color;

		/// <summary>
		/// width is written as given; SWF_SHAPEWITHSTYLE passes it already multiplied by 20.
		/// </summary>
		public SWF_LINESTYLE(ushort width, Color color)
		{
			this.width	= new SWF_UI16(width);
			this.color	= new SWF_RGB(color);
		}

		public int Bytes
		{
			get
			{
				return width.Bytes + color.Bytes;
			}
		}

		public void Write(BinaryWriter writer)
		{
			width.Write(writer);
			color.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWF_LINESTYLE [{0} bytes]: Width {1}, Color {2}", Bytes, width, color);
		}
	}
}
