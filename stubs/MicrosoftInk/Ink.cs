// Stand-in for Microsoft.Ink (Tablet PC SDK): the ink data types the project holds
// (pen attributes, tablet packet descriptions) and the enums it names. Data only.
using System;
using System.Collections;
using System.Drawing;

namespace Microsoft.Ink
{
	public enum PenTip { Ball = 0, Rectangle = 1 }

	public enum RasterOperation
	{
		Black = 1, NotMergePen, MaskNotPen, NotCopyPen, MaskPenNot, Not, XOrPen, NotMaskPen,
		MaskPen, NotXOrPen, NoOperation, MergeNotPen, CopyPen, MergePenNot, MergePen, White
	}

	public enum TabletPropertyMetricUnit { Default = 0, Inches, Centimeters, Degrees, Radians, Seconds, Pounds, Grams }

	public enum SystemGesture { None = 0, Tap = 16, RightTap = 18, Drag = 19, RightDrag = 20, HoldEnter = 21, HoldLeave = 22, HoverEnter = 23, HoverLeave = 24, DoubleTap = 17 }

	/// <summary>Pen attributes; Transparency runs from 0 (opaque) to 255 (invisible).</summary>
	[Serializable]
	public class DrawingAttributes
	{
		public Color Color = Color.Black;
		public float Width = 53;
		public float Height = 1;
		public byte Transparency;
		public bool AntiAliased = true;
		public bool FitToCurve;
		public bool IgnorePressure;
		public PenTip PenTip = PenTip.Ball;
		public RasterOperation RasterOperation = RasterOperation.CopyPen;

		public DrawingAttributes() { }

		public DrawingAttributes(Color color) { Color = color; }

		public DrawingAttributes Clone()
		{
			return (DrawingAttributes)MemberwiseClone();
		}
	}

	public struct TabletPropertyMetrics
	{
		public int Maximum;
		public int Minimum;
		public float Resolution;
		public TabletPropertyMetricUnit Units;
	}

	/// <summary>One packet property (its GUID) with its range, resolution and unit.</summary>
	[Serializable]
	public class TabletPropertyDescription
	{
		public readonly Guid PacketPropertyId;
		public readonly TabletPropertyMetrics TabletPropertyMetrics;

		public TabletPropertyDescription(Guid id, TabletPropertyMetrics metrics)
		{
			PacketPropertyId = id;
			TabletPropertyMetrics = metrics;
		}
	}

	/// <summary>Ordered packet layout: the n-th description is the n-th int of every packet.</summary>
	[Serializable]
	public class TabletPropertyDescriptionCollection : IEnumerable
	{
		private ArrayList items = new ArrayList();
		public readonly float InkToDeviceScaleX;
		public readonly float InkToDeviceScaleY;

		public TabletPropertyDescriptionCollection() : this(1, 1) { }

		public TabletPropertyDescriptionCollection(float inkToDeviceScaleX, float inkToDeviceScaleY)
		{
			InkToDeviceScaleX = inkToDeviceScaleX;
			InkToDeviceScaleY = inkToDeviceScaleY;
		}

		public int Add(TabletPropertyDescription d) { return items.Add(d); }

		public int Count { get { return items.Count; } }

		public TabletPropertyDescription this[int i] { get { return (TabletPropertyDescription)items[i]; } }

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}
}
