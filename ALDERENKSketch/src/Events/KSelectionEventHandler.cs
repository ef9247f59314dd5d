/*
 * Drives lasso selection of ink strokes on a KCanvas and reports each stage to the application's
 * selection manager. Each drag callback reads SelectedStrokes before calling the base handler and
 * passes that earlier set, and where needed the set after the base call, to the matching SelMgr
 * method. A tap system gesture seen during the drag changes how the drag ends: the strokes found
 * in a small square around the release point are passed on instead of the lasso result.
 */
namespace ALDEREN.KSketch.Events {
    using System.Drawing;
    using System.Windows.Forms;

    using Microsoft.Ink;
    using UMD.HCIL.Piccolo.Event;
    using PiccoloMisc = UMD.HCIL.Piccolo.Util.PUtil;
    using UMD.HCIL.PiccoloX;
    using UMD.HCIL.PiccoloX.Nodes;
    using UMD.HCIL.PiccoloX.Components;
    using UMD.HCIL.PiccoloX.Events;

    using ALDEREN.KSketch.Util;
    using ALDEREN.KSketch.Components;


    public class KSelectionEventHandler : UMD.HCIL.PiccoloX.Events.PInkSelectionEventHandler {

        //----------------------------------------------

        private KCanvas canvas;
        private bool tapDetected;


        //----------------------------------------------

        public KSelectionEventHandler (bool enabled, KCanvas canvas)
            : base (enabled) {
            this.canvas = canvas;
            // The lasso cursor is loaded from the assembly's resources, and the finalizer disposes
            // it.
            this.Cursor = new Cursor (typeof (ALDEREN.KSketch.Resources.Resource), "CLasso.cur");
        }

        ~KSelectionEventHandler () {
            this.Cursor.Dispose ();
        }


        //----------------------------------------------

        protected override void OnStartDrag (object sender, PInputEventArgs e) {
            // Read before the base call so SelMgr receives the selection as it stood before this
            // event's base handling.
            PStroke[] strokesInSelectionBegin  = this.SelectedStrokes;
            base.OnStartDrag (sender, e);
            canvas.AppState.SelMgr.CanvasDragBegin (strokesInSelectionBegin);

            // Cleared at every drag start so a tap from an earlier drag cannot affect this one.
            this.tapDetected = false;
        }


        protected override void OnDrag (object sender, PInputEventArgs e) {
            PStroke[] strokesInSelectionBegin  = this.SelectedStrokes;

            base.OnDrag (sender, e);

            this.canvas.AppState.SelMgr.CanvasDrag (strokesInSelectionBegin, this.SelectedStrokes);
        }


        protected override void OnDragSystemGesture (object sender, PInputEventArgs e) {
            base.OnDragSystemGesture (sender, e);

            // Only Tap sets the flag; other system gestures leave it unchanged.
            if (e.SystemGestureData == SystemGesture.Tap) {
                this.tapDetected = true;
            }
        }


        protected override void OnEndDrag (object sender, PInputEventArgs e) {
            PStroke[] strokesInSelectionBegin  = this.SelectedStrokes;
            base.OnEndDrag (sender, e);


            if (this.tapDetected) {
                int tolerance      = 5;
                // A square 2*tolerance wide centered on the release point: a tap at (100,40)
                // searches x 95..105 and y 35..45.
                RectangleF region  = new RectangleF (e.CanvasPosition.X - tolerance, e.CanvasPosition.Y - tolerance, tolerance + tolerance, tolerance + tolerance);

                this.canvas.StartSelection (region, 0);
                // For a tap, these strokes stand in for the lasso result, while the selection from
                // before base handling is still passed as the starting set.
                PStroke[] strokesAtTap = this.canvas.EndSelection (region, 0);

                this.canvas.AppState.SelMgr.CanvasDragEndTap (strokesInSelectionBegin, strokesAtTap);
            }
            else {
                // For an ordinary drag, the manager gets the selection before and after the base
                // end-of-drag handling.
                this.canvas.AppState.SelMgr.CanvasDragEndNormal (strokesInSelectionBegin, this.SelectedStrokes);
            }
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
