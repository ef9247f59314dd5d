using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Util;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	///  This class encapsulates the raw data of stroke, including its point data, time data,
 	///  and layout.
	/// </summary>
	/// <remarks>
	///  <para>The raw storke data is in ink units. The time ranges are presumed to map into
	///  the range [0, totalTime] during which the ink stroke is drawn.</para>
	///  
	/// <para>The user coordinates are in pixels.</para> 
	/// </remarks>
	[ Serializable ]	
	public sealed partial class KStrokeData 
		: ISerializable, OpenKskExportable, OpenKskImportable
		{
		// hardcoded constants
		private const int DEFAULT_NORMAL_PRESSURE = 100;
		
		// data, including the transform
		private int[] data;

		// the original points -- each stroke must come with its source points
		private int[] sourceData;

		// in ink units
		private Rectangle bounds;

		private PInkAttributes inkAttributes;
		private PTabletProperties tabletProperties;
		
		private PointF inkToPixelScale;
		
		/// <summary>
		///  Creates empty stroke data with default attributes.
		/// </summary>
		/// <returns></returns>
		public static KStrokeData CreateDefaultStrokeData()
		{
			return new KStrokeData( 
				new int[ 0 ],
				Rectangle.Empty, 
				new PInkAttributes( new Microsoft.Ink.DrawingAttributes() ),
				new PTabletProperties( new Microsoft.Ink.TabletPropertyDescriptionCollection() ),
				PointF.Empty
				);
		}
		
		private static int[] CopyData( int[] data )
		{
			int[] copy = new int[data.Length];
			Array.Copy( data, 0, copy, 0, copy.Length );
			return copy;
		}
		
		public KStrokeData(
			int[] _data,
			Rectangle _bounds,
			PInkAttributes _attributes,
			PTabletProperties _properties,
			PointF _inkToPixelScale )
			: this( _data, _data, _bounds, _attributes, _properties, _inkToPixelScale, new PMatrix() ) {}

		/// <summary>
		/// creates a stroke data containing the transformed data of a provided matrix.
		/// </summary>
		/// <param name="_data"></param>
		/// <param name="_bounds"></param>
		/// <param name="_attributes"></param>
		/// <param name="_properties"></param>
		/// <param name="_inkToPixelScale"></param>
		/// <param name="_transformMatrix"></param>
		public KStrokeData(
			int[] _data,
			Rectangle _bounds,
			PInkAttributes _attributes,
			PTabletProperties _properties,
			PointF _inkToPixelScale,
			PMatrix _transformMatrix)
			: this(_data, _data, _bounds, _attributes, _properties, _inkToPixelScale, _transformMatrix) {}

		private PMatrix transformMatrix = new PMatrix();
		private bool transformValid = true;

		/// <summary>
		/// Creates a KStrokeData object using a matrix to transform the data. The user can
		/// optionally store the source data.
		/// </summary>
		/// <param name="_data"></param>
		/// <param name="_sourceData"></param>
		/// <param name="_bounds"></param>
		/// <param name="_attributes"></param>
		/// <param name="_properties"></param>
		/// <param name="_inkToPixelScale"></param>
		private KStrokeData(
			int[] _data,
			int[] _sourceData,
			Rectangle _bounds,
			PInkAttributes _attributes,
			PTabletProperties _properties,
			PointF _inkToPixelScale,
			PMatrix _transformMatrix)
		{
			// Data always starts as a copy of the source, so the first argument is not used;
			// transformed points are then rebuilt from the source.
			this.data = (int[])_sourceData.Clone();
			this.sourceData = (int[])_sourceData.Clone();
			this.bounds = _bounds;
			this.inkAttributes = _attributes;
			this.tabletProperties = _properties;
			this.inkToPixelScale = _inkToPixelScale;
			// The transform is multiplied onto the stored matrix and data is recomputed from
			// source points, so repeated transforms never compound rounding.
			if(null != _transformMatrix) {
				this.Transform(_transformMatrix);
			}
		}

		/// <summary>
		/// used to perform partial clones
		/// The copy's own transform acts first, then the given one; data without a valid
		/// transform stands in as the source.
		/// </summary>
		public KStrokeData( KStrokeData copy, PMatrix _transformMatrix ) 
		
			: this( 
			copy.Data, 
			copy.TransformValid ? copy.SourceData : copy.Data, 
			copy.Bounds, 
			copy.InkAttributes, 
			copy.TabletProperties, 
			copy.InkToPixelScale, 
			_transformMatrix ) 
		{
			this.Transform( copy.TransformMatrix );
		}

		private bool TransformValid {
			get {
				return this.transformValid;
			}
		}

		private PMatrix TransformMatrix {
			get {
                // Returns a copy so callers cannot change the stored matrix.
                return new PMatrix(this.transformMatrix.Matrix);
			}
		}

		/// <summary>
		///  The raw ink stroke data.
		/// </summary>
		public int[] Data
		{
			get { return data; }
		}

		public int[] SourceData
		{
			get { return sourceData; }
		}

		/// <summary>
		///  The ink-based bounds of the data. 
		/// </summary>
		public Rectangle Bounds
		{
			get
			{
				return this.bounds;
			}
		}
		
		public PInkAttributes InkAttributes
		{
			get
			{
				return this.inkAttributes;
			}
		}
	
		public PTabletProperties TabletProperties
		{
			get
			{
				return this.tabletProperties;
			}
		}
		
		public PointF InkToPixelScale
		{
			get{ return inkToPixelScale; }
		}
		
		/// <summary>
		///  The number of ink points in this stroke.
		/// </summary>
		public int Count
		{
			get
			{
				// Data is packed per point with PropertiesCount ints each; 30 ints with 3
				// properties give 10 points, and zero properties give no points.
				return TabletProperties.PropertiesCount == 0 ? 0 : Data.Length / TabletProperties.PropertiesCount;
			}
		}
		
		public Point GetPoint( int index )
		{
			int dataIndex = TabletProperties.PropertiesCount * index;
			return new Point( Data[dataIndex + TabletProperties.XIndex], Data[dataIndex + TabletProperties.YIndex] );
		}
		
		private void SetPoint( int index, Point pt )
		{
			int dataIndex = TabletProperties.PropertiesCount * index;
			Data[dataIndex + TabletProperties.XIndex] = pt.X;
			Data[dataIndex + TabletProperties.YIndex] = pt.Y;
		}
		
		/// <summary>
		///  The i'th point in pixels.
		/// </summary>
		public PointF GetPixelPoint( int index )
		{
			Point pt = GetPoint( index );
			return new PointF( InkToPixelScale.X * pt.X, InkToPixelScale.Y * pt.Y );
		}
		
		private void SetPixelPoint( int index, PointF pixelPt )
		{
			// Pixel values are rounded back to whole ink units, so a pixel point maps back to the
			// nearest ink point.
			Point pt = new Point( 
				(int) Math.Round( pixelPt.X / InkToPixelScale.X ),
				(int) Math.Round( pixelPt.Y / InkToPixelScale.Y )
				);
			SetPoint( index, pt );
		}
		
		/// <summary>
		///  The original point in ink units.
		/// </summary>
		public Point GetSourcePoint( int index ) 
		{
			int dataIndex = TabletProperties.PropertiesCount * index;
			return new Point( SourceData[dataIndex + TabletProperties.XIndex], SourceData[dataIndex + TabletProperties.YIndex] );
		}

		/// <summary>
		///  The original point in pixels.
		/// </summary>
		public PointF GetSourcePixelPoint( int index ) 
		{
			Point pt = GetSourcePoint( index );
			return new PointF( InkToPixelScale.X * pt.X, InkToPixelScale.Y * pt.Y );
		}
		
		private void Transform(PMatrix m)
		{
			this.transformMatrix.Multiply(m);
			Transform();
		}

		private void Transform()
		{
			if( Count > 0 )
			{
				for( int i = 0 ; i < Count ; i++ )
				{
					PointF curSourcePt = GetSourcePixelPoint(i); 

					SetPixelPoint( i, this.transformMatrix.Transform(curSourcePt) );					
				}
			}			
		}

		private void RecalculateBounds()
		{
			if( Count > 0 )
			{
				Rectangle pixelBounds = new Rectangle(GetPoint(0), Size.Empty);

				for( int i = 1 ; i < Count ; i++ )
				{
					Rectangle r2 = new Rectangle(GetPoint(i), Size.Empty);
					pixelBounds = Rectangle.Union(pixelBounds, r2);
					GetPoint(i);
				}
			}
		}
	
		public int GetPressure( int index ) 
		{
			// A negative pressure index means the tablet reports no pressure, so a fixed default
			// is used.
			if( TabletProperties.NormalPressureIndex < 0 )
			{
				return DEFAULT_NORMAL_PRESSURE;
			}
			else
			{
				int dataIndex = TabletProperties.PropertiesCount * index;
				return Data[dataIndex + TabletProperties.NormalPressureIndex];
			}
		}
		
		/// <summary>
		///  The time at which the i'th point is to be rendered.
		/// </summary>
		public int GetTime( int index ) 
		{
			int dataIndex = TabletProperties.PropertiesCount * index;
			return Data[dataIndex + TabletProperties.TimerTickIndex];
		}
		
		private void SetTime( int index, int time )
		{
			int dataIndex = TabletProperties.PropertiesCount * index;
			Data[dataIndex + TabletProperties.TimerTickIndex] = time;
		}
				
		/// <summary>
		///  Given a time during [startTime, endTime] fraction the index of the stroke that should be rendered at this
		///  time.
		/// </summary>
		public int GetIndex( int time, int startTime, int endTime )
		{
			int localTime = time - startTime;
			int lastStrokeTime = Count == 0 ? 0 : GetTime( Count - 1 );

			// Maps local time onto the stroke's own drawing time: with a last time of 500 over a
			// 1000 span, time 400 after start looks up 200. endTime equal to startTime makes the
			// scale infinite or NaN.
			double scale = (double)lastStrokeTime / (double)( endTime - startTime );
			
			return BinarySearch( (int) Math.Round( localTime * scale ) );
		}
		
		/// <summary>
		/// <para>Find the largest index such that GetTime(index) &lt;= time.</para>
		/// </summary>
		public int BinarySearch( int time )
		{
			if( Count == 0 )
			{
				return 0;
			}

			int retCandidate = BinarySearch( time, 0, Count );
			
			// The recursive search may land on any of several equal times, or just before the
			// target; this steps forward to the largest index whose time is still at or below it.
			while( retCandidate < Count - 1 && GetTime( retCandidate + 1 ) <= time )
			{
				retCandidate++;
			}
			
			return retCandidate;
		}
		
		public KStrokeData PartialClone( int startIdx, int endIdx )
		{
			if( startIdx < 0 || endIdx < startIdx )
			{
				throw new ArgumentException();
			}

			int count = endIdx + 1 - startIdx;
			
			// Offsets are in ints: start index 4 with 3 properties starts at 12, and indices 4..6
			// copy 9 ints.
			long dataBegin = TabletProperties.PropertiesCount * startIdx;
			long dataEnd = count * TabletProperties.PropertiesCount;
			
			int[] cloneData = new int[ dataEnd ];
			Array.Copy( Data, dataBegin, cloneData, 0, dataEnd );
			
			// Times in the copy are shifted, which the time invariant expects to begin at 0.
			NormalizeTime( TabletProperties, cloneData );
			
			// This is somewhat wasteful... also have to calculate it first.
			Rectangle cloneBounds = new Rectangle( GetPoint( startIdx ), Size.Empty );
			for( int i = startIdx + 1; i <= endIdx; i++ )
			{
				cloneBounds = Rectangle.Union( 
					cloneBounds, 
					new Rectangle( GetPoint( i ) , Size.Empty ) 
					);
			}
			
			// slap it all in a constructor
			KStrokeData clone = new KStrokeData( cloneData, cloneBounds, InkAttributes, TabletProperties, InkToPixelScale );
			return clone;
		}

		private int BinarySearch( int time, int startIndex, int length )
		{
			// If the length = 1, then this is the last subproblem.
			if( length == 1 )
			{
				// The remaining single slot is the answer, or its neighbor, which the caller
				// corrects.
				return startIndex; // +- 1
			}
			
			int mid = length / 2;
			
			if( GetTime( startIndex + mid ) > time )
			{
				return BinarySearch( time, startIndex, mid );
			}
			else if( GetTime( startIndex + mid ) < time )
			{
				return BinarySearch( time, startIndex + mid, length - mid );
			}
			
			return startIndex + mid;
		}

		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "Data", this.Data );
			info.AddValue( "SourceData", this.SourceData );
			info.AddValue( "Bounds", this.Bounds );
			info.AddValue( "InkAttributes", this.InkAttributes );
			info.AddValue( "TabletProperties", this.TabletProperties );
			info.AddValue( "InkToPixelScale", this.InkToPixelScale );
		}

		public bool InvariantsObserved() 
		{
			if( Count == 0 )
			{
				return true;
			}

			bool ret = true;

			// Check invariants on ink stroke...
			
			// ...temporal
			if( GetTime( 0 ) != 0 )
			{
				ret = false;
			}
			
			return ret;
		}
		
		public void DUMP( object header )
		{
			System.Console.Out.WriteLine( " ~~~~ BEGIN STROKE DATA " + header );
			for( int i = 0; i < Count; i++ )
			{
				int t = GetTime( i );
				PointF pt = GetPixelPoint( i );
				
				System.Console.Out.WriteLine( "  (" + pt.X + ", " + pt.Y + ") @ " + t );
			}
			System.Console.Out.WriteLine( " ~~~~ END STROKE DATA" );
		}
		
		public KStrokeData Derive( PMatrix matrix )
		{
			return new KStrokeData( this, matrix );
		}

		/// <summary>
		/// creates a new copy of the strokedata that is split from the source ink.
		/// </summary>
		/// <param name="matrix"></param>
		/// <returns></returns>
		public KStrokeData DeriveFromSource( PMatrix matrix )
		{
			return new KStrokeData( SourceData, SourceData, Bounds, InkAttributes, TabletProperties, InkToPixelScale, matrix );
		}


		public void OpenKskExport( OpenKskExporter exporter )
		{
			// With a valid matrix only source data and matrix are written, and points are rebuilt
			// on load; otherwise the transformed points are written as they are.
			if( this.transformValid ) 
			{
				exporter.Item( "transform_matrix", this.transformMatrix );
			}
			else 
			{
				exporter.Item( "data", this.Data );
			}

			exporter.Item( "source_data", this.SourceData );
			exporter.Item( "bounds", (RectangleF) this.bounds );
			exporter.Item( "tablet_properties_id", exporter.EnqueueTabletProperties( TabletProperties ) );
			exporter.Item( "i2pscale", InkToPixelScale );
			exporter.Item( "ink_attributes_id", exporter.EnqueueInkAttributes( InkAttributes ) );
		}
	
		public void OpenKskImport( OpenKskImporter importer )
		{
			object level = importer.StartLevel();
			this.transformMatrix = null;
			while( importer.Next( level ) )
			{
				string tag = importer.Name;
				if( "data" == tag )
				{
					this.data = OpenKskEnvironment.UnFormatInts( importer.ReadBody() );
				}
				else if( "source_data" == tag )
				{
					this.sourceData = OpenKskEnvironment.UnFormatInts( importer.ReadBody() );
				}
				else if( "transform_matrix" == tag )
				{
					this.transformMatrix = OpenKskEnvironment.UnFormatMatrix( importer.ReadBody() );
				}
				else if( "bounds" == tag )
				{
					this.bounds = OpenKskEnvironment.UnFormatIntRect( importer.ReadBody() );
				}
				else if( "tablet_properties_id" == tag )
				{
					int pos = OpenKskEnvironment.UnFormatInt( importer.ReadBody() );
					this.tabletProperties = importer.GetTabletProperties( pos );
				}
				else if( "i2pscale" == tag )
				{
					this.inkToPixelScale = OpenKskEnvironment.UnFormatPoint( importer.ReadBody() );
				}
				else if( "ink_attributes_id" == tag )
				{
					int pos = OpenKskEnvironment.UnFormatInt( importer.ReadBody() );
					this.inkAttributes = importer.GetInkAttributes( pos );
				}
				else
				{
					throw new ArgumentException();
				}
			}

			// processing
			if( this.transformMatrix == null ) 
			{
				// Without a matrix the "data" points read from the stream are kept as they are.
				this.transformMatrix = new PMatrix();
				this.transformValid = false;
			}
			else 
			{
				this.transformValid = true;
				// Data is reset to the source here and transformed only in FinishImport, after
				// referenced tablet properties are resolved.
				this.data = (int[]) this.sourceData.Clone();
			}

		}
		
		public void FinishImport( OpenKskImporter importer )
		{
			if( transformValid ) 
			{
				Transform();
			}
		}

		/// <summary>
		///  The transform is not serialized, so the deserialized data stands as it is.
		/// </summary>
		private KStrokeData( SerializationInfo info, StreamingContext context )
		{
			this.data = (int[]) info.GetValue( "Data", typeof( int[] ) );
			this.sourceData = (int[]) info.GetValue( "SourceData", typeof( int[] ) );
			this.bounds = (Rectangle) info.GetValue( "Bounds", typeof( Rectangle ) );
			this.inkAttributes = (PInkAttributes) info.GetValue( "InkAttributes", typeof( PInkAttributes ) );
			this.tabletProperties = (PTabletProperties) info.GetValue( "TabletProperties", typeof( PTabletProperties ) );
			this.inkToPixelScale = (PointF) info.GetValue( "InkToPixelScale", typeof( PointF ) );
			this.transformValid = false;
		}

		/// <summary>
		///  Shifts the packet times in the data so that the first packet is at time 0.
		/// </summary>
		public static void NormalizeTime( PTabletProperties props, int[] data )
		{
			int count = props.PropertiesCount;
			int t0 = data[props.TimerTickIndex];
			for( int i = props.TimerTickIndex; i < data.Length; i += count )
			{
				data[i] -= t0;
			}
		}
	}
}
