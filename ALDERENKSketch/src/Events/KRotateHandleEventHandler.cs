/*
 * Lets the user drag a handle to rotate a selection widget's handle around the widget's center,
 * updating it live and recording one rotation operation when the drag ends. OnStartDrag captures
 * the start point, the center and the handle rotation. Each OnDrag calls Move, which measures the
 * angle swept around that captured center since the drag began and sets the handle rotation to the
 * captured value plus that angle. OnEndDrag runs Move once more and, if the angle is nonzero,
 * passes it in degrees with the selection and current time index to the application's operation
 * controller. The feedback node's brush is swapped on activation and deactivation.
 */
namespace ALDEREN.KSketch.Events {
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    using UMD.HCIL.Piccolo;
    using UMD.HCIL.Piccolo.Event;
    using UMD.HCIL.Piccolo.Util;
    using UMD.HCIL.PiccoloX.Nodes;
    using UMD.HCIL.PiccoloX.Util;
    using UMD.HCIL.PiccoloX.Components;

    using ALDEREN.KSketch.Components;
    using ALDEREN.KSketch.Util;


    public class KRotateHandleEventHandler : KDragEventHandler {

        //----------------------------------------------

        private KSelectionWidget widget;
        private Matrix widgetMatrix;
        private PointF widgetCenter;
        private float widgetHandleRotation;
        private PointF dragStartPos;
        private Cursor mainCursor;
        private Cursor draggingCursor;
        private PNode feedbackNode;
        private Brush normBrush;
        private Brush hoverBrush;


        //----------------------------------------------

        public KRotateHandleEventHandler (bool enabled, KSelectionWidget widget, Cursor mainCursor, Cursor draggingCursor, PNode feedbackNode, Brush hoverBrush)
            : base (enabled) {

            // Set fields.

            this.widget               = widget;
            this.widgetMatrix         = null;
            this.widgetCenter         = PointF.Empty;
            this.widgetHandleRotation = 0;
            this.mainCursor           = mainCursor;
            this.draggingCursor       = draggingCursor;
            this.Cursor               = mainCursor;
            this.feedbackNode         = feedbackNode;
            // The node's brush at construction time is the normal brush restored on deactivation;
            // with no feedback node, no brush is changed.
            this.normBrush            = (this.feedbackNode == null) ? null : this.feedbackNode.Brush;
            this.hoverBrush           = hoverBrush;
        }


        //----------------------------------------------

        protected override void OnActivate (object sender, PInputEventArgs e) {
            base.OnActivate (sender, e);


            // Change colors.

            if (feedbackNode != null) {
                feedbackNode.Brush = this.hoverBrush;
            }
        }


        protected override void OnDeactivate (object sender, PInputEventArgs e) {
            base.OnDeactivate (sender, e);


            // Change colors.

            if (feedbackNode != null) {
                feedbackNode.Brush = this.normBrush;
            }
        }


        protected override void OnStartDrag (object sender, PInputEventArgs e) {
            base.OnStartDrag (sender, e);


            // Change cursor.

            this.Cursor = this.draggingCursor;

            // Set fields.

            this.dragStartPos          = e.CanvasPosition;
            this.widgetMatrix          = this.widget.MatrixReference.Matrix;
            // Center and rotation are captured once so the pivot and the base angle stay fixed
            // while the handle's rotation changes during the drag.
            this.widgetCenter          = this.widget.Center;
            this.widgetHandleRotation  = this.widget.HandleRotation;
        }


        protected override void OnDrag (object sender, PInputEventArgs e) {
            base.OnDrag (sender, e);

            this.Move (e);
        }


        protected override void OnDragSystemGesture (object sender, PInputEventArgs e) {
            base.OnDragSystemGesture (sender, e);
        }


        protected override void OnEndDrag (object sender, PInputEventArgs e) {
            base.OnEndDrag (sender, e);


            // Change cursor.

            this.Cursor = this.mainCursor;

            // Actually move the selection.

            float result = this.Move (e);

            // This is exactly zero only when the release angle matches the start angle; then no
            // operation is recorded.
            if (result != 0) {
                KCanvas kCanvas  = (KCanvas) e.TopCamera.Canvas;
                KSelection sel   = kCanvas.AppState.SelMgr.SelectionObject;

                // result is the signed angle between the start and end points only, so dragging
                // 270 degrees around the center is recorded as -90.
                kCanvas.AppState.OpCtrlr.ChangeInteractorDataRotation (
                    sel, kCanvas.AppState.TimeCtrlr.TimeIndex,
                    this.widget.Center, this.widget.HandleRotation,
                    result
                );
            }

            // Reset fields.

            this.widgetHandleRotation  = 0;
            this.widgetCenter          = PointF.Empty;
            this.widgetMatrix          = null;
            this.dragStartPos          = PointF.Empty;
        }


        //----------------------------------------------

        private float Move (PInputEventArgs e) {
            PointF curPos   = e.CanvasPosition;
            // Both points are taken relative to the center captured at drag start; a point exactly
            // on the center gives atan2(0,0), which is 0, so it counts as lying along +X.
            PointF vStart   = new PointF (this.dragStartPos.X - this.widgetCenter.X, this.dragStartPos.Y - this.widgetCenter.Y);
            PointF vCur     = new PointF (curPos.X - this.widgetCenter.X, curPos.Y - this.widgetCenter.Y);


            // Canvas Y grows downward, so a positive angle is a clockwise turn on screen.
            double angleStart  = System.Math.Atan2 (vStart.Y, vStart.X);
            double angleCur    = System.Math.Atan2 (vCur.Y, vCur.X);
            // Degrees turned since drag start, angleCur minus angleStart. Start pointing along +X
            // and end along +Y: atan2 gives 0 and pi/2, so 90 degrees. The difference is wrapped
            // into -180..180, so crossing the -X axis does not jump by 360.
            float angleDiff    = (float) (-System.Math.IEEERemainder (angleStart - angleCur, 2 * System.Math.PI) / System.Math.PI * 180);

            // Set from the captured start value rather than added to the current one, so repeated
            // drag events do not accumulate: a start rotation of 30 and a 90-degree sweep give
            // 120.
            this.widget.HandleRotation = this.widgetHandleRotation + angleDiff;

            return angleDiff;
        }


        //----------------------------------------------

        protected override string ParamString {
            // Adds nothing beyond the base class's parameter string.
            get {
                System.Text.StringBuilder buf = new System.Text.StringBuilder ();
                buf.Append (base.ParamString);
                return buf.ToString ();
            }
        }

    }
    
}
