using System;
using System.Threading;
using System.Windows.Forms;
using System.Text;

using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch
{
	//###
	/// <summary>
	/// This class implements k-sketch's time management subsystem. The time index
	/// is advanced by a <see cref="KTimeControllerDriver"/> that runs a timer thread
	/// while the sketch is playing, previewing or recording.
	/// </summary>
	//##
	public class KTimeController
	{
		private    KAppState			appState;
		private    int				timeIndex;
		private    KRecordMode      recordMode;

		private    int               initialTimeIndex;
		private    KRecordMode      initialRecordMode;
		private    bool              dragRecording;
		private    bool              stylusInRange;

		public     event KIntDelegate TimeIndexChanged;
		public     event KDelegate RecordModeChanged;

        private KTimeControllerDriver driver;

		//##
		/// <summary>
		/// Creates a new time controller.
		/// </summary>
		//##
		public KTimeController(KAppState appState)
		{
			this.appState     = appState;
			this.appState.ControlModeChanged += new KControlModeDelegate(appState_ControlModeChanged);
			this.appState.ModelChanged       += new KModelDelegate(appState_ModelChanged);
			// The controller subscribes to speed changes on the current model.
			// appState_ModelChanged subscribes again whenever the model is replaced.
			this.appState.Model.SpeedChanged += new KFloatDelegate(Model_SpeedChanged);

			timeIndex         = 0;
			recordMode        = KRecordMode.Stopped;

			initialTimeIndex  = timeIndex;
			initialRecordMode = recordMode;
			dragRecording     = false;
			stylusInRange     = false;

            // Each controller gets a driver that ticks only that controller. The Driver setter can
            // replace it with one that is shared.
            driver = new KTimeControllerDriver(new KTimeController[] { this });
		}

		public KAppState AppState
		{
			get { return appState; }
		}

		public KTimeControllerDriver Driver
		{
			get { return driver; }
			set { driver = value; }
		}

		//##
		/// <summary>
		/// Gets the time index for the time controlled by this controller.
		/// </summary>
		//##
		public int TimeIndex
		{
			get { return timeIndex; }
		}

		//###
		/// <summary>
		/// g/s <see cref="KRecordMode"/>
		/// Setting the record mode should never happen out side of the appState change functions.
		/// </summary>
		//##
		public KRecordMode RecordMode
		{
			get
			{
				return recordMode;
			}
			set
            {
                // Log and notify only on a real change, so setting the same mode again triggers no
                // listeners.
                if (recordMode != value) // HACK -- do a better job here, I know this is a chain reaction.
                {
                    recordMode = value;
                    appState.Log.Add(KLEntryType.EnterRecordingMode, new String[] { recordMode.ToString(), timeIndex.ToString() });
                    if (null != RecordModeChanged) { RecordModeChanged(); }
                }
			}
		}

		//###
		/// <summary>
		/// get - Is the program either playing or previewing?
		/// </summary>
		//##
		public bool Playing
		{
			get
			{
                // RecordPossible counts as playing: the clock runs while a pen recording can begin
                // at any moment.
                return (KRecordMode.Playing == RecordMode ||
                        KRecordMode.PreviewPlay == RecordMode ||
						KRecordMode.RecordPossible == RecordMode);
			}
		}

		//##
		/// <summary>
		/// Gets whether the program is recording (or waiting for
		/// a manual stop to record).
		/// </summary>
		//##
		public bool Recording
		{
			get
			{
                return (KRecordMode.RecordingAutoStop == RecordMode ||
						KRecordMode.RecordingDragStop == RecordMode ||
						KRecordMode.RecordingDragPlay == RecordMode ||
						KRecordMode.RecordingNoStop == RecordMode);
			}
		}

		public bool RecordReady
		{
			get
			{
                return KRecordMode.RecordReady == RecordMode;
			}
		}

		//##
		/// <summary>
		/// Gets whether the program is capable of recording drags.
		/// </summary>
		//##
		public bool RecordDrags
		{
			get
			{
				return (recordMode == KRecordMode.RecordReady ||
						recordMode == KRecordMode.RecordPossible ||
						recordMode == KRecordMode.RecordingAutoStop ||
						recordMode == KRecordMode.RecordingNoStop);
			}
		}

		//##
		/// <summary>
		/// Gets whether the program is doing a preview play.
		/// </summary>
		//##
		public bool PreviewPlay
		{
			get
			{
				return recordMode == KRecordMode.PreviewPlay;
			}
		}

		//##
		/// <summary>
		/// Gets whether the program is in an interaction + something mode.
		/// </summary>
		//##
		public bool Running
		{
			get
			{
				return (recordMode != KRecordMode.RecordReady && recordMode != KRecordMode.Stopped);
			}
		}


		//##
		/// <summary>
		/// Whether the timer is in part of the UI.
		/// </summary>
		//##
		public bool InteractionPossible
		{
			get
			{
                return (recordMode != KRecordMode.Playing);
			}
		}


		//##
		/// <summary>
		/// Gets whether the timer is processing a drag recording (that is,
		/// where the start and end of the drag lie along the time track).
		/// </summary>
		//##
		public bool DragRecording
		{
			get
			{
				return dragRecording;
			}
		}

		//##
		/// <summary>
		/// Gets whether the stylus is in range of the digitizing surface.
		/// </summary>
		//##
		public bool StylusInRange
		{
			get
			{
				return stylusInRange;
			}

			set
			{
				// Only a change in stylus range matters. In pen mode, while playing, playback
				// restarts so that PlayRequest can switch between Playing and RecordPossible.
				if (stylusInRange != value)
				{
					stylusInRange = value;

					if (appState.ControlMode == KControlMode.PEN)
					{
						if (recordMode == KRecordMode.Playing || recordMode == KRecordMode.RecordPossible) {
							PlayRequest();
						}
					}
				}
			}
		}

		//##
		/// <summary>
		/// Sets a new time index in the sketch. This method is called when
		/// the timer that is polled whenever the program is running gets
		/// 'tick'd, and by the 'goto' request.
		/// </summary>
		/// <param name="timeIndex"></param>
		//##
		public void SetTimeIndex(int timeIndex)
		{
			if (this.timeIndex != timeIndex)
			{
				this.timeIndex = timeIndex;
				if (TimeIndexChanged != null)
				{
					TimeIndexChanged(timeIndex);
				}
			}
		}

		//##
		/// <summary>
		/// Stops the clock and resets the mode and the time index to their starting values.
		/// </summary>
		//##
		public void Reset()
        {
			Driver.Stop();
			SetTimeIndex(initialTimeIndex);
			RecordMode = initialRecordMode;
		}


		//##
		/// <summary>
		/// Sets a request to enter record mode. This is the equivalent of
		/// pressing the record button in the timetrack.
		/// </summary>
		//##
		public void RecordRequest()
		{
            // The driver is stopped before the mode changes and started after, so no tick runs
            // under a half-changed mode. Start() resumes from the current index across the whole
            // model.
            Driver.Stop();
            RecordMode = KRecordMode.RecordingNoStop;
            Driver.Start();
		}

		//##
		/// <summary>
		/// Sets a request to begin a drag recording. If the program is ready,
		/// stopped or playing, the timer is restarted in a drag recording mode;
		/// in every case the controller notes that it is processing a drag
		/// record that is timed to match the start and end of a drag in the model.
		/// </summary>
		//##
		public void DragRecordStartRequest()
		{
            // Only these idle or playing modes restart the clock. If a recording is already under
            // way, the drag is only flagged so that DragRecordStopRequest can finish it.
            if (KRecordMode.RecordReady == RecordMode ||
                KRecordMode.Stopped == RecordMode ||
                KRecordMode.Playing == RecordMode ||
                KRecordMode.PreviewPlay == RecordMode ||
                KRecordMode.RecordPossible == RecordMode)
            {
                Driver.Stop();
                dragRecording = true;
                // A drag that begins while recording is possible auto-stops at the model end. Any
                // other drag stops when the drag itself ends.
                if (recordMode == KRecordMode.RecordPossible)
                {
                    RecordMode = KRecordMode.RecordingAutoStop;
                }
                else
                {
                    RecordMode = KRecordMode.RecordingDragStop;
                }
                Driver.Start();
			}
			else
			{
                dragRecording = true;
            }
        }

		//##
		/// <summary>
		/// Handles a request to end a drag in the model. A drag is effectively
		/// a 'move' in the model (such as grabbing and pulling along an assumed
		/// path) and this program relies on the positional data to extract the
		/// timing data. If the program is not recording the drag the method simply
		/// exits. Otherwise, the program either stops after a recording, or
		/// starts playing again.
		/// </summary>
		//##
		public void DragRecordStopRequest()
		{
			if (dragRecording)
			{
				dragRecording = false;

                // A drag-stop recording stops the clock. Auto-stop and drag-play recordings go
                // back to playback instead.
                if (RecordMode == KRecordMode.RecordingDragStop) {
                    Stop();
                    RecordMode = KRecordMode.Stopped;
                } else if (recordMode == KRecordMode.RecordingAutoStop || recordMode == KRecordMode.RecordingDragPlay) {
                    PlayRequest();
				}
			}
		}

		//##
		/// <summary>
		/// Makes a request to play the sketch.
		/// </summary>
		//##
		public void PlayRequest()
		{
            // An empty model (end time 0 or less) is not played.
            if (appState.Model.EndTime > 0) {
                int loopStartTime = appState.Model.StartTime;
                int loopEndTime = appState.Model.EndTime;
                Driver.Stop();
                // At or past the end, ordinary playback goes back to the start. A drag-play
                // recording instead keeps going, with the loop end moved to the current index.
                if (TimeIndex >= appState.Model.EndTime) { // hack if the end of the program record from here, otherwise play from the beginning
                    if (RecordMode == KRecordMode.RecordingDragPlay) {
                        loopEndTime = TimeIndex;
					} else {
						SetTimeIndex(loopStartTime);
					}
				}
                // In pen mode with the stylus in range the clock enters RecordPossible, so a
                // stroke can start recording. Otherwise it plays.
                if ((KControlMode.PEN == appState.ControlMode) && StylusInRange) {
                    RecordMode = KRecordMode.RecordPossible;
                } else {
                    RecordMode = KRecordMode.Playing;
				}
                Driver.Start(TimeIndex, loopStartTime, loopEndTime);
            }
		}

		//##
		/// <summary>
		/// Makes a request to stop.
		/// </summary>
		//##
		public void StopRequest()
		{
            Stop();
            RecordMode = KRecordMode.Stopped;
		}

        /// <summary>
        /// This stops only the timer thread; the record mode and the time index are left as they
        /// are.
        /// </summary>
        public void SimpleStopRequest()
        {
            Driver.Stop();
        }

		//##
		/// <summary>
		/// Sets a request for a goto. If the program is playing or recording,
		/// the timer is restarted from the new time index. This allows
		/// new sketcehs to be recorded over a previous action (e.g., undo by re-animation,
		/// or MickeyMouse walk-in).
		/// </summary>
		/// <param name="timeIndex"></param>
		//##
		public void GotoRequest(int timeIndex)
		{
			if (TimeIndex != timeIndex)
			{
				// While running, the clock is restarted at the new index. The end time is extended
				// first if a no-stop recording has passed it.
				if (Running)
				{
					/* Currently playing or recording */
                    Driver.Stop();
					CheckAddModifyEndTime();
					SetTimeIndex(timeIndex);
                    Driver.Start();
				}
				else {
					SetTimeIndex(timeIndex);
				}
			}
		}

        public void PreviewPlayStartRequest()
        {
            int previewLoopStartTime;
            int previewLoopEndTime;
            // Preview starts only from Stopped. It returns to the current index when stopped,
            // through the driver's gotoOnStop.
            if (RecordMode == KRecordMode.Stopped)
            {
                if (ChooseSpeedPreviewLoopTimes(TimeIndex, appState.Model, out previewLoopStartTime, out previewLoopEndTime))
                {
                    int gotoOnStopTimeIndex = appState.TimeCtrlr.TimeIndex;
                    /* Ensure a smooth jump to the begining of the preview loop */
                    SetTimeIndex(previewLoopStartTime);
                    RecordMode = KRecordMode.PreviewPlay;
                    Driver.Start(previewLoopStartTime, previewLoopStartTime, previewLoopEndTime, gotoOnStopTimeIndex);
                }
            }
        }

        public void PreviewPlayStopRequest()
        {
            if (RecordMode == KRecordMode.PreviewPlay)
            {
                Stop();
                RecordMode = KRecordMode.Stopped;
            }
        }

        private void Stop()
        {
            // The goto target must be read before Driver.Stop, because Stop resets it to -1.
            int gotoOnStop = Driver.GotoOnStop;
            Driver.Stop();
            CheckAddModifyEndTime();
            // SetTimeIndex is used here, not GotoRequest, so stopping never restarts the driver.
            if (-1 != gotoOnStop)
            {
                /* should not use GotoRequest to avoid infinite recursion
                   of Timer -> PreviewPlayStopRequest */
                SetTimeIndex(gotoOnStop);
            }
        }

        /* for unit test and windows class Timer.Tick events are bullshite :( */
        public void thread_timer_Tick_Winform()
        {
            timer_Tick(this, null);	// HACK: This is only correct for the winform timer
        }
        private void timer_Tick(object sender, EventArgs e)
        {
            appState.Canvas.ProcessDelayedPacketsData();

            long now = PUtil.CurrentTimeMillis;
            // Elapsed wall time is scaled by speed and added to the start index. Starting at index
            // 1000, 500 ms later at speed 2 gives index 2000.
            int dt = (int)((now - Driver.TimerStartSystemTime) * appState.Model.Speed);
            int advanceTimeIndex = dt + Driver.TimerStartTimeIndex;

            // Looping comes first: a preview always loops, and playback loops only when the
            // model's PlayLoop is set. Loop() only flags the driver, which resets the clock on its
            // own thread.
            if (advanceTimeIndex > Driver.LoopEndTime &&
                (PreviewPlay || (appState.Model.PlayLoop && (Playing))))
            {
                Driver.Loop();
            }
            else if (advanceTimeIndex > appState.Model.EndTime &&
                (recordMode == KRecordMode.Playing ||
                 recordMode == KRecordMode.RecordPossible ||
                 recordMode == KRecordMode.RecordingAutoStop))
            {
                // At the model end during a drag recording the clock keeps running and the mode
                // changes. Otherwise the index is clamped to the end and playback stops.
                if (DragRecording)
                {
                    if (KControlMode.PEN == appState.ControlMode) {
                        RecordMode = KRecordMode.RecordingDragPlay;
                    } else
                    {
                        RecordMode = KRecordMode.RecordingDragStop;
                    }
                }
                else
                {
                    SetTimeIndex(appState.Model.EndTime);
                    StopRequest();
                }
            }
            else {
                SetTimeIndex(advanceTimeIndex);
            }

            // Every tick records the wall time it ran at, even ticks that loop or stop.
            appState.AnimTickTime = now;
        }

		private void appState_ControlModeChanged(KControlMode mode)
		{
		}

		private void appState_ModelChanged(KModel model)
		{
            // A new model brings its own SpeedChanged event, so the handler is attached again. The
            // old model's subscription is not removed here.
            appState.Model.SpeedChanged += new KFloatDelegate(Model_SpeedChanged);
		}

		/// <summary>
		/// Restarts the timer so that a new playback speed takes effect.
		/// </summary>
		private void Model_SpeedChanged(float f)
		{
            // A running clock is restarted so the new speed counts from now rather than scaling
            // the elapsed time already played.
            if (Running) {
                int gotoOnStop = Driver.GotoOnStop;
                Driver.Stop();
                if (PreviewPlay) {
                    int loopStartTime, loopEndTime;
                    // The preview loop is worked out again around the original goto point, because
                    // its length depends on speed.
                    ChooseSpeedPreviewLoopTimes(gotoOnStop, appState.Model, out loopStartTime, out loopEndTime);
                    if (TimeIndex < loopStartTime)
                        SetTimeIndex(loopStartTime);
                    Driver.Start(loopStartTime, loopStartTime, loopEndTime, gotoOnStop);
                } else {
                    Driver.Start();
				}
            }
		}

        /* HACK for quick K -- trying to live w/o sending a message to Controller to modify time */
        private void CheckAddModifyEndTime()
        {
            // Only a no-stop recording that has run past the model end pushes the end time out to
            // the current index.
            if (RecordMode == KRecordMode.RecordingNoStop && TimeIndex > appState.Model.EndTime) {
                // HACK only modifyop endtime that was just added.
                appState.OpCtrlr.SetEndTime(TimeIndex, KLEntryType.OpTriggerRecordPassedEndTime);
            }
        }

        private bool ChooseSpeedPreviewLoopTimes(int anchor, KModel model, out int loopStartTime, out int loopEndTime) {
            // The loop lasts 2000 scaled by speed. At speed 1.5 that is 3000, centred on the
            // anchor where it fits.
            int loopDuration = (int)(2000f * model.Speed); // HACK Reuse the transition duration, 2 seconds, *inspections* and *results* this may be wrong
            bool ableToLoop = true;
            if ((anchor - loopDuration / 2) >= model.StartTime && // HACK want this to end with a transition frame
                (anchor + loopDuration / 2) <= model.EndTime) {
                loopStartTime = anchor - loopDuration / 2;
                loopEndTime = anchor + loopDuration / 2;
            } else if ((anchor - loopDuration / 2) < model.StartTime &&
                     (model.StartTime + loopDuration) <= model.EndTime) {
                loopStartTime = model.StartTime;
                loopEndTime = model.StartTime + loopDuration;
            } else if ((anchor + loopDuration / 2) > model.EndTime &&
                    (model.EndTime - loopDuration) >= model.StartTime) {
                loopStartTime = model.EndTime - loopDuration;
                loopEndTime = model.EndTime;
            } else if (model.StartTime < model.EndTime) {
                loopStartTime = model.StartTime;
                loopEndTime = model.EndTime;
            } else {
                ableToLoop = false;
                loopStartTime = -1;
                loopEndTime = -1;
            }
            return ableToLoop;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("TimeIndex: {0}\t", TimeIndex);
            sb.AppendFormat("RecordMode: {0}\t", RecordMode);
            return sb.ToString();
        }

		/// <summary>
		/// Strips out the control object methods for restricted access
		/// by testers, etc.
		/// </summary>
		private class TCStub
		{
			private KTimeController tc;
			public TCStub(KTimeController tc)
			{
				this.tc = tc;
			}

			//##
			/// <summary>
			/// Makes a request to begin recording.
			/// </summary>
			//##
			public void RecordRequest()
			{
				tc.RecordRequest();
			}

			//##
			/// <summary>
			/// Handles recording requests for drag actions.
			/// </summary>
			//##
			public void DragRecordStartRequest()
			{
				tc.DragRecordStartRequest();
			}

			public void DragRecordStopRequest()
			{
				tc.DragRecordStopRequest();
			}

			//##
			/// <summary>
			/// Cues the time controller to begin a playback at the current
			/// time.
			/// </summary>
			//##
			public void PlayRequest()
			{
				tc.PlayRequest();
			}

			//##
			/// <summary>
			/// Cues the time controller to stop whatever it is doing.
			/// </summary>  
			//##
			public void StopRequest()
			{
				tc.StopRequest();
			}

			//##
			/// <summary>
			/// Cues the controller to jump to a sepcific point in time.
			/// </summary>
			//##
			public void GotoRequest(int timeIndex)
			{
				tc.GotoRequest(timeIndex);
			}

            public void PreviewPlayStartRequest()
            {
                tc.PreviewPlayStartRequest();
            }

            public void PreviewPlayStopRequest()
            {
                tc.PreviewPlayStopRequest();
            }
		}
    }

    ///<summary>
    /// Drives one or more time controllers from a timer thread.
    ///</summary>
    public class KTimeControllerDriver
    {
        private delegate void TICK(KTimeController timeController);

        // Attributes
        private bool active = false;

        private int timerStartTimeIndex;
        private int loopStartTime;
        private int loopEndTime;
        private int gotoOnStop;
        private bool loop = false;

        private long timerStartSystemTime;
        private int initialTimerInterval;

        private KTimeController[] timeControllers;
        private Thread timerThread;

        public KTimeControllerDriver(KTimeController[] _timeControllers)
        {
            // The array is copied so that later changes to the caller's array do not change which
            // controllers are ticked.
            timeControllers = (KTimeController[])_timeControllers.Clone(); // HACK what happens to the stuff in the array?
            if (timeControllers.Length <= 0)
                throw new ArgumentException("KTimeControllerDriver must have at least one KTimeController");

            // -1 marks these values as not started. Ticks are ignored until Start sets them.
            timerStartTimeIndex = -1;
            loopStartTime = -1;
            loopEndTime = -1;
            gotoOnStop = -1;
            timerStartSystemTime = -1;

            // The interval is 41 ms between ticks.
            initialTimerInterval = 41;
        }

        #region Properties
        public int TimerInterval
        {
            get { return initialTimerInterval; }
            set { initialTimerInterval = value; }
        }

        public bool Active
        {
            get { return active; }
        }

        public int TimerStartTimeIndex
        {
            get { return timerStartTimeIndex; }
        }

        public int LoopStartTime
        {
            get { return loopStartTime; }
        }

        public int LoopEndTime
        {
            get { return loopEndTime; }
        }

        public int GotoOnStop
        {
            get { return gotoOnStop; }
        }

        public long TimerStartSystemTime
        {
            get { return timerStartSystemTime; }
        }
        #endregion //Properties
        #region Mutators
        private void Init()
        {
            timerStartSystemTime = PUtil.CurrentTimeMillis; // probably wrong -- for the winform timer.
        }

        public void Reset()
        {
            timerStartTimeIndex = -1;
            loopStartTime = -1;
            loopEndTime = -1;
            gotoOnStop = -1;
            timerStartSystemTime = -1;
        }

        public void Start()
        {
            Start(timeControllers[0].AppState.TimeCtrlr.TimeIndex,
                timeControllers[0].AppState.Model.StartTime,
                timeControllers[0].AppState.Model.EndTime);
        }

        public void Start(int _timerStartTimeIndex, int _loopStartTime, int _loopEndTime)
        {
            Start(_timerStartTimeIndex, _loopStartTime, _loopEndTime, -1);
        }

        public void Start(int _timerStartTimeIndex, int _loopStartTime, int _loopEndTime, int _gotoOnStop)
        {
            timerStartTimeIndex = _timerStartTimeIndex;
            loopStartTime = _loopStartTime;
            loopEndTime = _loopEndTime;
            gotoOnStop = _gotoOnStop;
            // Start always resets the clock origin. A thread is created only if none is running,
            // so calling Start while already started just moves the clock base.
            Init();

            if (null == timerThread)
            {
                active = true;

                timerThread = new Thread(new ThreadStart(thread_timer_Run));
                timerThread.Priority = ThreadPriority.AboveNormal; // HACK let's see what this does in the end...
                timerThread.Start();
            }
        }

        public void Stop()
        {
            if (null != timerThread)
            {
                // The flag is cleared and the thread interrupted to cut its sleep short. Join
                // waits for the thread to exit before the values are reset, so no tick runs after
                // Stop on old values.
                active = false;
                timerThread.Interrupt();
                timerThread.Join();
                timerThread = null;
            }
            Reset();
        }

        public void Loop()
        {
            // The loop is applied on the timer thread, so Init and the new start index change
            // together between ticks.
            loop = true; // so that the loop check happens in the thread's loop. that way init happens on the timerthread :)
        }
        #endregion Mutators
        #region Thread Timer

        private void thread_timer_Run()
        {
            try
            {
                while (active)
                {
                    if (loop)
                    {
                        Init();
                        timerStartTimeIndex = loopStartTime;
                        loop = false;
                    }

                    long start = PUtil.CurrentTimeMillis;

                    thread_timer_Tick_async(null);

                    long postTickTime = PUtil.CurrentTimeMillis;
                    // The sleep is reduced by the time the tick took, to keep a steady rate. A
                    // tick that takes longer than the interval means no sleep.
                    int sleepTime = initialTimerInterval - (int)(postTickTime - start);
                    if (0 <= sleepTime)
                    {
                        Thread.Sleep(sleepTime);
                    }                 
                }
            }
            catch (Exception)
            {
            }
        }

        private void thread_timer_Tick_sync(object state)
        {
            foreach (KTimeController tc in timeControllers)
            {
                // Ticks go only to canvases that still exist and have a handle. Invoke needs a
                // created handle.
                if (!tc.AppState.Canvas.IsDisposed && tc.AppState.Canvas.Created)
                {
                    TICK t = new TICK(internal_thread_timer_Tick_Winform); // HACK ahh man c# can't typecast this.
                    tc.AppState.Canvas.Invoke(t, new object[] { tc });
                }
            }
        }

        private void thread_timer_Tick_async(object state)
        {
            foreach (KTimeController tc in timeControllers)
            {
                if (!tc.AppState.Canvas.IsDisposed && tc.AppState.Canvas.Created)
                {
                    TICK t = new TICK(internal_thread_timer_Tick_Winform); // HACK ahh man c# can't typecast this.
                    // BeginInvoke queues the tick on the UI thread without waiting, so Stop can
                    // Join the timer thread from the UI thread without deadlock.
                    tc.AppState.Canvas.BeginInvoke(t, new object[] { tc });
                }
            }
        }
        #endregion //Thread Timer

        // Special Timing
        /// <summary>
        /// Generic function that gets called to tell a TimeController a tick elapsed. This should happen after the driver has
        /// determined, via timerStartSystemTime, etc that a tick has elapsed.
        /// If not ready do not do anything, otherwise, call timer tick.
        /// </summary>
        private void internal_thread_timer_Tick_Winform(KTimeController timeController)
        {
            // A tick queued before Stop may run after Reset. The -1 values make it do nothing.
            if (timerStartTimeIndex < 0 || timerStartSystemTime < 0)
                return;

            // Only a canvas whose bounds overlap its parent's client area advances the clock.
            bool shouldTick = timeController.AppState.Canvas.Parent.ClientRectangle.IntersectsWith(timeController.AppState.Canvas.Bounds);
            if (shouldTick)
            {
                timeController.thread_timer_Tick_Winform(); // HACK how to make this happen not back to the main thread.
            }
        }
    }
}
