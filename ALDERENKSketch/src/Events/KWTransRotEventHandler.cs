/*
 * Turns a pen drag on the selection widget into a combined translation and rotation. Each drag
 * event runs Move, which reads the latest ink packets and converts each one to pixels. For each
 * packet it appends one translation and one cumulative rotation, so the two lists stay the same
 * length and index-aligned. After each Move the newest pair is built into a matrix that the widget
 * shows. At drag end IssueOperation hands the result to the operation controller, and then the
 * per-drag state is cleared.
 */
namespace ALDEREN.KSketch.Events {
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

using Microsoft.Ink;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

public class KWTransRotEventHandler : KWidgetEventHandler {

    /// <summary>
    /// Per-sample offsets of the pivot from the widget center, parallel to rotations; created at
    /// drag start and set to null at drag end.
    /// </summary>
    private ArrayList translations;
    /// <summary>
    /// Per-sample cumulative rotation in radians, so only the last entry is needed to build the
    /// matrix.
    /// </summary>
    private ArrayList rotations;
    /// <summary>
    /// Previous pen point in corrected pixel space; it is read only once the lists hold an entry,
    /// so the first sample of a drag sets it before it is used.
    /// </summary>
    private PointF prevPt;
    /// <summary>
    /// Latest combined matrix; it stays null until Move has processed at least one sample.
    /// </summary>
    private Matrix transrotMatrix = null;

    public KWTransRotEventHandler(
            bool enabled,
            KCanvas canvas,
            KSelectionWidget widget,
            Cursor mainCursor,
            Cursor draggingCursor,
            PNode feedbackNode,
            Brush hoverBrush,
            Brush hoverBrushRecord) 
        : base(enabled, canvas, widget, mainCursor, draggingCursor, feedbackNode, hoverBrush, hoverBrushRecord) {
    }

    protected override void OnStartDrag(object sender, PInputEventArgs e) {
        base.OnStartDrag(sender, e);

        // Fresh lists at each drag start make the first sample in Move take the zero-translation,
        // zero-rotation branch, which anchors the drag.
        this.translations = new ArrayList();
        this.rotations = new ArrayList();
        
        Move(e);
    }

    protected override void OnDrag(object sender, PInputEventArgs e) {
        base.OnDrag(sender, e);

        Move(e);
    }

    protected override void OnEndDrag(object sender, PInputEventArgs e) {
        base.OnEndDrag(sender, e);

        // This final Move folds in the last ink packets before IssueOperation reads the matrix.
        this.Move(e);
        widget.StopInteracting();
        KCanvas c = (KCanvas)e.TopCamera.Canvas;
        float[] xform = transrotMatrix.Elements;
        
        IssueOperation();
        CleanupAfterOperation();
        
        transrotMatrix = null;
        translations = null;
        rotations = null;
    }

    private void IssueOperation() {
        KSelection s = canvas.AppState.SelMgr.SelectionObject;

        // Motion selections take only the final matrix, whether or not the drag was recorded.
        if(s.Type == KSelectionType.MOTIONS) {
            canvas.AppState.OpCtrlr.MoveChanges(s, StartTimeIndex, widget.Center, new PMatrix(transrotMatrix));
            return;
        }

        if(LastDragRecorded) {
            // When recording, the raw ink buffer becomes stroke data, so the drawn path is kept
            // together with the per-sample translations and rotations spanning the start time to
            // the current time.
            int[] buffer = new int[canvas.InkBufferCount]; canvas.CopyInkBufferTo(buffer);
            KStrokeData sreg = new KStrokeData(buffer, canvas.InkBufferBounds, canvas.InkDrawingAttributes, canvas.InkTabletProperties, canvas.InkSpaceToPixelScale, newStrokeCorrectionMatrix);
            canvas.AppState.OpCtrlr.AddTTransRot(s, StartTimeIndex, canvas.AppState.TimeCtrlr.TimeIndex, sreg, (PointF[])translations.ToArray(typeof(PointF)), (double[])rotations.ToArray(typeof(double)));
        } else {
            canvas.AppState.OpCtrlr.AddITransRot(s, StartTimeIndex, new PMatrix(transrotMatrix));
        }
    }

