// Stand-in for PiccoloX.NET (UMD.HCIL.PiccoloX.Util): PInkAttributes wraps Microsoft.Ink's
// DrawingAttributes; PTabletProperties and PTabletProperty describe the packet layout of ink data
// (which int of each packet holds X, Y, pressure and timer ticks). All are [Serializable].
using System;
using System.Collections;
using System.Drawing;
using Microsoft.Ink;

namespace UMD.HCIL.PiccoloX
{
	internal class PiccoloXNamespace { }
}

namespace UMD.HCIL.PiccoloX.Util
{
	[Serializable]
	public class PInkAttributes
	{
		private DrawingAttributes attributes;

		public PInkAttributes(DrawingAttributes attributes) { this.attributes = attributes; }

		public static PInkAttributes CreateDefaultInkAttributes() { return new PInkAttributes(new DrawingAttributes()); }

		/// <summary>The wrapped attributes themselves, not a copy.</summary>
		public DrawingAttributes AttributesReference { get { return attributes; } }

		public bool AntiAliased { get { return attributes.AntiAliased; } set { attributes.AntiAliased = value; } }
		public Color Color { get { return attributes.Color; } set { attributes.Color = value; } }
		public bool FitToCurve { get { return attributes.FitToCurve; } set { attributes.FitToCurve = value; } }
		public float Height { get { return attributes.Height; } set { attributes.Height = value; } }
		/// <summary>Pen width in ink units.</summary>
		public float Width { get { return attributes.Width; } set { attributes.Width = value; } }
		public bool IgnorePressure { get { return attributes.IgnorePressure; } set { attributes.IgnorePressure = value; } }
		public PenTip PenTip { get { return attributes.PenTip; } set { attributes.PenTip = value; } }
		public RasterOperation RasterOperation { get { return attributes.RasterOperation; } set { attributes.RasterOperation = value; } }
		/// <summary>0 is opaque, 255 invisible.</summary>
		public byte Transparency { get { return attributes.Transparency; } set { attributes.Transparency = value; } }
	}

	[Serializable]
	public class PTabletProperty
	{
		private Guid id;
		private int maximum, minimum;
		private float resolution;
		private TabletPropertyMetricUnit units;

		public PTabletProperty(Guid id, int maximum, int minimum, float resolution, TabletPropertyMetricUnit units)
		{
			this.id = id;
			this.maximum = maximum;
			this.minimum = minimum;
			this.resolution = resolution;
			this.units = units;
		}

		public Guid Id { get { return id; } }

		public string PropertyName
		{
			get
			{
				if (id == PTabletProperties.X) return "X";
				if (id == PTabletProperties.Y) return "Y";
				if (id == PTabletProperties.NormalPressure) return "NormalPressure";
				if (id == PTabletProperties.TimerTick) return "TimerTick";
				return id.ToString();
			}
		}

		public int Maximum { get { return maximum; } }
		public int Minimum { get { return minimum; } }
		public float Resolution { get { return resolution; } }
		public TabletPropertyMetricUnit Units { get { return units; } }
	}

	[Serializable]
	public class PTabletProperties
	{
		// Packet property GUIDs of the tablet layout.
		internal static readonly Guid X = new Guid("598a6a8f-52c0-4ba0-93af-af357411a561");
		internal static readonly Guid Y = new Guid("b53f9f75-04e0-4498-a7ee-c30dbb5a9011");
		internal static readonly Guid NormalPressure = new Guid("7307502d-f9f4-4e18-b3f2-2ce1b1a3610c");
		internal static readonly Guid TimerTick = new Guid("436510c5-fed3-45d1-8b76-71d3ea7a829d");

		private PointF inkToDeviceScale;
		private IList propertiesList = new ArrayList();
		private int xIndex = -1, yIndex = -1, normalPressureIndex = -1, timerTickIndex = -1;

		public PTabletProperties(TabletPropertyDescriptionCollection descriptions)
		{
			inkToDeviceScale = new PointF(descriptions.InkToDeviceScaleX, descriptions.InkToDeviceScaleY);
			ArrayList list = new ArrayList();
			foreach (TabletPropertyDescription d in descriptions)
			{
				TabletPropertyMetrics m = d.TabletPropertyMetrics;
				list.Add(new PTabletProperty(d.PacketPropertyId, m.Maximum, m.Minimum, m.Resolution, m.Units));
			}
			PropertiesList = list;
		}

		/// <summary>X, Y, NormalPressure, TimerTick in HIMETRIC ink units and ms: the canvas's layout.</summary>
		public static PTabletProperties CreateDefaultTabletProperties()
		{
			TabletPropertyDescriptionCollection c = new TabletPropertyDescriptionCollection();
			Add(c, X, Int32.MaxValue, 2540, TabletPropertyMetricUnit.Inches);
			Add(c, Y, Int32.MaxValue, 2540, TabletPropertyMetricUnit.Inches);
			Add(c, NormalPressure, 255, Single.PositiveInfinity, TabletPropertyMetricUnit.Default);
			Add(c, TimerTick, Int32.MaxValue, 1, TabletPropertyMetricUnit.Default);
			return new PTabletProperties(c);
		}

		private static void Add(TabletPropertyDescriptionCollection c, Guid id, int max, float resolution, TabletPropertyMetricUnit units)
		{
			TabletPropertyMetrics m;
			m.Maximum = max;
			m.Minimum = 0;
			m.Resolution = resolution;
			m.Units = units;
			c.Add(new TabletPropertyDescription(id, m));
		}

		public PointF InkToDeviceScale { get { return inkToDeviceScale; } set { inkToDeviceScale = value; } }

		/// <summary>The PTabletProperty entries in packet order; setting it recomputes the indices.</summary>
		public IList PropertiesList
		{
			get { return propertiesList; }
			set
			{
				propertiesList = value;
				xIndex = yIndex = normalPressureIndex = timerTickIndex = -1;
				for (int i = 0; i < value.Count; i++)
				{
					Guid id = ((PTabletProperty)value[i]).Id;
					if (id == X) xIndex = i;
					else if (id == Y) yIndex = i;
					else if (id == NormalPressure) normalPressureIndex = i;
					else if (id == TimerTick) timerTickIndex = i;
				}
			}
		}

		/// <summary>Ints per packet.</summary>
		public int PropertiesCount { get { return propertiesList.Count; } }

		public int XIndex { get { return xIndex; } }
		public int YIndex { get { return yIndex; } }
		/// <summary>-1 when the packets hold no pressure.</summary>
		public int NormalPressureIndex { get { return normalPressureIndex; } }
		public int TimerTickIndex { get { return timerTickIndex; } }
	}
}
