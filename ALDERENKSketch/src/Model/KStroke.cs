using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.Serialization;
using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	///  Defines a geometric ink stroke that exists in the scene. Thus two instances of KStroke can point to the same
	///  KStrokeData, which is static during the span of an ink stroke. If its startTime differs from its endTime then it is
	///  "revealing".
	/// </summary>
	
	[ Serializable ]	
	public partial class KStroke : KGraphic
	{
		private KStrokeData strokeData;
		private KImageHolder HACK_imageHolder;

		private RectangleF computedBounds = RectangleF.Empty; // cached
		private PointF HACK_imageCenter = PointF.Empty; // cached

		public KStroke( int _id ) : base( _id ) {}
		
		public KStroke( int _id, int startTime, int endTime, KStrokeData strokeData) : base( _id, startTime, endTime)
		{
			this.strokeData = strokeData;
		}

		/// <summary>
		///  The data for this stroke.
		/// </summary>
		public KStrokeData Data
		{
			get
			{
				return strokeData;
			}
		}
		
		public override RectangleF Bounds
		{
			get
			{
				// An empty rectangle means not yet computed; a stroke whose true bounds are empty
				// is recomputed on every read.
				if( RectangleF.Empty == computedBounds )
				{
					computedBounds = ComputeStrokeBounds();
				}

				return computedBounds;
			}
		}

		private RectangleF ComputeStrokeBounds()
		{
			// Aarrgh, wacky hardcoded stuff.
			
			const float _PIXELS_PER_METER = 26.2f;
			
			// Ink-unit bounds are divided by the fixed factor, so a 262-unit wide stroke gives a
			// width of 10.
			Rectangle inkBounds = strokeData.Bounds;
			
			RectangleF pixelBounds = inkBounds;

			return new RectangleF(
				pixelBounds.X / _PIXELS_PER_METER,
				pixelBounds.Y / _PIXELS_PER_METER,
				pixelBounds.Width / _PIXELS_PER_METER,
				pixelBounds.Height / _PIXELS_PER_METER
				);
		}

		public KReveal RevealingChange
		{
			get
			{
				// Only the first change counts as the reveal; a KReveal later in the list is not
				// found.
				if( Changes.Count > 0 && Changes[0] is KReveal )
				{
					return (KReveal) Changes[0];
				}
				
				return null;
			}
		}
		
		public override int NumViews
		{
			get
			{
				return strokeData.Count;
			}
		}
		
		public override int GetView( int time )
		{        
			// The base gives 0 or 1, never INVALID_VIEW, so a point index is always chosen; a
			// stroke shown faded at its hide time is therefore drawn whole.
			int ret = base.GetView( time );

			if( ret != INVALID_VIEW )
			{
				// An active reveal change wins over the stroke's own reveal span; outside both,
				// the whole stroke is shown.
				if( RevealingChange != null && RevealingChange.GetActive( time ) )
				{	
					ret = Data.GetIndex( time, RevealingChange.StartTime, RevealingChange.EndTime );
				}
				else if( StartTime != EndTime && GetInterval().Contains( time ) )
				{
					ret = Data.GetIndex( time, StartTime, EndTime );
				}
				else
				{
					ret = NumViews - 1;
				}
			}
			
			return ret;
		}

		protected KStroke( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
			strokeData = (KStrokeData) info.GetValue ("strokeData", typeof (KStrokeData));
			
			try
			{
				HACK_ImageHolder = (KImageHolder) info.GetValue ("image_holder", typeof (KImageHolder));
			}
			catch( SerializationException )
			{
				HACK_ImageHolder = null;
			}						
		}
		
		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			base.GetObjectData( info, context );
			info.AddValue( "strokeData", strokeData );
			info.AddValue( "image_holder", HACK_ImageHolder );
		}

		protected override object Clone( int cloneId )
		{
			KStroke clone = new KStroke( cloneId, StartTime, EndTime, strokeData );
			clone.bounds = this.bounds;
			clone.HACK_ImageHolder = this.HACK_ImageHolder;
			return clone;
		}		

		/// <summary>
		/// <para>Revealed until the end of the considered lifetime.</para>
		/// </summary>
		/// 
		public bool Revealed
		{
			get
			{
				// A stroke whose start and end times match appears all at once.
				return !( StartTime == EndTime );
			}
		}

		public override void OpenKskExport( OpenKskExporter exporter )
		{
			exporter.Item( "stroke_data_id", exporter.EnqueueStrokeData( strokeData ) );
			if( null != HACK_Image )
			{
				exporter.Item( "image_id", exporter.EnqueueImageHolder( HACK_imageHolder ) );
			}

			Type baseType = typeof( KStroke ).BaseType;
			exporter.OpenBase( baseType );
			{
				base.OpenKskExport( exporter );
			}
			exporter.CloseBase( baseType );
		}

		public override void OpenKskImport( OpenKskImporter importer )
		{
			object level = importer.StartLevel();
			while( importer.Next( level ) )
			{
				string tag = importer.Name;
				if( "kobject" == tag )
				{
					importer.StepIn();
					{
						base.OpenKskImport( importer );
					}
					importer.StepOut();
				}
				else if( "stroke_data_id" == tag )
				{
					int pos = OpenKskEnvironment.UnFormatInt( importer.ReadBody() );
					this.strokeData = importer.GetStrokeData( pos );
				}
				else if( "image_id" == tag )
				{
					this.HACK_ImageHolder = importer.GetImageHolder( OpenKskEnvironment.UnFormatInt( importer.ReadBody() ) );
				}
				else
				{
					throw new ArgumentException();
				}
			}
		}

		public KImageHolder HACK_ImageHolder 
		{
			get
			{
				return HACK_imageHolder;
			}
			set
			{
				HACK_imageHolder = value;
				// Clearing the cached center forces it to be worked out again for the new image.
				HACK_imageCenter = PointF.Empty;
			}
		}
		
		public Image HACK_Image
		{
			get
			{
				if( HACK_imageHolder != null ) 
				{
					return HACK_imageHolder.Image;
				}
				
				return null;
			}
		}
			
		public RectangleF HACK_ImageBounds
		{
			get
			{
				Image image = HACK_Image;
				PointF imageCenter = HACK_ImageCenter;
					
				// HACK_Image must not be null here; the rectangle is centered, so a 40 by 20 image
				// at (100, 50) spans 80..120 by 40..60.
				return new RectangleF(
					imageCenter.X - image.Width / 2f,
					imageCenter.Y - image.Height / 2f,
					(float) image.Width,
					(float) image.Height
				);
			}
		}

		/// <summary>
		///  No view: GetView never yields it for a stroke, since a stroke's views are point indices.
		/// </summary>
		public const int INVALID_VIEW = -1;

		/// <summary>
		///  The attached image is centered on the stroke; the center is cached until the image
		///  holder changes.
		/// </summary>
		public PointF HACK_ImageCenter
		{
			get
			{
				if( PointF.Empty == HACK_imageCenter )
				{
					RectangleF b = Bounds;
					HACK_imageCenter = new PointF( b.X + b.Width / 2f, b.Y + b.Height / 2f );
				}
				return HACK_imageCenter;
			}
		}
	}
}
