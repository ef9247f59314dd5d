/*
 * Covers services around the model: autosave backups, session and usage logging, a motion-level
 * suggestion, subgraph cloning and the thinning of motion-path points. Pump polls a condition
 * while pumping window messages, so timer-driven work such as autosave can run on the test thread.
 * The logger test points XDG_CONFIG_HOME at a temporary folder and restores it in finally. The
 * motion-path test reaches private members through reflection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.View;
using Xunit;

namespace KSketch.Tests
{
    [Collection("UI")]
    public class UtilTests
    {
        /// <summary>
        /// Returns as soon as done is true or the time runs out, pumping and sleeping 20 ms per
        /// round. It never fails on its own, so callers must assert afterwards.
        /// </summary>
        private static void Pump(double seconds, Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void AutoSaveWritesALoadableBackupOnlyWhenOn()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            string backup = appState.AutoSaveManager.BackupFileName;
            // Any leftover backup is removed so the existence checks below reflect this test only.
            File.Delete(backup);

            MainWindowTests.Draw(appState);
            // With the autosave interval left as constructed, 1.5 seconds of pumping must not
            // produce a backup.
            Pump(1.5, () => File.Exists(backup));
            Assert.False(File.Exists(backup));

            // An interval of 1 turns autosave on. After a second stroke, up to 5 seconds are
            // pumped, and the backup must deserialise as a model holding both strokes.
            appState.AutoSaveInterval = 1;
            MainWindowTests.Draw(appState);
            Pump(5, () => File.Exists(backup));
            KModel saved;
            using (FileStream fs = File.OpenRead(backup))
                saved = (KModel)new BinaryFormatter().Deserialize(fs);
            File.Delete(backup);
            Assert.Equal(2, saved.GraphicalObjects.Count);
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void SessionIsWrittenBesideTheDrawingAndSteppedThroughByOperation()
        {
            // Differs from NewAppState only in the fifth constructor argument.
            KAppState appState = new KAppState(new KModel(true, true, false, false, 1), KControlMode.RecordPlay,
                false, false, true, false, false, 0, false, false, true, 2, true);
            MainWindowTests.Draw(appState);
            appState.Log.Add(KLEntryType.ButtonSave);

            // A session step forward must end with an OperationApply entry and must not include
            // the ButtonSave entry.
            string[] step = appState.OpCtrlr.SessionStepForward();
            Assert.Contains("OperationApply", step[step.Length - 1]);
            Assert.DoesNotContain(step, s => s.Contains("ButtonSave"));

            // A unique temporary .ksk name. SaveSession must write the session beside it as a .txt
            // file with the same base name, containing both entries.
            appState.FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ksk");
            appState.Log.SaveSession();
            string text = File.ReadAllText(Path.ChangeExtension(appState.FileName, ".txt"));
            Assert.Contains("OperationApply", text);
            Assert.Contains("ButtonSave", text);
        }

        [Fact]
        public void ASecondRunsLoggerKeepsTheEarlierSessionsInTheLog()
        {
            // The previous value is kept so finally can restore it and delete the temporary
            // folder.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                KAppState appState = null;
                // Two runs, each with a new state, log one entry and save. The second save must
                // keep the first session, so the log shows Session 1 with ButtonSave before
                // Session 2 with ButtonOptions.
                foreach (KLEntryType type in new[] { KLEntryType.ButtonSave, KLEntryType.ButtonOptions })
                {
                    appState = new KAppState(new KModel(true, true, false, false, 1), KControlMode.RecordPlay,
                        false, true, false, false, false, 0, false, false, true, 2, true);
                    new ALDEREN.KSketch.Components.KCanvas(appState).Dispose();
                    appState.Log.Add(type);
                    appState.Log.Save();
                }
                string text = File.ReadAllText(appState.Log.ExportLogFileName);
                // (?s) lets . cross line breaks, so the pattern checks the order across the whole
                // file.
                Assert.Matches("(?s)Session 1.*ButtonSave.*Session 2.*ButtonOptions", text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void FurtherTranslationOfAMovedStrokeJoinsItsMotionLevel()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KStroke stroke = MainWindowTests.Draw(appState);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            KSelection sel = appState.SelMgr.SelectionObject;
            appState.OpCtrlr.StartSelectionOperation(0, sel);
            // The stroke is translated over 0..1000 using the same drag shape as ModelTests.
            appState.OpCtrlr.AddTTranslate(sel, 0, 1000, ALDEREN.KSketch.Components.DrTest.CreateStrokeData(
                new System.Drawing.PointF(100, 100), new System.Drawing.PointF(200, 150), 1));

            // The selection object is fetched again after the translation. At 500, inside that
            // motion, a further translation must be suggested at level 0.
            sel = appState.SelMgr.SelectionObject;
            Assert.Equal(0, sel.SuggestInteractLocation(500, KMotionType.TTrans).Level);
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void ClonedSubgraphKeepsBothChangesOfASharedTarget()
        {
            // One target carries two changes, at 0..10 and 100..110, and all three objects go into
            // the set together.
            KObject target = new KObject(101, 0, 200);
            KChange early = new KChange(102, 0, 10, new KObject[] { target });
            KChange late = new KChange(103, 100, 110, new KObject[] { target });
            target.Changes.Add(early);
            target.Changes.Add(late);
            KObjectSet set = new KObjectSet();
            set.AddRange(new KObject[] { target, early, late });

            // CloneEntireSubgraph maps each original to its clone. The cloned target must keep
            // both changes, and each cloned change must point at that same cloned target.
            Hashtable clones = KCloneUtils.CloneEntireSubgraph(set, new KModel(true, true, false, false, 1));
            Assert.Equal(2, ((KObject)clones[target]).Changes.Count);
            Assert.Same(clones[target], ((KChange)clones[early]).Targets[0]);
            Assert.Same(clones[target], ((KChange)clones[late]).Targets[0]);
        }

        [Fact]
        public void MotionPathKeepsItsLastPointPastTheLastSpacing()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KCanvas canvas = new ALDEREN.KSketch.Components.KCanvas(appState);
            // A straight vertical path from (0,0) to (0,3400).
            KStrokeData data = ALDEREN.KSketch.Components.DrTest.CreateStrokeData(new PointF(0, 0), new PointF(0, 3400), .125);
            KMotionPathPStroke path = new KMotionPathPStroke(data, canvas);
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
                typeof(KMotionPathPStroke).GetMethod("ProcessPoints", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(path, new object[] { g });
            int[] kept = (int[])typeof(KMotionPathPStroke).GetField("processedIndices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(path);
            Assert.Equal(data.Count - 1, kept[kept.Length - 1]);
            canvas.Dispose();
        }
    }
}
