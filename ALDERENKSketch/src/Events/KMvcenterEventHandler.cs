/*
 * Lets the user drag a selection widget to move it, showing the move live and recording one
 * operation when the drag ends. OnStartDrag stores the canvas start point and the widget's matrix.
 * Each OnDrag rebuilds the widget matrix from that stored matrix plus the total offset so far.
 * OnEndDrag applies the final offset and passes it, with the selection and the current time index,
 * to the application's operation controller. Activation and deactivation swap the feedback node's
 * brush between the hover brush and the brush the node had at construction.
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


    public class KMvcenterEventHandler : KDragEventHandler {

        //----------------------------------------------

        private KSelectionWidget widget;
        private Matrix widgetMatrix;
        private PointF dragStartPos;
        private Cursor mainCursor;
        private Cursor draggingCursor;
        private PNode feedbackNode;
        private Brush normBrush;
        private Brush hoverBrush;


        //----------------------------------------------

        public KMvcenterEventHandler (bool enabled, KSelectionWidget widget, Cursor mainCursor, Cursor draggingCursor, PNode feedbackNode, Brush hoverBrush)
            : base (enabled) {

            // Set fields.

            this.widget           = widget;
            this.widgetMatrix     = null;
            this.mainCursor       = mainCursor;
            this.draggingCursor   = draggingCursor;
            // Starts with the main cursor; a drag switches to the dragging cursor and OnEndDrag
            // switches back.
            this.Cursor           = mainCursor;
            this.feedbackNode     = feedbackNode;
            // The node's brush at construction time is kept as the normal brush that OnDeactivate
            // restores; with no feedback node, both brush swaps are skipped.
            this.normBrush        = (this.feedbackNode == null) ? null : this.feedbackNode.Brush;
            this.hoverBrush       = hoverBrush;
        }


        //----------------------------------------------

        protected override void OnActivate (object sender, PInputEventArgs e) {
            base.OnActivate (sender, e);

            // Change colors.

            if (this.feedbackNode != null) {
                this.feedbackNode.Brush = this.hoverBrush;
            }
        }


        protected override void OnDeactivate (object sender, PInputEventArgs e) {
            base.OnDeactivate (sender, e);

            // Change colors.

            if (this.feedbackNode != null) {
                this.feedbackNode.Brush = this.normBrush;
            }
        }


        protected override void OnStartDrag (object sender, PInputEventArgs e) {
            base.OnStartDrag (sender, e);


            // Change cursor.

            this.Cursor = this.draggingCursor;

            // Set fields.

            this.dragStartPos  = e.CanvasPosition;
            // Move clones this matrix before changing it, so every drag step is computed from the
            // matrix the widget had when the drag began.
            this.widgetMatrix  = this.widget.MatrixReference.Matrix;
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

            PointF result = this.Move (e);

            // A zero offset, such as releasing at the exact start point, records no operation.
            if (!result.Equals (PointF.Empty)) {
                KCanvas kCanvas  = (KCanvas) e.TopCamera.Canvas;
                KSelection sel   = kCanvas.AppState.SelMgr.SelectionObject;

                // Center and HandleRotation are read after the final Move above, and result is the
                // total canvas offset of the whole drag.
                kCanvas.AppState.OpCtrlr.ChangeInteractorDataCenter (
                    sel, kCanvas.AppState.TimeCtrlr.TimeIndex,
                    this.widget.Center, this.widget.HandleRotation,
                    result
                );
            }

            // Reset fields.

            this.widgetMatrix   = null;
            this.dragStartPos   = PointF.Empty;
        }


        //----------------------------------------------

        private PointF Move (PInputEventArgs e) {
            PointF curPos  = e.CanvasPosition;
            // The offset is the total since drag start, not since the last event: start (10,20)
            // and current (15,18) give (5,-2).
            PointF delta   = new PointF (curPos.X - this.dragStartPos.X, curPos.Y - this.dragStartPos.Y);


            Matrix translationMtx  = new Matrix (1, 0, 0, 1, delta.X, delta.Y);
            Matrix newMatrix       = this.widgetMatrix.Clone ();

            // Append applies the translation after the existing transform, so the offset acts in
            // the space the matrix maps into, unaffected by the matrix's own rotation or scale.
            newMatrix.Multiply (translationMtx, MatrixOrder.Append); // POST
            this.widget.Matrix = new PMatrix (newMatrix);
            translationMtx.Dispose ();
            newMatrix.Dispose ();

            return delta;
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
