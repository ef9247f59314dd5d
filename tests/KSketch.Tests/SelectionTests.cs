/*
 * Exercises selection through the canvas. Strokes are drawn and lassoed with simulated drags and
 * taps, with SetOverrideLasso and ClearOverridePenMode switching the lasso pen mode on and off,
 * and the result is read from the selection manager. Later tests build changes directly and step
 * the selection manager with SelectNext and CycleNext. Drag and mouse events come from helpers in
 * CanvasInputTests and WidgetTimeBarTests. Flags set on the app state before the canvas is built
 * pick which selection behaviour is checked.
 */
using System.Drawing;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using Xunit;

namespace KSketch.Tests
{
    /// <summary>
    /// Shift-lasso and Shift-taps on the canvas, as the window drives the selection manager.
    /// </summary>
    [Collection("UI")]
    public class SelectionTests
    {
        static KStroke DrawAt(KAppState appState, KCanvas canvas, int y)
        {
            // Draws a zig-zag covering x 100..160 and y..y+10, then returns the last graphical
            // object as the stroke just drawn.
            CanvasInputTests.Drag(canvas, new Point(100, y), new Point(120, y + 10), new Point(140, y), new Point(160, y + 10));
            return (KStroke)appState.Model.GraphicalObjects[appState.Model.GraphicalObjects.Count - 1];
        }

        /// <summary>
        /// A canvas with two strokes drawn on it, one above the other.
        /// </summary>
        static KCanvas TwoStrokes(KAppState appState, out KStroke first, out KStroke second)
        {
            KCanvas canvas = new KCanvas(appState);
            // A 400x300 canvas holds the strokes at y 60 and 160 and the taps at (300,250).
            canvas.Size = new Size(400, 300);
            first = DrawAt(appState, canvas, 60);
            second = DrawAt(appState, canvas, 160);
            return canvas;
        }

        static void Tap(KCanvas canvas, int x, int y)
        {
            WidgetTimeBarTests.Mouse(canvas, "Down", x, y);
            WidgetTimeBarTests.Mouse(canvas, "Up", x, y);
        }

        static void Lasso(KCanvas canvas, int top, int bottom)
        {
            // A closed loop enclosing x 60..240 and top..bottom that ends 2 px below its start.
            // For example, 40..90 encloses the first stroke (y 60..70) but not the second
            // (160..170).
            CanvasInputTests.Drag(canvas, new Point(60, top), new Point(240, top), new Point(240, bottom), new Point(60, bottom), new Point(60, top + 2));
        }

        static void ShiftLasso(KCanvas canvas, int top, int bottom)
        {
            // With the override set, the drag lassoes instead of drawing. Clearing the override
            // afterwards ends the gesture.
            canvas.SetOverrideLasso();
            Lasso(canvas, top, bottom);
            canvas.ClearOverridePenMode();
        }

        [Fact]
        public void WithSelectOnShiftUpTapsToggleThePreviewAndShiftsReleaseCommitsIt()
        {
            KAppState appState = MainWindowTests.NewAppState();
            appState.NewSelection = true;
            KStroke first, second;
            KCanvas canvas = TwoStrokes(appState, out first, out second);

            canvas.SetOverrideLasso();
            // While the override is held: the lasso takes the first stroke, a tap on the second at
            // (120,170) adds it, and a tap on the first at (120,70) drops it. Releasing must
            // commit only the second stroke.
            Lasso(canvas, 40, 90);
            Tap(canvas, 120, 170);
            Tap(canvas, 120, 70);
            canvas.ClearOverridePenMode();
            Assert.Equal(new KGraphic[] { second }, appState.SelMgr.SelectionObject.Graphics);

            // Setting and clearing the override with no input in between must leave nothing
            // selected.
            canvas.SetOverrideLasso();
            canvas.ClearOverridePenMode();
            Assert.False(appState.SelMgr.SelectionExists);
            canvas.Dispose();
        }

