using System;
using System.Drawing;
using System.Reflection;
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
        static void Drag(Control c, params Point[] points)
        {
            Mouse(c, "Down", points[0]);
            for (int i = 1; i < points.Length; i++)
                Mouse(c, "Move", points[i]);
            Mouse(c, "Up", points[points.Length - 1]);
        }

        static void Mouse(Control c, string what, Point p)
        {
            MethodInfo m = c.GetType().GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(MouseEventArgs) }, null);
            m.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        }

        [Fact]
        public void ADragDrawsAStrokeTheLassoSelectsItAndTheEraserRemovesIt()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            canvas.Size = new Size(400, 300);

            Drag(canvas, new Point(100, 100), new Point(120, 110), new Point(140, 100), new Point(160, 110));
            KStroke stroke = Assert.IsType<KStroke>(Assert.Single(appState.Model.GraphicalObjects));
            RectangleF bounds = stroke.Bounds;
            Assert.InRange(bounds.Left, 98f, 102f);
            Assert.InRange(bounds.Right, 158f, 162f);

            canvas.SetOverrideLasso();
            Drag(canvas, new Point(80, 80), new Point(180, 80), new Point(180, 130), new Point(80, 130), new Point(80, 82));
            canvas.ClearOverridePenMode();
            Assert.Contains(stroke, appState.SelMgr.SelectionObject.Graphics);

            appState.SelMgr.Selection = new KGraphic[0];
            canvas.NormalPenMode = KCanvasPenMode.Erase;
            Drag(canvas, new Point(130, 60), new Point(130, 105), new Point(130, 150));
            Assert.Empty(appState.Model.GraphicalObjects);
            canvas.Dispose();
        }
    }
}
