/*
 * Reflective helpers reach non-public members of the canvas, selection widget, main window and
 * time bar. The tests use them to check translate drags with undo, the fix-last-motion
 * suggestions, event-tic retiming, the time labels and a press beside the time thumb. Call finds a
 * method by name and argument types, Mouse builds left-button events on top of it, and Field reads
 * private fields. Tests that need the time bar build a whole main window and close it through the
 * shared helper.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using UMD.HCIL.Piccolo.Util;
using Xunit;

namespace KSketch.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same collection in parallel, so these windows and canvases
    /// cannot race with the other UI tests.
    /// </summary>
    [Collection("UI")]
    public class WidgetTimeBarTests
    {
        static object Call(object target, string name, params object[] args)
        {
            // Each argument's runtime type picks the overload, so no argument may be null; the
            // fix-last-motion test passes the widget as sender for this reason.
            Type[] types = Array.ConvertAll(args, a => a.GetType());
            MethodInfo m = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, types, null);
            return m.Invoke(target, args);
        }

        internal static void Mouse(Control c, string what, float x, float y)
        {
            // Coordinates are truncated to whole pixels, and the event is a single left click with
            // no wheel delta.
            Call(c, "OnMouse" + what, new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0));
        }

        static object Field(object target, string name)
        {
            // Only fields declared on the runtime type are found; a missing field gives null, so
            // GetValue would throw.
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        static KCanvas SelectOnCanvas(KAppState appState, KStroke stroke)
        {
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            return canvas;
        }

        [Fact]
        public void DraggingTheTranslateRegionMovesTheStrokeAndUndoPutsItBack()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KCanvas canvas = SelectOnCanvas(appState, stroke);
            PointF c = canvas.SelWidget.Center;
            PointF before = stroke.GetMatrix(0).Offset;

            // Right of the centre dot, inside the translate disk.
            Mouse(canvas, "Down", c.X + 12, c.Y);
            // The pointer moves 30 right and 20 down in total, which both the stroke offset and
            // the widget centre must follow.
            Mouse(canvas, "Move", c.X + 25, c.Y + 10);
            Mouse(canvas, "Move", c.X + 42, c.Y + 20);
            Mouse(canvas, "Up", c.X + 42, c.Y + 20);

            PointF after = stroke.GetMatrix(0).Offset;
            Assert.Equal(before.X + 30, after.X, 1);
            Assert.Equal(before.Y + 20, after.Y, 1);
            Assert.Equal(c.X + 30, canvas.SelWidget.Center.X, 1);

            // A single undo must restore the exact earlier offset, so the drag counts as one
            // operation.
            appState.OpCtrlr.Undo();
            Assert.Equal(before, stroke.GetMatrix(0).Offset);
            canvas.Dispose();
        }

        [Fact]
        public void FixLastMotionOffersPossibilitiesAndAcceptingOneChangesTheModel()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KCanvas canvas = SelectOnCanvas(appState, stroke);
            // A 30 pixel x translation at time 0 gives the fix a last motion to work on; the count
            // taken after it is the baseline.
            appState.OpCtrlr.AddITranslate(appState.SelMgr.SelectionObject, 0, new PMatrix(1, 0, 0, 1, 30, 0));
            int changes = appState.Model.ChangeObjects.Count;

            Call(canvas.SelWidget, "miFixLastMotion_Click", canvas.SelWidget, EventArgs.Empty);
            KSuggestionWindow kswin = null;
            foreach (Form f in Application.OpenForms)
            {
                if (f is KSuggestionWindow) kswin = (KSuggestionWindow)f;
            }
            IList possibilities = (IList)Field(kswin, "possibilities");
            Assert.NotEmpty(possibilities);
            KPossible chosen = (KPossible)possibilities[0];
            // Each possibility carries its own app state, and the real model must match its change
            // count once the possibility is accepted.
            int expected = chosen.AppState.Model.ChangeObjects.Count;
            kswin.AcceptHandler(kswin, null, chosen);

            Assert.False(kswin.Visible);
            Assert.Equal(expected, appState.Model.ChangeObjects.Count);
            Assert.NotEqual(changes, appState.Model.ChangeObjects.Count);
            canvas.Dispose();
        }

        static KStroke DrawAt(KAppState appState, int time)
        {
            appState.TimeCtrlr.SetTimeIndex(time);
            return MainWindowTests.Draw(appState);
        }

        [Fact]
        public void DraggingAnEventTicRetimesTheObjectsAtThatTic()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KStroke first = DrawAt(appState, 0);
            KStroke second = DrawAt(appState, 1000);
            KTimeBar timeBar = (KTimeBar)Field(window, "timeBar");
            // The private mapping gives the pixel columns of 1000 and 2000, and the drag passes
            // through their midpoint.
            int from = (int)Call(timeBar, "TimeToX", 1000);
            int to = (int)Call(timeBar, "TimeToX", 2000);

            Mouse(timeBar, "Down", from, 35);
            Mouse(timeBar, "Move", (from + to) / 2, 35);
            Mouse(timeBar, "Move", to, 35);
            Mouse(timeBar, "Up", to, 35);

            Assert.Equal(0, first.StartTime);
            // The stroke at 0 stays put; the 100 either side of 2000 allows for pixel rounding in
            // TimeToX.
            Assert.InRange(second.StartTime, 1900, 2100);
            MainWindowTests.Close(window, appState);
        }

        static int DarkPixelsAboveTheEvents(KTimeBar timeBar)
        {
            Rectangle labels = (Rectangle)Field(timeBar, "numTicRect");
            using (Bitmap bmp = new Bitmap(timeBar.Width, timeBar.Height))
            {
                // The control is rendered off-screen so the pixels inside the private label
                // rectangle can be read; brightness under 0.5 counts as ink.
                timeBar.DrawToBitmap(bmp, new Rectangle(0, 0, timeBar.Width, timeBar.Height));
                int dark = 0;
                for (int x = labels.Left; x < labels.Right; x++)
                    for (int y = labels.Top; y < labels.Bottom; y++)
                        if (bmp.GetPixel(x, y).GetBrightness() < .5f) dark++;
                return dark;
            }
        }

        [Fact]
        public void ShowTimeTicsShowsAndHidesTheSecondLabelsAtOnce()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KTimeBar timeBar = (KTimeBar)Field(window, "timeBar");
            // No refresh is called between the flag changes and the reads, so the labels must
            // appear and vanish at once.
            Assert.Equal(0, DarkPixelsAboveTheEvents(timeBar));
            appState.ShowTimeTics = true;
            Assert.NotEqual(0, DarkPixelsAboveTheEvents(timeBar));
            appState.ShowTimeTics = false;
            Assert.Equal(0, DarkPixelsAboveTheEvents(timeBar));
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void TheSelectionViewsPaintWithoutSelectionEvents()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KTimeBar timeBar = (KTimeBar)Field(window, "timeBar");
            timeBar.ShowGraphicSelection = true;
            // No asserts follow: each render must simply finish without throwing, with the graphic
            // view and its list, with an empty list, and with the change view.
            DarkPixelsAboveTheEvents(timeBar);
            timeBar.GraphicSelectionEvents = new KEventList(0);
            DarkPixelsAboveTheEvents(timeBar);
            timeBar.ShowGraphicSelection = false;
            timeBar.ShowChangeSelection = true;
            DarkPixelsAboveTheEvents(timeBar);
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void APressBesideTheThumbJumpsToTheNextEvent()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            DrawAt(appState, 0);
            DrawAt(appState, 1000);
            appState.TimeCtrlr.SetTimeIndex(0);
            KTimeBar timeBar = (KTimeBar)Field(window, "timeBar");
            Control thumb = (Control)Field(timeBar, "thumb");

            // The press lands 20 pixels right of the thumb, using its bounds as time-bar
            // coordinates; from time 0 the bar and the controller must both reach the next event
            // at 1000.
            Mouse(timeBar, "Down", thumb.Right + 20, thumb.Top + 10);
            Mouse(timeBar, "Up", thumb.Right + 20, thumb.Top + 10);

            Assert.Equal(1000, timeBar.Time);
            Assert.Equal(1000, appState.TimeCtrlr.TimeIndex);
            MainWindowTests.Close(window, appState);
        }
    }
}
