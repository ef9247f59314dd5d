/*
 * Defines four kinds of timed change. KHide and KReveal decide whether targets are visible at a
 * given time. KPathTranslate and KPathRotate build a transform matrix from the point of a recorded
 * stroke that GetView picks for the time. Every class also supports serialization, cloning under a
 * new id, and OpenKsk export and import. Export wraps the base class's output between OpenBase and
 * CloseBase. Import accepts only "kobject" entries at its level and hands each one to the base
 * class.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using System.Collections;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.Piccolo.AnimatorNS;
using UMD.HCIL.Piccolo.Util;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ALDEREN.KSketch.Model
{
    /// <summary>
    /// A change whose targets are never visible, whatever the time.
    /// </summary>
    [Serializable]
    public class KHide : KChange
    {

        public KHide(int _id) : base(_id) { }

        public KHide(int _id, int startTime, int endTime, IList targets) : 
            base(_id, startTime, endTime, targets) { }

        public override Boolean GetVisible(int time)
        {
            // No check against StartTime or EndTime is made here, so this returns false for any
            // time passed in.
            return false;
        }

        protected KHide(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        protected override KChange CloneCreate(int cloneId)
        {
            // The clone keeps the times and targets and differs only in the id.
            return new KHide(cloneId, StartTime, EndTime, Targets);
        }

        public override void OpenKskExport(OpenKskExporter exporter)
        {
            // For this class BaseType is KChange. The base export must sit between OpenBase and
            // CloseBase so its fields are written inside their own base section.
            Type baseType = typeof(KHide).BaseType;
            exporter.OpenBase(baseType);
            base.OpenKskExport(exporter);
            exporter.CloseBase(baseType);
        }

        public override void OpenKskImport(OpenKskImporter importer)
        {
            // Each entry at this level is read in turn. A level with no entries returns at once
            // and leaves the base fields as the constructor set them.
            object token = importer.StartLevel();
            while (importer.Next(token))
            {
                string key = importer.Name;
                if ("kobject" == key)
                {
                    // StepIn and StepOut bracket the base import so that it reads inside the
                    // "kobject" entry and this loop then resumes at the outer level.
                    importer.StepIn();
                    base.OpenKskImport(importer);
                    importer.StepOut();
                    continue;
                }
                // Any key other than "kobject" makes the import fail.
                throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// Targets stay hidden before StartTime. After that they are visible unless a nested change
    /// found for that time says otherwise.
    /// </summary>
    [Serializable]
    public class KReveal : KChange
    {

        public KReveal(int _id) : base(_id) { }

        public KReveal(int _id, int startTime, int endTime, PointF center, IList targets, KInteractorData interactorData) :
            base(_id, startTime, endTime, center, targets, interactorData) { }

        public override Boolean GetVisible(int time)
        {
            if (time < StartTime)
            {
                return false;
            }

            // If no entry in Changes is found for this time, the targets count as visible. If one
            // is found, its own GetVisible decides. For example, at a time past StartTime with no
            // change covering it, the result is true.
            KChange c = Changes.GetByTime(time);
            return (c == null || c.GetVisible(time));
        }

        protected KReveal(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        protected override KChange CloneCreate(int cloneId)
        {
            // Unlike KHide, the clone also carries over Center and InteractorData.
            return new KReveal(cloneId, StartTime, EndTime, Center, Targets, InteractorData);
        }

        public override void OpenKskExport(OpenKskExporter exporter)
        {
            Type baseType = typeof(KReveal).BaseType;
            exporter.OpenBase(baseType);
            base.OpenKskExport(exporter);
            exporter.CloseBase(baseType);
        }

        public override void OpenKskImport(OpenKskImporter importer)
        {
            object token = importer.StartLevel();
            while (importer.Next(token))
            {
                string key = importer.Name;
                if ("kobject" == key)
                {
                    importer.StepIn();
                    base.OpenKskImport(importer);
                    importer.StepOut();
                    continue;
                }
                throw new ArgumentException();
            }
        }
    }

    [Serializable]
    public class KPathTranslate : KPathTransform
    {

        public KPathTranslate(int _id) : base(_id) { }

        public KPathTranslate(int _id, int startTime, int endTime, IList targets, KStrokeData strokeData) :
            base(_id, startTime, endTime, targets, strokeData) { }

        /// <summary>
        /// Translates by the offset from the stroke's first point to the point GetView picks for
        /// this time. For example, with point 0 at (10,20) and the viewed point at (40,25), the
        /// matrix translates by (30,5).
        /// </summary>
        public override PMatrix GetModMatrix(int time)
        {
            int view = GetView(time);

            // Point 0 is the reference, so at the view index 0 the offset is zero and the matrix
            // is the identity.
            PointF origin = StrokeData.GetPixelPoint(0);
            PointF temp = StrokeData.GetPixelPoint(view);

            return new PMatrix(1, 0, 0, 1, temp.X - origin.X, temp.Y - origin.Y);
        }

        protected KPathTranslate(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        protected override KChange CloneCreate(int cloneId)
        {
            return new KPathTranslate(cloneId, StartTime, EndTime, Targets, StrokeData);
        }

        public override void OpenKskExport(OpenKskExporter exporter)
        {
            Type baseType = typeof(KPathTranslate).BaseType;
            exporter.OpenBase(baseType);
            base.OpenKskExport(exporter);
            exporter.CloseBase(baseType);
        }

        public override void OpenKskImport(OpenKskImporter importer)
        {
            object token = importer.StartLevel();
            while (importer.Next(token))
            {
                string key = importer.Name;
                if ("kobject" == key)
                {
                    importer.StepIn();
                    base.OpenKskImport(importer);
                    importer.StepOut();
                    continue;
                }
                throw new ArgumentException();
            }
        }
    }

    [Serializable]
    public class KPathRotate : KPathTransform
    {

        public KPathRotate(int _id) : base(_id) { }

        public KPathRotate(int _id, int startTime, int endTime, IList targets, KStrokeData strokeData) :
            base(_id, startTime, endTime, targets, strokeData) { }

        public override PMatrix GetModMatrix(int time)
        {
            // Both angles below are measured from the vectors running from the coordinate origin
            // to the stroke points.
            int view = GetView(time);

            // PointF.Empty is (0,0), so the rotation is about the pixel-space origin, not about
            // the stroke or its targets.
            PointF center = PointF.Empty;
            
            PointF origin = StrokeData.GetPixelPoint(0);
            PointF temp = StrokeData.GetPixelPoint(view);

            PointF v1 = new PointF(origin.X - center.X, origin.Y - center.Y);
            PointF v2 = new PointF(temp.X - center.X, temp.Y - center.Y);

            // Atan2 returns radians in the range -π to π. A point lying exactly on (0,0) gives an
            // angle of 0.
            double angle1 = Math.Atan2(v1.Y, v1.X);
            double angle2 = Math.Atan2(v2.Y, v2.X);

            Matrix rot = new Matrix();
            // The expression equals angle2 minus angle1, turned into degrees because Matrix.Rotate
            // takes degrees. For example, with the first point at (1,0), angle 0, and the viewed
            // point at (0,1), angle π/2, the matrix rotates by 90.
            rot.Rotate((float)(-(angle1 - angle2) / Math.PI * 180));
            
            // Wraps the System.Drawing rotation matrix as a PMatrix. The result is a pure rotation
            // with no translation part.
            return new PMatrix(rot);
        }

        protected KPathRotate(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        protected override KChange CloneCreate(int cloneId)
        {
            return new KPathRotate(cloneId, StartTime, EndTime, Targets, StrokeData);
        }

        public override void OpenKskExport(OpenKskExporter exporter)
        {
            Type baseType = typeof(KPathRotate).BaseType;
            exporter.OpenBase(baseType);
            base.OpenKskExport(exporter);
            exporter.CloseBase(baseType);
        }

        public override void OpenKskImport(OpenKskImporter importer)
        {
            object token = importer.StartLevel();
            while (importer.Next(token))
            {
                string key = importer.Name;
                if ("kobject" == key)
                {
                    importer.StepIn();
                    base.OpenKskImport(importer);
                    importer.StepOut();
                    continue;
                }
                throw new ArgumentException();
            }
        }
    }
}
