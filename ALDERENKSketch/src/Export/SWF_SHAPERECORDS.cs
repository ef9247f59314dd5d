/*
 * Packs a shape's edge list into one bit chain. Each Add method appends a style change, straight
 * edge, quadratic curve or end record as fields of exact bit widths, and Bytes and Write take the
 * chain as a whole. Coordinates are integer deltas from the current pen position, in the units the
 * caller gives. count tracks records added and decides whether the first style change must carry a
 * move.
 */
using System;
using System.IO;
using System.Drawing;

namespace ALDEREN.KSketch.Export
{
	public class SWF_SHAPERECORDS : SWFRecord
	{
		private SWFBitValueChain	bitChain;
		private int					count;

		public int Count { get { return count; } }

		public void AddEnd()
		{
			if (KExport.PRINT_DEBUG_INFO)
				Console.Out.WriteLine("@AddEnd");

			// An end record is six zero bits: the non-edge type flag and all five state flags
			// clear.
			bitChain.Add(new SWF_UB(0, 1));
			bitChain.Add(new SWF_UB(0, 5));

			count++;
		}

		public void AddStyleChange(Point delta, uint lineStyleIdx, uint nLineBits)
		{
			if (KExport.PRINT_DEBUG_INFO)
				Console.Out.WriteLine(string.Format("@AddStyleChange ({0}, {1}) {2} {3}", delta.X, delta.Y, lineStyleIdx, nLineBits));

			// Type flag 0 marks a non-edge record; the five state flags follow in the order added
			// below.
			bitChain.Add(new SWF_UB(0, 1));

			/* Change in position */
			SWF_SB dx = new SWF_SB(delta.X);
			SWF_SB dy = new SWF_SB(delta.Y);
			// Both move coordinates share the width of the wider one, and that width goes in the
			// 5-bit nBitsValue.
			int nBits = System.Math.Max(dx.BitsNeeded, dy.BitsNeeded);
			dx.Bits = nBits;
			dy.Bits = nBits;

			// The move flag is left out only for a move to the origin in the first record, where
			// the pen already is.
			SWF_UB moveToFlag		= new SWF_UB(delta == Point.Empty && count == 0 ? 0u : 1u, 1);
			SWF_UB nBitsValue		= new SWF_UB((uint)nBits, 5);
			SWF_UB newStylesFlag = new SWF_UB(0, 1);
			// NEG_ONE means no line style: the flag is clear and no line index is written.
			SWF_UB lineStyleActive	= new SWF_UB(KExport.NEG_ONE == lineStyleIdx ? 0u : 1u, 1);
			SWF_UB fillStyle1Flag		= new SWF_UB(0, 1);
			SWF_UB fillStyle0Flag		= new SWF_UB(0, 1);

			bitChain.Add(newStylesFlag);
			bitChain.Add(lineStyleActive);

			bitChain.Add(fillStyle1Flag);
			bitChain.Add(fillStyle0Flag);

			bitChain.Add(moveToFlag);
			if (moveToFlag.Value == 1)
			{
				bitChain.Add(nBitsValue);
				bitChain.Add(dx);
				bitChain.Add(dy);
			}

			if (KExport.NEG_ONE != lineStyleIdx)
			{
				// The index takes nLineBits bits, the line bit count the shape header carries.
				SWF_UB lineIdx = new SWF_UB(lineStyleIdx, (int)nLineBits);
				bitChain.Add(lineIdx);
			}

			count++;
		}

		/// <summary>
		/// Writes the same record as above, but also sets fill style 1 to fillStyleIdx, written in
		/// nFillBits bits after the move fields and before the line index.
		/// </summary>
		public void AddStyleChange(Point delta, uint fillStyleIdx, uint nFillBits, bool fill1, uint lineStyleIdx, uint nLineBits)
		{
			fill1 = false;

			bitChain.Add(new SWF_UB(0, 1));

			/* Change in position */
			SWF_SB dx = new SWF_SB(delta.X);
			SWF_SB dy = new SWF_SB(delta.Y);
			int nBits = System.Math.Max(dx.BitsNeeded, dy.BitsNeeded);
			dx.Bits = nBits;
			dy.Bits = nBits;

			SWF_UB moveToFlag		= new SWF_UB(delta == Point.Empty && count == 0 ? 0u : 1u, 1);
			SWF_UB nBitsValue		= new SWF_UB((uint)nBits, 5);
			SWF_UB newStylesFlag = new SWF_UB(0, 1);
			SWF_UB lineStyleActive	= new SWF_UB(KExport.NEG_ONE == lineStyleIdx ? 0u : 1u, 1);
			SWF_UB fillStyle1Flag		= new SWF_UB(1, 1);
			SWF_UB fillStyle0Flag		= new SWF_UB(fill1 ? 1u : 0u, 1);
			SWF_UB fillIdx			= new SWF_UB(fillStyleIdx, (int)nFillBits);
			SWF_UB fillIdx2			= new SWF_UB(fillStyleIdx, (int)nFillBits);

			bitChain.Add(newStylesFlag);
			bitChain.Add(lineStyleActive);

			bitChain.Add(fillStyle1Flag);
			bitChain.Add(fillStyle0Flag);

			bitChain.Add(moveToFlag);
			if (moveToFlag.Value == 1u)
			{
				bitChain.Add(nBitsValue);
				bitChain.Add(dx);
				bitChain.Add(dy);
			}

			bitChain.Add(fillIdx);
			if (fill1)
				bitChain.Add(fillIdx2);

			if (KExport.NEG_ONE != lineStyleIdx)
			{
				SWF_UB lineIdx = new SWF_UB(lineStyleIdx, (int)nLineBits);
				bitChain.Add(lineIdx);
			}

			count++;
		}

