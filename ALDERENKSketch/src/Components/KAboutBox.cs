/*
 * Shows an about dialog with a picture, title, version, contributor names and two help buttons.
 * Both help buttons pass a target to KShell.Open: one a fixed web address, the other a guide file
 * beside the executing assembly. The designer version text is overwritten when the form loads.
 * Close is both the accept and cancel button, so Enter and Escape also close the box.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// Summary description for KAboutBox.
	/// </summary>
	public class KAboutBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button btn_close;
		private System.Windows.Forms.Label title_lbl;
		private System.Windows.Forms.Label version_lbl;
		private System.Windows.Forms.Label copyright_lbl;
		private System.Windows.Forms.Label authorsTitle_lbl;
		private System.Windows.Forms.TextBox authors1_tb;
		private System.Windows.Forms.TextBox authors2_tb;
		private System.Windows.Forms.Button localHelp_btn;
		private System.Windows.Forms.Button onlineHelp_btn;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Controls exist only after InitializeComponent runs, which the Load handler relies on to
		/// set the version label.
		/// </summary>
		public KAboutBox()
		{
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
			// Components are released only on an explicit Dispose(true); a finalizer call with
			// false goes straight to the base.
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(KAboutBox));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.btn_close = new System.Windows.Forms.Button();
			this.title_lbl = new System.Windows.Forms.Label();
			this.version_lbl = new System.Windows.Forms.Label();
			this.copyright_lbl = new System.Windows.Forms.Label();
			this.authorsTitle_lbl = new System.Windows.Forms.Label();
			this.authors1_tb = new System.Windows.Forms.TextBox();
			this.authors2_tb = new System.Windows.Forms.TextBox();
			this.localHelp_btn = new System.Windows.Forms.Button();
			this.onlineHelp_btn = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(8, 8);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(136, 136);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// btn_close
			// 
			this.btn_close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btn_close.Location = new System.Drawing.Point(240, 304);
			this.btn_close.Name = "btn_close";
			this.btn_close.Size = new System.Drawing.Size(96, 32);
			this.btn_close.TabIndex = 2;
			this.btn_close.Text = "Close";
			this.btn_close.Click += new System.EventHandler(this.btn_close_Click);
			// 
			// title_lbl
			// 
			this.title_lbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.title_lbl.Location = new System.Drawing.Point(152, 8);
			this.title_lbl.Name = "title_lbl";
			this.title_lbl.Size = new System.Drawing.Size(96, 24);
			this.title_lbl.TabIndex = 3;
			this.title_lbl.Text = "K-Sketch";
			// 
			// version_lbl
			// 
			this.version_lbl.Location = new System.Drawing.Point(248, 16);
			this.version_lbl.Name = "version_lbl";
			this.version_lbl.Size = new System.Drawing.Size(128, 16);
			this.version_lbl.TabIndex = 4;
			this.version_lbl.Text = "version alpha.140";
			// 
			// copyright_lbl
			// 
			this.copyright_lbl.Location = new System.Drawing.Point(16, 264);
			this.copyright_lbl.Name = "copyright_lbl";
			this.copyright_lbl.Size = new System.Drawing.Size(304, 16);
			this.copyright_lbl.TabIndex = 5;
			this.copyright_lbl.Text = "Copyright 2004-2007 Example Research Lab";
			// 
			// authorsTitle_lbl
			// 
			this.authorsTitle_lbl.Location = new System.Drawing.Point(16, 176);
			this.authorsTitle_lbl.Name = "authorsTitle_lbl";
			this.authorsTitle_lbl.Size = new System.Drawing.Size(208, 16);
			this.authorsTitle_lbl.TabIndex = 6;
			this.authorsTitle_lbl.Text = "Project Contributors";
			// 
			// authors1_tb
			// 
			this.authors1_tb.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.authors1_tb.Location = new System.Drawing.Point(32, 200);
			this.authors1_tb.Multiline = true;
			this.authors1_tb.Name = "authors1_tb";
			this.authors1_tb.ReadOnly = true;
			this.authors1_tb.Size = new System.Drawing.Size(100, 48);
			this.authors1_tb.TabIndex = 8;
			this.authors1_tb.Text = "Alex Morgan\r\nJordan Lee\r\nSam Carter";
			// 
			// authors2_tb
			// 
			this.authors2_tb.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.authors2_tb.Location = new System.Drawing.Point(144, 200);
			this.authors2_tb.Multiline = true;
			this.authors2_tb.Name = "authors2_tb";
			this.authors2_tb.ReadOnly = true;
			this.authors2_tb.Size = new System.Drawing.Size(100, 48);
			this.authors2_tb.TabIndex = 9;
			this.authors2_tb.Text = "Taylor Reed\r\nCasey Brooks\r\nRiley Quinn";
			// 
			// localHelp_btn
			// 
			this.localHelp_btn.Cursor = System.Windows.Forms.Cursors.Hand;
			this.localHelp_btn.Location = new System.Drawing.Point(160, 48);
			this.localHelp_btn.Name = "localHelp_btn";
			this.localHelp_btn.Size = new System.Drawing.Size(176, 40);
			this.localHelp_btn.TabIndex = 10;
			this.localHelp_btn.Text = "Open Quick Start Guide";
			this.localHelp_btn.Click += new System.EventHandler(this.localHelp_btn_Click);
			// 
			// onlineHelp_btn
			// 
			this.onlineHelp_btn.Cursor = System.Windows.Forms.Cursors.Hand;
			this.onlineHelp_btn.Location = new System.Drawing.Point(160, 96);
			this.onlineHelp_btn.Name = "onlineHelp_btn";
			this.onlineHelp_btn.Size = new System.Drawing.Size(176, 40);
			this.onlineHelp_btn.TabIndex = 11;
			this.onlineHelp_btn.Text = "Open Online Help";
			this.onlineHelp_btn.Click += new System.EventHandler(this.onlineHelp_btn_Click);
			// 
			// KAboutBox
			// 
			this.AcceptButton = this.btn_close;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btn_close;
			this.ClientSize = new System.Drawing.Size(346, 343);
			this.ControlBox = false;
			this.Controls.Add(this.onlineHelp_btn);
			this.Controls.Add(this.localHelp_btn);
			this.Controls.Add(this.authors2_tb);
			this.Controls.Add(this.authors1_tb);
			this.Controls.Add(this.authorsTitle_lbl);
			this.Controls.Add(this.copyright_lbl);
			this.Controls.Add(this.version_lbl);
			this.Controls.Add(this.title_lbl);
			this.Controls.Add(this.btn_close);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "KAboutBox";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "About K-Sketch";
			this.Load += new System.EventHandler(this.KAboutBox_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void btn_close_Click(object sender, System.EventArgs e)
		{
			// The Cancel DialogResult already ends a modal showing. Calling Close also closes the
			// box when it is shown modelessly.
			Close();
		}

		private void onlineHelp_btn_Click(object sender, System.EventArgs e)
		{
			// The address is fixed in code and passed to KShell.Open unchanged.
			ALDEREN.KSketch.Util.KShell.Open( "http://www.animation-tool.example/documentation/" );
		}

		private void localHelp_btn_Click(object sender, System.EventArgs e)
		{
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();

			// The guide is looked for in the directory of the executing assembly, taken from its
			// Location.
			string helpFilePath = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( executingAssembly.Location ), "K-Sketch-1.0-User-Guide.pdf" );
			// The path is printed only when debugging output is on; the guide is opened either
			// way.
			if( ALDEREN.KSketch.Util.KLogger.PRINT_DEBUGGING_INFO ) {
				Console.Out.WriteLine( String.Format( "  Quick start guide path: {0}", helpFilePath ) );
			}
			ALDEREN.KSketch.Util.KShell.Open( helpFilePath );
		}

		private void KAboutBox_Load(object sender, System.EventArgs e)
		{
			// The designer text is replaced here, so the label always shows KSketch.VersionText.
			version_lbl.Text = String.Format( "Version {0}", KSketch.VersionText ); 
		}
	}
}
