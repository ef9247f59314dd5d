/*
 * Drives a KCanvas with synthetic mouse events to check three things: a drag draws a stroke into
 * the app state's model, a lasso drag selects it, and an erase drag removes it. It also checks
 * that the canvas stops showing changes to a model once the app state's model has been replaced.
 * Drag sends one Down at the first point, a Move for each later point and an Up at the last point,
 * all through WidgetTimeBarTests.Mouse.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using Xunit;

namespace KSketch.Tests
{
    /// <summary>
    /// Drawing, lasso selection and erasing, with mouse drags on the canvas as the window feeds them.
    /// </summary>
    [Collection("UI")]
    public class CanvasInputTests
    {
        internal static void Drag(Control c, params Point[] points)
        {
            WidgetTimeBarTests.Mouse(c, "Down", points[0].X, points[0].Y);
            for (int i = 1; i < points.Length; i++)
                WidgetTimeBarTests.Mouse(c, "Move", points[i].X, points[i].Y);
            WidgetTimeBarTests.Mouse(c, "Up", points[points.Length - 1].X, points[points.Length - 1].Y);
        }

        [Fact]
        public void ADragDrawsAStrokeTheLassoSelectsItAndTheEraserRemovesIt()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);

            // The drag runs from x 100 to x 160, so the ranges below allow two units around each
            // end.
            Drag(canvas, new Point(100, 100), new Point(120, 110), new Point(140, 100), new Point(160, 110));
            KStroke stroke = Assert.IsType<KStroke>(Assert.Single(appState.Model.GraphicalObjects));
            RectangleF bounds = stroke.Bounds;
            Assert.InRange(bounds.Left, 98f, 102f);
            Assert.InRange(bounds.Right, 158f, 162f);

            canvas.SetOverrideLasso();
            // The lasso path starts and ends near (80, 80) and encloses the stroke's span of 100
            // to 160 by 100 to 110. The override is cleared afterwards so the erase drag uses the
            // normal pen mode.
            Drag(canvas, new Point(80, 80), new Point(180, 80), new Point(180, 130), new Point(80, 130), new Point(80, 82));
            canvas.ClearOverridePenMode();
            Assert.Contains(stroke, appState.SelMgr.SelectionObject.Graphics);

            appState.SelMgr.Selection = new KGraphic[0];
            canvas.NormalPenMode = KCanvasPenMode.Erase;
            // The selection is emptied first, and the vertical drag at x 130 then crosses the
            // stroke, which lies between y 100 and 110.
            Drag(canvas, new Point(130, 60), new Point(130, 105), new Point(130, 150));
            Assert.Empty(appState.Model.GraphicalObjects);
            canvas.Dispose();
        }

        [Fact]
        public void AReplacedModelNoLongerReachesTheCanvas()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            KModel old = appState.Model;
            KStroke stroke = MainWindowTests.Draw(appState);
            appState.Model = new KModel(true, true, false, false, 1);

            // Removing and re-adding the stroke on the old model must leave the canvas's drawing
            // node with no children after the swap.
            old.RemoveObject(stroke);
            old.AddObject(stroke);
            Assert.Equal(0, canvas.DrawingNode.ChildrenCount);
            canvas.Dispose();
        }
    }
}
