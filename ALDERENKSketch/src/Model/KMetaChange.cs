/*
 * Defines a change that groups child changes (its Changes list) and may carry an optional PMatrix.
 * A null matrix acts as identity in GetModMatrix and is left out of GetChangeRelativeMatrix.
 * Meta-change root lookups descend into the child found at a given time, and MetaChangeRoots and
 * PreMetaChangeRoots are built by recursive walks over nested KMetaChange children. GetMatrix can
 * be redirected through an overrides table keyed by this change. The matrix is persisted by binary
 * serialization and by OpenKSK.
 */
using System;
using System.Collections;
using System.Drawing;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Model {
	public class GetMatchingChangeException : ApplicationException {
		public GetMatchingChangeException (string message) : base(message) {}
	}

	[Serializable]
	public sealed class KMetaChange : KChange {
		PMatrix matrix;

		public KMetaChange(int _id) : base(_id) { }

		/// <summary>
		/// Passes a null matrix, so this change modifies nothing until a matrix is supplied through
		/// another path.
		/// </summary>
		public KMetaChange(int _id,int startTime,int endTime,IList targets,KInteractorData interactorData) : this(_id,startTime,endTime,targets,interactorData,null) { }

		/// <summary>
		/// The base receives PointF.Empty as its center, and the matrix is kept by reference, not
		/// cloned.
		/// </summary>
		public KMetaChange(int _id,int startTime,int endTime,IList targets,KInteractorData interactorData,PMatrix matrix) : 
			base(_id,startTime,endTime,System.Drawing.PointF.Empty,targets,interactorData) {
			this.matrix=matrix;
		}

		/// <summary>
		/// The gc change matrix centered around the DOWN pt
		/// </summary>
		public PMatrix Matrix {
			get {
				return matrix;
			}
		}

		/// <summary>
		/// When overrides maps this change to a KObject, that object's GetMatrix computes the
		/// result with the same time and table; otherwise the base computation applies.
		/// </summary>
		public override PMatrix GetMatrix(int time,Hashtable overrides) {
			if(overrides!=null && overrides.Contains(this)) {
				KObject objovr=(KObject) overrides[this];
				return objovr.GetMatrix(time,overrides);
			}

			PMatrix baseMatrix=base.GetMatrix(time,overrides);
			return baseMatrix;
		}

		/// <summary>
		/// Returns a new default PMatrix when no matrix is held, so callers never receive null.
		/// </summary>
		public override PMatrix GetModMatrix(int time) {
			if(matrix==null) {
				return new PMatrix();
			}
			return (PMatrix)matrix.Clone();
		}

		/// <summary>
		/// when any kind of modification is encountered, there should be a new matrix
		/// </summary>
		/// <param name="time"></param>
		/// <param name="rChange"></param>
		/// <returns></returns>
		public override PMatrix GetChangeRelativeMatrix(int time,KChange rChange) {
			// With a matrix, the base relative matrix has the stored matrix applied to it through
			// Multiply; without one the base result is returned unchanged.
			if(matrix!=null) {
				PMatrix baseMat=base.GetChangeRelativeMatrix(time,rChange);
				baseMat.Multiply(matrix);
				return baseMat;
			}
			return base.GetChangeRelativeMatrix(time,rChange);
		}

		public override PointF Center {
			get {
				return base.Center;
			}
			set {
				base.Center=value;
			}
		}

		public override KChangeList Changes {
			get {
				return base.Changes;
			}
		}

		public override string ParamString {
			get {
				if(matrix!=null) {
					return string.Format("{0} <{1}>",base.ParamString,matrix);
				}
				return string.Format("{0} [null]",base.ParamString);
			}
		}

		/// <summary>
		/// Tries the child active at time first; if there is none, it falls back to the child at
		/// the index GetIndexByTime returns, clamping a negative index to 0, and gives null if the
		/// index is past the end. The chosen child then resolves its own root for the same time.
		/// </summary>
		public override KChange GetMetaChangeRoot(int time) {
			KChange v=GetChange(time);
			if(v==null) {
				int changeIndex=Changes.GetIndexByTime(time);
				if(changeIndex<0)
					changeIndex=0;
				if(changeIndex<Changes.Count)
					v=Changes[changeIndex];
			}
			if(v!=null)
				return v.GetMetaChangeRoot(time);
			return null;
		}

		/// <summary>
		/// Unlike GetMetaChangeRoot there is no index fallback: no child at time means null.
		/// </summary>
		public override KChange GetMetaChangeRootOrNull(int time) {
			KChange v=GetChange(time);
			if(v!=null)
				return v.GetMetaChangeRootOrNull(time);
			return null;
		}

		public override System.Collections.IList MetaChangeRoots {
			get {
				ArrayList arr=new ArrayList(4);
				ExpandMetaChangeRoots(this,arr);
				return arr;
			}
		}
		
		/// <summary>
		/// Flattens nested meta changes depth-first into their non-meta leaves in order, skipping a
		/// leaf equal to the last one added, so only consecutive repeats are dropped: children [A,
		/// A, B, A] yield [A, B, A].
		/// </summary>
		private void ExpandMetaChangeRoots(KChange change,ArrayList roots) {
			if(change is KMetaChange) {
				foreach(KChange c in change.Changes)
					ExpandMetaChangeRoots(c,roots);
			}
			else {
				if(roots.Count>0 && change==roots[roots.Count-1])
					return;
				roots.Add(change);
			}
		}
		
		public override IList PreMetaChangeRoots {
			get {
				ArrayList arr=new ArrayList(4);
				ExpandPreMetaChangeRoots(this,arr);
				return arr;
			}
		}

		/// <summary>
		/// For each non-meta child, adds the meta change holding it rather than the child,
		/// collapsing consecutive repeats; meta children are expanded recursively. Example: M with
		/// children [A, N, B], where N is meta with child C, gives [M, N, M].
		/// </summary>
		private void ExpandPreMetaChangeRoots(KChange change,ArrayList roots) {
			if(change is KMetaChange) {
				foreach(KChange c in change.Changes) {
					if(!(c is KMetaChange)) {
						if(roots.Count>0 && change==roots[roots.Count-1])
							continue;
						roots.Add(change);
					}
					else {
						ExpandPreMetaChangeRoots(c,roots);
					}
				}
			}
		}

		/// <summary>
		/// Reads "matrix" back as stored, which may be null.
		/// </summary>
		private KMetaChange(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) : base(info,context) {
			matrix=(PMatrix)info.GetValue("matrix",typeof(PMatrix));
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand,SerializationFormatter=true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) {
			base.GetObjectData(info,context);
			info.AddValue("matrix",matrix);
		}

		#region IIdentifiable Members

		protected override KChange CloneCreate(int cloneId) {
			return new KMetaChange(cloneId,StartTime,EndTime,Targets,InteractorData,Matrix);
		}

		#endregion

		#region OpenKSK Members

		public override void OpenKskExport(OpenKskExporter exporter) {
			exporter.Item("matrix",matrix);

			Type baseType=typeof(KMetaChange).BaseType;
			exporter.OpenBase(baseType);
			base.OpenKskExport(exporter);
			exporter.CloseBase(baseType);
		}

		/// <summary>
		/// Same level-reading scheme as other changes: "kobject" goes to the base importer,
		/// "matrix" is parsed, and any other name throws ArgumentException.
		/// </summary>
		public override void OpenKskImport(OpenKskImporter importer) {
			object level=importer.StartLevel();
			while(importer.Next(level)) {
				string name=importer.Name;
				if("kobject"==name) {
					importer.StepIn();
					base.OpenKskImport(importer);
					importer.StepOut();
				}
				else if("matrix"==name) {
					matrix=OpenKskEnvironment.UnFormatMatrix(importer.ReadBody());
				}
				else {
					throw new ArgumentException();
				}
			}
		}

		#endregion
	}
}
