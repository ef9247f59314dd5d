/*
 * Provides a test form that builds synthetic pen strokes and applies one as a translation to the
 * current selection. The static helpers turn a straight line or an arc into a flat integer packet
 * array sampled every 25 milliseconds, paired with the fixed tablet description from
 * TC1100TabletProperties. Clicking the button reads the start time, end time and depth level from
 * the text boxes, using 0 for any unreadable input. It then sets the selection depth, starts a
 * selection operation, adds a translate over the chosen span and hides the form.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.PiccoloX.Components;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Util;

using ALDEREN.KSketch;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using Microsoft.Ink;

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// Summary description for DrTest.
	/// </summary>
	public class DrTest : System.Windows.Forms.Form
	{
		/// <summary>
		/// Point coordinates are divided by these factors when packed, so the packets hold
		/// ink-space values rather than the pixel positions passed in.
		/// </summary>
		public static readonly PointF InkSpaceToPixelScale = new PointF( 2.54f, 2.54f );
		
		#region UI Widgets

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox t_time0;
		private System.Windows.Forms.TextBox t_time1;
		private System.Windows.Forms.TextBox t_level;
		
		#endregion

		/// <summary>
		/// Samples a straight line from start to end; each sample writes x, y, an optional constant
		/// pressure of 127, then a timestamp in milliseconds. For seconds = 0.1, numSteps =
		/// ceil(100 / 25) = 4, which gives five samples at t = 0, 0.25, 0.5, 0.75 and 1 with times
		/// 0, 25, 50, 75 and 100.
		/// </summary>
		public static KStrokeData CreateStrokeData( PointF start, PointF end, double seconds ) 
		{
			PInkAttributes inkAttributes = new PInkAttributes( new DrawingAttributes( Color.Black ) );
			PTabletProperties tabletProperties = TC1100TabletProperties();

			ArrayList array = new ArrayList();
			Rectangle bounds = Rectangle.Empty;

			int numSteps = (int) Math.Ceiling( seconds * 1000 / 25 );
			for ( int step = 0; step <= numSteps; step++ ) 
			{
				double t = (double) step / (double) numSteps;
				array.Add( (int)Math.Round( ( start.X + t * ( end.X - start.X ) ) / InkSpaceToPixelScale.X ) );
				array.Add( (int)Math.Round( ( start.Y + t * ( end.Y - start.Y ) ) / InkSpaceToPixelScale.Y ) );
				// The pressure slot is written only when the tablet description exposes a
				// normal-pressure index, so the packet layout matches the properties passed to
				// KStrokeData.
				if ( tabletProperties.NormalPressureIndex != -1 ) {
					array.Add( 127 );
				}
				// The last sample takes the exact duration instead of 25 * step, because numSteps
				// was rounded up. For 0.11 seconds there are five steps, which would otherwise end
				// at 125 rather than 110.
				array.Add( ( step == numSteps ) ? (int) ( seconds * 1000 ) : 25 * step );
			}
			
			return new KStrokeData( (int[]) array.ToArray( typeof( int ) ), bounds, inkAttributes, tabletProperties, InkSpaceToPixelScale );
		}

		/// <summary>
		/// Uses the same sampling as the line version, but each sample rotates start about center
		/// by t times angle, so the stroke sweeps an arc that ends at the full angle.
		/// </summary>
		private static KStrokeData CreateStrokeData( PointF start, PointF center, double angle, double seconds ) {
			PInkAttributes inkAttributes = new PInkAttributes( new DrawingAttributes( Color.Black ) );
			PTabletProperties tabletProperties = TC1100TabletProperties();

			ArrayList array = new ArrayList();
			Rectangle bounds = Rectangle.Empty;

			int numSteps = (int) Math.Ceiling( seconds * 1000 / 25 );
			for ( int step = 0; step <= numSteps; step++ ) 
			{
				double t = (double) step / (double) numSteps;

				double angleRad = t * angle;
				PMatrix m = new PMatrix();
				m.RotateBy( (float)angleRad );
				// The offset is recomputed from start on every step and rotated by the cumulative
				// angle, so rounding errors do not build up across samples.
				PointF start2 = new PointF( start.X - center.X, start.Y - center.Y );
				start2 = m.Transform( start2 );

				array.Add( (int)Math.Round( ( center.X + start2.X ) / InkSpaceToPixelScale.X ) );
				array.Add( (int)Math.Round( ( center.Y + start2.Y ) / InkSpaceToPixelScale.Y ) );
				if ( tabletProperties.NormalPressureIndex != -1 ) {
					array.Add( 127 );
				}
				array.Add( ( step == numSteps ) ? (int) ( seconds * 1000 ) : 25 * step );
			}

			return new KStrokeData( (int[]) array.ToArray( typeof( int ) ), bounds, inkAttributes, tabletProperties, InkSpaceToPixelScale );
		}

		/// <summary>
		/// Builds a fixed description of four tablet properties, each a GUID with a minimum,
		/// maximum, resolution and units, and wraps it in PTabletProperties for the stroke helpers.
		/// </summary>
		public static PTabletProperties TC1100TabletProperties() {
			TabletPropertyDescriptionCollection pdc = new TabletPropertyDescriptionCollection( 0.7839567f, 0.7864173f );
			{
				TabletPropertyMetrics metrics;
				metrics.Maximum = 21240;
				metrics.Minimum = 0;
				metrics.Resolution = 2574.545f;
				metrics.Units = TabletPropertyMetricUnit.Inches;
				Guid guid = new Guid( "598a6a8f-52c0-4ba0-93af-af357411a561" );
				pdc.Add( new TabletPropertyDescription( guid, metrics ) );
			}
			{
				TabletPropertyMetrics metrics;
				metrics.Maximum = 15980;
				metrics.Minimum = 0;
				metrics.Resolution = 2582.417f;
				metrics.Units = TabletPropertyMetricUnit.Inches;
				Guid guid = new Guid( "b53f9f75-04e0-4498-a7ee-c30dbb5a9011" );
				pdc.Add( new TabletPropertyDescription( guid, metrics ) );
			}
			{
				TabletPropertyMetrics metrics;
				metrics.Maximum = 255;
				metrics.Minimum = 0;
				metrics.Resolution = Single.PositiveInfinity;
				metrics.Units = TabletPropertyMetricUnit.Default;
				Guid guid = new Guid( "7307502d-f9f4-4e18-b3f2-2ce1b1a3610c" );
				pdc.Add( new TabletPropertyDescription( guid, metrics ) );
			}
			{
				TabletPropertyMetrics metrics;
				metrics.Maximum = Int32.MaxValue;
				metrics.Minimum = 0;
				metrics.Resolution = 1;
				metrics.Units = TabletPropertyMetricUnit.Default;
				Guid guid = new Guid( "436510c5-fed3-45d1-8b76-71d3ea7a829d" );
				pdc.Add( new TabletPropertyDescription( guid, metrics ) );
			}

			return new PTabletProperties( pdc );
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DrTest( KAppState _appState )
		{
			appState = _appState;
			
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.t_time0 = new System.Windows.Forms.TextBox();
			this.t_time1 = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.t_level = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// t_time0
			// 
			this.t_time0.Location = new System.Drawing.Point(8, 32);
			this.t_time0.Name = "t_time0";
			this.t_time0.Size = new System.Drawing.Size(104, 20);
			this.t_time0.TabIndex = 0;
			this.t_time0.Text = "0";
			// 
			// t_time1
			// 
			this.t_time1.Location = new System.Drawing.Point(128, 32);
			this.t_time1.Name = "t_time1";
			this.t_time1.Size = new System.Drawing.Size(104, 20);
			this.t_time1.TabIndex = 1;
			this.t_time1.Text = "0";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 20);
			this.label1.TabIndex = 2;
			this.label1.Text = "time0";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(128, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 20);
			this.label2.TabIndex = 3;
			this.label2.Text = "time1";
			// 
			// t_level
			// 
			this.t_level.Location = new System.Drawing.Point(8, 88);
			this.t_level.Name = "t_level";
			this.t_level.Size = new System.Drawing.Size(104, 20);
			this.t_level.TabIndex = 4;
			this.t_level.Text = "0";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 64);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(104, 24);
			this.label3.TabIndex = 5;
			this.label3.Text = "level";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(160, 128);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(72, 24);
			this.button1.TabIndex = 6;
			this.button1.Text = "Dr. Test It";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// DrTest
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(240, 157);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.t_level);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.t_time1);
			this.Controls.Add(this.t_time0);
			this.Name = "DrTest";
			this.Text = "Dr. Test";
			this.ResumeLayout(false);
		}
		#endregion

		public KAppState AppState { get { return appState; } }

		private KAppState appState;

		/// <summary>
		/// Time0, Time1 and Level each return 0 when their box cannot be converted to an Int32.
		/// </summary>
		public int Time0
		{
			get
			{
				try
				{
					return Convert.ToInt32( t_time0.Text );

				}
				catch (FormatException) {}
				catch (OverflowException) {}
				return 0;
			}
		}

		public int Time1
		{
			get
			{
				try
				{
					return Convert.ToInt32( t_time1.Text );
				}
				catch (FormatException) {}
				catch (OverflowException) {}
				return 0;
			}
		}

		public int Level
		{
			get
			{
				try
				{
					return Convert.ToInt32( t_level.Text );
				}
				catch (FormatException) {}
				catch (OverflowException) {}
				return 0;
			}
		}
        
		/// <summary>
		/// Uses a fixed 0.1 second diagonal stroke from (100,100) to (200,200) as the translate
		/// data. The depth index is set on the selection before the operation starts, and
		/// StartSelectionOperation runs at the start time before AddTTranslate.
		/// </summary>
		private void ApplyTest()
		{
			KSelection selection = AppState.SelMgr.SelectionObject;
			int start = Time0;
			int end = Time1;
			int level = Level;

			KStrokeData data = CreateStrokeData( new PointF( 100, 100 ), new PointF( 200, 200 ),  .1 );
			selection.DepthIndex = level;

			AppState.OpCtrlr.StartSelectionOperation( start, selection );
			AppState.OpCtrlr.AddTTranslate( selection, start, end, data );
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			ApplyTest();
			// Hide keeps the form instance alive, so the same window, with its typed values, can
			// be shown again.
			Hide();
		}
	}
}
