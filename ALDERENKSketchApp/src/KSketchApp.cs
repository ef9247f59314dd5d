/*
 * Starts the GUI by taking the last command-line argument as a file or web source, trying to load
 * a model from it, and falling back to a new blank model built from fixed defaults. The model and
 * settings then go into an app state that the main window runs on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;


/// Driver for the GUI mode of K-Sketch. Starts a session with the file named by the
/// last command-line argument, or with a new model.

namespace ALDEREN.KSketchApp {

public class KSketchApp {
	public KSketchApp() {
	}

    [STAThread]
    private static void Main(string[] args) {
    	String fileToLoad = null;
    	bool experimental = true;
    	bool extendedOffscreen = false;
    	bool moveMorphsThroughTraj = false;
    	float zoomLevel = 1;
    	KControlMode controlMode = KControlMode.NO_FRILLS;
    	bool sgLearnerMode = false;
    	bool showSlider = true;
    	bool showProgressWindow = true;
    	bool trialMode = false;
    	bool pedagogicalAgentModeOn = false;
    	int sleepTime = KAppState.DEBUG ? 0 : 60;
    	bool kinect = false;
    	bool showAutoButton = false;
    	bool optimize = true;
      int machineResSpeed = 2;
    	bool shortDtWarning = true;

    	// Command-line arguments
    	Queue<String> argQueue = new Queue<string>(args);
    	// Each argument overwrites the one before, so only the last counts: with arguments "a b",
    	// "b" is loaded. With no arguments, fileToLoad stays null.
    	while (argQueue.Count != 0) {
        fileToLoad = argQueue.Dequeue();

      }
      // Initialize the model
      KModel modelToLoad = null;

    	// Try to load an initial model
    	String passKey = null;
      if (fileToLoad != null) {
      	KLoadResult result = ALDEREN.KSketch.Components.KSketch.LoadFromFileOrWeb(null, fileToLoad);
				modelToLoad = result.Model;
				passKey = result.PassKey;
      }
      // This covers both no argument and a load that returned no model. Clearing fileToLoad leaves
      // the new session with no file name.
      if (modelToLoad == null) {
      	modelToLoad = new KModel(showSlider, experimental, extendedOffscreen, moveMorphsThroughTraj, zoomLevel);
      	fileToLoad = null;
      }

      // Now we start
    	KAppState appState = new KAppState(modelToLoad, controlMode, sgLearnerMode, showSlider, showProgressWindow, trialMode, pedagogicalAgentModeOn, sleepTime, kinect, showAutoButton, optimize, machineResSpeed, shortDtWarning);
			appState.FileName = fileToLoad;
			appState.ServerPassKey = passKey;
      ALDEREN.KSketch.Components.KSketch ksketch = new ALDEREN.KSketch.Components.KSketch(appState);
      // Blocks until the main window closes.
      Application.Run(ksketch);
    }
}
}
