/*
 * Computes a scale modification from a stroke. The first stroke point and the point at the current
 * view index are taken as vectors from the origin, rotated into the handle's frame, and their
 * ratio becomes a scale along X, Y or both depending on the KScaleType. Rotations by
 * -relativeRotation and then +relativeRotation surround the scale, so it acts along the handle's
 * axes. The scale type and handle rotation are persisted by binary serialization and OpenKSK.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.Piccolo.Util;

namespace ALDEREN.KSketch.Model {
	[Serializable]
	public class KPathScale : KPathTransform {
		private KScaleType type;
		private float handleRotation;

		public KPathScale(int _id) : base(_id) { }

		public KPathScale(int _id, int startTime,int endTime,IList targets,float handleRotation,KStrokeData strokeData,KScaleType type) : 
			base(_id,startTime,endTime,targets,strokeData) {
			this.type=type;
			this.handleRotation=handleRotation;
		}

		public override PMatrix GetModMatrix(int time) {
			int view=GetView(time);

			// The reference is the origin, so diff and end are just the two stroke points.
			PointF reference=PointF.Empty;

			// Stays 0 when StartingMatrix is null; the value goes to Matrix.Rotate, which takes
			// degrees.
			float relativeRotation=0f;
			if(StartingMatrix!=null) {
				relativeRotation=handleRotation-StartingMatrix.Rotation;
			}

			PointF first  =StrokeData.GetPixelPoint(0);
			PointF second =StrokeData.GetPixelPoint(view);
			PointF diff=new PointF(first.X-reference.X,first.Y-reference.Y);
			PointF end  =new PointF(second.X-reference.X,second.Y-reference.Y);

			Matrix matrix=new Matrix();
			matrix.Rotate(-relativeRotation,MatrixOrder.Append);
			PointF[] vw=new PointF[2] {diff,end};
			// TransformVectors applies only the rotation, not translation, giving both vectors in
			// the handle's frame.
			matrix.TransformVectors(vw);
			PointF start=vw[0];
			PointF stop=vw[1];

			switch(type) {
				case KScaleType.Horizontal:
					// The guard checks the rotated start, the value the division uses.
					if(start.X!=0f) {
						// Example: start.X 10 and stop.X 25 give 2.5, and stop.X -5 gives -0.5, a
						// mirror; a ratio of exactly 0 fails the >0 test and becomes -0.0001.
						double scaleX=stop.X/start.X;
						scaleX=scaleX>0d?Math.Max(scaleX,0.0001):Math.Min(scaleX,-0.0001);
						matrix.Scale((float)scaleX,1f,MatrixOrder.Append);
					}
					break;
				case KScaleType.Vertical:
					if(start.Y!=0f) {
						double scaleY=stop.Y/start.Y;
						scaleY=scaleY>0d?Math.Max(scaleY,0.0001):Math.Min(scaleY,-0.0001);
						matrix.Scale(1f,(float)scaleY,MatrixOrder.Append);
					}
					break;
				default:
					// Uniform scale compares unrotated lengths, which rotation would not change:
					// (3,4) to (6,8) gives 10/5 = 2. A zero end length gives 0, which the clamp
					// turns into -0.0001.
					double dist=Math.Sqrt(diff.X*diff.X+diff.Y*diff.Y);
					double newdist=Math.Sqrt(end.X*end.X+end.Y*end.Y);
					if(dist!=0) {
						double scale=newdist/dist;
						scale=scale>0d?Math.Max(scale,0.0001):Math.Min(scale,-0.0001);
						matrix.Scale((float)scale,(float)scale,MatrixOrder.Append);
					}
					break;
			}

			// Rotating back restores the original orientation, so the net result is a scale along
			// the rotated axes about the origin.
			matrix.Rotate(relativeRotation,MatrixOrder.Append);
			return new PMatrix(matrix);
		}

	public override string ParamString {
		get {
			return string.Format("{0} {1} HandleRot:{2}",base.ParamString,type.ToString(),handleRotation);
		}
	}

	protected KPathScale(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) : base(info,context) {
		type=(KScaleType)info.GetValue("type",typeof(KScaleType));
		// Serialized data without a handleRotation entry throws here, and the angle falls back to
		// 0.
		try {
			handleRotation=info.GetSingle("handleRotation");
		}
		catch(System.Runtime.Serialization.SerializationException) {
			handleRotation=0;
		}
	}

	[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand,SerializationFormatter=true)]
	public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,System.Runtime.Serialization.StreamingContext context) {
		base.GetObjectData(info,context);
		info.AddValue("type",type);
		info.AddValue("handleRotation",handleRotation);
	}

	#region IIdentifiable Members

	protected override KChange CloneCreate(int cloneId) {
        return new KPathScale(cloneId,StartTime,EndTime,Targets,handleRotation,StrokeData,type);
	}

	#endregion

	#region OpenKSK Members

	public override void OpenKskExport(OpenKskExporter exporter) {
		exporter.Item("type",Enum.GetName(typeof(KScaleType),type));
		exporter.Item("handle_rotation",this.handleRotation);

		Type baseType=typeof(KPathScale).BaseType;
		exporter.OpenBase(baseType);
		base.OpenKskExport(exporter);
		exporter.CloseBase(baseType);
	}

	/// <summary>
	/// The type name is parsed case-insensitively, "kobject" goes to the base importer, and any
	/// unknown entry throws ArgumentException.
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
			else if("type"==name) {
				type=(KScaleType)Enum.Parse(typeof(KScaleType),importer.ReadBody(),true);
			}
			else if("handle_rotation"==name) {
				handleRotation=OpenKskEnvironment.UnFormatFloat(importer.ReadBody());
			}
			else {
				throw new ArgumentException();
			}
		}

	}

	#endregion
}
}
