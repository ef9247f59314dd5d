/*
 * Shows a session player window whose buttons drive session playback through appState.OpCtrlr and
 * print each result as lines in a read-only, non-wrapping text box that stretches with the window.
 * Loading the window starts playback. Reset, the two Step buttons and All each call the matching
 * controller method and replace the box's text with what it returns. The controller keeps the
 * playback position; this form keeps nothing besides its controls and the app state reference.
 */
using System;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Components
{
    /// <summary>
    /// Summary description for KSessionPlayer.
    /// </summary>
    public class KSessionPlayer : Form
    {
        private KAppState appState;

        private System.Windows.Forms.Button reset_btn;
        private System.Windows.Forms.Button forward_btn;
        private System.Windows.Forms.TextBox output_tb;
        private System.Windows.Forms.Button backward_btn;
        private System.Windows.Forms.Button all_btn;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// A null appState is not checked here, so it throws only when Load or a button handler
        /// dereferences it.
        /// </summary>
        public KSessionPlayer(KAppState appState)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Assigned after InitializeComponent. That order is enough because Load, the first
            // handler to use the field, fires only when the form is shown.
            this.appState = appState;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager (typeof (KSessionPlayer));
            this.reset_btn = new System.Windows.Forms.Button();
            this.forward_btn = new System.Windows.Forms.Button();
            this.output_tb = new System.Windows.Forms.TextBox();
            this.backward_btn = new System.Windows.Forms.Button();
            this.all_btn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // reset_btn
            // 
            this.reset_btn.Location = new System.Drawing.Point(8, 8);
            this.reset_btn.Name = "reset_btn";
            this.reset_btn.Size = new System.Drawing.Size(64, 32);
            this.reset_btn.TabIndex = 0;
            this.reset_btn.Text = "Reset";
            this.reset_btn.Click += new System.EventHandler(this.reset_btn_Click);
            // 
            // forward_btn
            // 
            this.forward_btn.Location = new System.Drawing.Point(240, 8);
            this.forward_btn.Name = "forward_btn";
            this.forward_btn.Size = new System.Drawing.Size(64, 32);
            this.forward_btn.TabIndex = 3;
            this.forward_btn.Text = "Step ->";
            this.forward_btn.Click += new System.EventHandler(this.forward_btn_Click);
            // 
            // output_tb
            // 
            this.output_tb.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.output_tb.Location = new System.Drawing.Point(8, 48);
            this.output_tb.Multiline = true;
            this.output_tb.Name = "output_tb";
            this.output_tb.ReadOnly = true;
            this.output_tb.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.output_tb.Size = new System.Drawing.Size(408, 176);
            this.output_tb.TabIndex = 2;
            this.output_tb.Text = "";
            this.output_tb.WordWrap = false;
            // 
            // backward_btn
            // 
            this.backward_btn.Location = new System.Drawing.Point(168, 8);
            this.backward_btn.Name = "backward_btn";
            this.backward_btn.Size = new System.Drawing.Size(64, 32);
            this.backward_btn.TabIndex = 1;
            this.backward_btn.Text = "<- Step";
            this.backward_btn.Click += new System.EventHandler(this.backward_btn_Click);
            // 
            // all_btn
            // 
            this.all_btn.Location = new System.Drawing.Point(88, 8);
            this.all_btn.Name = "all_btn";
            this.all_btn.Size = new System.Drawing.Size(64, 32);
            this.all_btn.TabIndex = 4;
            this.all_btn.Text = "All";
            this.all_btn.Click += new System.EventHandler(this.all_btn_Click);
            // 
            // KSessionPlayer
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(424, 230);
            this.Controls.Add(this.all_btn);
            this.Controls.Add(this.backward_btn);
            this.Controls.Add(this.output_tb);
            this.Controls.Add(this.forward_btn);
            this.Controls.Add(this.reset_btn);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject ("$this.Icon")));
            this.Name = "KSessionPlayer";
            this.Text = "Session Player";
            this.Load += new System.EventHandler(this.SessionPlayer_Load);
            this.ResumeLayout(false);

        }
        #endregion

        #region Event Handlers

        private void SessionPlayer_Load(object sender, System.EventArgs e)
        {
            // Playback is started when the window loads, before any step button can be used.
            appState.OpCtrlr.StartSessionPlayback();
        }

        private void reset_btn_Click(object sender, System.EventArgs e)
        {
            // The controller is reset before the box is cleared, so the box stays empty until the
            // next step or All.
            appState.OpCtrlr.ResetSessionPlayback();
            // An empty array empties the output box.
            output_tb.Lines = new string[0];
        }

        private void forward_btn_Click(object sender, System.EventArgs e)
        {
            // Each step replaces the whole text with that step's lines instead of adding to it.
            output_tb.Lines = appState.OpCtrlr.SessionStepForward();
        }

        private void backward_btn_Click(object sender, System.EventArgs e)
        {
            // Stepping back also replaces the text rather than removing lines.
            output_tb.Lines = appState.OpCtrlr.SessionStepBackward();
        }

        private void all_btn_Click(object sender, System.EventArgs e)
        {
            // All shows the lines of the whole session at once; none once playback is at the end.
            output_tb.Lines = appState.OpCtrlr.FullSessionPlayback() ?? new string[0];
        }
        #endregion
    }
}