		public void AddQuadCurve(Point controlDelta, Point anchorDelta)
		{
			// A curve with no movement adds no record and leaves count unchanged.
			if (controlDelta.X == 0 && controlDelta.Y == 0 && anchorDelta.X == 0  && anchorDelta.Y == 0)
				return;

			if (KExport.PRINT_DEBUG_INFO)
				Console.Out.WriteLine(string.Format("@AddQuadCurve ({0}, {1}) ({2}, {3})", controlDelta.X, controlDelta.Y, anchorDelta.X, anchorDelta.Y));

			// Type flag 1 (edge) followed by straight flag 0 marks a curve.
			bitChain.Add(new SWF_UB(1, 1));
			bitChain.Add(new SWF_UB(0, 1));

			SWF_SB controlDeltaX = new SWF_SB(controlDelta.X);
			SWF_SB	controlDeltaY = new SWF_SB(controlDelta.Y);

			SWF_SB	anchorDeltaX = new SWF_SB(anchorDelta.X);
			SWF_SB	anchorDeltaY = new SWF_SB(anchorDelta.Y);

			// All four deltas share one width of at least 2 bits, stored minus 2 in 4 bits. If the
			// widest needs 9 bits, 7 is written.
			int		nBits = 2;
			nBits = Math.Max(nBits, Math.Max(anchorDeltaX.BitsNeeded, anchorDeltaY.BitsNeeded));
			nBits = Math.Max(nBits, Math.Max(controlDeltaX.BitsNeeded, controlDeltaY.BitsNeeded));

			controlDeltaX.Bits = nBits;
			controlDeltaY.Bits = nBits;
			anchorDeltaX.Bits = nBits;
			anchorDeltaY.Bits = nBits;

			SWF_UB nBitsValue = new SWF_UB((uint)(nBits - 2), 4);

			bitChain.Add(nBitsValue);

			bitChain.Add(controlDeltaX);
			bitChain.Add(controlDeltaY);

			bitChain.Add(anchorDeltaX);
			bitChain.Add(anchorDeltaY);

			count++;
		}

		public void AddStraightEdge(Point delta)
		{
			// A zero-length edge adds nothing, so a close that is already at the start point
			// writes no record.
			if (delta.X == 0 && delta.Y == 0)
				return;

			if (KExport.PRINT_DEBUG_INFO)
				Console.Out.WriteLine(string.Format("@AddStraightEdge ({0}, {1})", delta.X, delta.Y));

			bitChain.Add(new SWF_UB(1, 1));
			bitChain.Add(new SWF_UB(1, 1));

			SWF_SB dx = new SWF_SB(delta.X);
			SWF_SB dy = new SWF_SB(delta.Y);

			SWF_UB generalBit = new SWF_UB(1, 1);
			SWF_UB horizontalBit = new SWF_UB(0, 1);
			int nBits = Math.Max(2, Math.Max(dx.BitsNeeded, dy.BitsNeeded));

			dx.Bits = nBits;
			dy.Bits = nBits;

			// An axis-aligned edge uses the shorter form: the general flag is cleared and one flag
			// says which delta is written. With dx 0 that flag is 1 and only dy follows. With dy 0
			// it stays 0 and only dx follows, so (0, -40) writes just -40.
			if (dx.Value == 0 || dy.Value == 0)
			{
				generalBit.Value = 0;
				generalBit.Bits = 1;

				if (dx.Value == 0)
				{
					horizontalBit.Value = 1;
					horizontalBit.Bits = 1;
				}
			}

			SWF_UB nBitsValue = new SWF_UB((uint)(nBits - 2), 4);

			bitChain.Add(nBitsValue);
			bitChain.Add(generalBit);

			if (generalBit.Value == 0)
				bitChain.Add(horizontalBit);

			// A general edge writes both deltas.
			if (generalBit.Value == 1 || horizontalBit.Value == 0)
				bitChain.Add(dx);

			if (generalBit.Value == 1 || horizontalBit.Value == 1)
				bitChain.Add(dy);

			count++;
		}

		public int Bytes
		{
			get
			{
				return bitChain.Bytes;
			}
		}

		public void Write(BinaryWriter writer)
		{
			bitChain.Write(writer);
		}

		public override string ToString()
		{
			string ret = string.Format("SWF_SHAPERECORD [{0} bytes]{1}", Bytes, bitChain);

			return ret;
		}
	}
}
