/*
 * Works out when a graphic is shown and what area it covers. The hide time is found by walking the
 * change graph from the graphic and is cached against the model's modification count. GetVisible
 * combines that hide time with the start time. MaxBounds unions the bounds as they are transformed
 * at evenly spaced sample times. The remaining members carry the bounds through binary
 * serialization, cloning and the OpenKsk export and import format.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.OpenKsk;
using PMR = UMD.HCIL.Piccolo;
using PMX = UMD.HCIL.PiccoloX;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Model
{
	[ Serializable ]	
	public class KGraphic : KObject
	{
		protected RectangleF bounds;
		
		[ NonSerialized ]
		private int hideTime = -1;
		
		[ NonSerialized ]
		private long hideTimeModCount = -1L;

		public KGraphic( int _id ) : base( _id ) {}
		
		public KGraphic( int _id, int startTime, int endTime ) : base( _id, startTime, endTime )
		{
			bounds = RectangleF.Empty;
		}
		
		/// <summary>
		/// <para>Cached to make sure this doesn't become a performance issue.</para>
		/// </summary>
		public int HideTime
		{
			get
			{
				// Recompute whenever the model has changed since the last call. With no model, -1
				// is stored, so every call recomputes.
				if( Model == null || hideTimeModCount != Model.ModCount )
				{
					hideTime = ComputeHideTime();
					hideTimeModCount = Model == null ? -1L : Model.ModCount;
				}
				
				return hideTime;
			}
		}
		
		/// <summary>
		/// Breadth-first walk over Changes links starting at this object, returning the earliest
		/// StartTime of any KHide reached, or -1 if none is reached.
		/// </summary>
		private int ComputeHideTime()
		{
			int minHideTime = -1;
			
			KObjectSet seenObjects = new KObjectSet();
			KObjectSet cur = new KObjectSet();
			KObjectSet next = new KObjectSet();
			
			cur.Add( this );
			
			while( 0 < cur.Count )
			{
				foreach( KObject graphObj in cur )
				{
					// The change graph can hold cycles or shared nodes; skipping seen objects
					// keeps the walk finite.
					if( seenObjects.Contains( graphObj ) )
					{
						continue;
					}

					seenObjects.Add( graphObj );
					
					if( graphObj is KHide )
					{
						if( minHideTime < 0 || graphObj.StartTime < minHideTime )
						{
							minHideTime = graphObj.StartTime;
						}
					}
					
					next.AddRange( graphObj.Changes );
				}
				
				// Reuse the two sets: the cleared one becomes the next frontier.
				cur.Clear();

				KObjectSet swap = cur;
				cur = next;
				next = swap;
			}
						
			return minHideTime;
		}
		
		public override bool GetVisible( int time )
		{
			int start = StartTime;
			int stop = HideTime;

			if( time < start )
			{
				return false;
			}
			else if( start < stop && stop <= time )
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		///  The "once and forever" bounds. 
		/// </summary>
		public virtual RectangleF Bounds
		{
			get
			{
				return bounds;
			}
		}

		/// <summary>
		///  The bounds across an interval. Artificially limited to the approximate q.
		/// </summary>
		public virtual RectangleF MaxBounds( KInterval interval, int q )
		{
			// For q = 0 this gives 6 samples, at interval fractions 0, 0.2, 0.4, 0.6, 0.8 and 1.
			int numSamples = (q + 1) * 6;

			RectangleF origBounds = this.Bounds;			
			RectangleF unionBounds = RectangleF.Empty;
			
			for( int i = 0; i < numSamples; i++ )
			{
				int sampleTime = KUtilities.IntLerp( 
					interval.Start, 
					interval.End,
					(float) i / (float) ( numSamples - 1 )
					);

				PMatrix m = GetMatrix( sampleTime );

				RectangleF tempBounds = m.Transform( origBounds );

				// The first sample starts the union; later samples widen it.
				unionBounds = RectangleF.Empty == unionBounds ? 
					tempBounds : 
					KUtilities.UnionRects( unionBounds, tempBounds );
			}

			return unionBounds;
		}
	   		
		protected KGraphic( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
			// The key must match the one written in GetObjectData.
			bounds = (RectangleF) info.GetValue ("bounds", typeof (RectangleF));
		}
		
		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			base.GetObjectData( info, context );
			info.AddValue( "bounds", bounds );
		}

		protected override object Clone( int cloneId )
		{
			KGraphic clone = new KGraphic( cloneId, StartTime, EndTime );
			// Copies the Bounds property rather than the field, so an overridden Bounds value is
			// what the clone stores.
			clone.bounds = Bounds;
			return clone;
		}		

		public override void OpenKskExport( OpenKskExporter exporter )
		{
			exporter.Item( "bounds", bounds );

			// The base's items are nested between OpenBase and CloseBase for the base type.
			Type baseType = typeof( KGraphic ).BaseType;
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
				else if( "bounds" == tag )
				{
					this.bounds = OpenKskEnvironment.UnFormatRect( importer.ReadBody() );
				}
				else
				{
					// Any tag other than these two is rejected.
					throw new ArgumentException();
				}
			}
		}
	}
}
