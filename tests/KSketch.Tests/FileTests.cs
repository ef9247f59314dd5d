/*
 * Round-trips a drawn model with one translate motion through the main window's save and open,
 * once for .ksk and once for .openksk. Further tests check that the OpenKsk importer reads text
 * written under a comma-decimal culture and reworked forms of that text. Others cover text
 * escaping, comma-decimal number lists, loading a missing file or a web address served by a local
 * HttpListener, stepping the session player, exporting a Flash file and the modified flag. Several
 * tests build a KAppState and a KSketch window and close them with MainWindowTests.Close at the
 * end.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Util;
using Xunit;

namespace KSketch.Tests
{
    [Collection("UI")]
    public class FileTests
    {
        /// <summary>
        /// IsInstanceOfType also counts subclasses of type; an empty list gives 0.
        /// </summary>
        private static int Count(System.Collections.IList objects, Type type)
        {
            int n = 0;
            foreach (object obj in objects)
                if (type.IsInstanceOfType(obj))
                    n++;
            return n;
        }

        [Theory]
        [InlineData(".ksk")]
        [InlineData(".openksk")]
        public void SavedModelOpensWithSameStrokesAndMotions(string extension)
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            KStroke stroke = MainWindowTests.Draw(appState);
            appState.SelMgr.Selection = new KGraphic[] { stroke };
            KSelection sel = appState.SelMgr.SelectionObject;
            appState.OpCtrlr.StartSelectionOperation(0, sel);
            appState.OpCtrlr.AddTTranslate(sel, 0, 1000, DrTest.CreateStrokeData(new PointF(100, 100), new PointF(200, 150), 1));
            // The end time is captured before saving so it can be compared after reopening, which
            // checks that the motion's timing survives the round trip.
            int endTime = appState.Model.EndTime;
            Assert.Equal(1, Count(appState.Model.ChangeObjects, typeof(KPathTranslate)));

            // A GUID file name in the temp folder keeps runs from clashing; the theory runs once
            // per extension.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            Assert.True(window.SaveFile(file));
            // NewModel comes before OpenFile so that the asserted counts describe the opened file
            // rather than the drawing made above.
            window.NewModel();
            Assert.True(window.OpenFile(file));

            Assert.Equal(1, Count(appState.Model.GraphicalObjects, typeof(KStroke)));
            Assert.Equal(1, Count(appState.Model.ChangeObjects, typeof(KPathTranslate)));
            Assert.Equal(endTime, appState.Model.EndTime);
            Assert.Equal(file, appState.FileName);
            // A file opened from disk carries no server pass key, unlike the web load in
            // WebAddressLoadsWithPassKey.
            Assert.Null(appState.ServerPassKey);
            File.Delete(file);
            MainWindowTests.Close(window, appState);
        }

        /// <summary>
        /// Imports the text with the default OpenKsk environment into a new KModel and returns the
        /// model ImportOpenKsk gives back.
        /// </summary>
        private static KModel ReadOpenKsk(string text)
        {
            return new OpenKskImporter(OpenKskEnvironment.CreateDefaultOpenKsk(), new StringReader(text),
                new KModel(true, true, false, false, 1)).ImportOpenKsk();
        }

        [Fact]
        public void OpenKskReadsCommaCultureSaveAndGraphsWithoutEdgesOrWithEmptyElements()
        {
            KAppState appState = MainWindowTests.NewAppState();
            KStroke stroke = MainWindowTests.Draw(appState);
            StringWriter writer = new StringWriter();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The export runs under de-DE, whose decimal separator is a comma. The culture is put
            // back in finally so a failing export cannot leave it set for later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                new OpenKskExporter(OpenKskEnvironment.CreateDefaultOpenKsk(), writer, appState.Model).ExportOpenKSK();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The first read takes the text unchanged. The second drops every edge element that
            // has an open and a close tag with nothing between, so a graph without edges must
            // still yield the stroke. The third rewrites every such empty pair as a self-closing
            // tag, which must read the same.
            Assert.Equal(1, ReadOpenKsk(writer.ToString()).IDToKObject(stroke.ID).Changes.Count);
            KModel read = ReadOpenKsk(Regex.Replace(writer.ToString(), "<edge [^>]*></edge>", ""));
            Assert.Equal(1, Count(read.GraphicalObjects, typeof(KStroke)));
            read = ReadOpenKsk(Regex.Replace(writer.ToString(), @"<(\w+)([^<>]*)></\1>", "<$1$2/>"));
            Assert.Equal(1, read.IDToKObject(stroke.ID).Changes.Count);
            Assert.Equal(1, read.ChangeObjects.Count);
        }

        [Fact]
        public void OpenKskTextItemIsEscaped()
        {
            StringWriter writer = new StringWriter();
            OpenKskExporter exporter = new OpenKskExporter(OpenKskEnvironment.CreateDefaultOpenKsk(), writer, new KModel(true, true, false, false, 1));
            // Item writes an element whose text holds markup characters. LoadXml fails unless
            // these are escaped, and InnerText gives back the unescaped string.
            exporter.Item("name", "<a> & b");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(writer.ToString());
            Assert.Equal("<a> & b", doc.DocumentElement.InnerText);
        }

        [Fact]
        public void CommaDecimalListKeepsItsDecimals()
        {
            // EUROPEAN_DECIMALS is a non-public static flag. It is set through reflection and
            // restored in finally so other tests see its old value.
            FieldInfo field = typeof(OpenKskEnvironment).GetField("EUROPEAN_DECIMALS", BindingFlags.NonPublic | BindingFlags.Static);
            object old = field.GetValue(null);
            field.SetValue(null, true);
            try
            {
                // The expected values show the four comma-separated parts taken in pairs, whole
                // part then fraction: 1 and 5 give 1.5, and 2 and 25 give 2.25.
                Assert.Equal(new float[] { 1.5f, 2.25f }, OpenKskEnvironment.UnFormatFloats("1,5,2,25"));
                Assert.Equal(new double[] { 0.5 }, OpenKskEnvironment.UnFormatDoubles("0,5"));
            }
            finally
            {
                field.SetValue(null, old);
            }
        }

        [Fact]
        public void MissingFileGivesNullModel()
        {
            // The GUID name in the temp folder names a file that does not exist.
            KLoadResult result = ALDEREN.KSketch.Components.KSketch.LoadFromFileOrWeb(null, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ksk"));
            Assert.Null(result.Model);
        }

        [Fact]
        public void WebAddressLoadsWithPassKey()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            MainWindowTests.Draw(appState);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ksk");
            Assert.True(window.SaveFile(file));
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            MainWindowTests.Close(window, appState);

            // Binding to port 0 lets the system pick a free loopback port. It is released at once
            // and reused in the HttpListener prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = String.Format("http://{0}:{1}/", IPAddress.Loopback, port);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The thread answers one request with the saved file's bytes. If the listener stops
            // before any request arrives, GetContext throws and the catch lets the thread end.
            Thread server = new Thread(() =>
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { } // the listener stopped without a request
            });
            server.Start();

            // The server ignores the path, so drawing.ksk only gives the address a file name.
            string address = prefix + "drawing.ksk";
            KLoadResult result = ALDEREN.KSketch.Components.KSketch.LoadFromFileOrWeb(null, address);
            // Stopping the listener before Join lets the thread end even if no request reached it.
            listener.Stop();
            server.Join();
            Assert.NotNull(result.Model);
            Assert.Equal(1, result.Model.GraphicalObjects.Count);
            // A web load returns the whole address as its pass key.
            Assert.Equal(address, result.PassKey);
        }

        [Fact]
        public void SessionPlayerStepsThroughLogOfOpenedFile()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            MainWindowTests.Draw(appState);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ksk");
            Assert.True(window.SaveFile(file));
            window.NewModel();
            Assert.True(window.OpenFile(file));
            File.Delete(file);

            KSessionPlayer player = new KSessionPlayer(appState);
            player.Show();
            string text = null;
            // The player is driven through its controls: every button labelled "Step ->" is
            // clicked, and then the text of the last TextBox among the controls is read.
            foreach (System.Windows.Forms.Control c in player.Controls)
                if (c.Text == "Step ->")
                    ((System.Windows.Forms.Button)c).PerformClick();
            foreach (System.Windows.Forms.Control c in player.Controls)
                if (c is System.Windows.Forms.TextBox)
                    text = c.Text;
            Assert.Contains(KLEntryType.OpTriggerDrawInk.ToString(), text);
            player.Close();
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void ExportFlashWritesSwfMovie()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            MainWindowTests.Draw(appState);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".swf");
            window.ExportFlash(file);
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            // FWS marks an uncompressed SWF file, and the little-endian 32-bit integer at offset 4
            // holds the file's whole length.
            Assert.Equal("FWS", System.Text.Encoding.ASCII.GetString(bytes, 0, 3));
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 4));
            MainWindowTests.Close(window, appState);
        }

        [Fact]
        public void ModelModifiedFollowsOperationAndSave()
        {
            KAppState appState = MainWindowTests.NewAppState();
            ALDEREN.KSketch.Components.KSketch window = new ALDEREN.KSketch.Components.KSketch(appState);
            // A new window starts unmodified. Drawing sets the flag and ends the title with an
            // asterisk, and saving clears the flag and leaves the bare file name as the title.
            Assert.False(appState.ModelModified);
            MainWindowTests.Draw(appState);
            Assert.True(appState.ModelModified);
            Assert.EndsWith("*", window.Text);

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ksk");
            Assert.True(window.SaveFile(file));
            Assert.False(appState.ModelModified);
            Assert.Equal(Path.GetFileName(file), window.Text);
            File.Delete(file);
            MainWindowTests.Close(window, appState);
        }
    }
}
