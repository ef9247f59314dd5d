/*
 * Drives the main KSketch window through its menu and its protected key handlers, and checks that
 * undo and redo, cut and paste, pen colour, Shift and playback change the shared KAppState as
 * expected. The static helpers NewAppState, Click, Find, Draw and Close are also called by the
 * other test classes. In each test a fresh app state is built, a window is built over it, the test
 * acts on it, and Close ends it. The "UI" collection makes xUnit run these tests one after another
 * with the other UI classes rather than in parallel.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using Xunit;

namespace KSketch.Tests
{
    [Collection("UI")]
    public class MainWindowTests
    {
        /// <summary>
        /// Builds an app state over a new empty model with fixed constructor arguments. Every test
        /// class in the document starts from this, so changing any argument changes their shared
        /// setup.
        /// </summary>
        internal static KAppState NewAppState()
        {
            return new KAppState(new KModel(true, true, false, false, 1), KControlMode.RecordPlay,
                false, false, false, false, false, 0, false, false, true, 2, true);
        }

        internal static void Click(Form window, string text)
        {
            // Fails with the item's text when no visible item matches, instead of a bare
            // NullReferenceException further on.
            MenuItem mi = Find(window.Menu.MenuItems, text);
            // A disabled item fails the test with its name rather than being clicked, so a
            // greyed-out command cannot slip past the assertions that follow.
            Assert.True(mi.Enabled, text + " is disabled");
            mi.PerformClick();
        }

        /// <summary>
        /// Depth-first search of the menu tree. It returns the first visible item whose text, with
        /// &amp; mnemonic markers removed, equals text: "&amp;Undo" matches "Undo". A hidden item
        /// is not returned, but its submenu is still searched. Returns null when nothing matches.
        /// </summary>
        internal static MenuItem Find(Menu.MenuItemCollection items, string text)
        {
            foreach (MenuItem mi in items)
            {
                if (mi.Visible && mi.Text.Replace("&", "") == text)
                    return mi;
                MenuItem sub = Find(mi.MenuItems, text);
                if (sub != null)
                    return sub;
            }
            return null;
        }

        internal static KStroke Draw(KAppState appState)
        {
            // Adds a stroke from (10,10) to (100,80) at the current time index through the
            // operation controller, so the stroke is an undoable operation rather than a direct
            // model edit, and returns it.
            return appState.OpCtrlr.AddStroke(appState.TimeCtrlr.TimeIndex,
                DrTest.CreateStrokeData(new PointF(10, 10), new PointF(100, 80), .1));
        }

        internal static void Close(Form window, KAppState appState)
        {
            // The model is marked unmodified before Close, then the form is disposed so it does
            // not outlive the test.
            appState.ModelModified = false;
            window.Close();
            window.Dispose();
        }

        [Fact]
        public void UndoAndRedoFollowADrawnStroke()
        {
            KAppState appState = NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            // Undo starts disabled on a fresh state. One drawn stroke must then appear in the
            // model while Redo stays disabled, since nothing has been undone yet.
            Assert.False(Find(window.Menu.MenuItems, "Undo").Enabled);
            Draw(appState);
            Assert.Equal(1, appState.Model.GraphicalObjects.Count);
            Assert.False(Find(window.Menu.MenuItems, "Redo").Enabled);

            Click(window, "Undo");
            Assert.Equal(0, appState.Model.GraphicalObjects.Count);
            Click(window, "Redo");
            Assert.Equal(1, appState.Model.GraphicalObjects.Count);
            Close(window, appState);
        }

        [Fact]
        public void CutThenPasteBringsTheStrokeBack()
        {
            KAppState appState = NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KStroke stroke = Draw(appState);
            // Cut and Paste are expected disabled while a stroke exists but nothing is selected
            // yet.
            Assert.False(Find(window.Menu.MenuItems, "Cut").Enabled);
            Assert.False(Find(window.Menu.MenuItems, "Paste").Enabled);
            // Setting the selection straight on the selection manager is what should enable Cut.
            appState.SelMgr.Selection = new KGraphic[] { stroke };

            Click(window, "Cut");
            Assert.Equal(0, appState.Model.GraphicalObjects.Count);
            Click(window, "Paste");
            Assert.Equal(1, appState.Model.GraphicalObjects.Count);
            Close(window, appState);
        }

        [Fact]
        public void PenButtonSetsCanvasAndAppPen()
        {
            KAppState appState = NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            // One menu click must set two different enums, the canvas pen mode and the app pen
            // mode, and also put a check mark on the item.
            Click(window, "Red");
            Assert.Equal(KCanvasPenMode.DrawRed, appState.Canvas.NormalPenMode);
            Assert.Equal(KPenMode.DrawRed, appState.PenMode);
            Assert.True(Find(window.Menu.MenuItems, "Red").Checked);
            Close(window, appState);
        }

        [Fact]
        public void ShiftHoldsTheLassoOverThePen()
        {
            KAppState appState = NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            // Shift pressed must turn alternate mode on, and releasing it must turn it off again.
            Key(window, "OnKeyDown");
            Assert.True(appState.UseAlternateMode);
            Key(window, "OnKeyUp");
            Assert.False(appState.UseAlternateMode);
            Close(window, appState);
        }

        private static void Key(Form window, string method)
        {
            // OnKeyDown and OnKeyUp are protected on Form, so they are called through reflection
            // with a ShiftKey event that also carries the Shift modifier.
            typeof(Form).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(window, new object[] { new KeyEventArgs(Keys.ShiftKey | Keys.Shift) });
        }

        [Fact]
        public void PlayAdvancesTimeAndStopHaltsIt()
        {
            KAppState appState = NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            // Only this test shows the window. The loops below pump messages with
            // Application.DoEvents so playback can advance on the test thread.
            window.Show();
            // An end time of 5000 gives playback room to move past 0.
            appState.OpCtrlr.SetEndTime(5000, KLEntryType.OpTriggerTimeBarDrag);

            Click(window, "Play");
            DateTime until = DateTime.Now.AddSeconds(5);
            // Polls for up to 5 seconds, pumping and sleeping 20 ms per round, until the time
            // index leaves 0.
            while (appState.TimeCtrlr.TimeIndex == 0 && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(appState.TimeCtrlr.TimeIndex > 0);

            Click(window, "Stop");
            int stopped = appState.TimeCtrlr.TimeIndex;
            // After Stop, ten 20 ms rounds (about 200 ms) are pumped, and the time index must not
            // move from the value read just after Stop.
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(stopped, appState.TimeCtrlr.TimeIndex);
            Assert.False(appState.TimeCtrlr.Playing);

            // Playback is started again so that Reset is checked against a running driver, which
            // Reset must deactivate.
            Click(window, "Play");
            appState.TimeCtrlr.Reset();
            Assert.False(appState.TimeCtrlr.Driver.Active);
            Close(window, appState);
        }
    }
}
