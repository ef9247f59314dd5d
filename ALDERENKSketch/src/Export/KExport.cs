namespace ALDEREN.KSketch.Export {
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

using ALDEREN.KSketch;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

using UMD.HCIL.Piccolo.Util;

public class KExport {
    public static readonly bool PRINT_DEBUG_INFO = false;

    /// <summary>
    /// The same bit pattern as -1 stored as an unsigned value.
    /// </summary>
    public static UInt32 NEG_ONE = 0xFFFFFFFF;  // console doesn't like -1 as uint, so using this instead

    public static ExportEnvironment CreateDefaultExportEnvironment() {
        return new ExportEnvironment(96.0f, 96.0f);
    }

    public static ExportEnvironment CreateExportEnvironment(Graphics g) {
        return new ExportEnvironment(g.DpiX, g.DpiY);
    }

    // HACK: used heavily by SWF exporter to throw info around
    public class ExportEnvironment {
        public float DpiX;  // horizontal resolution (pixels per inch)
        public float DpiY;  // vertical resolution (pixels per inch)

        private Hashtable /*<Image, ushort>*/ imageToBitmapIdMap = new Hashtable();

        public ExportEnvironment(float _dpiX, float _dpiY) {
            DpiX = _dpiX; DpiY = _dpiY;
        }

        public PointF Dpi {
            get { return new PointF(DpiX, DpiY); }
        }

        public bool HasBitmapId(Image image) {
            return imageToBitmapIdMap.ContainsKey(image);
        }

        public ushort GetBitmapId(Image image) {
            object bitIdObj = imageToBitmapIdMap[image];
            // 0xFFFF means the image has no id yet; check HasBitmapId first.
            return (bitIdObj == null ? (ushort)0xFFFF : (ushort)bitIdObj);
        }

        public void SetBitmapId(Image image, ushort bitmapId) {
            imageToBitmapIdMap[image] = bitmapId;
        }

        public override string ToString() {
            return String.Format("[ dpiX: {0}; dpiY: {1}; ]", DpiX, DpiY);
        }
    }
    
    private static void DebugPrintStroke(KStroke ks) {
        string filename = null;
        if (filename == null)
        {
            throw new ArgumentException();
        }

        StreamWriter file = File.AppendText(filename);
        file.WriteLine("");
        KStrokeData sreg = ks.Data;
        for (int n = 0; n < sreg.Count; n++)
        {
            Point pt = sreg.GetPoint(n);
            int x = pt.X;
            int y = pt.Y;
            int p = sreg.GetPressure(n);
            file.Write(String.Format("{0}, {1}, {2}, ", x, y, p));
        }
        file.Close();
    }

    
    /// <summary>
    /// Exports the given model to the given stream, with SWF as the output format.
    /// </summary>
    public static void ExportSWF(Graphics g, BinaryWriter writer, KModel model, float fps, int width, int height, KExportSettings settings) {
        ExportEnvironment env = KExport.CreateExportEnvironment(g);
        // A single model is wrapped in an array, with DPI taken from the given Graphics.
        ExportSWF(env, writer, new KModel[] { model }, fps, width, height, settings);
    }

    /// <summary>
    /// Exports the given models array to the given stream, with SWF as the output format.
    /// </summary>
    public static void ExportSWF(ExportEnvironment env, BinaryWriter writer, KModel[] models, float fps, int width, int height, KExportSettings settings) {
        Console.WriteLine("EXPORT " + env);
        SWFExporter exporter = new SWFExporter(new RectangleF(0, 0, width, height), fps);

        exporter.AddTag(new SWFTagSetBackgroundColor(Color.White));
        // Character ids and depths share this counter, so each shape has the same number for its
        // id and its depth.
        ushort nextCharDepth = 1;

        // OPTIMIZATION: may not be necessary to loop through two loops, simply issue DrawStroke if it's on the last model

        for(int i = 0; i < models.Length; i++) {
            KModel m = models[i];
            bool lastModel = (i == models.Length - 1);

            // define all needed shapes

            Hashtable /*<KStroke, SWFStrokeCharInfo>*/ strokeCharTable = new Hashtable(32);
            for(int j = 0; j < m.GraphicalObjects.Count; j++) {
                KStroke ks = (KStroke)m.GraphicalObjects[j];
                strokeCharTable.Add(ks, SWFExportCreateStrokeCharacters(env, exporter, ks, fps, m.Speed, ref nextCharDepth, settings));
            }

            // Milliseconds of model time per frame; for example, a speed of 1 at 24 fps gives 41.
            int frameLength = (int)(m.Speed / fps * 1000);

            // draw it out
            
            int clock = 0;
            int lastClock = -1;
            
            // Runs one frame past EndTime so the final state is shown.
            for(; clock - frameLength < m.EndTime; clock += frameLength) {
                IDictionaryEnumerator strokeCharTableEnum = strokeCharTable.GetEnumerator();
                while(strokeCharTableEnum.MoveNext()) {
                    KStroke ks = (KStroke)strokeCharTableEnum.Key;
                    SWFStrokeCharInfo ssci = (SWFStrokeCharInfo)strokeCharTableEnum.Value;

                    // On the first frame only segment 1 is placed; later segments of revealing
                    // strokes are added one per frame below.
                    if (lastClock == -1) {
                        //First time through, add initial strokes
                        if (ks.GetVisible(clock)) {
                            exporter.AddTag(new SWFTagPlaceObject2(ssci.Seg1Depth, ssci.Seg1CharacterID, KExportUtilities.GetMatrix(ks, clock).MatrixReference));
                            ssci.LastSegmentPlaced = 1;
                        }
                    } else {
                        if(ks.GetVisible(clock)) {
                            // While a stroke is revealing, one more segment is placed per frame,
                            // and `continue` skips the visibility handling for that stroke.
                            if((ks.GetChange(clock) is KReveal) || (ks.StartTime <= clock && ks.Revealed)) {
                                if(ssci.LastSegmentPlaced < ssci.NumSegments) {
                                    exporter.AddTag(new SWFTagPlaceObject2((ushort)(ssci.Seg1Depth + ssci.LastSegmentPlaced), (ushort)(ssci.Seg1CharacterID + ssci.LastSegmentPlaced), KExportUtilities.GetMatrix(ks, clock).MatrixReference));
                                    ssci.LastSegmentPlaced++;
                                    continue;
                                }
                            }
                        }

                        // Only segments already placed are removed, so LastSegmentPlaced must stay
                        // accurate.
                        if (ks.GetVisible(lastClock) && !ks.GetVisible(clock)) {
                            //if lastClock had it visible, but we don't anymore, take it off
                            for(int k = 0; k < ssci.LastSegmentPlaced; k++) {
                                exporter.AddTag(new SWFTagRemoveObject2((ushort)(ssci.Seg1Depth + k)));
                            }
                            ssci.LastSegmentPlaced = 0;
                        } else if(!ks.GetVisible(lastClock) && ks.GetVisible(clock)) {
                            //if lastClock didn't have it visible, but now it does, add it
                            for(int k = 0; k < ssci.NumSegments; k++) {
                                exporter.AddTag(new SWFTagPlaceObject2((ushort)(ssci.Seg1Depth + k), (ushort)(ssci.Seg1CharacterID + k), KExportUtilities.GetMatrix(ks, clock).MatrixReference));
                            }
                            ssci.LastSegmentPlaced = ssci.NumSegments;
                        } else if(ks.GetVisible(lastClock) && ks.GetVisible(clock)) {
                            //if both the old clock && current had it visible, transform it
                            PMatrix prev = KExportUtilities.GetMatrix(ks, lastClock);
                            PMatrix cur = KExportUtilities.GetMatrix(ks, clock);
                            // Small tolerance so tiny float drift does not emit a move tag on
                            // every frame.
                            if(!KEqualityUtilities.Equals(prev, cur, .001f)) {
                                for(int k = 0; k < ssci.LastSegmentPlaced; k++) {
                                    // Placing at an existing depth without a character id moves
                                    // the object that is already there.
                                    exporter.AddTag(new SWFTagPlaceObject2((ushort)(ssci.Seg1Depth + k), cur.MatrixReference));
                                }
                            }
                        }
                    }
                }
                exporter.AddTag(new SWFTagShowFrame());
                lastClock = clock;
            }
            
            // Before the next model starts, every depth still used is cleared, since depths keep
            // increasing across models.
            if (!lastModel) {
                //Some clean-up is necessary, since the view will be changing
                //Remove any strokes that are still visible
                
                IDictionaryEnumerator strokeCharTableEnum = strokeCharTable.GetEnumerator();
                while(strokeCharTableEnum.MoveNext()) {
                    KStroke ks = (KStroke)strokeCharTableEnum.Key;
                    SWFStrokeCharInfo ssci = (SWFStrokeCharInfo)strokeCharTableEnum.Value;

                    // The clock is already past the last shown frame here.
                    if (ks.GetVisible(lastClock)) {
                        for(int k = 0; k < ssci.LastSegmentPlaced; k++) {
                            exporter.AddTag(new SWFTagRemoveObject2((ushort)(ssci.Seg1Depth + k)));
                        }
                        ssci.LastSegmentPlaced = 0;
                    }
                }
            }

        }

        exporter.AddTag(new SWFTagEnd());
        exporter.WriteSWF(writer);
    }

    private class SWFStrokeCharInfo {
        public ushort NumSegments;  // total number of split view in this stroke
        public ushort LastSegmentPlaced;  // cached index of last shape character added to display list (see OPTIMIZATION where instances are used above)
        public ushort Seg1CharacterID;  // first shape definition's character ID
        public ushort Seg1Depth;  // first shape placement's depth

        public SWFStrokeCharInfo(ushort numSegments, ushort lastSegmentPlaced, ushort seg1CharID, ushort seg1Depth) {
            NumSegments = numSegments;
            LastSegmentPlaced = lastSegmentPlaced;
            Seg1CharacterID = seg1CharID;
            Seg1Depth = seg1Depth;
        }
    }

    /// <summary>
    /// Defines the shape or image characters for one stroke and advances nextCharDepth past every
    /// id used. A stroke that is not revealing gets one character; a revealing one gets one segment
    /// for each frame of its reveal.
    /// </summary>
    private static SWFStrokeCharInfo SWFExportCreateStrokeCharacters(ExportEnvironment env, SWFExporter exporter, KStroke ks, float fps, float speed, /*OUT*/ ref ushort nextCharDepth, KExportSettings settings) {
        SWFStrokeCharInfo charInfo = null;

        if (ks.RevealingChange == null && !ks.Revealed) {
            // Check whether it's an image that needs to be rendered instead.

            if(ks.HACK_Image != null) {
                Image image = ks.HACK_Image;
                ushort bitmapId;

                if(env.HasBitmapId(image)) {
                    bitmapId = env.GetBitmapId(image);
                } else {
                    // The bitmap takes its own id from the shared counter; the holder shape below
                    // then uses the next value.
                    bitmapId = nextCharDepth;
                    SWFExportDefineImage(env, exporter, nextCharDepth, image, settings);
                    env.SetBitmapId(image, bitmapId);
                    nextCharDepth++;
                }

                SWFTag tag;

                // HACK: asuming PointF(0,0)

                RectangleF bounds = ks.HACK_ImageBounds;
                PointF center = ks.HACK_ImageCenter;

                // scale it down from KSpace to pixels, and set its origin to the image's top left corner
                Matrix matrix = new Matrix(20, 0, 0, 20, bounds.X, bounds.Y);

                tag = new SWFTagDefineImageHolder(nextCharDepth, bounds, bitmapId, matrix);

                exporter.AddTag(tag);
            } else {
                SWFExportDefineStroke(env, exporter, nextCharDepth, ks.Data, 0, -1, settings);
            }

            charInfo = new SWFStrokeCharInfo(1, 0, nextCharDepth, nextCharDepth);
            nextCharDepth++;
        } else {
            if (ks.HACK_Image != null){
                Console.Error.WriteLine("  [EXPORT] WARNING: image attached to time-revealed stroke will not be rendered to SWF.");
            }

            int startTime;

            if (ks.RevealingChange != null) {
                startTime = ks.RevealingChange.StartTime;
            } else {
                startTime = ks.StartTime;
            }

            // m is milliseconds per frame, and startFrame is a frame count that is rounded up.
            double m = speed * 1000 / fps;
            double startFrame = Math.Ceiling(startTime / m);
            double viewAtMs = startFrame * m;
            int curView = ks.GetView((int)Math.Ceiling(viewAtMs));
            int prevView = 0;

            ushort numSegments = 0;
            ushort firstDepth = nextCharDepth;
            
            // Each pass covers the view indexes reached by one more frame, ending at the last view
            // or at -1, where nothing more exists.
            do {
                if(curView == -1 || curView == ks.NumViews - 1) {
                    // last or nonexistent shape
                    SWFExportDefineStroke(env, exporter, firstDepth++, ks.Data, prevView, -1, settings);
                } else {
                    SWFExportDefineStroke(env, exporter, firstDepth++, ks.Data, prevView, curView, settings);
                }

                numSegments++;
                viewAtMs += m;
                prevView = curView;
                curView = ks.GetView((int)Math.Ceiling(viewAtMs));
            } while (prevView != -1 && prevView < ks.NumViews - 1);

            // Segments take consecutive ids and depths starting at nextCharDepth, which the
            // placement code relies on when it adds k.
            charInfo = new SWFStrokeCharInfo(numSegments, 0, nextCharDepth, nextCharDepth);
            nextCharDepth += numSegments;
        }

        return charInfo;
    }



    private static void SWFExportDefineStroke(ExportEnvironment env, SWFExporter exporter, ushort shapeID, KStrokeData data, int startIdx, int endIdx, KExportSettings settings) {
        // -1 means through the last point.
        if(endIdx == -1) endIdx = data.Count - 1;
        
        // be careful! a view index may be present in points[]; that's why endIdx doesn't map simply with lengths of points[] and pressures[]

        PointF[]  points = new PointF[1 + endIdx - startIdx];
        float[] pressures = new float[points.Length];

        for(int i = startIdx; i <= endIdx; i++) {
            int j = i - startIdx;
            points[j] = KExport.InkSpaceToPixel(env.Dpi, (PointF)data.GetPoint(i));
            pressures[j] = data.GetPressure(i);
        }

        SWFTag tag;
	// Variable width keeps per-point pressure; otherwise the stroke has a single width. Both scale
	// the ink width to pixels at the export DPI.
	if(settings.UseVarWidth) { 
            tag = new AlternateSWFTagDefineShape(shapeID, KExport.InkSpaceToPixelScale(env.Dpi).X * data.InkAttributes.Width, data.InkAttributes.Color, points, pressures); 
        } else {
            tag = new SWFTagDefineShape(shapeID, KExport.InkSpaceToPixelScale(env.Dpi).X * data.InkAttributes.Width, data.InkAttributes.Color, points); 
        }
        exporter.AddTag(tag);
    }

    private static void SWFExportDefineImage(ExportEnvironment env, SWFExporter exporter, ushort shapeID, Image image, KExportSettings settings) {
        SWFTag tag;
        
        tag = new SWFTagDefineImage(shapeID, image);
        exporter.AddTag(tag);
    }

    /// <summary>Converts given PointF from pixels to inkspace, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static Point PixelToInkSpace(PointF dpi, Point pt) {
        return new Point((int)Math.Round(pt.X * 2540F / dpi.X), (int)Math.Round(pt.Y * 2540F / dpi.Y));
    }

    /// <summary>Converts given PointF from inkspace to pixels, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static Point InkSpaceToPixel(PointF dpi, Point pt) {
        return new Point((int)Math.Round(pt.X * dpi.X / 2540F), (int)Math.Round(pt.Y * dpi.Y / 2540F));
    }

    /// <summary>Converts given PointF from pixels to inkspace, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static Rectangle PixelToInkSpace(PointF dpi, Rectangle rc) {
        return new Rectangle((int)Math.Round(rc.X * 2540F / dpi.X), (int)Math.Round(rc.Y * 2540F /dpi.Y), (int)Math.Round(rc.Width * 2540F / dpi.X), (int)Math.Round(rc.Height * 2540F /dpi.Y));
    }

    /// <summary>Converts given PointF from inkspace to pixels, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static Rectangle InkSpaceToPixel(PointF dpi, Rectangle rc) {
        return new Rectangle((int)Math.Round(rc.X * dpi.X / 2540F), (int)Math.Round(rc.Y * dpi.Y /2540F), (int)Math.Round(rc.Width * dpi.X / 2540F), (int)Math.Round(rc.Height * dpi.Y /2540F));
    }

    /// <summary> same, for PointFs </summary>
    public static PointF PixelToInkSpace(PointF dpi, PointF pt) {
        return new PointF(pt.X * 2540F / dpi.X, pt.Y * 2540F / dpi.Y);
    }

    public static PointF InkSpaceToPixel(PointF dpi, PointF pt) {
        return new PointF(pt.X * dpi.X / 2540F, pt.Y * dpi.Y / 2540F);
    }

    /// <summary>Converts given RectangleF from pixels to inkspace, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static RectangleF PixelToInkSpace(PointF dpi, RectangleF rc) {
        return new RectangleF(rc.X * 2540F/dpi.X, rc.Y * 2540F/dpi.Y, rc.Width * 2540F/dpi.X, rc.Height * 2540F/dpi.Y);
    }

    /// <summary>Converts given RectangleF from inkspace to pixels, using the given dpi and the knowledge that 2540 inkspace units are in an inch.</summary>
    public static RectangleF InkSpaceToPixel(PointF dpi, RectangleF rc)  {
        return new RectangleF(rc.X * dpi.X/2540F, rc.Y * dpi.Y/2540F, rc.Width * dpi.X/2540F, rc.Height * dpi.Y/2540F);
    }

    /// <summary>Gets the factor to multiply pixel values of PointFs with to convert from one coordinate system to another, using the given dpi.</summary>
    public static PointF GetPixelToInkSpaceScale(PointF dpi) {
        PointF result = PointF.Empty;
        result.X = 2540F/dpi.X;
        result.Y = 2540F/dpi.Y;
        return result;
    }

    /// <summary>Gets the factor to multiply ink space values of PointFs with to convert from one coordinate system to another, using the given dpi.</summary>
    public static PointF InkSpaceToPixelScale(PointF dpi) {
        PointF result = PointF.Empty;
        result.X = dpi.X/2540F;
        result.Y = dpi.Y/2540F;
        return result;
    }
}

}
