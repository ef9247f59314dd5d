using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Export;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using Xunit;

namespace KSketch.Tests
{
    [Collection("UI")]
    public class ExportTests
    {
        private class Tag
        {
            public int Code;
            public byte[] Body;
        }

        /// <summary>
        /// A blank model with one stroke, added and then dragged over a second as the program does.
        /// </summary>
        private static KAppState StrokeModel(out KStroke stroke)
        {
            KAppState appState = new KAppState(new KModel(true, true, false, false, 1f), KControlMode.Go,
                false, false, false, false, false, 0, false, false, true, 2, true);
            stroke = appState.OpCtrlr.AddStroke(0, DrTest.CreateStrokeData(new PointF(10, 10), new PointF(60, 30), .1));
            KSelection selection = new KSelection(appState.Model, KSelectionType.STROKES, new object[] { stroke });
            appState.OpCtrlr.StartSelectionOperation(0, selection);
            appState.OpCtrlr.AddTTranslate(selection, 0, 1000, DrTest.CreateStrokeData(new PointF(100, 100), new PointF(200, 200), 1));
            return appState;
        }

        /// <summary>
        /// Exports as the main window's Export Flash command does, checks the header, and reads
        /// the tags one after another up to the End tag, which must close the file.
        /// </summary>
        private static List<Tag> ExportTags(KAppState appState, out int frameCount)
        {
            MemoryStream stream = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                KExport.ExportSWF(g, writer, appState.Model, 1000f / appState.FrameLength, 640, 480,
                    new KExportSettings().SetUseVarWidth(appState.UseVarWidthExporter));
            }
            byte[] swf = stream.ToArray();

            Assert.Equal("FWS", Encoding.ASCII.GetString(swf, 0, 3));
            Assert.Equal(swf.Length, BitConverter.ToInt32(swf, 4));
            // The stage RECT: 5 bits of field size, then four fields; then the frame rate.
            int pos = 8 + (5 + 4 * (swf[8] >> 3) + 7) / 8 + 2;
            frameCount = BitConverter.ToUInt16(swf, pos);
            pos += 2;

            List<Tag> tags = new List<Tag>();
            Tag tag;
            do
            {
                int header = BitConverter.ToUInt16(swf, pos);
                int length = header & 0x3F;
                pos += 2;
                if (length == 0x3F)
                {
                    length = BitConverter.ToInt32(swf, pos);
                    pos += 4;
                }
                tag = new Tag { Code = header >> 6, Body = new byte[length] };
                Array.Copy(swf, pos, tag.Body, 0, length);
                tags.Add(tag);
                pos += length;
            } while (tag.Code != 0);
            Assert.Equal(swf.Length, pos);
            return tags;
        }

        /// <summary>
        /// The translation of a MATRIX record, in twips.
        /// </summary>
        private static int[] Translation(byte[] data, int offset)
        {
            int bit = offset * 8;
            Func<int, bool, int> read = (n, signed) =>
            {
                int v = 0;
                for (int i = 0; i < n; i++, bit++)
                    v = (v << 1) | ((data[bit / 8] >> (7 - bit % 8)) & 1);
                return signed && n > 0 && (v >> (n - 1)) == 1 ? v - (1 << n) : v;
            };
            // Skips the scale and rotate pairs when present.
            for (int i = 0; i < 2; i++)
                if (read(1, false) != 0)
                    bit += 2 * read(5, false);
            int nBits = read(5, false);
            return new int[] { read(nBits, true), read(nBits, true) };
        }

        [Fact]
        public void MovingStrokeExportsShapeFramesAndMoves()
        {
            KStroke stroke;
            KAppState appState = StrokeModel(out stroke);

            int frameCount;
            List<Tag> tags = ExportTags(appState, out frameCount);

            Assert.Contains(tags, t => t.Code == 2);
            int showFrames = tags.FindAll(t => t.Code == 1).Count;
            Assert.True(showFrames > 1);
            Assert.Equal(frameCount, showFrames);

            // Moves are PlaceObject2 tags with the move flag and no character; the last one holds
            // the stroke's final position.
            List<Tag> moves = tags.FindAll(t => t.Code == 26 && (t.Body[0] & 3) == 1);
            Assert.NotEmpty(moves);
            float[] final = KExportUtilities.GetMatrix(stroke, appState.Model.EndTime).MatrixReference.Elements;
            Assert.True(final[4] > 50);
            Assert.Equal(new int[] { (int)Math.Round(final[4] * 20), (int)Math.Round(final[5] * 20) },
                Translation(moves[moves.Count - 1].Body, 3));
        }

