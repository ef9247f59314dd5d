// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo.Util): PMatrix, a mutable affine transform that
// wraps System.Drawing's Matrix. Every composing call prepends, like Matrix.Multiply(m): the
// argument acts on points first.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;

namespace UMD.HCIL.Piccolo.Util
{
	[Serializable]
	public class PMatrix : ICloneable, ISerializable
	{
		[NonSerialized] private Matrix matrix;

		public PMatrix() { matrix = new Matrix(); }

		public PMatrix(Matrix m) { matrix = m.Clone(); }

		public PMatrix(float m11, float m12, float m21, float m22, float dx, float dy)
		{
			matrix = new Matrix(m11, m12, m21, m22, dx, dy);
		}

		protected PMatrix(SerializationInfo info, StreamingContext context)
		{
			float[] e = (float[])info.GetValue("elements", typeof(float[]));
			matrix = new Matrix(e[0], e[1], e[2], e[3], e[4], e[5]);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("elements", matrix.Elements);
		}

		public object Clone() { return new PMatrix(matrix); }

		/// <summary>A copy of the wrapped matrix.</summary>
		public Matrix Matrix { get { return matrix.Clone(); } }

		/// <summary>The wrapped matrix itself.</summary>
		public Matrix MatrixReference { get { return matrix; } }

		public float[] Elements { get { return matrix.Elements; } }

		public bool IsIdentity { get { return matrix.IsIdentity; } }

		public void Multiply(PMatrix m) { matrix.Multiply(m.matrix); }

		public void Invert() { matrix.Invert(); }

		public void TranslateBy(float dx, float dy) { matrix.Translate(dx, dy); }

		public void ScaleBy(float s) { matrix.Scale(s, s); }

		/// <summary>Rotates by an angle in degrees.</summary>
		public void RotateBy(float degrees) { matrix.Rotate(degrees); }

		/// <summary>Rotation in degrees; the setter keeps scale and offset.</summary>
		public float Rotation
		{
			get
			{
				float[] e = matrix.Elements;
				return (float)(Math.Atan2(e[1], e[0]) * 180 / Math.PI);
			}
			set { matrix.Rotate(value - Rotation); }
		}

		public PointF Offset
		{
			get { return new PointF(matrix.OffsetX, matrix.OffsetY); }
			set { matrix.Translate(value.X - matrix.OffsetX, value.Y - matrix.OffsetY, MatrixOrder.Append); }
		}

		public PointF Transform(PointF p)
		{
			PointF[] pts = { p };
			matrix.TransformPoints(pts);
			return pts[0];
		}

		/// <summary>The bounding box of the transformed rectangle.</summary>
		public RectangleF Transform(RectangleF r)
		{
			PointF[] pts = { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
			matrix.TransformPoints(pts);
			float x0 = pts[0].X, y0 = pts[0].Y, x1 = x0, y1 = y0;
			foreach (PointF p in pts)
			{
				x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
				x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
			}
			return new RectangleF(x0, y0, x1 - x0, y1 - y0);
		}

		public void TransformPoints(PointF[] pts) { matrix.TransformPoints(pts); }

		public void TransformVectors(PointF[] pts) { matrix.TransformVectors(pts); }

		public override string ToString()
		{
			float[] e = matrix.Elements;
			return string.Format("PMatrix[{0}, {1}, {2}, {3}, {4}, {5}]", e[0], e[1], e[2], e[3], e[4], e[5]);
		}
	}

	public static class PUtil
	{
		/// <summary>Wall-clock time in milliseconds.</summary>
		public static long CurrentTimeMillis { get { return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond; } }
	}

	public enum RenderQuality { LowQuality, HighQuality }
}
