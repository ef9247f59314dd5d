/*
 * Shows a small form where the user types two times and clicks a button to draw a red, unfilled
 * rectangle on the canvas drawing node around the maximum bounds of each selected graphic over
 * that time span. The typed span is clipped to the model's own interval before any bounds are
 * requested. The shared KAppState supplies the model, the selection manager and the canvas.
 */
using System;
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

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// Summary description for BoundingBoxSelectorWindow.
	/// </summary>
	public class BoundingBoxSelectorWindow : System.Windows.Forms.Form
	{
        private ALDEREN.KSketch.Util.KAppState appState;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox t_time0;
        private System.Windows.Forms.TextBox t_time1;
        private System.Windows.Forms.Button bt_show;
        
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public BoundingBoxSelectorWindow(ALDEREN.KSketch.Util.KAppState _appState)
        {
            this.appState = _appState;
			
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
            this.bt_show = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // t_time0
            // 
            this.t_time0.Location = new System.Drawing.Point(8, 24);
            this.t_time0.Name = "t_time0";
            this.t_time0.Size = new System.Drawing.Size(96, 20);
            this.t_time0.TabIndex = 0;
            this.t_time0.Text = "";
            // 
            // t_time1
            // 
            this.t_time1.Location = new System.Drawing.Point(112, 24);
            this.t_time1.Name = "t_time1";
            this.t_time1.Size = new System.Drawing.Size(96, 20);
            this.t_time1.TabIndex = 1;
            this.t_time1.Text = "";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "time0";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(112, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "time1";
            // 
            // bt_show
            // 
            this.bt_show.Location = new System.Drawing.Point(88, 56);
            this.bt_show.Name = "bt_show";
            this.bt_show.Size = new System.Drawing.Size(120, 24);
            this.bt_show.TabIndex = 4;
            this.bt_show.Text = "Show Bounding Box";
            this.bt_show.Click += new System.EventHandler(this.bt_show_Click);
            // 
            // BoundingBoxSelectorWindow
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(216, 85);
            this.Controls.Add(this.bt_show);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.t_time1);
            this.Controls.Add(this.t_time0);
            this.Name = "BoundingBoxSelectorWindow";
            this.Text = "Show Bounding Box";
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Each click adds new rectangles as children of the drawing node, next to any rectangles
        /// added by earlier clicks. Every selected object is cast to KGraphic, so a selection
        /// holding any other KObject throws at that cast.
        /// </summary>
        private void bt_show_Click(object sender, System.EventArgs e)
        {
            int tt0 = this.Time0;
            int tt1 = this.Time1;
            // Empty or non-numeric boxes read as 0, so blank fields request the interval 0 to 0
            // intersected with the model interval.
            KInterval timeInterval = appState.Model.GetInterval().Intersect(new KInterval(tt0, tt1));

            ALDEREN.KSketch.Model.KObject[] selections = appState.SelMgr.Selection;
            foreach (KObject o in selections)
            {
                ALDEREN.KSketch.Model.KGraphic graphic = (ALDEREN.KSketch.Model.KGraphic)o;
                RectangleF maxBounds = graphic.MaxBounds(timeInterval, 0);
                PPath bb = PPath.CreateRectangle(maxBounds.X, maxBounds.Y, maxBounds.Width, maxBounds.Height);
                bb.Brush = Brushes.Transparent;
                bb.Pen = Pens.Red;
                appState.Canvas.DrawingNode.AddChild(bb);
            }
        }

        /// <summary>
        /// Returns the parsed first box, or 0 when the text is empty, not an integer, or outside
        /// the Int32 range, so callers never see a parse exception.
        /// </summary>
        public int Time0
        {
            get
            {
                try
                {
                    return Int32.Parse(t_time0.Text);
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                return 0;
            }
        }

        /// <summary>
        /// Follows the same fallback rules as Time0, applied to the second box.
        /// </summary>
        public int Time1
        {
            get
            {
                try
                {
                    return Int32.Parse(t_time1.Text);
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                return 0;
            }
        }

        public ALDEREN.KSketch.Util.KAppState AppState
        {
            get
            {
                return appState;
            }
        }
	}
}
