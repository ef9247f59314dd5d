/*
 * Shows each candidate interpretation of the last operation in its own canvas, two per row, and
 * plays them all in a loop so the user can pick one. The constructor builds one canvas per
 * possibility, lays the canvases out and hooks a handler to each; the possibilities, canvases and
 * handlers lists are kept index-aligned, and every loop relies on that. Showing the window starts
 * one shared time driver over the union of all playback intervals. Hiding it stops playback,
 * unhooks the handlers and raises the close callback, while clicking a canvas raises the accept
 * callback with that canvas and its possibility.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Nodes;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Components{
    /// <summary>
    /// Window that shows the possible interpretations of the last operation.
    /// </summary>
    public class KSuggestionWindow : Form{
        /// <summary>
        /// Raised when the user clicks a suggestion canvas; receives this window, the clicked
        /// canvas and the possibility that canvas shows.
        /// </summary>
        public delegate void Suggestion_AcceptHandler(KSuggestionWindow kswin, KCanvas canvas, KPossible kpos);
        /// <summary>
        /// Raised after the window becomes hidden, once playback has stopped and the canvas
        /// handlers have been unhooked.
        /// </summary>
        public delegate void Suggestion_CloseHandler(KSuggestionWindow kswin);

        /// <summary>
        /// Passed with MIN_PLAYBACK_DURATION to GetPlaybackInterval in both layout and playback, so
        /// bounds are measured over the same span that is played.
        /// </summary>
        public static int PLAYBACK_EXPAND_TIME = 500;
        public static int MIN_PLAYBACK_DURATION = 2000;
        public static int MAX_BOUNDS_Q = 2;

        private KAppState masterAppState;

        /// <summary>
        /// Index-aligned with canvases and canvasHandlers: entry i of each list belongs to the same
        /// suggestion.
        /// </summary>
        private IList possibilities;
        private IList canvases;
        private IList canvasHandlers;

        private Label topLabel;

        public Suggestion_AcceptHandler AcceptHandler{
            get { return acceptHandler; }
            set { this.acceptHandler = value; }
        }
        private Suggestion_AcceptHandler acceptHandler;

        public Suggestion_CloseHandler CloseHandler{
            get { return closeHandler; }
            set { this.closeHandler = value; }
        }
        private Suggestion_CloseHandler closeHandler;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_masterAppState">The common appState instance for this window</param>
        public KSuggestionWindow(KAppState _masterAppState, ICollection _possibilities) : base(){

            // A null possibilities collection is not checked here and fails at the Count read
            // below instead.
            if (_masterAppState == null) {
                throw new ArgumentException();
            }

            this.masterAppState = _masterAppState;
            int num = _possibilities.Count;
            // Copied into a new list, so later changes to the caller's collection do not shift the
            // indices used here.
            this.possibilities = new ArrayList(_possibilities);
            this.canvases = new ArrayList(num);
            this.canvasHandlers = new ArrayList(num);

            // Canvases must exist before layout and event wiring, since both walk the canvases by
            // the same index as the possibilities.
            this.__PopulateCanvases();
            this.InitializeUi();
            this.InitializeEvents();
        }

        /// <summary>
        /// Construct the canvases to show the possibilities.
        /// </summary>
        private void __PopulateCanvases(){
            foreach (KPossible fraternal in this.possibilities) {
                // Each possibility gets its own canvas over its own app state, and setting
                // AppState.Canvas links that state back to the canvas that draws it.
                KCanvas fcanvas = new KCanvas(fraternal.AppState, false);

                fcanvas.AllowDrop = true;
                fcanvas.BackColor = Color.White;
                fraternal.AppState.Canvas = fcanvas;
                fcanvas.UpdateSceneGraph();

                this.canvases.Add(fcanvas);
            }
        }


        //##############################################
        // Region - Properties
        //##############################################

        public KAppState MasterAppState {
            get { return this.masterAppState; }
        }
        //##############################################
        // End Region - Properties
        //##############################################
        private void __FitTableToWindow() {
            // Two columns fill the client width: for 650 px, (650 - 10 - 6) / 2 = 317 px wide
            // cells, each 0.6 times as tall, so 190.2 px.
            float w = this.ClientRectangle.Width;
            float margin = 10.0f;
            float ifill = 3.0f;
            float contentw = (w - margin - 2 * ifill) / 2;
            float cellH = contentw * 0.6f;
            this.__PopulateTable(contentw, cellH);
        }

        /// <summary>
        /// Make the table of suggestions.
        /// </summary>
        private void __PopulateTable() {
            float cellW = 300.0f;
            float cellH = 180.0f;
            this.__PopulateTable(cellW, cellH);
        }

        /// <summary>
        /// Measures each possibility over its playback interval, scales its canvas so those bounds
        /// fit one cell, marks selected and current items, and places the canvas in a two-column
        /// grid. It runs on every resize, so each step must be repeatable.
        /// </summary>
        private void __PopulateTable(float cellWidth, float cellHeight) {
            // With evenScale false, each canvas gets its own fit; when true, one shared transform
            // built from the smallest rescale and the union of all bounds is applied to every
            // canvas after the loop.
            bool evenScale = false;
            
            // total canvas ranges
            float expand = 100.0f;

            // spacings.
            float ivspace = 3.0f;
            float ihspace = 6.0f;
            float ltpadding = 8.0f;
            // The top offset leaves room for the label placed at y 8 with height 24.
            float ttpadding = 38.0f;

            int NCOLS = 2;

            // fit each canvas appropriately
            RectangleF totalBounds = RectangleF.Empty;

            // A negative value marks that no rescale has been seen yet.
            float minRescale = -1;

            int pi;
            for( pi = 0; pi < this.possibilities.Count; pi++ ) {
                
                KPossible fpos = (KPossible)this.possibilities[pi];
                KCanvas fcanvas = (KCanvas)this.canvases[pi];
                // This is the same interval that Start plays over, so the fitted bounds cover
                // everything shown during playback.
                KInterval fslice = fpos.GetPlaybackInterval( PLAYBACK_EXPAND_TIME, MIN_PLAYBACK_DURATION );

                // ensure the max bounds of anim objects are computed properly.
                fpos.AppState.TimeCtrlr.SetTimeIndex( fslice.Start );

                // compute our bounds
                RectangleF fbounds = RectangleF.Empty;
                foreach( KGraphic graphic in fpos.OperatedGraphics ) {
                    RectangleF mbounds = graphic.MaxBounds( fslice, MAX_BOUNDS_Q );

                    // The first rect seeds the union, and RectangleF.Empty doubles as the
                    // not-yet-set marker.
                    fbounds = ( RectangleF.Empty == fbounds ) ? mbounds : KUtilities.UnionRects( fbounds, mbounds );
                }
                fbounds = KUtilities.ExpandRect( fbounds, expand, expand, expand, expand );

                // compute transform.
                float rescale = Math.Min( cellWidth / fbounds.Width, cellHeight / fbounds.Height );

                // rescale is the factor that fits both dimensions: bounds 600 by 400 in a 300 by
                // 180 cell give min(0.5, 0.45) = 0.45.
                if( !evenScale ) {
                    // apply it.
                    PMatrix ftransform = new PMatrix();
                    ftransform.ScaleBy( rescale );
                    ftransform.TranslateBy( -fbounds.X, -fbounds.Y );
                    // The transform is cleared before the new one is applied, so each layout
                    // starts from the same state.
                    fcanvas.KClearTransform();
                    fcanvas.KTransform( ftransform );
                } else {
                    totalBounds = ( RectangleF.Empty == totalBounds ) ? fbounds : KUtilities.UnionRects( totalBounds, fbounds );
                    if( minRescale < 0 || rescale < minRescale ) {
                        minRescale = rescale;
                    }
                }

                // highlight all selected items
                foreach( KGraphic graphic in fpos.SelectedGraphics ) {
                    // A null node is skipped.
                    PStroke pstroke = (PStroke)fcanvas.KObjectToPNode(graphic);
                    if( null != pstroke ) {
                        pstroke.Selected = true;
                        // Selected items are shown in the primary selection style only.
                        pstroke.SecondarySelected = false;
                    }
                }

                // position.
                int x = pi % NCOLS;
                // Row-major grid: index 3 gives column 1, row 1, so with 317 by 190.2 cells the
                // canvas lands at (8 + 320, 38 + 196.2), truncated to (328, 234).
                int y = pi / NCOLS;
                fcanvas.Dock = DockStyle.Fill;
                this.Controls.Add(fcanvas);
                fcanvas.Hovered = false;
                // After being added, the canvas switches to absolute placement by Location and
                // Size, anchored top-left.
                fcanvas.Dock = DockStyle.None;
                fcanvas.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                fcanvas.Location = new Point( (int)( ltpadding + x * ( cellWidth + ivspace ) ), (int)( ttpadding + y * ( cellHeight + ihspace ) ) );
                fcanvas.Size = new Size( (int)cellWidth, (int)cellHeight );

                // Only the possibility marked current gets Highlighted set here; the others keep
                // whatever state they had.
                if( fpos.Current ) {
                    fcanvas.Highlighted = true;
                }
            }

            
            // scale evenly
            if( evenScale ) {
                // Reached only when evenScale is true: every canvas shares one transform, so all
                // suggestions appear at the same scale and offset.
                PMatrix transform = new PMatrix();
                transform.ScaleBy( minRescale );
                transform.TranslateBy( -totalBounds.X, -totalBounds.Y );

                foreach( KCanvas fcanvas in this.canvases ) {
                    fcanvas.KClearTransform();
                    fcanvas.KTransform(transform);
                }
            }
            
        }

        /* Testing for playback hotkey and scene graph dumping
        */
        public void HandleKeyDown(KeyEventArgs e) {
            // Don't know which canvas has focus :(
            base.OnKeyDown(e);
            // The keyboard target is the first canvas marked hovered; with none hovered, F1 and F3
            // do nothing, but the key is still marked handled.
            KAppState ts = null;
            foreach (KCanvas c in this.canvases) {
                if (c.Hovered) {
                    ts = c.AppState;
                    break;
                }
            }

            if( e.KeyCode == Keys.F1 ) {
                if( null != ts ) {
                    if( e.Control ) {
                        // Ctrl+F1 runs the model's invariant check, while plain F1 opens a debug
                        // window on the hovered state.
                        ts.Model.InvariantsObserved();
                    } else {
                        KDebugWindow fwin = new KDebugWindow( ts );
                        fwin.Show();
                    }
                }

            } else if( e.KeyCode == Keys.F3 ) {
                if( null != ts ) {
                    // F3 prints the hovered model's time range, graphics and changes to the
                    // console.
                    System.Console.WriteLine( "-------Model State------------------------------" );
                    System.Console.WriteLine( " StartTime: {0}", ts.Model.StartTime );
                    System.Console.WriteLine( " EndTime:   {0}", ts.Model.EndTime );
                    System.Console.WriteLine( "     --Graphics--" );
                    foreach (KGraphic graphic in ts.Model.GraphicalObjects) {
                        System.Console.WriteLine(graphic.ToString());
                    }
                    System.Console.WriteLine( "     --Changes--" );
                    foreach (KChange change in ts.Model.ChangeObjects) {
                        System.Console.WriteLine(change.ToString());
                    }
                    System.Console.WriteLine( "------------------------------------------------" );
                }
            }
            e.Handled = true;
        }

        //##############################################
        // Region - Helpers, Event Handler
        //##############################################
        private void KSuggestionWindow_Closing( object sender, CancelEventArgs e ) {
        }

        /// <summary>
        /// Showing the window starts looping playback; hiding it stops the driver and detaches all
        /// handlers before notifying the close handler, so the owner sees a stopped window.
        /// </summary>
        private void KSuggestionWindow_VisibleChanged( object sender, EventArgs e ) {
            if (base.Visible) {
                // started
                this.Start();
            } else {
                // ended
                this.Stop();
                this.UninitializeEvents();
                
                if (null != this.CloseHandler) {
                    this.CloseHandler( this );
                }
            }
        }

        private void KSuggestionWindow_Load(object sender, EventArgs e) {
            this.Focus();
        }

        /// <summary>
        /// Each resize recomputes the cell size from the new width and reruns the whole layout,
        /// including rescaling every canvas.
        /// </summary>
        protected override void OnResize( EventArgs e ) {
            this.__FitTableToWindow();
        }
        //##############################################
        // End Region - Helpers, Event Handler
        //##############################################

        private void InitializeEvents(){
            this.Closing += new System.ComponentModel.CancelEventHandler( KSuggestionWindow_Closing );
            this.VisibleChanged += new EventHandler( KSuggestionWindow_VisibleChanged );

            // One handler per possibility is stored by index, so UninitializeEvents can later
            // remove the same delegates.
            for (int n = 0; n < this.possibilities.Count; n++) {
                KPossible fpos = (KPossible)this.possibilities[n];
                KCanvas fcanvas = (KCanvas)this.canvases[n];
                CanvasHandler handler = new CanvasHandler( this, fcanvas, fpos );
                this.canvasHandlers.Add( handler );
                fcanvas.Click += new EventHandler( handler.MouseClicked );
                fcanvas.MouseEnter += new EventHandler( handler.MouseEntered );
                fcanvas.MouseLeave += new EventHandler( handler.MouseExited );
                fcanvas.KeyDown += new KeyEventHandler( handler.KeyDown );
            }
        }
        /// <summary>
        /// Removes handlers by building equal delegates on the same handler objects; a second run
        /// from Dispose removes nothing more, since removing an absent delegate does nothing.
        /// </summary>
        private void UninitializeEvents() {
            this.Closing -= new System.ComponentModel.CancelEventHandler( KSuggestionWindow_Closing );
            this.VisibleChanged -= new EventHandler( KSuggestionWindow_VisibleChanged );

            for( int n = 0; n < this.possibilities.Count; n++ ) {
                KPossible fpos = (KPossible)this.possibilities[n];
                KCanvas fcanvas = (KCanvas)this.canvases[n];
                CanvasHandler handler = (CanvasHandler)this.canvasHandlers[n];
                fcanvas.Click -= new EventHandler( handler.MouseClicked );
                fcanvas.MouseEnter -= new EventHandler( handler.MouseEntered );
                fcanvas.MouseLeave -= new EventHandler( handler.MouseExited );
                fcanvas.KeyDown -= new KeyEventHandler( handler.KeyDown );
            }
        }

        /// <summary>
        /// Helper object.
        /// </summary>
        private class CanvasHandler {
            private KSuggestionWindow kswin;
            private KCanvas canvas;
            private KPossible kpos;
            /// <summary>
            /// Holds the record mode saved on mouse enter, so mouse leave can restore it.
            /// </summary>
            private KRecordMode initialRecordMode = KRecordMode.Playing;

            public CanvasHandler( KSuggestionWindow _kswin, KCanvas _canvas, KPossible _kpos ) {
                this.kswin = _kswin;
                this.canvas = _canvas;
                this.kpos = _kpos;
            }

            public void MouseClicked(object source, EventArgs args) {
                if( null != this.kswin.AcceptHandler ) {
                    this.kswin.AcceptHandler( this.kswin, this.canvas, this.kpos );
                }
            }
            public void MouseEntered(object source, EventArgs args) {
                this.canvas.Hovered = true;
                // The current mode is saved before switching to plain preview play, so leaving
                // restores PreviewExtruded or whatever other mode Start set.
                this.initialRecordMode = this.canvas.AppState.TimeCtrlr.RecordMode;
                this.canvas.AppState.TimeCtrlr.RecordMode = KRecordMode.PreviewPlay;
            }
            public void MouseExited(object source, EventArgs args) {
                this.canvas.Hovered = false;
                this.canvas.AppState.TimeCtrlr.RecordMode = this.initialRecordMode;
            }
            public void KeyDown(object sender, KeyEventArgs e) {
                this.kswin.HandleKeyDown( e );
            }
        }

        /// <summary>
        /// Shared by all time controllers; null means nothing is playing, and Start builds a new
        /// driver only in that case.
        /// </summary>
        private KTimeControllerDriver driver = null;
        /// <summary>
        /// Starts our animation.
        /// </summary>
        public void Start() {

            // With no possibilities there is nothing to play, and no driver is made.
            if( this.possibilities.Count <= 0 ) {
                return;
            }

            KTimeController[] timeCtrlrs = new KTimeController[this.possibilities.Count];

            // find a common playback interval for all animations
            int startTime = -1;
            int endTime = -1;
            int i;
            for( i = 0; i < this.possibilities.Count; i++ ) {
                KPossible kpos = (KPossible)this.possibilities[i];
                KInterval pint = kpos.GetPlaybackInterval( PLAYBACK_EXPAND_TIME, MIN_PLAYBACK_DURATION );

                // Takes the union of all playback intervals, with -1 meaning unset: [100, 2100]
                // and [0, 3000] give [0, 3000].
                if( startTime < 0 || pint.Start < startTime ) {
                    startTime = pint.Start;
                }
                if( endTime < pint.End ) {
                    endTime = pint.End;
                }
            }
            KInterval totalInterval = new KInterval( startTime, endTime );

            // move time forward to start operating on the operators
            for( i = 0; i < this.possibilities.Count; i++ ) {
                KCanvas fcanvas = (KCanvas)this.canvases[i];
                KPossible kpos = (KPossible)this.possibilities[i];
                KModel model = fcanvas.AppState.Model;

                fcanvas.AppState.TimeCtrlr.SetTimeIndex( totalInterval.Start );
                timeCtrlrs[i] = fcanvas.AppState.TimeCtrlr;
            }

            //##########################
            // Apply playback settings
            //##########################
            
            // hotfix looping
            foreach (KCanvas n in this.canvases) {
                // Looping is turned on and time is reset to the common start for every canvas
                // before the driver runs.
                n.AppState.Model.PlayLoop = true;
                n.AppState.TimeCtrlr.SetTimeIndex( totalInterval.Start );
            }

        // Playback Settings
            foreach (KCanvas n in this.canvases) {
                KAppState fts = n.AppState;
                fts.WINDOW_BEHIND = 20;
                fts.WINDOW_AHEAD = 30;
                fts.WINDOW_FORWARD = 0;
                fts.SKIP_AHEAD = 2;
                fts.SKIP_FORWARD = 8;
                fts.SELECT_MOD_MOTION_PAINT = false;
                fts.SELECTED_PEN_COLOR = Color.Magenta;
                fts.PEN_COLOR = Color.Cyan;

                fts.SKIP_DISTANCE_PX = 25;
                fts.USE_MOTION_ALPHA = false;
            }

            // The master state's motion-path setting decides whether previews show extruded paths
            // or plain playback.
            KRecordMode rmode = ( this.MasterAppState.Model.ShowMotionPaths ) ? KRecordMode.PreviewExtruded : KRecordMode.PreviewPlay;
            foreach (KCanvas n in this.canvases) {
                n.AppState.TimeCtrlr.RecordMode = rmode;
            }

        // Create Controller
            if( null == driver ) {

                // Every controller is given this same driver, so all suggestions advance in step.
                driver = new KTimeControllerDriver( timeCtrlrs );
                driver.TimerInterval = ( 83 );

                foreach( KTimeController tc in timeCtrlrs ) {
                    tc.Driver = driver;
                }
            }

        // Start
            driver.Start( totalInterval.Start, totalInterval.Start, totalInterval.End );
        }

        public void Stop() {

            // Nulling the driver lets the next Start build a fresh one over the current intervals.
            if( null != this.driver ) {
                this.driver.Stop();
                this.driver = null;
            }
        }

        //####################################
        // Region - Dispose
        //####################################
        protected override void Dispose( bool disposing ) {
            // Playback stops and handlers are detached before the canvases they refer to are
            // disposed.
            if( disposing ) {

                this.Stop();
                this.UninitializeEvents();
                this.DisposeCanvases();
            }

            base.Dispose(disposing);

            if( disposing ) {
                // The callbacks are dropped after base disposal, so this window keeps no
                // references to its owner's handlers.
                this.AcceptHandler = null;
                this.CloseHandler = null;
            }
        }

        private void DisposeCanvases() {
            foreach( KCanvas fcanvas in this.canvases ) {
                fcanvas.Dispose();
            }
        }
        //####################################
        // End Region - Dispose
        //####################################

        
        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the label and lays out the suggestion canvases.
        /// </summary>
        private void InitializeUi() {
            // Layout is suspended while the label and canvases are added, then resumed without
            // forcing an immediate layout pass.
            this.SuspendLayout();

            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(KSuggestionWindow));

            this.topLabel = new System.Windows.Forms.Label();
            this.topLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((System.Byte)(0)));
            this.topLabel.Location = new Point( 8, 8 );
            this.topLabel.Size = new Size( 500, 24 );
            this.topLabel.Text = "Choose the animation showing the operation you wanted.";
            this.Controls.Add( this.topLabel );
            this.topLabel.Anchor = AnchorStyles.Left | AnchorStyles.Top;

            // The icon is loaded from resources only when KAppState.VS_2008 is false.
            if (!KAppState.VS_2008) {
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            }
            this.AutoScroll = true;
            // The client size is set before fitting, so the first layout uses a width of 650 px.
            this.ClientSize = new System.Drawing.Size(650, 620);
            this.Name = "KSuggestionWindow";
            this.Text = "Fix Last Operation";

            this.Dock = DockStyle.Fill;

            this.__FitTableToWindow();
            this.ResumeLayout(false);
        }

        private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(KSuggestionWindow));
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "KSuggestionWindow";
            this.Load += new System.EventHandler(this.KSuggestionWindow_Load);
        }
        #endregion
    }
}
