using System;
using System.Drawing;
using System.Text;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;

using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.CutCopyPaste;

namespace ALDEREN.KSketch.Util {
    public class KAppState {
        /* states */
        private KModel model;
        private KCanvas canvas;
        private KTimeController timeCtrlr;
        private KOpController opCtrlr;
        private KSelectionManager selMgr;
        private KLogger logger;

        /* user preferences */
        private KControlMode controlMode;
        private bool showTimeTics;
        private bool saveLogs;
        private bool saveSessions;
        private bool newSelection;
        private bool selectionGroups;
        private bool gnmUpdateEnabled;
        private bool gnmEnabled;
        private bool newHandle;
        private bool useVarWidthExporter;
        private bool penButtonsEnabled;

        public int WINDOW_BEHIND = -1;
        public int WINDOW_AHEAD = -1;
        public int WINDOW_FORWARD = -1;
        public int SKIP_AHEAD = 2;
        public int SKIP_FORWARD = 8;

        public bool SELECT_MOD_MOTION_PAINT = false;
        public Color SELECTED_PEN_COLOR = Color.Magenta;
        public Color PEN_COLOR = Color.Cyan;
        public float SELECTED_PEN_WIDTH = 75f;
        public float PEN_WIDTH = 75f;
        public int SKIP_DISTANCE_PX = 15;
        public bool USE_MOTION_ALPHA = true;

        /* misc */
        private bool modelModified;
        private string fileName;
        private bool useAlternateMode;

        private long animTickTime;
        private long inputServiceTime;
        private long windowPaintTime;

        private KPenMode penMode;

        /* linearity analysis */
        private int klectorM;
        private bool klectorSpecialCaseFirstUse;

        private string serverPassKey;

        private KClipboard clipboard;
        private AutoSaveManager autoSaveManager;
        private bool showLayerControls;
        private bool specialMode;

        #region Events
        public event KControlModeDelegate ControlModeChanged;
        public event KBoolDelegate ShowTimeTicsChanged;
        public event KModelDelegate ModelChanging;
        public event KModelDelegate ModelChanged;
        public event KCanvasDelegate CanvasChanged;
        public event KBoolDelegate UseAlternateModeChanged;
        #endregion

        public KAppState(KAppState clone)
            : this(clone.Model, clone.ControlMode, clone.ShowTimeTics, clone.SaveLogs, clone.SaveSessions, clone.NewSelection, clone.SelectionGroups, clone.AutoSaveInterval, clone.gnmUpdateEnabled, clone.GNMEnabled, clone.NewHandle, clone.KLectorM, clone.KLectorSpecialCaseFirstUse) {
        }
        public KAppState(
                KModel model,
                KControlMode controlMode,
                bool showTimeTics,
                bool saveLogs,
                bool saveSessions,
                bool newSelection,
                bool selectionGroups,
                int autoSaveInterval,
                bool gnmUpdateEnabled,
                bool gnmEnabled,
                bool newHandle,
                int _klectorM,
                bool _klectorSpecialCaseFirstUse) {
            /* states */
            this.model = model;
            canvas = null;
            timeCtrlr = new KTimeController(this);// not in event queue
            opCtrlr = new KOpController(this);// not in event queue
            selMgr = new KSelectionManager(this);
            logger = new KLogger(this);

            /* user preferences */
            this.controlMode = controlMode;
            this.showTimeTics = showTimeTics;
            this.saveLogs = saveLogs;
            this.saveSessions = saveSessions;
            this.newSelection = newSelection;
            this.selectionGroups = selectionGroups;
            this.gnmUpdateEnabled = gnmUpdateEnabled;
            this.gnmEnabled = gnmEnabled;
            this.newHandle = newHandle;

            /* misc */
            modelModified = false;
            fileName = null;
            useAlternateMode = false;

            animTickTime = PUtil.CurrentTimeMillis;
            inputServiceTime = animTickTime;
            windowPaintTime = animTickTime;

            PenMode = KPenMode.DrawBlack;

            this.klectorM = _klectorM;
            this.klectorSpecialCaseFirstUse = _klectorSpecialCaseFirstUse;

            opCtrlr.SessionPlaybackReset += new KDelegate(opCtrlr_SessionPlaybackReset);

            this.serverPassKey = null;

            this.clipboard = new KClipboard(this);

            autoSaveManager = new AutoSaveManager(this);

            useVarWidthExporter = false;
            penButtonsEnabled = false;

            this.showLayerControls = false;
            specialMode = false;
            
			AutoSaveInterval = autoSaveInterval;
		}