    private void Move(PInputEventArgs e) {
        KCanvas c = (KCanvas)e.TopCamera.Canvas;
        int[] inkEventData = c.LastInkDataEventData;
        int xIndex = c.InkTabletProperties.XIndex;
        int yIndex = c.InkTabletProperties.YIndex;
        if(inkEventData != null) {
            using(Graphics graphics = c.CreateGraphics()) {
                for(int i = 0; i < inkEventData.Length; i += c.InkTabletProperties.PropertiesCount) {
                    // Each packet holds PropertiesCount ints; X and Y are read at their indices,
                    // converted to pixels and then corrected by the stroke correction matrix.
                    PointF curPt = newStrokeCorrectionMatrix.Transform(c.InkSpaceToPixel(graphics, new PointF(inkEventData[i + xIndex], inkEventData[i + yIndex])));

                    PointF deltaTrans;
                    double deltaRot;

                    if (translations.Count == 0){
                        deltaTrans = PointF.Empty;
                        deltaRot = 0;
                    } else {
                        PointF lastTrans = (PointF)translations[translations.Count - 1];
                        double lastRot = (double)rotations[rotations.Count - 1];
                        // finalPoint is the current pivot: the widget center plus the last
                        // translation.
                        PointF finalPoint = new PointF(center.X + lastTrans.X, center.Y + lastTrans.Y);
                        PointF finalPrevVec = new PointF(prevPt.X - finalPoint.X, prevPt.Y - finalPoint.Y);
                        PointF finalCurVec = new PointF(curPt.X - finalPoint.X, curPt.Y - finalPoint.Y);
                        double finalPrevDist = Math.Sqrt((double)(finalPrevVec.X * finalPrevVec.X + finalPrevVec.Y * finalPrevVec.Y));
                        double finalCurDist = Math.Sqrt((double)(finalCurVec.X * finalCurVec.X + finalCurVec.Y * finalCurVec.Y));
                        // Ratio of how far the pen moved radially; for example, 50 to 60 pixels
                        // from the center gives 0.2, so the pivot slides by 0.2 of the previous
                        // vector. If the previous distance is zero, the pivot stays put.
                        double finalDistMultiple = finalPrevDist == 0 ? 0 : ((finalCurDist / finalPrevDist) - 1);
                        // Sliding the pivot along the previous pen vector by the radial change
                        // makes the pen drag the object toward or away from it. Example: pivot
                        // (0,0), prevPt (50,0), curPt (60,0) gives a multiple of 0.2 and a new
                        // pivot of (10,0); both angles are 0, so translation grows by 10 and
                        // rotation is unchanged.
                        PointF finalDelta = new PointF((float)(finalPoint.X + (finalPrevVec.X * finalDistMultiple)), (float)(finalPoint.Y + (finalPrevVec.Y * finalDistMultiple)));

                        PointF translatedPrevPt = new PointF(prevPt.X - finalDelta.X, prevPt.Y - finalDelta.Y);
                        PointF translatedCurPt = new PointF(curPt.X - finalDelta.X, curPt.Y - finalDelta.Y);

                        // Atan2 returns values in minus pi to pi, so the difference is wrapped into
                        // that range; it does not jump by 2 pi when the pen crosses the negative X axis.
                        double prevAngle = Math.Atan2(translatedPrevPt.Y, translatedPrevPt.X);
                        double curAngle = Math.Atan2(translatedCurPt.Y, translatedCurPt.X);

                        // Translation is stored relative to the widget center, not as a step from
                        // the last sample.
                        deltaTrans = new PointF(finalDelta.X - center.X, finalDelta.Y - center.Y);
                        deltaRot = lastRot + Math.IEEERemainder(curAngle - prevAngle, 2 * Math.PI);
                    }

                    translations.Add(deltaTrans);
                    rotations.Add(deltaRot);

                    prevPt = curPt;
                }
            }
        }

        // The rotation is applied first, converted to degrees, and the translation is appended
        // after it; this is the same matrix IssueOperation sends for a drag that was not recorded.
        if(translations.Count != 0) {
            transrotMatrix = new Matrix();
            float totRot = (float)(((double)rotations[rotations.Count - 1]) / Math.PI * 180.0);
            transrotMatrix.Rotate(totRot);
            PointF deltaPt = (PointF)(translations[translations.Count - 1]);
            transrotMatrix.Translate(deltaPt.X, deltaPt.Y, MatrixOrder.Append);
            widget.ContinueInteracting(transrotMatrix, deltaPt, totRot);
        }
    }

    /// <summary>
    /// Adds nothing beyond the base parameters.
    /// </summary>
    protected override string ParamString {
        get {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ParamString);
            return sb.ToString();
        }
    }
}
}