        /// <summary>
        /// The corners of a fitted outline of at most three points a side, which it draws as lines.
        /// </summary>
        private static List<PointF> Outline(PointF[] points)
        {
            // Ten pixels a side at the normal pressure of 100, as a 20 pixel pen exports.
            SWFGraphicsPath path = new QuadEnvelopeFitter(0, 1f, 0.5f, 1f, -0.1f, 0f, 0.5f, false)
                .fit(points, points.Select(p => 100f).ToArray(), points.Length);
            List<PointF> corners = new List<PointF>();
            PointF[] coords = new PointF[2];
            for (int i = 0; i < path.Size; i++)
                if (path.GetCoords(i, coords) != SWFGraphicsPath.CLOSE)
                    corners.Add(new PointF((float)Math.Round(coords[0].X, 2), (float)Math.Round(coords[0].Y, 2)));
            return corners;
        }

        [Fact]
        public void EnvelopeOutlineKeepsStraightSidesAndTrimsCrossingNormals()
        {
            // A straight stroke away from the origin keeps a corner beside each point on both sides.
            Assert.Equal(new PointF[] { new PointF(100, 90), new PointF(110, 90), new PointF(120, 90),
                new PointF(120, 110), new PointF(110, 110), new PointF(100, 110) },
                Outline(new PointF[] { new PointF(100, 100), new PointF(110, 100), new PointF(120, 100) }));

            // On a bend of radius 3 the inner normals cross, so the inner side keeps only its first
            // point while the outer side keeps all three.
            PointF[] arc = new PointF[3];
            for (int i = 0; i < 3; i++)
                arc[i] = new PointF(100 + 3 * (float)Math.Cos(i * Math.PI / 6), 100 + 3 * (float)Math.Sin(i * Math.PI / 6));
            Assert.Equal(4, Outline(arc).Count);
        }

        [Fact]
        public void ImageOnStrokeExportsItsPixelsAsZlibBitmap()
        {
            KStroke stroke;
            KAppState appState = StrokeModel(out stroke);
            Bitmap image = new Bitmap(3, 2);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                    image.SetPixel(x, y, Color.FromArgb(255, 40 * x, 90 * y, 7));
            appState.OpCtrlr.ApplyOperation(new ALDEREN.KSketch.Operations.KOpAddImageToStroke(stroke, image, appState.Model));
            appState.OpCtrlr.PushOperations();

            int frameCount;
            Tag bits = ExportTags(appState, out frameCount).Find(t => t.Code == 36);

            // Id, format 5 (ARGB), width and height, then zlib data: header, deflate, Adler-32.
            Assert.Equal(new byte[] { 5, 3, 0, 2, 0 }, bits.Body.Skip(2).Take(5));
            Assert.Equal(0x78, bits.Body[7]);
            MemoryStream pixels = new MemoryStream();
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(bits.Body, 9, bits.Body.Length - 13), CompressionMode.Decompress))
                inflate.CopyTo(pixels);
            byte[] argb = pixels.ToArray();
            uint a = 1, b = 0;
            foreach (byte v in argb)
            {
                a = (a + v) % 65521;
                b = (b + a) % 65521;
            }
            Assert.Equal((b << 16) | a, (uint)(bits.Body[bits.Body.Length - 4] << 24 | bits.Body[bits.Body.Length - 3] << 16
                | bits.Body[bits.Body.Length - 2] << 8 | bits.Body[bits.Body.Length - 1]));
            Assert.Equal(new byte[] { 255, 80, 90, 7 }, argb.Skip((1 * 3 + 2) * 4).Take(4));
            Assert.Equal(3 * 2 * 4, argb.Length);
        }
    }
}