        [Fact]
        public void WithSelectOnShiftUpTwoEmptyTapsEndWithNoSelection()
        {
            KAppState appState = MainWindowTests.NewAppState();
            appState.NewSelection = true;
            KStroke first, second;
            KCanvas canvas = TwoStrokes(appState, out first, out second);
            ShiftLasso(canvas, 40, 90);

            canvas.SetOverrideLasso();
            // Two taps on empty canvas at (300,250), away from both strokes, must end with no
            // selection.
            Tap(canvas, 300, 250);
            Tap(canvas, 300, 250);
            canvas.ClearOverridePenMode();
            Assert.False(appState.SelMgr.SelectionExists);
            canvas.Dispose();
        }

        [Fact]
        public void WithSelectionGroupsSelectNextStepsFromTheStrokeToTheGroupMovedWithIt()
        {
            KAppState appState = MainWindowTests.NewAppState();
            appState.SelectionGroups = true;
            KStroke first, second;
            KCanvas canvas = TwoStrokes(appState, out first, out second);
            // Lassoing 40..190 takes both strokes, which are then translated together by 30 in x
            // at time 0, so they share one motion.
            ShiftLasso(canvas, 40, 190);
            appState.OpCtrlr.AddITranslate(appState.SelMgr.SelectionObject, 0, new UMD.HCIL.Piccolo.Util.PMatrix(1, 0, 0, 1, 30, 0));

            // Lassoing just the first stroke selects it alone. SelectNext then steps to the two
            // strokes moved together, and a second SelectNext steps back to the first.
            ShiftLasso(canvas, 40, 90);
            Assert.Equal(new KGraphic[] { first }, appState.SelMgr.Selection);
            appState.SelMgr.SelectNext();
            Assert.Equal(2, appState.SelMgr.Selection.Length);
            appState.SelMgr.SelectNext();
            Assert.Equal(new KGraphic[] { first }, appState.SelMgr.Selection);
            canvas.Dispose();
        }

        [Fact]
        public void AChangeWithoutInteractorDataBelowAStripedChangeGetsADepth()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KModel model = appState.Model;
            // plain has no interactor data, and a second change that has interactor data targets
            // plain. The selection must still give plain depth 1.
            KChange plain = new KChange(model.GenerateUniqueID(), 0, int.MaxValue, new KObject[] { stroke });
            model.AddObject(plain);
            model.AddObject(new KChange(model.GenerateUniqueID(), 0, int.MaxValue, PointF.Empty, new KObject[] { plain }, new KInteractorData(PointF.Empty, 0)));
            KSelection sel = new KSelection(model, KSelectionType.STROKES, new KObject[] { stroke });
            Assert.Equal(1, sel.GetDepth(plain));
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            // The test passes as long as CycleNext does not throw; nothing is asserted after it.
            appState.SelMgr.CycleNext();
        }

        [Fact]
        public void CyclingAStrokeToTheStripeMovingItWithAnotherKeepsTheStripesDepth()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KStroke other = MainWindowTests.Draw(appState);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            // stroke is translated alone by 30 in x at 0; at 500, stroke and other are translated
            // together by 30 in y.
            appState.OpCtrlr.AddITranslate(appState.SelMgr.SelectionObject, 0, new UMD.HCIL.Piccolo.Util.PMatrix(1, 0, 0, 1, 30, 0));
            appState.TimeCtrlr.GotoRequest(500);
            appState.SelMgr.Selection = new KGraphic[] { stroke, other };
            appState.OpCtrlr.AddITranslate(appState.SelMgr.SelectionObject, 500, new UMD.HCIL.Piccolo.Util.PMatrix(1, 0, 0, 1, 0, 30));

            appState.SelMgr.Selection = new KGraphic[] { stroke };
            KSelection seed = appState.SelMgr.SelectionObject;
            // Three CycleNext steps from the stroke alone must reach a selection with one change.
            // Its depth index must equal the depth the seed selection assigns to that change.
            for (int i = 0; i < 3; i++) { appState.SelMgr.CycleNext(); }
            KSelection stripe = appState.SelMgr.SelectionObject;
            Assert.Equal(1, stripe.ChangesCount);
            Assert.Equal(seed.GetDepth(stripe.Changes[0]), stripe.DepthIndex);
        }
    }
}
