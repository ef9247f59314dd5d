/*
 * Shows a fixed-size, always-on-top options dialog that copies settings between its controls and a
 * shared KAppState. The constructor builds the controls, hides the debug-only ones, and then fills
 * every input control from the app state, which overwrites the Checked defaults set in the
 * designer code. Clicking OK copies every control value back into the app state before the
 * button's DialogResult closes the window. Cancel and the close box copy nothing. ReadFromAppState
 * and WriteToAppState must stay in step, with one property per control in each direction.
 */
using System;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// Summary description for KOptionsWindow.
	/// </summary>
	public class KOptionsWindow :Form
    {
        /// <summary>
        /// The shared settings object, read once in the constructor and written only from the OK
        /// handler. Dispose leaves it alone, so the caller keeps ownership of it.
        /// </summary>
        private KAppState appState;

        /// <summary>
        /// Both buttons carry DialogResult values set in InitializeComponent, so either click
        /// closes the dialog after its Click handler returns.
        /// </summary>
        private System.Windows.Forms.Button ok_btn;
        private System.Windows.Forms.Button cancel_btn;
        private System.Windows.Forms.ComboBox recCtrl_cbx;
        private System.Windows.Forms.Label recCtrl_lbl;
        private System.Windows.Forms.CheckBox showTTics_cb;
        private System.Windows.Forms.CheckBox saveLogs_cb;
        private System.Windows.Forms.CheckBox saveSessions_cb;
        private System.Windows.Forms.CheckBox newSelection_cb;
        private System.Windows.Forms.CheckBox selectionGroups_cb;
        private System.Windows.Forms.CheckBox gnmUpdateEnabled_cb;
        private System.Windows.Forms.CheckBox gnmEnabled_cb;
        private System.Windows.Forms.CheckBox newHandle_cb;
        private System.Windows.Forms.Label autoSave_lbl;
        private System.Windows.Forms.NumericUpDown autoSave_nud;
        private System.Windows.Forms.CheckBox varWidthExport_cb;
        private System.Windows.Forms.CheckBox penButtons_cb;
        private System.Windows.Forms.CheckBox layerControls_cb;
        private System.Windows.Forms.CheckBox specialMode_cb;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Controls are hidden before they are filled, and hidden controls are still read and
        /// written back, so their app state values survive an OK unchanged.
        /// </summary>
        public KOptionsWindow(KAppState appState)
        {
            // Stored before anything else because ReadFromAppState reads it a few lines down. A
            // null appState throws there, while the form is still being built.
            this.appState = appState;
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must follow InitializeComponent, since it sets properties on the controls that
            // method creates.
            ConfigVisibility();
            
            // Layout is held until every control has its stored value.
            SuspendLayout();
            ReadFromAppState();
            // The parameterless overload lays the form out once, now that every control holds its
            // final value.
            ResumeLayout();
        }
        
        /// <summary>
        /// show/hide some controls based on DEBUG flag value
        /// </summary>
        private void ConfigVisibility()
        {
            // These controls are both hidden and disabled unless DEBUG is set, so users never see
            // or change them.
            bool showHideVal = KAppState.DEBUG;
            // Each chained assignment sets Enabled first and then Visible to the same flag, so
            // with DEBUG false both end up false. Show Timeline Tics, the auto-save spinner and
            // its label, Show Layer Controls, Special Mode and the two buttons are not in this
            // list and are always shown.
            saveLogs_cb.Visible = saveLogs_cb.Enabled = showHideVal;
            saveSessions_cb.Visible = saveSessions_cb.Enabled = showHideVal;
            recCtrl_lbl.Visible = recCtrl_lbl.Enabled = showHideVal;
            recCtrl_cbx.Visible = recCtrl_cbx.Enabled = showHideVal;
            newSelection_cb.Visible = newSelection_cb.Enabled = showHideVal;
            selectionGroups_cb.Visible = selectionGroups_cb.Enabled = showHideVal;
            gnmUpdateEnabled_cb.Visible = gnmUpdateEnabled_cb.Enabled = showHideVal;
            gnmEnabled_cb.Visible = gnmEnabled_cb.Enabled = showHideVal;
            newHandle_cb.Visible = newHandle_cb.Enabled = showHideVal;
            varWidthExport_cb.Visible = varWidthExport_cb.Enabled = showHideVal;
            penButtons_cb.Visible = penButtons_cb.Enabled = showHideVal;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            // Runs whether or not disposing is true, and the base Form disposes the child controls
            // in its Controls collection.
            base.Dispose( disposing );
        }

        /// <summary>
        /// pull appropriate options from application state
        /// </summary>
        private void ReadFromAppState()
        {
            // The enum value is used as the list index, so its order must match the items: Go
            // Button is 0 and Play/Stop/Record is 1. A mode with no item leaves the list unselected.
            recCtrl_cbx.SelectedIndex = (int) appState.ControlMode < recCtrl_cbx.Items.Count ? (int) appState.ControlMode : -1;
            // Each checkbox mirrors one boolean property, and WriteToAppState writes the same
            // property back, so a new setting needs a line in both methods.
            showTTics_cb.Checked = appState.ShowTimeTics;
            saveLogs_cb.Checked = appState.SaveLogs;
			saveSessions_cb.Checked = appState.SaveSessions;
			newSelection_cb.Checked = appState.NewSelection;
			selectionGroups_cb.Checked = appState.SelectionGroups;
			// The spinner accepts 0 to 600, so a stored interval outside that range throws here.
			autoSave_nud.Value = appState.AutoSaveInterval;
			gnmUpdateEnabled_cb.Checked = appState.GNMUpdateEnabled;
			gnmEnabled_cb.Checked = appState.GNMEnabled;
			newHandle_cb.Checked = appState.NewHandle;
			varWidthExport_cb.Checked = appState.UseVarWidthExporter;
			penButtons_cb.Checked = appState.PenButtonsEnabled;
			layerControls_cb.Checked = appState.ShowLayerControls;
			specialMode_cb.Checked = appState.SpecialMode;
        }

        /// <summary>
        /// store appropriate options in application state
        /// </summary>
        private void WriteToAppState()
        {        
            // This is the reverse of the index mapping in ReadFromAppState.
            if (recCtrl_cbx.SelectedIndex >= 0) appState.ControlMode = (KControlMode) recCtrl_cbx.SelectedIndex;
            // Written unconditionally, so an OK with no edits stores back the values that
            // ReadFromAppState loaded.
            appState.ShowTimeTics = showTTics_cb.Checked;
                      
            //Logging and Sessons
            appState.SaveLogs = saveLogs_cb.Checked;
            appState.SaveSessions = saveSessions_cb.Checked;
                 
            //Selection
            appState.NewSelection = newSelection_cb.Checked;
            appState.SelectionGroups = selectionGroups_cb.Checked;
            // The spinner shows no decimal places, so the cast keeps whole seconds, from 0 to 600.
            appState.AutoSaveInterval = (int) autoSave_nud.Value;
            appState.GNMUpdateEnabled = gnmUpdateEnabled_cb.Checked;
            appState.GNMEnabled = gnmEnabled_cb.Checked;
            appState.NewHandle = newHandle_cb.Checked;

            appState.UseVarWidthExporter = varWidthExport_cb.Checked;

            appState.PenButtonsEnabled = penButtons_cb.Checked;

            appState.ShowLayerControls = layerControls_cb.Checked;

            appState.SpecialMode = specialMode_cb.Checked;

        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{			
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager (typeof (KOptionsWindow));
			this.ok_btn = new System.Windows.Forms.Button();
			this.cancel_btn = new System.Windows.Forms.Button();
			this.showTTics_cb = new System.Windows.Forms.CheckBox();
			this.recCtrl_cbx = new System.Windows.Forms.ComboBox();
			this.recCtrl_lbl = new System.Windows.Forms.Label();
			this.saveLogs_cb = new System.Windows.Forms.CheckBox();
			this.saveSessions_cb = new System.Windows.Forms.CheckBox();
			this.newSelection_cb = new System.Windows.Forms.CheckBox();
			this.selectionGroups_cb = new System.Windows.Forms.CheckBox();
			this.gnmUpdateEnabled_cb = new System.Windows.Forms.CheckBox();
			this.gnmEnabled_cb = new System.Windows.Forms.CheckBox();
			this.newHandle_cb = new System.Windows.Forms.CheckBox();
			this.autoSave_lbl = new System.Windows.Forms.Label();
			this.autoSave_nud = new System.Windows.Forms.NumericUpDown();
			this.varWidthExport_cb = new System.Windows.Forms.CheckBox();
			this.penButtons_cb = new System.Windows.Forms.CheckBox();
			this.layerControls_cb = new System.Windows.Forms.CheckBox();
			this.specialMode_cb = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.autoSave_nud)).BeginInit();
			this.SuspendLayout();
			// 
			// ok_btn
			// 
			this.ok_btn.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ok_btn.Location = new System.Drawing.Point(184, 344);
			this.ok_btn.Name = "ok_btn";
			this.ok_btn.TabIndex = 5;
			this.ok_btn.Text = "OK";
			this.ok_btn.Click += new System.EventHandler(this.ok_btn_Click);
			// 
			// cancel_btn
			// 
			this.cancel_btn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel_btn.Location = new System.Drawing.Point(264, 344);
			this.cancel_btn.Name = "cancel_btn";
			this.cancel_btn.TabIndex = 4;
			this.cancel_btn.Text = "Cancel";
			this.cancel_btn.Click += new System.EventHandler(this.cancel_btn_Click);
			// 
			// showTTics_cb
			// 
			this.showTTics_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.showTTics_cb.Checked = true;
			this.showTTics_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.showTTics_cb.Location = new System.Drawing.Point(8, 8);
			this.showTTics_cb.Name = "showTTics_cb";
			this.showTTics_cb.Size = new System.Drawing.Size(152, 24);
			this.showTTics_cb.TabIndex = 8;
			this.showTTics_cb.Text = "Show Timeline Tics";
			// 
			// recCtrl_cbx
			// 
			this.recCtrl_cbx.ItemHeight = 13;
			this.recCtrl_cbx.Items.AddRange(new object[] {
															  "Go Button",
															  "Play/Stop/Record"});
			this.recCtrl_cbx.Location = new System.Drawing.Point(144, 80);
			this.recCtrl_cbx.Name = "recCtrl_cbx";
			this.recCtrl_cbx.Size = new System.Drawing.Size(121, 21);
			this.recCtrl_cbx.TabIndex = 7;
			// 
			// recCtrl_lbl
			// 
			this.recCtrl_lbl.Location = new System.Drawing.Point(8, 80);
			this.recCtrl_lbl.Name = "recCtrl_lbl";
			this.recCtrl_lbl.Size = new System.Drawing.Size(112, 24);
			this.recCtrl_lbl.TabIndex = 6;
			this.recCtrl_lbl.Text = "Record Control Style";
			this.recCtrl_lbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// saveLogs_cb
			// 
			this.saveLogs_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.saveLogs_cb.Checked = true;
			this.saveLogs_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.saveLogs_cb.Location = new System.Drawing.Point(8, 32);
			this.saveLogs_cb.Name = "saveLogs_cb";
			this.saveLogs_cb.Size = new System.Drawing.Size(152, 24);
			this.saveLogs_cb.TabIndex = 9;
			this.saveLogs_cb.Text = "Save Logs";
			// 
			// saveSessions_cb
			// 
			this.saveSessions_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.saveSessions_cb.Checked = true;
			this.saveSessions_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.saveSessions_cb.Location = new System.Drawing.Point(8, 56);
			this.saveSessions_cb.Name = "saveSessions_cb";
			this.saveSessions_cb.Size = new System.Drawing.Size(152, 24);
			this.saveSessions_cb.TabIndex = 10;
			this.saveSessions_cb.Text = "Save Sessions with Files";
			// 
			// newSelection_cb
			// 
			this.newSelection_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.newSelection_cb.Checked = true;
			this.newSelection_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.newSelection_cb.Location = new System.Drawing.Point(8, 104);
			this.newSelection_cb.Name = "newSelection_cb";
			this.newSelection_cb.Size = new System.Drawing.Size(152, 24);
			this.newSelection_cb.TabIndex = 11;
			this.newSelection_cb.Text = "Select on Shift Up";
			// 
			// selectionGroups_cb
			// 
			this.selectionGroups_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.selectionGroups_cb.Checked = true;
			this.selectionGroups_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.selectionGroups_cb.Location = new System.Drawing.Point(8, 128);
			this.selectionGroups_cb.Name = "selectionGroups_cb";
			this.selectionGroups_cb.Size = new System.Drawing.Size(152, 24);
			this.selectionGroups_cb.TabIndex = 12;
			this.selectionGroups_cb.Text = "Selection Groups Objects";
			// 
			// gnmUpdateEnabled_cb
			// 
			this.gnmUpdateEnabled_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.gnmUpdateEnabled_cb.Checked = true;
			this.gnmUpdateEnabled_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.gnmUpdateEnabled_cb.Location = new System.Drawing.Point(8, 176);
			this.gnmUpdateEnabled_cb.Name = "gnmUpdateEnabled_cb";
			this.gnmUpdateEnabled_cb.Size = new System.Drawing.Size(152, 24);
			this.gnmUpdateEnabled_cb.TabIndex = 14;
			this.gnmUpdateEnabled_cb.Text = "Update Group Feedback";
			// 
			// gnmEnabled_cb
			// 
			this.gnmEnabled_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.gnmEnabled_cb.Checked = true;
			this.gnmEnabled_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.gnmEnabled_cb.Location = new System.Drawing.Point(8, 200);
			this.gnmEnabled_cb.Name = "gnmEnabled_cb";
			this.gnmEnabled_cb.Size = new System.Drawing.Size(152, 24);
			this.gnmEnabled_cb.TabIndex = 15;
			this.gnmEnabled_cb.Text = "Enable Group Feedback";
			// 
			// newHandle_cb
			// 
			this.newHandle_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.newHandle_cb.Checked = true;
			this.newHandle_cb.CheckState = System.Windows.Forms.CheckState.Checked;
			this.newHandle_cb.Location = new System.Drawing.Point(8, 224);
			this.newHandle_cb.Name = "newHandle_cb";
			this.newHandle_cb.Size = new System.Drawing.Size(152, 24);
			this.newHandle_cb.TabIndex = 17;
			this.newHandle_cb.Text = "New Ink Handle";
			// 
			// autoSave_lbl
			// 
			this.autoSave_lbl.Location = new System.Drawing.Point(8, 152);
			this.autoSave_lbl.Name = "autoSave_lbl";
			this.autoSave_lbl.Size = new System.Drawing.Size(128, 24);
			this.autoSave_lbl.TabIndex = 18;
			this.autoSave_lbl.Text = "Auto Save Interval (sec)";
			this.autoSave_lbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// autoSave_nud
			// 
			this.autoSave_nud.Location = new System.Drawing.Point(144, 152);
			this.autoSave_nud.Maximum = new System.Decimal(new int[] {
																		 600,
																		 0,
																		 0,
																		 0});
			this.autoSave_nud.Name = "autoSave_nud";
			this.autoSave_nud.Size = new System.Drawing.Size(56, 20);
			this.autoSave_nud.TabIndex = 19;
			// 
			// varWidthExport_cb
			// 
			this.varWidthExport_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.varWidthExport_cb.Location = new System.Drawing.Point(8, 248);
			this.varWidthExport_cb.Name = "varWidthExport_cb";
			this.varWidthExport_cb.Size = new System.Drawing.Size(152, 24);
			this.varWidthExport_cb.TabIndex = 18;
			this.varWidthExport_cb.Text = "Smooth Strokes in SWF";
			// 
			// penButtons_cb
			// 
			this.penButtons_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.penButtons_cb.Location = new System.Drawing.Point(8, 272);
			this.penButtons_cb.Name = "penButtons_cb";
			this.penButtons_cb.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.penButtons_cb.Size = new System.Drawing.Size(152, 24);
			this.penButtons_cb.TabIndex = 20;
			this.penButtons_cb.Text = "Enable Pen Buttons";
			// 
			// layerControls_cb
			// 
			this.layerControls_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.layerControls_cb.Location = new System.Drawing.Point(8, 296);
			this.layerControls_cb.Name = "layerControls_cb";
			this.layerControls_cb.Size = new System.Drawing.Size(152, 24);
			this.layerControls_cb.TabIndex = 21;
			this.layerControls_cb.Text = "Show Layer Controls";
			// 
			// specialMode_cb
			// 
			this.specialMode_cb.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.specialMode_cb.Location = new System.Drawing.Point(8, 320);
			this.specialMode_cb.Name = "specialMode_cb";
			this.specialMode_cb.Size = new System.Drawing.Size(152, 24);
			this.specialMode_cb.TabIndex = 22;
			this.specialMode_cb.Text = "Special Mode";
			// 
			// KOptionsWindow
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(344, 373);
			this.Controls.Add(this.specialMode_cb);
			this.Controls.Add(this.layerControls_cb);
			this.Controls.Add(this.penButtons_cb);
			this.Controls.Add(this.varWidthExport_cb);
			this.Controls.Add(this.autoSave_nud);
			this.Controls.Add(this.autoSave_lbl);
			this.Controls.Add(this.newHandle_cb);
			this.Controls.Add(this.gnmEnabled_cb);
			this.Controls.Add(this.gnmUpdateEnabled_cb);
			this.Controls.Add(this.selectionGroups_cb);
			this.Controls.Add(this.newSelection_cb);
			this.Controls.Add(this.saveSessions_cb);
			this.Controls.Add(this.saveLogs_cb);
			this.Controls.Add(this.showTTics_cb);
			this.Controls.Add(this.recCtrl_cbx);
			this.Controls.Add(this.recCtrl_lbl);
			this.Controls.Add(this.ok_btn);
			this.Controls.Add(this.cancel_btn);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject ("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(352, 400);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(352, 400);
			this.Name = "KOptionsWindow";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "K-Sketch Options";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.autoSave_nud)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

        #region Event Handlers
        /// <summary>
        /// The button's DialogResult closes the dialog after this handler runs, so settings are
        /// written only on OK.
        /// </summary>
        private void ok_btn_Click(object sender, System.EventArgs e)
        {
            // Because this runs before ShowDialog returns, a caller that tests for DialogResult.OK
            // finds the app state already updated.
            WriteToAppState();
        }

        /// <summary>
        /// Cancel writes nothing, so the app state keeps its values and the dialog's edits are
        /// discarded when its DialogResult closes it.
        /// </summary>
        private void cancel_btn_Click(object sender, System.EventArgs e)
        {
        }

#endregion
     
	}
}
