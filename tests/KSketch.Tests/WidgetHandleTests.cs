/*
 * Drives the selection widget on a 400 by 300 canvas through synthetic mouse events and its
 * private Rotate menu handler. It then checks the stroke's time-0 matrix, its recorded change or
 * the handle's own angle. Each test builds a fresh app state with one selected stroke and disposes
 * what it created. Pointer input goes through the reflective helper in WidgetTimeBarTests, which
 * calls the protected mouse handlers directly rather than through a message loop.
 */
using System;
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
    [Collection("UI")]
    public class WidgetHandleTests
    {
        [Fact]
        public void AfterAQuarterTurnTheTranslateDiskStillMovesTheStrokeAlongThePointer()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            PointF c = canvas.SelWidget.Center;

            // A quarter turn on the north-east rotate quadrant, then the translate disk dragged 40 right.
            WidgetTimeBarTests.Mouse(canvas, "Down", c.X + 30, c.Y - 30);
            // The drag starts 45 degrees above the right horizontal and ends 45 below it, so the
            // handle should turn about 90 degrees.
            WidgetTimeBarTests.Mouse(canvas, "Move", c.X + 42, c.Y);
            WidgetTimeBarTests.Mouse(canvas, "Move", c.X + 30, c.Y + 30);
            WidgetTimeBarTests.Mouse(canvas, "Up", c.X + 30, c.Y + 30);
            Assert.InRange(canvas.SelWidget.HandleRotation, 89f, 92f);
            // From c.X + 12 to c.X + 52 is a 40 pixel move; after the turn the stroke must still
            // move along screen x, not along the rotated handle's axis.
            WidgetTimeBarTests.Mouse(canvas, "Down", c.X + 12, c.Y);
            WidgetTimeBarTests.Mouse(canvas, "Move", c.X + 30, c.Y);
            WidgetTimeBarTests.Mouse(canvas, "Move", c.X + 52, c.Y);
            WidgetTimeBarTests.Mouse(canvas, "Up", c.X + 52, c.Y);

            // Mapping the old centre through the time-0 matrix shows where the stroke went; the
            // comparisons are to one decimal place.
            PointF moved = stroke.GetMatrix(0).Transform(c);
            Assert.Equal(c.X + 40, moved.X, 1);
            Assert.Equal(c.Y, moved.Y, 1);
            canvas.Dispose();
        }

        /// <summary>The widget menu's Rotate item, then a drag from the first point through the others.</summary>
        private static void RotateWithTheMenu(KCanvas canvas, params PointF[] points)
        {
            // The handler is private, so it is found by name through reflection and given a null
            // sender; the drag points are then truncated to whole pixels.
            canvas.SelWidget.GetType().GetMethod("miRotate_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(canvas.SelWidget, new object[] { null, EventArgs.Empty });
            CanvasInputTests.Drag(canvas, Array.ConvertAll(points, Point.Truncate));
        }

        [Fact]
        public void TheMenusRotateItemTurnsTheHandleWithADragAnywhereOnTheCanvas()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            PointF c = canvas.SelWidget.Center;

            // Far outside the handle, so only the hidden canvas-wide node can take the drag.
            RotateWithTheMenu(canvas, new PointF(c.X + 150, c.Y), new PointF(c.X + 100, c.Y + 100), new PointF(c.X, c.Y + 150));

            // The points lie 150 pixels out at 0, 45 and 90 degrees, a quarter turn; the single
            // graphical object shows the drag drew no new stroke.
            Assert.InRange(canvas.SelWidget.HandleRotation, 89f, 92f);
            Assert.Single(appState.Model.GraphicalObjects);
            canvas.Dispose();
        }

        [Fact]
        public void AHandleTurnAcrossTheLeftOfTheCentreIsRecordedAsASmallTurn()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = appState.OpCtrlr.AddStroke(0, DrTest.CreateStrokeData(new PointF(250, 150), new PointF(340, 220), .1));
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            PointF c = canvas.SelWidget.Center;

            // From above to below the line left of the centre: a turn of about -15 degrees.
            RotateWithTheMenu(canvas, new PointF(c.X - 150, c.Y - 20), new PointF(c.X - 150, c.Y), new PointF(c.X - 150, c.Y + 20));

            // The start and end angles are near -172.4 and 172.4 degrees, since atan(20/150) is
            // about 7.6; a plain difference would be near 345, so the stored turn must wrap to
            // about -15.
            Assert.InRange(((KChange)stroke.Changes[0]).InteractorData.Rotation, -16f, -14f);
            canvas.Dispose();
        }

        [Fact]
        public void ARecordedTransRotDragAcrossTheLeftOfTheCentreTurnsALittle()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            PointF c = canvas.SelWidget.Center;

            // Across the line left of the centre, inside the trans-rot ring: a turn of about -0.24 radians.
            appState.TimeCtrlr.RecordMode = KRecordMode.RecordReady;
            // With recording armed the drag is stored as a path; atan(3/25) is about 0.12 radians
            // on each side of the horizontal, about 0.24 across the wrap.
            WidgetTimeBarTests.Mouse(canvas, "Down", c.X - 25, c.Y - 3);
            WidgetTimeBarTests.Mouse(canvas, "Move", c.X - 25, c.Y + 3);
            WidgetTimeBarTests.Mouse(canvas, "Up", c.X - 25, c.Y + 3);

            // The test reads the last rotation entry as the turn at release, in radians; the range
            // allows for pixel rounding.
            double[] rotations = ((KPathTransRot)stroke.Changes[0]).Rotations;
            Assert.InRange(rotations[rotations.Length - 1], -0.3, -0.1);
            canvas.Dispose();
        }

        [Fact]
        public void APastedStrokeIsDrawnWhereTheModelPutsIt()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KStroke stroke = MainWindowTests.Draw(appState);
            appState.SelMgr.Selection = new KGraphic[] { stroke };

            MainWindowTests.Click(window, "Copy");
            MainWindowTests.Click(window, "Paste");
            KStroke pasted = (KStroke)appState.SelMgr.SelectionObject.Graphics[0];
            PointF offset = pasted.GetMatrix(0).Offset;
            // A non-zero offset shows the copy was moved off the origin, and the canvas node must
            // carry the same offset so the drawing follows the model.
            Assert.NotEqual(PointF.Empty, offset);
            Assert.Equal(offset, appState.Canvas.KObjectToPNode(pasted).Matrix.Offset);
            MainWindowTests.Close(window, appState);
        }
    }
}
