/*
 * The main editing window connects the shared application state to a canvas, a time bar, a menu
 * and a tool bar. Most commands write a log entry and then hand the work to the state's time,
 * operation or clipboard controllers. They do not touch the widgets themselves. Instead, handlers
 * subscribed in the constructor re-derive command states, time bar events and the title through
 * UpdateCommands, UpdateTimeBar and UpdateTitle. Each tool bar button carries its menu item, so a
 * click replays the menu click and the button copies the item's state. LoadFromFileOrWeb and
 * SaveFile choose binary serialisation or the XML OpenKsk format from the file name, and
 * ConfirmDiscard guards New, Open and closing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

using ALDEREN.KSketch.CutCopyPaste;
using ALDEREN.KSketch.Export;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;

using UMD.HCIL.Piccolo;

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// The main window: the editing canvas, the time bar, and a menu and tool bar with one command
	/// for each Button* log entry.
	/// </summary>
	public class KSketch : Form
	{
		/// <summary>
		/// Written as the text of the AppStart log entry when a window is constructed.
		/// </summary>
		public static string VersionText = "alpha.140";

		private KAppState appState;
		private KCanvas canvas;
		private KTimeBar timeBar;
		private ToolBar toolBar;

		/// <summary>
		/// These are the items UpdateCommands enables, checks, hides or retitles; the tool bar
		/// buttons follow whatever it sets on them.
		/// </summary>
		private MenuItem miUndo, miRedo, miCut, miCopy, miPaste;
		private MenuItem miBlackPen, miRedPen, miGreenPen, miBluePen, miEraser;
		private MenuItem miGoStop, miPlay, miStop, miRecord;
		private MenuItem miLoopPlayback, miRecordDrawings, miShowMotionPaths, miChangeSpeed;

		public KSketch(KAppState appState)
		{
			this.appState = appState;
			// This runs after appState is stored, because the canvas and the time bar are built
			// from it.
			InitializeComponent();

			// Subscriptions come after the controls exist, since every handler touches the canvas,
			// the time bar or the menu items.
			appState.ModelChanged += new KModelDelegate(appState_ModelChanged);
			appState.ControlModeChanged += new KControlModeDelegate(appState_ControlModeChanged);
			appState.TimeCtrlr.TimeIndexChanged += new KIntDelegate(TimeCtrlr_TimeIndexChanged);
			appState.TimeCtrlr.RecordModeChanged += new KDelegate(UpdateCommands);
			appState.SelMgr.SelectionChanged += new KSelectionDelegate(SelMgr_SelectionChanged);
			appState.OpCtrlr.OperationPerformed += new KModelOperationDelegate(OpCtrlr_OperationPerformed);
			appState.Clipboard.Model.ContentsChanged += new KClipboardModelDelegate(Clipboard_ContentsChanged);
			appState.ShowTimeTicsChanged += new KBoolDelegate(appState_ShowTimeTicsChanged);

			appState.Log.Add(KLEntryType.AppStart, VersionText);
			// No event fires for the model that already exists, so the window is brought into step
			// by hand once.
			UpdateTimeBar();
			UpdateCommands();
			UpdateTitle();
		}

		#region Layout
		/// <summary>
		/// Tool(Item(...)) adds a menu item and a matching button in one step, so button order
		/// follows menu order. Save As, Export Flash, Close, Maximize/Minimize and the debug items
		/// get no button. Both TimeChanged and Scroll on the time bar go to the same GotoRequest
		/// handler.
		/// </summary>
		private void InitializeComponent()
		{
			canvas = new KCanvas(appState);
			canvas.Dock = DockStyle.Fill;
			canvas.AllowDrop = true;
			canvas.DragEnter += new DragEventHandler(canvas_DragEnter);
			canvas.DragDrop += new DragEventHandler(canvas_DragDrop);

			timeBar = new KTimeBar();
			timeBar.AppState = appState;
			timeBar.ShowTimeTics = appState.ShowTimeTics;
			timeBar.Dock = DockStyle.Bottom;
			timeBar.TimeChanged += new EventHandler(timeBar_TimeChanged);
			timeBar.Scroll += new EventHandler(timeBar_TimeChanged);

			toolBar = new ToolBar();
			toolBar.Appearance = ToolBarAppearance.Flat;
			toolBar.TextAlign = ToolBarTextAlign.Right;
			toolBar.Wrappable = true;
			toolBar.ButtonClick += new ToolBarButtonClickEventHandler(toolBar_ButtonClick);

			MainMenu mainMenu = new MainMenu();
			MenuItem file = mainMenu.MenuItems.Add("&File");
			Tool(Item(file, "&New", Shortcut.CtrlN, new EventHandler(miNew_Click)));
			Tool(Item(file, "&Open...", Shortcut.CtrlO, new EventHandler(miOpen_Click)));
			Tool(Item(file, "&Save", Shortcut.CtrlS, new EventHandler(miSave_Click)));
			Item(file, "Save &As...", Shortcut.None, new EventHandler(miSaveAs_Click));
			Item(file, "&Export Flash...", Shortcut.None, new EventHandler(miExportFlash_Click));
			file.MenuItems.Add("-");
			Item(file, "&Close", Shortcut.None, new EventHandler(miClose_Click));

			MenuItem edit = mainMenu.MenuItems.Add("&Edit");
			miUndo = Tool(Item(edit, "&Undo", Shortcut.CtrlZ, new EventHandler(miUndo_Click)));
			miRedo = Tool(Item(edit, "&Redo", Shortcut.CtrlY, new EventHandler(miRedo_Click)));
			edit.MenuItems.Add("-");
			miCut = Tool(Item(edit, "Cu&t", Shortcut.CtrlX, new EventHandler(miCut_Click)));
			miCopy = Tool(Item(edit, "&Copy", Shortcut.CtrlC, new EventHandler(miCopy_Click)));
			miPaste = Tool(Item(edit, "&Paste", Shortcut.CtrlV, new EventHandler(miPaste_Click)));

			MenuItem pen = mainMenu.MenuItems.Add("&Pen");
			miBlackPen = Tool(Item(pen, "&Black", Shortcut.None, new EventHandler(miPen_Click)));
			miRedPen = Tool(Item(pen, "&Red", Shortcut.None, new EventHandler(miPen_Click)));
			miGreenPen = Tool(Item(pen, "&Green", Shortcut.None, new EventHandler(miPen_Click)));
			miBluePen = Tool(Item(pen, "B&lue", Shortcut.None, new EventHandler(miPen_Click)));
			miEraser = Tool(Item(pen, "&Eraser", Shortcut.None, new EventHandler(miPen_Click)));
			foreach (MenuItem mi in pen.MenuItems)
			{
				mi.RadioCheck = true;
			}

			MenuItem play = mainMenu.MenuItems.Add("P&layback");
			miGoStop = Tool(Item(play, "&Go", Shortcut.None, new EventHandler(miGoStop_Click)));
			miPlay = Tool(Item(play, "&Play", Shortcut.None, new EventHandler(miPlay_Click)));
			miStop = Tool(Item(play, "&Stop", Shortcut.None, new EventHandler(miStop_Click)));
			miRecord = Tool(Item(play, "&Record", Shortcut.None, new EventHandler(miRecord_Click)));
			play.MenuItems.Add("-");
			Tool(Item(play, "To S&tart", Shortcut.None, new EventHandler(miToStart_Click)));
			Tool(Item(play, "Pre&vious Frame", Shortcut.None, new EventHandler(miToPrevFrame_Click)));
			Tool(Item(play, "&Next Frame", Shortcut.None, new EventHandler(miToNextFrame_Click)));
			Tool(Item(play, "To &End", Shortcut.None, new EventHandler(miToEnd_Click)));
			play.MenuItems.Add("-");
			miLoopPlayback = Tool(Item(play, "&Loop Playback", Shortcut.None, new EventHandler(miLoopPlayback_Click)));
			miRecordDrawings = Tool(Item(play, "Record &Drawings", Shortcut.None, new EventHandler(miRecordDrawings_Click)));
			miShowMotionPaths = Tool(Item(play, "Show &Motion Paths", Shortcut.None, new EventHandler(miShowMotionPaths_Click)));
			miChangeSpeed = Tool(Item(play, "Change Spee&d", Shortcut.None, new EventHandler(miChangeSpeed_Click)));

			MenuItem window = mainMenu.MenuItems.Add("&Window");
			Tool(Item(window, "&Options...", Shortcut.None, new EventHandler(miOptions_Click)));
			Item(window, "&Maximize/Minimize", Shortcut.None, new EventHandler(miMaximizeMinimize_Click));

			MenuItem help = mainMenu.MenuItems.Add("&Help");
			Tool(Item(help, "&Help...", Shortcut.F1, new EventHandler(miHelp_Click)));

			// The debug tools are offered only in debug builds, as the options window shows its
			// debug fields only then.
			if (KAppState.DEBUG)
			{
				MenuItem debug = mainMenu.MenuItems.Add("&Debug");
				Item(debug, "&Session Player...", Shortcut.None, new EventHandler(miSessionPlayer_Click));
				Item(debug, "&DrTest...", Shortcut.None, new EventHandler(miDrTest_Click));
				Item(debug, "&Bounding Box Selector...", Shortcut.None, new EventHandler(miBoundingBox_Click));
			}

			SuspendLayout();
			// The fill control is added first, so the docked bars take their edges before it.
			Controls.Add(canvas);
			Controls.Add(timeBar);
			Controls.Add(toolBar);
			ClientSize = new Size(1000, 700);
			KeyPreview = true;
			Menu = mainMenu;
			Name = "KSketch";
			ResumeLayout(false);
		}

		private static MenuItem Item(MenuItem parent, string text, Shortcut shortcut, EventHandler click)
		{
			// The handler and shortcut are bound here; the item is returned so calls can nest
			// inside Tool or be kept in a field.
			MenuItem mi = new MenuItem(text, click, shortcut);
			parent.MenuItems.Add(mi);
			return mi;
		}

		/// <summary>
		/// Adds a plain-text tool bar button that clicks the given menu item.
		/// </summary>
		private MenuItem Tool(MenuItem mi)
		{
			// Strips mnemonic markers and ellipses, e.g. "&Open..." becomes "Open".
			ToolBarButton button = new ToolBarButton(mi.Text.Replace("&", "").Replace("...", ""));
			// The Tag is the only link back to the item, used by toolBar_ButtonClick and
			// UpdateCommands.
			button.Tag = mi;
			toolBar.Buttons.Add(button);
			return mi;
		}
		#endregion

		#region Updates
		/// <summary>
		/// Recomputes every command from the state and then copies it onto the buttons. Any change
		/// that affects enabling, checks or labels must be followed by a call here.
		/// </summary>
		private void UpdateCommands()
		{
			miUndo.Enabled = appState.OpCtrlr.CanUndo;
			miRedo.Enabled = appState.OpCtrlr.CanRedo;
			miCut.Enabled = appState.Clipboard.IsCutPossible();
			miCopy.Enabled = appState.Clipboard.IsCopyPossible();
			miPaste.Enabled = appState.Clipboard.IsPastePossible();

			// A pen item is checked only when PenMode equals its mode; with RadioCheck set it
			// shows as a radio dot.
			miBlackPen.Checked = appState.PenMode == KPenMode.DrawBlack;
			miRedPen.Checked = appState.PenMode == KPenMode.DrawRed;
			miGreenPen.Checked = appState.PenMode == KPenMode.DrawGreen;
			miBluePen.Checked = appState.PenMode == KPenMode.DrawBlue;
			miEraser.Checked = appState.PenMode == KPenMode.Erase;

			// The Go button style has one Go/Stop toggle; Play/Stop/Record has its three buttons;
			// the other styles play and stop only. Play is always offered.
			KControlMode mode = appState.ControlMode;
			miGoStop.Visible = mode == KControlMode.Go;
			miStop.Visible = mode != KControlMode.Go;
			miRecord.Visible = mode == KControlMode.RecordPlay;
			// The label reads Stop in exactly the two states where miGoStop_Click issues a stop
			// request.
			miGoStop.Text = (appState.TimeCtrlr.Running || appState.TimeCtrlr.RecordReady) ? "&Stop" : "&Go";

			miLoopPlayback.Checked = appState.Model.PlayLoop;
			miRecordDrawings.Checked = appState.Model.RecDraw;
			miShowMotionPaths.Checked = appState.Model.ShowMotionPaths;
			// For example, Speed 0.5 gives "Change Spee&d (0.5x)", which the button shows as
			// "Change Speed (0.5x)".
			miChangeSpeed.Text = String.Format("Change Spee&d ({0}x)", appState.Model.Speed);

			// This loop is the only place buttons change. Text is copied every time because the
			// Go/Stop and speed labels vary.
			foreach (ToolBarButton button in toolBar.Buttons)
			{
				MenuItem mi = (MenuItem)button.Tag;
				button.Text = mi.Text.Replace("&", "").Replace("...", "");
				button.Enabled = mi.Enabled;
				button.Visible = mi.Visible;
				button.Pushed = mi.Checked;
			}
		}

		/// <summary>
		/// Feeds the time bar the events of every object, with the model start and end as events,
		/// and a range that holds the end time or a recording past it.
		/// </summary>
		private void UpdateTimeBar()
		{
			KModel model = appState.Model;
			int time = appState.TimeCtrlr.TimeIndex;
			KEventList events = new KEventList(time);
			events.AddObj(model.StartTime, null);
			foreach (KObject obj in model.GraphicalObjects)
			{
				events.AddObj(obj);
			}
			foreach (KObject obj in model.ChangeObjects)
			{
				events.AddObj(obj);
			}
			events.AddObj(model.EndTime, null);

			// The range is taken from the later of the end time and the current time, so a
			// recording past EndTime stays on the bar.
			int end = Math.Max(model.EndTime, time);
			// Integer arithmetic rounds 1.5 times end up to the next multiple of 5000, with 5000
			// as the minimum. For end 7000: 10500/5000 = 2, plus 1, gives 15000. For end 0 the
			// result is 5000.
			timeBar.Maximum = Math.Max(5000, (end * 3 / 2 / 5000 + 1) * 5000);
			// TimeCtrlr_TimeIndexChanged compares incoming times with this value to decide when
			// the bar must be rebuilt.
			timeBar.DragMaximum = end;
			timeBar.AllEvents = events;
			timeBar.Time = time;
			// Selection events are computed at the current time, so they are refreshed along with
			// the rest.
			UpdateSelectionEvents();
		}

		private void UpdateSelectionEvents()
		{
			KSelection sel = appState.SelMgr.SelectionObject;
			int time = appState.TimeCtrlr.TimeIndex;
			KEventList graphicEvents = null, changeEvents = null;
			// With no selection, or an empty one, both lists stay null, which clears the bar's
			// selection marks.
			if (sel != null && !sel.Empty)
			{
				graphicEvents = sel.ComputeGraphicEvents(time);
				changeEvents = sel.ComputeChangeEvents(time);
			}
			timeBar.GraphicSelectionEvents = graphicEvents;
			timeBar.ChangeSelectionEvents = changeEvents;
			// A motions selection shows its change events and any other selection shows its
			// graphic events; each is shown only when its list is non-empty.
			bool motions = sel != null && sel.Type == KSelectionType.MOTIONS;
			timeBar.ShowGraphicSelection = !motions && graphicEvents != null && graphicEvents.Count > 0;
			timeBar.ShowChangeSelection = motions && changeEvents != null && changeEvents.Count > 0;
		}

		private void UpdateTitle()
		{
			string name = appState.FileName == null ? "Untitled" : Path.GetFileName(appState.FileName);
			// ConfirmDiscard trims this " *" back off when it names the document.
			Text = name + (appState.ModelModified ? " *" : "");
		}
		#endregion

		#region Event handlers
		private void appState_ModelChanged(KModel model)
		{
			// UpdateTimeBar reads TimeIndex, so the reset has to come before it.
			appState.TimeCtrlr.Reset();
			UpdateTimeBar();
			UpdateCommands();
			UpdateTitle();
		}

		private void appState_ControlModeChanged(KControlMode mode)
		{
			UpdateCommands();
		}

		private void TimeCtrlr_TimeIndexChanged(int time)
		{
			// A recording past the end time widens the bar before the thumb follows it.
			if (time > timeBar.DragMaximum)
			{
				UpdateTimeBar();
			}
			timeBar.Time = time;
		}

		private void appState_ShowTimeTicsChanged(bool show)
		{
			timeBar.ShowTimeTics = show;
		}

		/// <summary>
		/// Moves made on the bar are only requests; the controller's TimeIndexChanged is what sets
		/// timeBar.Time.
		/// </summary>
		private void timeBar_TimeChanged(object sender, EventArgs e)
		{
			appState.TimeCtrlr.GotoRequest(timeBar.Time);
		}

		private void SelMgr_SelectionChanged(KSelection sel)
		{
			UpdateSelectionEvents();
			UpdateCommands();
		}

		private void OpCtrlr_OperationPerformed(KMOperationType type, KOperation op)
		{
			// Any performed operation marks the document as unsaved.
			appState.ModelModified = true;
			// A change whose starting matrix alone moved (paste, moved motions, their undo) tells
			// the canvas nothing, so the scene is refreshed here.
			canvas.UpdateSceneGraph();
			UpdateTimeBar();
			UpdateCommands();
			UpdateTitle();
		}

		private void Clipboard_ContentsChanged(KClipboardModel model)
		{
			UpdateCommands();
		}

		/// <summary>
		/// PerformClick runs the menu handler, so a button click logs the same entry as the menu
		/// item.
		/// </summary>
		private void toolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			((MenuItem)e.Button.Tag).PerformClick();
		}

		/// <summary>
		/// Holding Shift puts the lasso over the pen (and turns on the alternate mode); releasing
		/// it restores the pen.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.ShiftKey)
			{
				canvas.SetOverrideLasso();
			}
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			if (e.KeyCode == Keys.ShiftKey)
			{
				canvas.ClearOverridePenMode();
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// Because of short-circuiting, a close already cancelled elsewhere skips the save
			// prompt. Otherwise Cancel in the prompt, or a failed save, keeps the window open.
			e.Cancel = e.Cancel || !ConfirmDiscard();
		}

		protected override void OnClosed(EventArgs e)
		{
			// The clock thread would otherwise keep the program alive after the window closes.
			appState.TimeCtrlr.SimpleStopRequest();
			// The log is written last, after the stop request.
			appState.Log.Save();
			base.OnClosed(e);
		}

		private void canvas_DragEnter(object sender, DragEventArgs e)
		{
			// Only file drops are accepted, and they are shown as copies.
			e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		}

		/// <summary>
		/// An image file dropped on a visible stroke is attached to the topmost such stroke.
		/// </summary>
		private void canvas_DragDrop(object sender, DragEventArgs e)
		{
			// The drop position arrives in screen coordinates and is compared with each node's
			// GlobalBounds after conversion to canvas client coordinates.
			Point pt = canvas.PointToClient(new Point(e.X, e.Y));
			KStroke stroke = null;
			// The loop does not stop at the first match, so the last matching stroke in
			// GraphicalObjects wins.
			foreach (KGraphic graphic in appState.Model.GraphicalObjects)
			{
				PNode node = canvas.KObjectToPNode(graphic);
				if (graphic is KStroke && node != null && node.Visible && node.GlobalBounds.Contains(pt))
				{
					stroke = (KStroke)graphic;
				}
			}
			if (stroke == null)
			{
				return;
			}
			// Only the first dropped file is used.
			string file = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
			Image image;
			try
			{
				// Image.FromFile throws on a file it cannot read as an image, which ends in the
				// warning below.
				image = Image.FromFile(file);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, String.Format("{0} is not an image: {1}", file, ex.Message), "Drop Image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// The drop is logged only once the image has loaded.
			appState.Log.Add(KLEntryType.OpTriggerDropImage, file);
			appState.OpCtrlr.ApplyOperation(new KOpAddImageToStroke(stroke, image, appState.Model));
			appState.OpCtrlr.PushOperations();
		}
		#endregion

		#region File commands
		private void miNew_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonNew);
			// On Cancel, or when the save fails, the current model is kept.
			if (ConfirmDiscard())
			{
				NewModel();
			}
		}

		private void miOpen_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonOpen);
			if (ConfirmDiscard())
			{
				OpenFileDialog dlg = new OpenFileDialog();
				dlg.Filter = "Animations (*.ksk;*.openksk)|*.ksk;*.openksk|All files (*.*)|*.*";
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					// If the load fails, OpenFile has already reported it and leaves the current
					// model in place.
					OpenFile(dlg.FileName);
				}
			}
		}

		private void miSave_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonSave);
			Save();
		}

		private void miSaveAs_Click(object sender, EventArgs e)
		{
			// Save As logs the same entry as Save.
			appState.Log.Add(KLEntryType.ButtonSave);
			SaveAs();
		}

		private void miExportFlash_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonExportFlash);
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "Flash movie (*.swf)|*.swf";
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				ExportFlash(dlg.FileName);
			}
		}

		private void miClose_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonClose);
			Close();
		}

		/// <summary>
		/// Replaces the model with a blank one made with the flags the start uses.
		/// </summary>
		public void NewModel()
		{
			// These are the same constructor arguments LoadFromFileOrWeb uses for the model it
			// hands to the OpenKsk importer.
			appState.Model = new KModel(true, true, false, false, 1);
			appState.FileName = null;
			appState.ServerPassKey = null;
			// Clearing the flag here means ConfirmDiscard will not prompt for an untouched new
			// model.
			appState.ModelModified = false;
			appState.Log.Add(KLEntryType.AppNewAnimation);
			UpdateTitle();
		}

		public bool OpenFile(string fileName)
		{
			KLoadResult result = LoadFromFileOrWeb(this, fileName);
			if (result.Model == null)
			{
				return false;
			}
			appState.Model = result.Model;
			appState.FileName = fileName;
			// For a web load the pass key is the address; for a local file it is null.
			appState.ServerPassKey = result.PassKey;
			appState.ModelModified = false;
			appState.Log.Add(KLEntryType.AppOpenAnimation, fileName);
			UpdateTitle();
			return true;
		}

		/// <summary>
		/// Saves to the current file, or asks for one when there is no local file.
		/// </summary>
		public bool Save()
		{
			return appState.LocalFileUnset ? SaveAs() : SaveFile(appState.FileName);
		}

		private bool SaveAs()
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "Animation (*.ksk)|*.ksk|Open animation (*.openksk)|*.openksk";
			// A cancelled dialog short-circuits, so nothing is written and false is returned.
			return dlg.ShowDialog(this) == DialogResult.OK && SaveFile(dlg.FileName);
		}

		/// <summary>
		/// Writes the model as .ksk (the whole model binary-serialised) or .openksk (XML), chosen
		/// by the file name, then the session text and the logs.
		/// </summary>
		public bool SaveFile(string fileName)
		{
			try
			{
				using (FileStream stream = File.Create(fileName))
				{
					// Any name that does not map to OPENKSK is written with the binary formatter.
					if (KFileFormatUtilities.FromFileName(fileName) == KFileFormat.OPENKSK)
					{
						StreamWriter writer = new StreamWriter(stream);
						new OpenKskExporter(OpenKskEnvironment.CreateDefaultOpenKsk(), writer, appState.Model).ExportOpenKSK();
						// The writer is never disposed, so this flush is what moves the buffered
						// XML into the stream before it closes.
						writer.Flush();
					}
					else
					{
						new BinaryFormatter().Serialize(stream, appState.Model);
					}
				}
			}
			catch (Exception ex)
			{
				// On failure FileName and ModelModified are left as they were. Returning false
				// makes ConfirmDiscard abandon New, Open or closing.
				MessageBox.Show(this, String.Format("Could not save {0}: {1}", fileName, ex.Message), "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			appState.Log.Add(KLEntryType.AppSaveAnimation, fileName);
			// The animation now has a local file, so later saves go to it.
			appState.FileName = fileName;
			// The document now lives in a local file, so any address kept from a web load is
			// dropped.
			appState.ServerPassKey = null;
			appState.ModelModified = false;
			appState.Log.SaveSession();
			appState.Log.Save();
			UpdateTitle();
			return true;
		}

		public void ExportFlash(string fileName)
		{
			try
			{
				using (FileStream stream = File.Create(fileName))
				using (BinaryWriter writer = new BinaryWriter(stream))
				using (Graphics g = canvas.CreateGraphics())
				{
					// Frames per second are derived from the frame length in milliseconds: a
					// FrameLength of 50 gives 1000f / 50 = 20. The canvas size becomes the movie
					// size.
					KExport.ExportSWF(g, writer, appState.Model, 1000f / appState.FrameLength, canvas.Width, canvas.Height,
						new KExportSettings().SetUseVarWidth(appState.UseVarWidthExporter));
				}
				// The export is logged only when it succeeds.
				appState.Log.Add(KLEntryType.AppExportFlash, fileName);
			}
			catch (Exception ex)
			{
				// Failure is shown to the user only, because the method returns nothing.
				MessageBox.Show(this, String.Format("Could not export {0}: {1}", fileName, ex.Message), "Export Flash", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Asks whether unsaved changes may be dropped; Yes saves them first.
		/// </summary>
		private bool ConfirmDiscard()
		{
			if (!appState.ModelModified)
			{
				return true;
			}
			// For example, the title "drawing.ksk *" becomes "drawing.ksk".
			DialogResult r = MessageBox.Show(this, "Save the changes to " + Text.TrimEnd(' ', '*') + "?", "Unsaved Changes",
				MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			// Yes returns whatever Save returns, which is false if the save is cancelled or fails.
			// No returns true, and Cancel returns false.
			return r == DialogResult.Yes ? Save() : r == DialogResult.No;
		}

		/// <summary>
		/// Reads a model from a local file, or from an http or https address (downloaded first,
		/// and then PassKey is the address). A failure is shown to the owner, or written to the
		/// console without one, and gives a null Model.
		/// </summary>
		public static KLoadResult LoadFromFileOrWeb(IWin32Window owner, string fileOrUrl)
		{
			// The scheme check ignores case; anything else is treated as a local path.
			bool web = fileOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				fileOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
			try
			{
				// A web document is downloaded whole into memory before it is parsed.
				Stream stream = web ? (Stream)new MemoryStream(new WebClient().DownloadData(fileOrUrl)) : File.OpenRead(fileOrUrl);
				using (stream)
				{
					KModel model;
					// The format is judged by the path or address alone, so an address must end in
					// the OpenKsk extension to be read as XML.
					if (KFileFormatUtilities.FromFileName(fileOrUrl) == KFileFormat.OPENKSK)
					{
						model = new OpenKskImporter(OpenKskEnvironment.CreateDefaultOpenKsk(), new StreamReader(stream),
							new KModel(true, true, false, false, 1)).ImportOpenKsk();
						// The importer commits only the objects named in the graph; the cleanup
						// adds the rest and repairs their links.
						new ModelCleanup().Cleanup(model);
					}
					else
					{
						model = (KModel)new BinaryFormatter().Deserialize(stream);
					}
					return new KLoadResult(model, web ? fileOrUrl : null);
				}
			}
			catch (Exception ex)
			{
				string msg = String.Format("Could not open {0}: {1}", fileOrUrl, ex.Message);
				// Callers without a window pass null and get the message on the console.
				if (owner != null)
				{
					MessageBox.Show(owner, msg, "Open", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					Console.WriteLine(msg);
				}
				return new KLoadResult(null, null);
			}
		}
		#endregion

		#region Edit commands
		private void miUndo_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonUndo);
			appState.OpCtrlr.Undo();
		}

		private void miRedo_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonRedo);
			appState.OpCtrlr.Redo();
		}

		private void miCut_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonCut);
			appState.Clipboard.Cut();
		}

		private void miCopy_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonCopy);
			appState.Clipboard.Copy();
		}

		private void miPaste_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonPaste);
			appState.Clipboard.Paste();
		}

		private void miPen_Click(object sender, EventArgs e)
		{
			// These defaults are used when the sender matches none of the branches below, which
			// here means miBlackPen.
			KPenMode mode = KPenMode.DrawBlack;
			KCanvasPenMode canvasMode = KCanvasPenMode.DrawBlack;
			KLEntryType entry = KLEntryType.ButtonBlackPen;
			if (sender == miRedPen)
			{
				mode = KPenMode.DrawRed; canvasMode = KCanvasPenMode.DrawRed; entry = KLEntryType.ButtonRedPen;
			}
			else if (sender == miGreenPen)
			{
				mode = KPenMode.DrawGreen; canvasMode = KCanvasPenMode.DrawGreen; entry = KLEntryType.ButtonGreenPen;
			}
			else if (sender == miBluePen)
			{
				mode = KPenMode.DrawBlue; canvasMode = KCanvasPenMode.DrawBlue; entry = KLEntryType.ButtonBluePen;
			}
			else if (sender == miEraser)
			{
				mode = KPenMode.Erase; canvasMode = KCanvasPenMode.Erase; entry = KLEntryType.ButtonEraser;
			}
			appState.Log.Add(entry);
			// The ink handler takes its colour from the app state, so that is set first.
			appState.PenMode = mode;
			canvas.NormalPenMode = canvasMode;
			UpdateCommands();
		}
		#endregion

		#region Playback commands
		private void miGoStop_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonGoStop);
			// This is the same test that sets the Go/Stop label in UpdateCommands.
			if (appState.TimeCtrlr.Running || appState.TimeCtrlr.RecordReady)
			{
				appState.TimeCtrlr.StopRequest();
			}
			else
			{
				// Ready: the next drag is recorded in real time and stops the clock when it ends.
				appState.TimeCtrlr.RecordMode = KRecordMode.RecordReady;
			}
		}

		private void miPlay_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonPlay);
			appState.TimeCtrlr.PlayRequest();
		}

		private void miStop_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonStop);
			appState.TimeCtrlr.StopRequest();
		}

		private void miRecord_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonRecord);
			appState.TimeCtrlr.RecordRequest();
		}

		private void miToStart_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonToStart);
			appState.TimeCtrlr.GotoRequest(appState.Model.StartTime);
		}

		private void miToEnd_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonToEnd);
			appState.TimeCtrlr.GotoRequest(appState.Model.EndTime);
		}

		private void miToPrevFrame_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonToPrevFrame);
			// The step is clamped at the start: with TimeIndex 30, FrameLength 50 and StartTime 0,
			// the request is max(0, -20) = 0.
			appState.TimeCtrlr.GotoRequest(Math.Max(appState.Model.StartTime, appState.TimeCtrlr.TimeIndex - appState.FrameLength));
		}

		private void miToNextFrame_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonToNextFrame);
			// The step is clamped at the end: with TimeIndex 980, FrameLength 50 and EndTime 1000,
			// the request is min(1000, 1030) = 1000.
			appState.TimeCtrlr.GotoRequest(Math.Min(appState.Model.EndTime, appState.TimeCtrlr.TimeIndex + appState.FrameLength));
		}

		private void miLoopPlayback_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonLoopPlayback);
			// These playback flags belong to the model itself, which is why UpdateCommands reads
			// them from appState.Model.
			appState.Model.PlayLoop = !appState.Model.PlayLoop;
			UpdateCommands();
		}

		private void miRecordDrawings_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonRecordDrawings);
			appState.Model.RecDraw = !appState.Model.RecDraw;
			UpdateCommands();
		}

		private void miShowMotionPaths_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonShowMotionPaths);
			appState.Model.ShowMotionPaths = !appState.Model.ShowMotionPaths;
			UpdateCommands();
		}

		/// <summary>
		/// Doubles the speed, going round from 2x back to 0.25x.
		/// </summary>
		private void miChangeSpeed_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonChangeSpeed);
			// The cycle runs 0.25, 0.5, 1, 2 and back to 0.25. A speed such as 1.5 goes to 3, and
			// then, being at least 2, to 0.25.
			appState.Model.Speed = appState.Model.Speed >= 2f ? 0.25f : appState.Model.Speed * 2f;
			UpdateCommands();
		}
		#endregion

		#region Window commands
		private void miOptions_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonOptions);
			// The dialog is modal, so the main window waits until it closes.
			new KOptionsWindow(appState).ShowDialog(this);
		}

		private void miHelp_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonHelp);
			new KAboutBox().ShowDialog(this);
		}

		private void miMaximizeMinimize_Click(object sender, EventArgs e)
		{
			appState.Log.Add(KLEntryType.ButtonMaximizeMinimize);
			// Switches between maximized and normal size.
			WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
		}

		private void miSessionPlayer_Click(object sender, EventArgs e)
		{
			KSessionPlayer player = new KSessionPlayer(appState);
			// Session playback is stopped when the player window closes.
			player.Closed += new EventHandler(sessionPlayer_Closed);
			player.Show();
		}

		private void sessionPlayer_Closed(object sender, EventArgs e)
		{
			appState.OpCtrlr.StopSessionPlayback();
		}

		private void miDrTest_Click(object sender, EventArgs e)
		{
			// Both debug windows are modeless and get no log entry.
			new DrTest(appState).Show();
		}

		private void miBoundingBox_Click(object sender, EventArgs e)
		{
			new BoundingBoxSelectorWindow(appState).Show();
		}
		#endregion
	}
}