        #region Accessors and Mutators
        public KClipboard Clipboard {
            get { return clipboard; }
            set { clipboard = value; }
        }

        public AutoSaveManager AutoSaveManager {
            get { return autoSaveManager; }
        }

        public bool UnSourced {
            get { return FileName == null && null == ServerPassKey; ; }
        }

        public bool LocalFileUnset {
            get { return FileName == null || null != ServerPassKey; }
        }

        public bool LastLoadedFromWeb {
            get { return null != ServerPassKey; }
        }

        public string ServerPassKey {
            get { return serverPassKey; }
            set {
                if (serverPassKey != value) {
                    serverPassKey = value;
                }
            }
        }

        public KControlMode ControlMode {
            get {
                return controlMode;
            }
            set {
                if (this.controlMode != value) {
                    controlMode = value;
                    if (ControlModeChanged != null)
                        ControlModeChanged(controlMode);
                }
            }
        }

        public bool ShowTimeTics {
            get {
                return showTimeTics;
            }
            set {
                if (this.showTimeTics != value) {
                    this.showTimeTics = value;
                    if (ShowTimeTicsChanged != null)
                        ShowTimeTicsChanged(showTimeTics);
                }
            }
        }

        public KModel Model {
            get {
                return model;
            }
            set {
                if (model != value) {
                    if (ModelChanging != null)
                        ModelChanging(model);

                    model = value;
                    this.opCtrlr.Reset();

                    if (ModelChanged != null)
                        ModelChanged(model);
                }
            }
        }

        public KCanvas Canvas {
            get {
                return canvas;
            }
            set {
                if (canvas != value) {
                    canvas = value;
                    if (CanvasChanged != null)
                        CanvasChanged(canvas);
                }
            }
        }

        public bool UseAlternateMode {
            get {
                return useAlternateMode;
            }
            set {
                if (useAlternateMode != value) {
                    useAlternateMode = value;
                    if (UseAlternateModeChanged != null)
                        UseAlternateModeChanged(useAlternateMode);
                }
            }
        }

        public bool ShowLayerControls {
            get { return this.showLayerControls; }
            set { this.showLayerControls = value; }
        }

        public bool SpecialMode {
            get { return this.specialMode; }
            set { this.specialMode = value; }
        }

        #region Member Object Accessors

        public KTimeController TimeCtrlr {
            get {
                return timeCtrlr;
            }
        }

        public KOpController OpCtrlr {
            get {
                return opCtrlr;
            }
        }

        public KSelectionManager SelMgr {
            get {
                return selMgr;
            }
        }

        public KLogger Log {
            get {
                return logger;
            }
        }
		#endregion
		#region Prefs
		public bool SaveLogs
		{
			get
			{ 
				return saveLogs; 
			}
			set
			{ 
				saveLogs = value; 
			}
		}

		public bool SaveSessions {
			get
			{
				return saveSessions;
			}
			set
			{
				saveSessions = value;
			}
		}

		public bool NewSelection
		{
			get
			{
				return newSelection;
			}
			set
			{
				newSelection = value;
			}
		}

		public bool SelectionGroups
		{
			get
			{
				return selectionGroups;
			}
			set
			{
				selectionGroups = value;
			}
		}

		public int AutoSaveInterval {
            get {
                return this.AutoSaveManager.TimeoutSeconds;
            }
            set {
                this.AutoSaveManager.TimeoutSeconds = value;
            }
        }

        public bool GNMUpdateEnabled {
            get { return this.gnmUpdateEnabled; }
            set { this.gnmUpdateEnabled = value; }
        }

        public bool GNMEnabled {
            get { return this.gnmEnabled; }
            set { this.gnmEnabled = value; }
        }

