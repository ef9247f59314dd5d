namespace ALDEREN.KSketch.Util
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Collections;
	using UMD.HCIL.Piccolo;
	using UMD.HCIL.Piccolo.Event;
	using UMD.HCIL.Piccolo.Nodes;
	using UMD.HCIL.Piccolo.Activities;
	using UMD.HCIL.Piccolo.Util;
	using ALDEREN.KSketch.Model;
	using ALDEREN.KSketch;
	
	public class KLevelPointer
	{
		public int Level;
		public bool InsertAbove;
		
		public KLevelPointer(int _level, bool _insertAbove)
		{
			Level = _level;
			InsertAbove = _insertAbove;
		}
	}
	
	public class ArbitrateActiveAtStartRecord
	{
		public ArrayList Targets;
		public PMatrix Matrix;

		public ArbitrateActiveAtStartRecord(PMatrix matrix)
		{
			Targets = new ArrayList();
			// Cloned so the record keeps the matrix as it was when created.
			Matrix = (PMatrix) matrix.Clone();
		}
	}
	
	public class PCKey {
		public KChange Child;
		public KChange Parent;
		
		public PCKey(KChange _Child, KChange _Parent) {
			Child = _Child;
			Parent = _Parent;
		}
		
		public override bool Equals(object obj) {
			if (!(obj is PCKey)) {
				return false;
			}
			PCKey k = (PCKey)obj;
			// Child and Parent must not be null, or Equals throws.
			return Child.Equals(k.Child) && Parent.Equals(k.Parent);
		}
		
		public override int GetHashCode() {
			// A sum ignores order, so swapped child and parent hash alike; Equals still tells them
			// apart.
			return Child.GetHashCode() + Parent.GetHashCode();
		}
	}
	
	/// <summary>
	/// Structure containing information about starting changes which have already been modified.
	/// </summary>
	public struct KStartMatrixModInfo
	{
		private	KChange	change;
		private	PointF	center;
		private	int		time;
		private	PMatrix	modMatrix;

		/// <summary>
		/// Initializes a new instance of the <see cref="KStartMatrixModInfo">KStartMatrixModInfo</see> structure.
		/// </summary>
		/// <param name="_change">The <see cref="KChange">KChange</see> that might have be modified.</param>
		/// <param name="_center">Specifies the center of the modifying transformation (World Coordinate).</param>
		/// <param name="_time">Time at which the modifying transformation occurs.</param>
		public KStartMatrixModInfo( KChange _change, PointF _center, int _time ) : this( _change, _center, _time, null )
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="KStartMatrixModInfo">KStartMatrixModInfo</see> structure.
		/// </summary>
		/// <param name="_change">The <see cref="KChange">KChange</see> that might have been modified.</param>
		/// <param name="_center">Specifies the center of the modifying transformation (World Coordinate).</param>
		/// <param name="_time">Time at which the modifying transformation occurs.</param>
		/// <param name="_modMatrix">Matrix that modifies <em>this</em>.<see cref="KStartMatrixModInfo.Change">Change</see></param>
		public KStartMatrixModInfo( KChange _change, PointF _center, int _time, PMatrix _modMatrix )
		{
			this.change = _change;
			this.time = _time;
			// The matrix is cloned so later edits to the caller's matrix do not alter this record.
			this.modMatrix = (_modMatrix == null) ? null : (PMatrix) _modMatrix.Clone();

			// The center is stored in the change's own coordinates at this time, by inverting its
			// change matrix, so the later edit pivots on the same spot of the object.
			PMatrix inv = this.change.GetChangeMatrix( this.time );
			inv.Invert();
			this.center = inv.Transform( _center );
		}
		
		/// <summary>
		/// Gets the <see cref="KChange">change</see> for which this modification information is being retrieved.
		/// </summary>
		public KChange Change
		{
			get { return this.change; }
		}

		/// <summary>
		/// Gets a <see cref="PMatrix">matrix</see> represeting the modified starting transformation.
		/// </summary>
		public PMatrix StartMatrix
		{
			get
			{
				if ( this.modMatrix == null )
				{
					// Only the four-argument constructor sets modMatrix; a record built without it
					// cannot give a start matrix.
					throw new InvalidOperationException( "StartMatrix may only be retrieved from KStartMatrixModInfo if the modMatrix has been set." );
				}

				return this.ComputeStartingMatrix( modMatrix );
			}
		}
		
		/// <summary>
		/// Derives a new <see cref="PMatrix">matrix</see> representing the modified starting transformation.
		/// </summary>
		/// <param name="transform">A <see cref="UMD.HCIL.Piccolo.Util.PMatrix">PMatrix</see> representing a transform
		/// used to modify <em>this</em>.<see cref="KStartMatrixModInfo.Change">Change</see>.</param>
		/// <returns>A <see cref="PMatrix">matrix</see> representing the modified starting transformation.</returns>
		public PMatrix ComputeStartingMatrix( PMatrix transform )
		{
			// A default struct has a null change, so this line and the constructor's
			// GetChangeMatrix call would throw.
			PMatrix start = this.change.StartingMatrix;

			// Conjugation: preTranslation moves the center to the origin within the change's
			// frame, the transform acts there, and its inverse moves it back. A pure translation
			// comes out unchanged; a rotation turns about the center instead of the origin.
			PMatrix preTranslation = new PMatrix( 1.0f, 0.0f, 0.0f, 1.0f, -this.center.X, -this.center.Y );
			preTranslation.Multiply( this.change.GetChangeMatrix( this.time ) );

			PMatrix postTranslation = (PMatrix) preTranslation.Clone();
			postTranslation.Invert();

			postTranslation.Multiply( transform );
			postTranslation.Multiply( preTranslation );

			// With no existing starting matrix, the result is only the conjugated transform.
			if ( start != null )
				postTranslation.Multiply( start );

			return postTranslation;
		}
	}
}
