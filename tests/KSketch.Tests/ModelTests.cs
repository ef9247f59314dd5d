/*
 * Checks the model layer without a window: undo and redo of an added stroke, a recorded
 * translation sampled over time, round trips through the OpenKsk text format and BinaryFormatter,
 * derived stroke data, model cleanup, derived app states, composite and modify-change operations,
 * and KInterval boundaries. Most tests start from MainWindowTests.NewAppState and
 * MainWindowTests.Draw and finish by checking InvariantsObserved. Tests that compare positions
 * over time create a KCanvas before DrawAndTranslate and dispose it at the end. At and Near turn
 * an object into its centroid at a time and compare points within a tolerance of 2 on each axis.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;
using UMD.HCIL.Piccolo.Util;
using Xunit;

namespace KSketch.Tests
{
    [Collection("UI")]
    public class ModelTests
    {
        private static PointF At(KObject obj, int time)
        {
            // An object's position at a time is the centroid of a set holding just that object.
            return KUtilities.Centroid(new KObject[] { obj }, time);
        }

        private static void Near(float x, float y, PointF p)
        {
            // The ±2 tolerance absorbs rounding from sampled motion.
            Assert.InRange(p.X, x - 2, x + 2);
            Assert.InRange(p.Y, y - 2, y + 2);
        }

        /// <summary>
        /// A stroke drawn at 0 and translated by (100, 50) from 500 to 1500.
        /// </summary>
        private static KStroke DrawAndTranslate(KAppState appState)
        {
            KStroke stroke = MainWindowTests.Draw(appState);
            // Time is moved to 500 before selecting, so the selection operation starts where the
            // translation begins.
            appState.TimeCtrlr.GotoRequest(500);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            KSelection sel = appState.SelMgr.SelectionObject;
            appState.OpCtrlr.StartSelectionOperation(500, sel);
            // A drag from (100,100) to (200,150) is an offset of (100,50), recorded over the times
            // 500 to 1500.
            appState.OpCtrlr.AddTTranslate(sel, 500, 1500, DrTest.CreateStrokeData(new PointF(100, 100), new PointF(200, 150), 1));
            return stroke;
        }

        [Fact]
        public void AddedStrokeIsUndoneAndRedone()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            Assert.True(appState.Model.GraphicalObjects.Contains(stroke));
            Assert.Same(stroke, appState.Model.IDToKObject(stroke.ID));
            // A freshly drawn stroke carries exactly one change, and lookup by its ID returns the
            // same instance.
            Assert.Equal(1, stroke.Changes.Count);
            Assert.True(appState.Model.InvariantsObserved());

            Assert.True(appState.OpCtrlr.Undo());
            Assert.False(appState.Model.GraphicalObjects.Contains(stroke));
            // Undo must take both the stroke and its change out of the model and unlink the change
            // from the stroke. Redo must restore both.
            Assert.Empty(appState.Model.ChangeObjects);
            Assert.Equal(0, stroke.Changes.Count);

            Assert.True(appState.OpCtrlr.Redo());
            Assert.True(appState.Model.GraphicalObjects.Contains(stroke));
            Assert.Equal(1, stroke.Changes.Count);
            Assert.True(appState.Model.InvariantsObserved());
        }

        [Fact]
        public void RecordedTranslationMovesTheStrokeFromItsStartOn()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            KStroke stroke = DrawAndTranslate(appState);
            PointF p0 = At(stroke, 0);

            // Before 500 the stroke has not moved. At 1000, halfway through 500 to 1500, it has
            // moved half of (100,50), that is (50,25). At 1500 it has moved the full offset.
            Assert.Equal(p0, At(stroke, 400));
            Near(p0.X + 50, p0.Y + 25, At(stroke, 1000));
            Near(p0.X + 100, p0.Y + 50, At(stroke, 1500));
            // The model's end time is pushed out to the end of the translation.
            Assert.Equal(1500, appState.Model.EndTime);
            Assert.True(appState.Model.InvariantsObserved());
            canvas.Dispose();
        }

        [Fact]
        public void OpenKskRoundTripKeepsObjectsTimesAndPositions()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            KStroke stroke = DrawAndTranslate(appState);
            // A second, untranslated stroke makes the round trip cover more than one graphical
            // object.
            MainWindowTests.Draw(appState);
            KModel model = appState.Model;
            // PlayLoop and Speed are set here so reading them back checks that they travel with
            // the file.
            model.PlayLoop = true;
            model.Speed = 0.5f;

            // Exports to an in-memory string and imports into a fresh model, so no file is
            // involved.
            StringWriter writer = new StringWriter();
            new OpenKskExporter(OpenKskEnvironment.CreateDefaultOpenKsk(), writer, model).ExportOpenKSK();
            KModel read = new OpenKskImporter(OpenKskEnvironment.CreateDefaultOpenKsk(), new StringReader(writer.ToString()),
                new KModel(true, true, false, false, 1)).ImportOpenKsk();

            Assert.Equal(model.GraphicalObjects.Count, read.GraphicalObjects.Count);
            Assert.Equal(model.ChangeObjects.Count, read.ChangeObjects.Count);
            // Each change must come back under the same ID with the same type and interval.
            // Intervals are compared through their string form.
            foreach (KObject obj in model.ChangeObjects)
            {
                KObject copy = read.IDToKObject(obj.ID);
                Assert.Equal(obj.GetType(), copy.GetType());
                Assert.Equal(obj.GetInterval().ToString(), copy.GetInterval().ToString());
            }
            // Positions are compared before the translation, during it, and at its end.
            foreach (int time in new int[] { 0, 400, 1000, 1500 })
            {
                Near(At(stroke, time).X, At(stroke, time).Y, At(read.IDToKObject(stroke.ID), time));
            }
            Assert.Equal(1500, read.EndTime);
            Assert.True(read.PlayLoop);
            Assert.Equal(0.5f, read.Speed);
            Assert.True(read.InvariantsObserved());
            canvas.Dispose();
        }

        [Fact]
        public void ModelBinarySerialisesWhole()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KCanvas canvas = new KCanvas(appState);
            KStroke stroke = DrawAndTranslate(appState);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            // The whole model graph is written to memory and read back from the start of the
            // stream.
            formatter.Serialize(stream, appState.Model);
            stream.Position = 0;
            KModel read = (KModel)formatter.Deserialize(stream);

            KObject readStroke = read.IDToKObject(stroke.ID);
            Assert.True(read.GraphicalObjects.Contains(readStroke));
            // The read stroke must point at the read model, not at the original.
            Assert.Same(read, readStroke.Model);
            Assert.Equal(appState.Model.ChangeObjects.Count, read.ChangeObjects.Count);
            Near(At(stroke, 1500).X, At(stroke, 1500).Y, At(readStroke, 1500));
            Assert.True(read.InvariantsObserved());
            // A freshly generated ID must be unused in the read model.
            Assert.Null(read.IDToKObject(read.GenerateUniqueID()));
            canvas.Dispose();
        }

        [Fact]
        public void ImageThatCannotBeEncodedFailsTheSave()
        {
            Bitmap image = new Bitmap(2, 2);
            // A disposed bitmap is handed to KImageHolder, and serialising the holder must surface
            // as a SerializationException.
            image.Dispose();
            Assert.Throws<SerializationException>(() => new BinaryFormatter().Serialize(new MemoryStream(), new KImageHolder(image)));
        }

        [Fact]
        public void DerivedStrokeDataKeepsItsTransformAndEmptyDataIndexesToZero()
        {
            KStrokeData drawn = DrTest.CreateStrokeData(new PointF(100, 100), new PointF(200, 150), .1);
            PMatrix turn = new PMatrix();
            turn.RotateBy(90);
            // Same ink data, bounds and properties as drawn, but with a 90-degree rotation as its
            // transform.
            KStrokeData turned = new KStrokeData(drawn.Data, drawn.Bounds, drawn.InkAttributes, drawn.TabletProperties, drawn.InkToPixelScale, turn);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, turned);
            stream.Position = 0;
            // The same check runs on the in-memory data and on its BinaryFormatter copy, so the
            // rotation must survive serialisation.
            foreach (KStrokeData data in new KStrokeData[] { turned, (KStrokeData)formatter.Deserialize(stream) })
            {
                // The reference point always comes from the original turned data. Deriving either
                // copy with a pure translation by (10,20) must shift point 4 by exactly that
                // offset.
                PointF p = turned.GetPixelPoint(4);
                Near(p.X + 10, p.Y + 20, data.Derive(new PMatrix(1, 0, 0, 1, 10, 20)).GetPixelPoint(4));
            }
            // Default stroke data must answer GetIndex(5, 0, 10) with 0.
            Assert.Equal(0, KStrokeData.CreateDefaultStrokeData().GetIndex(5, 0, 10));
        }

        [Fact]
        public void CleanupRepairsAOneSidedLinkBeforeJudgingOrphans()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KChange change = stroke.Changes[0];
            // Removing the stroke from the change's targets leaves a one-sided link: the stroke
            // still lists the change. Cleanup must restore the link and keep the change, not drop
            // it as an orphan.
            change.Targets.Remove(stroke);

            new ModelCleanup().Cleanup(appState.Model);
            Assert.True(appState.Model.ChangeObjects.Contains(change));
            Assert.True(change.Targets.Contains(stroke));
            Assert.Equal(1, stroke.Changes.Count);
            Assert.True(appState.Model.InvariantsObserved());
        }

        [Fact]
        public void DerivedStateEditsItsOwnCopy()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            // The derived state has its own model copy. Removing the copy there must leave the
            // original stroke and its change untouched.
            KAppState derived = appState.Derive();

            KObject copy = derived.Model.IDToKObject(stroke.ID);
            Assert.NotSame(stroke, copy);
            Assert.True(derived.Model.RemoveObject(copy));
            Assert.Same(stroke, appState.Model.IDToKObject(stroke.ID));
            Assert.Equal(1, stroke.Changes.Count);
        }

        [Fact]
        public void FailingPartOfACompositeRollsBackTheRest()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KModel model = appState.Model;
            // A new stroke under a fresh ID is added first, then the already-present stroke is
            // added again. The composite must report failure and leave the first add undone.
            KStroke other = new KStroke(model.GenerateUniqueID(), 0, 0, DrTest.CreateStrokeData(new PointF(0, 0), new PointF(5, 5), .1));

            KCompositeOp op = new KCompositeOp();
            op.Add(new KOpAddObject(other, model));
            op.Add(new KOpAddObject(stroke, model));
            Assert.False(op.Apply(appState));
            Assert.False(model.GraphicalObjects.Contains(other));
        }

        [Fact]
        public void ModifyChangeUndoKeepsLinksThatWereThereBefore()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            KModel model = appState.Model;
            KChange change = stroke.Changes[0];

            // Only the centre changes, to (1,2). The targets, interactor data and starting matrix
            // are passed unchanged, so undo must leave the existing links exactly as they were.
            KOpModifyChange op = new KOpModifyChange(change, model, new KObject[] { stroke }, null,
                new PointF(1, 2), change.InteractorData, change.StartingMatrix);
            Assert.True(op.Apply(appState));
            Assert.Equal(new PointF(1, 2), change.Center);
            Assert.True(op.Undo(appState));
            Assert.True(change.Targets.Contains(stroke));
            Assert.Same(change, stroke.Changes[0]);
            Assert.True(model.InvariantsObserved());
        }

        [Fact]
        public void AnInstantOverlapsItsOwnTimeButContainsNone()
        {
            KInterval instant = new KInterval(5, 5);
            // A zero-length interval at 5 overlaps 5 but does not contain it. The interval 0..5
            // does not overlap 5. Intersecting 0..5 with 3..9 gives 3..5.
            Assert.True(instant.Overlaps(5));
            Assert.False(instant.Contains(5));
            Assert.False(new KInterval(0, 5).Overlaps(5));
            Assert.Equal(new KInterval(3, 5).ToString(), new KInterval(0, 5).Intersect(new KInterval(3, 9)).ToString());
        }
    }
}
