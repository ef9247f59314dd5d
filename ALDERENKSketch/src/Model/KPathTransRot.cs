/*
 * Holds per-view arrays of translations and rotations (rotations in radians) and builds the
 * modification for a time from the entry at that view index. The index from GetView is capped at
 * the last translation entry, so views past the samples reuse the final pose. Partial clones copy
 * a sub-range of either array, with translations optionally mapped through a matrix and rotations
 * rebased to start at zero. Both arrays are persisted by binary serialization and as OpenKSK
 * items.
 */
using System;
using System.Collections;
using System.Drawing.Drawing2D;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Model {
	/// <summary>
	/// Summary description for KPathTransRot.
	/// </summary>
	[Serializable]
	public class KPathTransRot : KPathTransform {
		private System.Drawing.PointF[] translations;
		private double[] rotations;

		public KPathTransRot(int _id) : base(_id) {}

		public KPathTransRot(int _id,int startTime,int endTime,IList targets,KStrokeData strokeData,System.Drawing.PointF[] translations,double[] rotations) : 
			base(_id,startTime,endTime,targets,strokeData) {
			this.translations=translations;
			this.rotations=rotations;
		}

		#region Public Methods

		/// <summary>
		/// Getter and setter clone the arrays, while the constructor stores them by reference.
		/// </summary>
		public System.Drawing.PointF[] Translations {
			get {
				return (System.Drawing.PointF[]) translations.Clone();
			}
			set {
				translations=(System.Drawing.PointF[]) value.Clone();
			}
		}

		public double[] Rotations {
			get {
				return (double[]) rotations.Clone();
			}
			set {
				rotations=(double[]) value.Clone();
			}
		}

        /// <summary>
        /// Only the upper bound is capped, and rotations uses the same index, so it needs at least
        /// as many entries as translations. Example: rotation π/2 becomes 90 degrees and
        /// translation (5,0) is appended afterward, so point (1,0) maps to (0,1) and then to (5,1).
        /// </summary>
        public override PMatrix GetModMatrix(int time) {
			int view=GetView(time);
			view=Math.Min(view,translations.Length-1);
			System.Drawing.PointF trans=translations[view];
			double rotation=rotations[view];

			Matrix mod=new Matrix();

			mod.Rotate((float)(rotation/Math.PI*180.0));
			mod.Translate(trans.X,trans.Y,MatrixOrder.Append);
			return new PMatrix(mod);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="startIdx"></param>
		/// <param name="endIdx"></param>
		/// <param name="mFix"></param>
		/// <returns></returns>
		public System.Drawing.PointF[] PartialTranslationsClone(int startIdx,int endIdx,PMatrix mFix) {
			// Copies entries startIdx through endIdx inclusive, so 2..4 gives 3 points; a non-null
			// mFix then transforms the copy, not the stored array.
			System.Drawing.PointF[] partial=new System.Drawing.PointF[1+endIdx-startIdx];
			Array.Copy(translations,startIdx,partial,0,1+endIdx-startIdx);
			if(mFix!=null) {
				mFix.TransformPoints(partial);
			}
			return partial;
		}

		/// <summary>
		/// Each entry is made relative to rotations[startIdx]: rotations [0.2, 0.5, 0.9] with range
		/// 1..2 give [0, 0.4].
		/// </summary>
		public double[] PartialRotationsClone(int startIdx,int endIdx) {
			double[] partial=new double[1+endIdx-startIdx];
			double first=rotations[startIdx];
			for(int i=startIdx;i<=endIdx;i++) {
				partial[i-startIdx]=rotations[i]-first;
			}
			return partial;
		}

		#endregion

		#region ISerializable Members

		protected KPathTransRot(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) : base(info,context) {
			translations=(System.Drawing.PointF[])info.GetValue("translations",typeof(System.Drawing.PointF[]));
			rotations=(double[])info.GetValue("rotations",typeof(double[]));
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand,SerializationFormatter=true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) {
			base.GetObjectData(info,context);
			info.AddValue("translations",translations);
			info.AddValue("rotations",rotations);
		}

		#endregion

		#region IIdentifiable Members

		/// <summary>
		/// The clone receives the same translation and rotation array instances as this change.
		/// </summary>
		protected override KChange CloneCreate(int cloneId) {
			return new KPathTransRot(cloneId,StartTime,EndTime,Targets,StrokeData,translations,rotations);
		}

		#endregion

		#region OpenKSK Members

		public override void OpenKskExport(OpenKskExporter exporter) {
			exporter.Item("translations",this.translations);
			exporter.Item("rotations",this.rotations);

			Type baseType=typeof(KPathTransRot).BaseType;
			exporter.OpenBase(baseType);
			base.OpenKskExport(exporter);
			exporter.CloseBase(baseType);
		}

		/// <summary>
		/// Translations and rotations are parsed from their item bodies, "kobject" goes to the base
		/// importer, and any other name throws ArgumentException.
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
				else if("translations"==name) {
					this.translations=OpenKskEnvironment.UnFormatPoints(importer.ReadBody());
				}
				else if("rotations"==name) {
					this.rotations=OpenKskEnvironment.UnFormatDoubles(importer.ReadBody());

				}
				else {
					throw new ArgumentException();
				}
			}

		}

		#endregion
	}
}
