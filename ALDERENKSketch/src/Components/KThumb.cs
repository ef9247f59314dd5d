/*
 * Draws a 39 by 39 raised bevel outline. The shape runs up the left edge, slants to a peak at the
 * top centre, then runs down to the right edge and across the bottom. Lighter system colours trace
 * the left side and upper-left slant, and darker ones the right side and bottom, each as an outer
 * line plus a second line one pixel inside.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ALDEREN.KSketch.Components{
	/// <summary>
	/// Small raised thumb control.
	/// </summary>
	public class KThumb : Control{
        //#####################################
        // Region - Visual Appearances
        //#####################################
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Outer light edge: from bottom-left up to mid-height, then diagonally to just below the
        /// top centre.
        /// </summary>
        private static PointF[] OUTSIDE_TL = new PointF[3]{
            new PointF( 0, 38 ),
            new PointF( 0, 19 ),
            new PointF( 18, 1 )
        };
        /// <summary>
        /// Outer dark edge: from the top centre down to the right at mid-height, down the right
        /// side, then back along the bottom.
        /// </summary>
        private static PointF[] OUTSIDE_BR = new PointF[4]{
            new PointF( 19, 0 ),
            new PointF( 38, 19 ),
            new PointF( 38, 38 ),
            new PointF( 0, 38 )
        };

        /// <summary>
        /// The inner copies are inset by one pixel, so the two tones form a two-pixel bevel.
        /// </summary>
        private static PointF[] INSIDE_TL = new PointF[3]{
            new PointF( 1, 37 ),
            new PointF( 1, 19 ),
            new PointF( 18, 2 )
        };
        private static PointF[] INSIDE_BR = new PointF[4]{
            new PointF( 19, 1 ),
            new PointF( 37, 19 ),
            new PointF( 37, 37 ),
            new PointF( 1, 37 )
        };

        //#####################################
        // End Region - Visual Appearances
        //#####################################

		#region Constructor
		public KThumb(){
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		#endregion
		//########################################
		// Region - Disposer
		//########################################
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ){
			// Nothing assigns components here, so it stays null and only the base dispose runs.
			if (disposing && null != components){
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		//########################################
		// End Region - Diposser
		//########################################
		

		//#######################################
		// Region - Drawing
		//#######################################
        protected override void OnPaint( PaintEventArgs e ) {
            base.OnPaint( e );

            Graphics g = e.Graphics;
            // Pens are built from the current system colours on every paint and disposed at the
            // end, so a colour scheme change shows on the next repaint.
            Pen control = new Pen( Color.FromKnownColor( KnownColor.Control ), 1 );
            Pen plight = new Pen( Color.FromKnownColor( KnownColor.ControlLight ), 1 );
            Pen splight = new Pen( Color.FromKnownColor( KnownColor.ControlLightLight ), 1 );
            Pen slight = new Pen( Color.FromKnownColor( KnownColor.ControlDark ), 1 );
            Pen dark = new Pen( Color.FromKnownColor( KnownColor.ControlDarkDark ), 1 );

            g.DrawLines( splight, KThumb.OUTSIDE_TL );
            g.DrawLines( plight, KThumb.INSIDE_TL );
            g.DrawLines( dark, KThumb.OUTSIDE_BR );
            g.DrawLines( slight, KThumb.INSIDE_BR );

            control.Dispose();
            plight.Dispose();
            splight.Dispose();
            slight.Dispose();
            dark.Dispose();
        }
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.Name = "KThumb";
            this.Size = new System.Drawing.Size(39, 39);
		}
		#endregion
	}
}
