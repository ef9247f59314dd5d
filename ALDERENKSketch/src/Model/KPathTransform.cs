using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model{
	/// <summary>
	/// A change whose views are the sampled points of a recorded stroke; the number of views always
	/// equals the stroke's point count.
	/// </summary>
	[Serializable]
	public class KPathTransform : KChange{
		
		#region Members
		//The stroke data of this path.

		KStrokeData strokeData;

		#endregion

		#region Constructors
		public KPathTransform(int _id) : base(_id){}

		public KPathTransform(int _id,  int startTime, int endTime, IList targets, KStrokeData strokeData) : 
			base(_id, startTime, endTime, targets)
		{
			this.strokeData = strokeData;
		}
		#endregion Constructors

		#region Accessors
		public KStrokeData StrokeData{
			get { return strokeData; }
			// The cached matrices were built from the old stroke, so they must be dropped whenever
			// the stroke is replaced.
			set { strokeData = value; ClearMatrixCache(); }
		}

		public override int NumViews {
			get { return strokeData.Count; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Get the index of the view shown at the given time
		/// </summary>
		public override int GetView(int time){
			//intermediate time puts to the exact view
			int view = 0;
			// Times at or past the end pin to the last point, times at or before the start pin to
			// point 0, and only times strictly inside the range are looked up in the stroke.
			if(time >= EndTime)
				view = strokeData.Count-1;
			else if(time > StartTime)
				view = strokeData.GetIndex(time, StartTime, EndTime);

			return view;
		}

		public PMatrix GetPathViewMatrix(int time){
			return GetPathViewMatrix(time, null);
		}

		/// <summary>
		/// Here views are matrices
		/// Get the view matrix from the change transform over the time, the starting matrix 
		/// and a translation to the center
		/// </summary>
		/// <param name="time">The time</param>
		/// <returns>The appropriate matrix</returns>
		public virtual PMatrix GetPathViewMatrix(int time, Hashtable overrides){
			// An override entry for this change takes over the whole computation, and the lookup
			// recurses with the same table so nested overrides still apply.
			if(overrides != null && overrides.Contains(this))
				return ((KPathTransform)overrides[this]).GetPathViewMatrix(time, overrides);

			//Get the change transform and multipy by the starting matrix
			PMatrix changeMatrix = GetChangeMatrix(time, overrides);

			// Order matters: change, then starting matrix, then the shift to the center, so the
			// point is moved to the center before the starting and change transforms act on it.
			PMatrix startMatrix = StartingMatrix;
			if(startMatrix != null){
				changeMatrix.Multiply(startMatrix);
			}

			// Identity with a translation of (Center.X, Center.Y); a center of (10, 5) maps the
			// origin to (10, 5).
			PMatrix normalizedMatrix = new PMatrix(1.0f, 0.0f, 0.0f,
				1.0f, Center.X, Center.Y);

			changeMatrix.Multiply(normalizedMatrix);
			return changeMatrix;
		}

		#region Clone
		protected KPathTransform(SerializationInfo info, StreamingContext context) : base(info, context) {
			strokeData = (KStrokeData)info.GetValue("strokeData", typeof(KStrokeData));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
			info.AddValue("strokeData", strokeData);
		}

		protected override KChange CloneCreate(int cloneId) {
			// The clone shares the same stroke data object and target list rather than copying
			// them.
			return new KPathTransform(cloneId, StartTime, EndTime, Targets, StrokeData);
		}
		#endregion
		#endregion Methods

		#region ksk
		public override void OpenKskExport(OpenKskExporter exporter) {
			// The stroke is exported by an id from the exporter's queue, and the import side
			// resolves that id back to stroke data.
			exporter.Item("stroke_data_id", exporter.EnqueueStrokeData(strokeData));
			// The base class fields are written inside a block named after the base type, which
			// the import side reads as its "kobject" entry.
			Type type = typeof(KPathTransform).BaseType;
			exporter.OpenBase(type); {
				base.OpenKskExport(exporter);
			} exporter.CloseBase(type);
		}

		/// <summary>
		/// Entries may come in any order; any key other than the two known ones raises
		/// ArgumentException.
		/// </summary>
		public override void OpenKskImport(OpenKskImporter importer) {
			object level = importer.StartLevel();
			while(importer.Next(level)) {
				string key = importer.Name;
				if("kobject" == key) {
					importer.StepIn(); {
						base.OpenKskImport(importer);
					} importer.StepOut();
				} else if("stroke_data_id" == key) {
					// Going through the property also clears the matrix cache.
					StrokeData = importer.GetStrokeData(OpenKskEnvironment.UnFormatInt(importer.ReadBody()));
				} else throw new ArgumentException();
			}
		}
		#endregion ksk
	}
}
