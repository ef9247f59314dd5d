/*
 * Repairs a KModel's object graph in four passes. First it collects every object reachable through
 * Changes and Targets links into the model's change and graphic collections. Next it makes each
 * link two-way. Then it removes changes with no targets, cascading through the changes attached to
 * them. Last it gives each graphic with no changes a blank change at its start time.
 */
using System;
using System.Collections;
using System.Drawing;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Model
{
	public class ModelCleanup
	{
		public ModelCleanup()
		{
		}
		
		public void Cleanup( KModel model )
		{
			// Order matters: collections gain all reachable objects first, so orphan checks and
			// link repair see the whole graph, and links are repaired before orphans are judged.
			CleanupCollections( model );
			CleanupLinks( model );
			CleanupOrphanedChanges( model );
			CleanupOrphanedGraphics( model );
		}
		
		private void CleanupCollections( KModel model )
		{
			// Holds every object reached so far; objects already in it are never queued again, so
			// the walk ends on cyclic graphs.
			KObjectSet visited = new KObjectSet();
			
			KObjectSet cur = new KObjectSet();
			{
				KObjectSet next = new KObjectSet();
				
				cur.AddRange( model.ChangeObjects );
				cur.AddRange( model.GraphicalObjects );
				
				bool newObjsFound;
				do
				{
					newObjsFound = false;
					
					visited.AddRange( cur );
					
					foreach( KObject obj in cur )
					{
						foreach( KChange change in obj.Changes )
						{
							if( !visited.Contains( change ) )
							{
								next.Add( change );
							}
						}
						
						if( obj is KChange )
						{
							foreach( KObject target in ((KChange)obj).Targets )
							{
								if( !visited.Contains( target ) )
								{
									next.Add( target );
								}
							}
						}
					}
					
					cur.Clear();
					
					KObjectSet swap = cur;
					cur = next;
					next = swap;

					// The loop stops when a round finds no object that has not been visited.
					newObjsFound = 0 < cur.Count;
				} while ( newObjsFound );
			}
			
			// Now add all new changes and graphics.
			
			foreach( KObject obj in visited )
			{
				// Objects that are neither changes nor graphics are walked through but not added
				// to either collection.
				if( obj is KChange )
				{
					if( !model.ChangeObjects.Contains( obj ) )
					{
						model.ChangeObjects.Add( obj );
					}
				}
				else if( obj is KGraphic )
				{
					if( !model.GraphicalObjects.Contains( obj ) )
					{
						model.GraphicalObjects.Add( obj );
					}
				}
			}
		}
		
		private void CleanupOrphanedChanges( KModel model )
		{
			// A snapshot is taken because RemoveObject below alters the model's collections.
			IList changeObjects = new ArrayList( model.ChangeObjects );
			ArrayList zeroDegChanges = new ArrayList( changeObjects.Count );
			
			foreach( KChange change in changeObjects )
			{
				if( change.Targets.Count <= 0 )
				{
					zeroDegChanges.Add( change );
				}
			}
			
			KObjectSet cur = new KObjectSet();
			{
				KObjectSet next = new KObjectSet();
				
				cur.AddRange( zeroDegChanges );
				
				while( 0 < cur.Count )
				{
					foreach( KChange change in cur )
					{
						// Checked again here because a queued change may have gained or kept
						// targets. A change is removed only if its Targets list is empty at this
						// point.
						if( change.Targets.Count <= 0 )
						{
							// Changes attached to a removed change are queued for checking in the
							// next round.
							next.AddRange( change.Changes );
							model.RemoveObject( change );
						}
					}
					
					cur.Clear();
					
					KObjectSet swap = cur;
					cur = next;
					next = swap;
				}
			}
		}
		
		private void CleanupOrphanedGraphics( KModel model )
		{
			IList graphObjects = new ArrayList( model.GraphicalObjects );
			ArrayList zeroDegGraphics = new ArrayList( graphObjects.Count );
			
			foreach( KGraphic graph in graphObjects )
			{
				if( graph.Changes.Count <= 0 )
				{
					zeroDegGraphics.Add( graph );
				}
			}
			
			foreach( KGraphic graph in zeroDegGraphics )
			{
				PointF centroidPt = PointF.Empty;
				
				// Strokes anchor the blank change at the centroid of their points; other graphics
				// use PointF.Empty.
				if( graph is KStroke )
				{
					centroidPt = KGeometry.Centroid( KGeometry.KStrokeDataToPointFs( ((KStroke) graph).Data ) );
				}
				
				KChange blankChange = KChange.createBlank( 
					model.GenerateUniqueID(),
					graph.StartTime,
					centroidPt,
					new KObject[] { graph },
					new KInteractorData( centroidPt, 0 ),
					"Cleanup_Orphaned_Graphic"
					);
				
				model.AddObject( blankChange );
			}
		}
		
		private void CleanupLinks( KModel model )
		{
			// Both collections are copied into one list so that each object is handled by the same
			// pass.
			ArrayList allObjects = new ArrayList( model.GraphicalObjects.Count + model.ChangeObjects.Count );
			allObjects.AddRange( model.GraphicalObjects );
			allObjects.AddRange( model.ChangeObjects );
			
			foreach( KObject obj in allObjects )
			{
				foreach( KChange change in obj.Changes )
				{
					// A change listed on an object must also target that object.
					if( !change.Targets.Contains( obj ) )
					{
						change.Targets.Add( obj );
					}
				}
				if( obj is KChange )
				{
					foreach( KObject target in ((KChange)obj).Targets )
					{
						// A change's targets must in turn list the change.
						if( !target.Changes.ContainsId( (KChange) obj ) )
						{
							target.Changes.Add( (KChange) obj );
						}
					}
				}
			}
		}
	}
}