        public bool NewHandle {
            get { return this.newHandle; }
            set { this.newHandle = value; }
        }

        public bool UseVarWidthExporter {
            get { return this.useVarWidthExporter; }
            set { this.useVarWidthExporter = value; }
        }

        public bool PenButtonsEnabled {
            get { return this.penButtonsEnabled; }
            set { this.penButtonsEnabled = value; }
        }
        #endregion
        #region Misc
        public bool ModelModified
        {
            get
            {
                return modelModified;
            }
            set
            {
                modelModified = value;
                if(modelModified)
                    autoSaveManager.NotifyModelModified();
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }
        #endregion
        #region Ticks Accessors and Mutators
        public long AnimTickTime
        {
            get
            {
                return animTickTime;
            }
            set
            {
                animTickTime = value;
            }
        }

        public long InputServiceTime
        {
            get
            {
                return inputServiceTime;
            }
            set
            {
                inputServiceTime = value;
            }
        }

        public long WindowPaintTime
        {
            get
            {
                return windowPaintTime;
            }
            set
            {
                windowPaintTime = value;
            }
        }
        #endregion

        public KPenMode PenMode
        {
            get
            {
                return penMode;
            }
            set
            {
                penMode = value;
            }
        }

        /* linearity analysis */
        public int FrameLength {
            get { return 67; } // frame rate
        }

        public int FrameTolerance {
            get { return 35; } // accomidate frame jitter
        }

        public int KLectorM {
            get { return this.klectorM; }
            set { this.klectorM = value; }
        }

        public bool KLectorSpecialCaseFirstUse {
            get { return this.klectorSpecialCaseFirstUse; }
            set { this.klectorSpecialCaseFirstUse = value; }
        }
		#endregion Prefs

        public static bool DEBUG = IsDebug;
        public static bool VS_2008 = false;

        static bool IsDebug {
            get {
                bool isDebug = false;
                #if DEBUG
                    isDebug = true;
                #endif
                return isDebug;
            }
        }

        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("ShowTimeTics: {0}\t", showTimeTics);
            builder.AppendFormat("SaveLogs: {0}\t", saveLogs);
            builder.AppendFormat("SaveSessions: {0}\t", saveSessions);
            builder.AppendFormat("NewSelection: {0}\t", newSelection);
            builder.AppendFormat("SelectionGroups: {0}\t", selectionGroups);
            builder.AppendFormat("ControlMode: {0}\t", controlMode);
            builder.Append(timeCtrlr.ToString());
            builder.Append(opCtrlr.ToString());
            builder.Append(this.SelMgr.ToString());
            builder.Append(this.Model.ToString());
            builder.AppendFormat("UseAlternateMode: {0}\t", useAlternateMode);
            builder.AppendFormat("ModelModified: {0}\t", modelModified);
            builder.AppendFormat("FileName: {0}\t", fileName);
            builder.AppendFormat("PenMode: {0}\t", penMode);
            builder.AppendFormat("FrameLength: {0}\t", FrameLength);
            builder.AppendFormat("FrameTolerance: {0}\t", FrameTolerance);

            return builder.ToString();
        }

        void opCtrlr_SessionPlaybackReset() {
            if (ModelChanging != null)
                ModelChanging(model);
            if (ModelChanged != null)
                ModelChanged(model);
        }

        public KAppState Derive() {
            KModel model = Model.Copy();

            KAppState state = new KAppState(
                  model,
                  ControlMode,
                  ShowTimeTics,
                  SaveLogs,
                  SaveSessions,
                  NewSelection,
                  SelectionGroups,
                  AutoSaveInterval,
                  GNMUpdateEnabled,
                  GNMEnabled,
                  NewHandle,
                  KLectorM,
                  KLectorSpecialCaseFirstUse);

            state.canvas = null;
            state.timeCtrlr = new KTimeController(state);// not in event queue
            state.opCtrlr = new KOpController(state);// not in event queue
            state.opCtrlr.SessionPlaybackReset += new KDelegate(state.opCtrlr_SessionPlaybackReset);
            state.selMgr = new KSelectionManager(state);

            return state;
        }
    }
}
