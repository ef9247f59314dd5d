/*
 * Defines a change whose modification is one fixed PMatrix, independent of time. The constructor
 * stores the result of calling Clone on the given matrix rather than the caller's reference, and
 * GetModMatrix likewise hands out a Clone on every request. The matrix is persisted under the key
 * "matrix" by binary serialization and as an OpenKSK item written before the base-class section.
 */
using System;
using System.Collections;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Model {
	/// <summary>
	/// Summary description for KInstantTransform.
	/// </summary>
	[Serializable]
	public class KInstantTransform : KChange {
		PMatrix matrix;

		public KInstantTransform(int _id,int startTime,int endTime,IList targets,PMatrix matrix) : 
			base(_id,startTime,endTime,targets) {
			this.matrix=(PMatrix)matrix.Clone();
		}

		/// <summary>
		/// The time argument is ignored, so every time yields the same matrix.
		/// </summary>
		public override PMatrix GetModMatrix(int time) {
			return (PMatrix)matrix.Clone();
		}

		public override string ParamString {
			get {
				return string.Format("{0} {1}",base.ParamString,matrix);
			}
		}

		protected KInstantTransform(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) : base(info,context) {
			matrix=(PMatrix)info.GetValue("matrix",typeof(PMatrix));
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand,SerializationFormatter=true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) {
			base.GetObjectData(info,context);
			info.AddValue("matrix",matrix);
		}

		#region IIdentifiable Members

		protected override KChange CloneCreate(int cloneId) {
			return new KInstantTransform(cloneId,StartTime,EndTime,Targets,matrix);
		}

		/// <summary>
		/// The id-only constructor leaves matrix unset until deserialization or OpenKskImport fills
		/// it.
		/// </summary>
		public KInstantTransform(int _id) : base(_id) {
		}

		#endregion

		#region OpenKSK Members

		public override void OpenKskExport(OpenKskExporter exporter) {
			exporter.Item("matrix",matrix);

			Type baseType=typeof(KInstantTransform).BaseType;
			exporter.OpenBase(baseType);
			base.OpenKskExport(exporter);
			exporter.CloseBase(baseType);
		}

		/// <summary>
		/// Reads the entries of one level: "kobject" is stepped into and handed to the base
		/// importer, "matrix" is parsed with UnFormatMatrix, and any other name throws
		/// ArgumentException, aborting the import.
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
