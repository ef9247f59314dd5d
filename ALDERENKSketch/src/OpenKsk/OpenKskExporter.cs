/*
 * Writes a KModel to a TextWriter as one OpenKSK XML document with a fixed section order. Each
 * graphical object and then each change object is written as a kobject element by its own
 * OpenKskExport callback; those callbacks store shared side data (interactor, stroke, ink, tablet
 * and image data) in per-kind ExportQueue instances and write only the integer ids Store returns.
 * Later sections write each queue's entries sorted by id, then the model settings and a GraphML
 * graph of which object holds which change. Queued data is written only if it was stored before
 * its section is reached.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;

using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Util;

namespace ALDEREN.KSketch.OpenKsk
{
    /// <summary>
    /// A KExporter is a utility class to export K-Sketch file format objects.
    /// </summary>
    public class OpenKskExporter
    {
        protected OpenKskEnvironment env;
        protected KModel model;
        protected TextWriter writer;

        // KSketch-specific types
        protected ExportQueue idataQueue     = new ExportQueue(OpenKskEnvironment.INTERACTOR_DATA);
        /// <summary>
        /// Each queue numbers its own objects from 0, so ids are unique only within one kind of
        /// data and a stored id is read against the section it belongs to.
        /// </summary>
        protected ExportQueue sidataQueue    = new ExportQueue(OpenKskEnvironment.SHARED_INTERACTOR_DATA);
        protected ExportQueue sdataQueue     = new ExportQueue(OpenKskEnvironment.STROKE_DATA);

        // Piccolo-specific types
        protected ExportQueue tpropQueue     = new ExportQueue(OpenKskEnvironment.TABLET_PROPERTIES);
        protected ExportQueue inkAttributesQueue = new ExportQueue(OpenKskEnvironment.INK_ATTRIBUTES);

        protected ExportQueue imageHolderQueue = new ExportQueue(OpenKskEnvironment.IMAGE_HOLDER);

        /// <summary>
        /// All three arguments are required; a null one throws ArgumentException before any field
        /// is set.
        /// </summary>
        public OpenKskExporter(OpenKskEnvironment _env, TextWriter _writer, KModel _model)
        {
            if (_env == null)
            {
                throw new ArgumentException();
            }

            if (_writer == null)
            {
                throw new ArgumentException();
            }

            if (_model == null)
            {
                throw new ArgumentException();
            }

            env = _env;
            writer = _writer;
            model = _model;
        }

        /// <summary>
        /// The objects section must come first, because it fills the queues that the next six
        /// sections drain. Each close tag mirrors its open tag, so every section nests directly
        /// under the openksk root.
        /// </summary>
        public void ExportOpenKSK()
        {
            string xmlOp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            writer.WriteLine(xmlOp);

            OpenTag(OpenKskEnvironment.OPEN_KSK);
            
            OpenTag(OpenKskEnvironment.SECTION_OBJECTS);
            ExportObjects();
            CloseTag(OpenKskEnvironment.SECTION_OBJECTS);
            
            OpenTag(OpenKskEnvironment.SECTION_INTERACTOR_DATA);
            ExportInteractorData();
            CloseTag(OpenKskEnvironment.SECTION_INTERACTOR_DATA);
            
            OpenTag(OpenKskEnvironment.SECTION_SHARED_INTERACTOR_DATA);
            ExportSharedInteractorData();
            CloseTag(OpenKskEnvironment.SECTION_SHARED_INTERACTOR_DATA);
            
            OpenTag(OpenKskEnvironment.SECTION_STROKE_DATA);
            ExportStrokeData();
            CloseTag(OpenKskEnvironment.SECTION_STROKE_DATA);
            
            OpenTag(OpenKskEnvironment.SECTION_INK_ATTRIBUTES);
            ExportInkAttributes();
            CloseTag(OpenKskEnvironment.SECTION_INK_ATTRIBUTES);
            
            OpenTag(OpenKskEnvironment.SECTION_TABLET_PROPERTIES);
            ExportTabletProperties();
            CloseTag(OpenKskEnvironment.SECTION_TABLET_PROPERTIES);
            
            OpenTag(OpenKskEnvironment.SECTION_IMAGE_HOLDER);
            ExportImageHolders();
            CloseTag(OpenKskEnvironment.SECTION_IMAGE_HOLDER);

            OpenTag(OpenKskEnvironment.SECTION_MODEL_SETTINGS);
            ExportModelSettings();
            CloseTag(OpenKskEnvironment.SECTION_MODEL_SETTINGS);
            
            OpenTag(OpenKskEnvironment.SECTION_CONNECTIVITY);
            ExportConnectivity();
            CloseTag(OpenKskEnvironment.SECTION_CONNECTIVITY);

            CloseTag(OpenKskEnvironment.OPEN_KSK);
        }

        protected void ExportObjects()
        {
            // Graphical objects are written before change objects, each in the order the model's
            // collections enumerate them.
            foreach (KObject kobject in model.GraphicalObjects)
            {
                ExportObject(kobject);
            }
            foreach (KObject kobject in model.ChangeObjects)
            {
                ExportObject(kobject);
            }
        }
        protected void ExportObject(KObject kobject)
        {
            if (kobject == null)
            {
                throw new ArgumentException("Cannot export the given object.");
            }

            // The object must implement OpenKskExportable, or the cast throws
            // InvalidCastException; its callback writes the element body between the tags opened
            // and closed here.
            OpenObject(kobject);
            ((OpenKskExportable)kobject).OpenKskExport(this);
            CloseObject(kobject);
        }

        protected void ExportInteractorData()
        {
            this.ExportExportQueue(this.idataQueue);
        }
        protected void ExportSharedInteractorData()
        {
            this.ExportExportQueue(this.sidataQueue);
        }
        protected void ExportStrokeData()
        {
            this.ExportExportQueue(this.sdataQueue);
        }
        protected void ExportInkAttributes()
        {
            this.ExportExportQueue(this.inkAttributesQueue);
        }
        protected void ExportTabletProperties()
        {
            this.ExportExportQueue(this.tpropQueue);
        }
        protected void ExportImageHolders()
        {
            this.ExportExportQueue(this.imageHolderQueue);
        }
        /// <summary>
        /// Works on a snapshot: the id-to-object map is rebuilt and sorted once, so ids stored
        /// while this loop runs are not written. Sorting puts entries in the order they were first
        /// stored, ids 0, 1, 2 and so on, each under the queue's tag with an id attribute equal to
        /// what Store returned.
        /// </summary>
        protected void ExportExportQueue(ExportQueue queue)
        {
            Hashtable idsToObjs = queue.IdToObjMap;
            // sort ids
            ArrayList tmp = new ArrayList(idsToObjs.Keys);
            tmp.Sort();

            foreach (int id in tmp)
            {
                // Piccolo property types are wrapped by the environment; any other object that
                // does not implement OpenKskExportable makes CreateExportable throw.
                OpenKskExportable exportable = env.CreateExportable(idsToObjs[id]);
                OpenTag(queue.TagName, new object[]
                    {
                        OpenKskEnvironment.ATTR_KOBJECT_ID, id,
                    }
                );
                exportable.OpenKskExport(this);
                CloseTag(queue.TagName);
            }
        }

        /// <summary>
        /// Write out the model settings
        /// </summary>
        private void ExportModelSettings()
        {
            // The model writes its own settings through the same tag and Item helpers.
            model.OpenKskExport(this);
        }
        /// <summary>
        /// Only the graph element is written here, without the GraphML header, because it sits
        /// inside the openksk document.
        /// </summary>
        private void ExportConnectivity()
        {
            // output as graphml for KSketch
            WriteGraphMLGraph(model.GraphicalObjects);
        }

        /// <summary>
        /// Writes the opening kobject tag with the object's ID and its registered type name;
        /// getKskType returns null for an unregistered class.
        /// </summary>
        public void OpenObject(KObject kobject)
        {
            Type type = kobject.GetType();
            int objID = kobject.ID;
            OpenTag(OpenKskEnvironment.KOBJECT,
                new object[]
                {
                    OpenKskEnvironment.ATTR_KOBJECT_ID, objID,
                    OpenKskEnvironment.ATTR_KOBJECT_TYPE, env.getKskType(type),
                }
            );
        }
        public void CloseObject(KObject kobject)
        {
            CloseTag(OpenKskEnvironment.KOBJECT);
        }
        
        /// <summary>
        /// Writes a kobject tag with a type name but no id; CloseBase writes the matching close
        /// tag.
        /// </summary>
        public void OpenBase(Type type)
        {
            OpenTag(OpenKskEnvironment.KOBJECT,
                new object[]
                {
                    OpenKskEnvironment.ATTR_KOBJECT_TYPE, env.getKskType(type),
                }
            );
        }
        public void CloseBase(Type type)
        {
            CloseTag(OpenKskEnvironment.KOBJECT);
        }
        
        /// <summary>
        /// The Enqueue methods return the id to write in place of the object: the same object
        /// stored twice gets the same id, and null gets -1 and is never written.
        /// </summary>
        public int EnqueueInteractorData(KInteractorData idata)
        {
            return this.idataQueue.Store(idata);
        }
        public int EnqueueSharedInteractorData(object sidata)
        {
            return this.sidataQueue.Store(sidata);
        }
        public int EnqueueStrokeData(KStrokeData sdata)
        {
            return this.sdataQueue.Store(sdata);
        }
        
        public int EnqueueInkAttributes(PInkAttributes inkAttributes)
        {
            return this.inkAttributesQueue.Store(inkAttributes);
        }
        public int EnqueueTabletProperties(PTabletProperties tprop)
        {
            return this.tpropQueue.Store(tprop);
        }

        public int EnqueueImageHolder(KImageHolder imageHolder)
        {
            return this.imageHolderQueue.Store(imageHolder);
        }

        /// <summary>
        /// Assigns consecutive ids from 0 to distinct objects of one kind and keeps them until the
        /// section is written. Sameness is decided by the Hashtable, that is, by the object's
        /// Equals and GetHashCode.
        /// </summary>
        protected class ExportQueue
        {
            string tagName;

            int count = 0;

            Hashtable objToIdMap = new Hashtable();

            public ExportQueue(string _tagName)
            {
                this.tagName = _tagName;
            }

            public int Store(object obj)
            {
                if (obj == null)
                {
                    return -1;
                }
                // Hashtable returns null for a missing key, so a non-null result means the object
                // already has an id.
                object oid = objToIdMap[obj];
                if (oid != null)
                {
                    return (int)oid;
                }

                int id = count++;
                objToIdMap[obj] = id;
                return id;
            }

            public string TagName
            {
                get
                {
                    return tagName;
                }
            }
            /// <summary>
            /// Exposes the live map, so changes made through it alter the ids Store hands out and
            /// the entries that get written.
            /// </summary>
            public Hashtable ObjToIdMapModifiable
            {
                get
                {
                    return objToIdMap;
                }
            }
            /// <summary>
            /// Builds a new reversed map on every read; ids are unique, so no entry is lost in the
            /// reversal.
            /// </summary>
            public Hashtable IdToObjMap
            {
                get
                {
                    Hashtable idToObjMapUnmod = new Hashtable();
                    IDictionaryEnumerator e = objToIdMap.GetEnumerator();
                    while (e.MoveNext())
                    {
                        idToObjMapUnmod[(int)e.Value] = e.Key;
                    }

                    return idToObjMapUnmod;
                }
            }
        }

        /// <summary>
        /// Wraps the graph in a standalone GraphML document with its namespace and schema
        /// declarations.
        /// </summary>
        public void WriteGraphML(ICollection kgraphics)
        {
            string header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<graphml xmlns=\"http://graphml.graphdrawing.org/xmlns\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                            "xsi:schemaLocation=\"http://graphml.graphdrawing.org/xmlns http://graphml.graphdrawing.org/xmlns/1.0/graphml.xsd\">";
            string footer = "</graphml>";
            
            writer.Write(header);
            WriteGraphMLGraph(kgraphics);
            writer.Write(footer);
        }

        /// <summary>
        /// Walks outward from the given graphics level by level: each round visits the objects in
        /// cur, records new ids in found and lut, queues their changes into nxt and links holder to
        /// change in children. An id already in found is skipped, so an object reached twice or
        /// through a cycle is expanded once, and the loop ends when a round finds nothing new.
        /// Every reached object becomes a node and every holder-change pair an edge.
        /// </summary>
        public void WriteGraphMLGraph(ICollection kgraphics)
        {
            Hashtable lut = new Hashtable();
            KMultiMap children = new KMultiMap();
            
			KObjectSet found = new KObjectSet();
			KObjectSet cur = new KObjectSet();
			KObjectSet nxt = new KObjectSet();

            // add all graphics
            cur.AddRange(kgraphics);

            // and start exploring...
            while(0 < cur.Count)
            {
                foreach (KObject kobj in cur)
                {
                    int oid = kobj.ID;
                    if (!found.Contains(oid))
                    {
                        lut[oid] = kobj;
                        found.Add(oid);

                        // ... a graphic is a set of changes ...
                        ICollection changes = kobj.Changes;
                        
                        nxt.AddRange(changes);

                        // ... link parent and child ...
                        foreach (KObject change in changes)
                        {
                            int cid = change.ID;
                            children.Add(oid, cid);
                        }
                    }
                }

                // graphics sub-objects have been considered - continue w/ new items
                cur.Clear();
                // Clearing cur before the swap leaves nxt empty for the next round while reusing
                // both sets.
                KObjectSet swap = cur;
                cur = nxt;
                nxt = swap;
            }   

            // output!
            OpenTag(OpenKskEnvironment.GRAPH, 
                new object[] { "edgedefault", "directed", });

            // Declares the single node attribute, named type, which each node's data element fills
            // with the registered type name.
            OpenTag("key", new object[] {
                "id", "type", "for", "node", "attr.name", "type", "attr.type", "string" });
            CloseTag("key");

            // Nodes and then edges are written in ascending id order, so the same ids give the
            // same output.
            int[] tmp = (int[])found.ToArray(typeof(int));
            Array.Sort(tmp);

            foreach (int oid in tmp)
            {
                OpenTag(OpenKskEnvironment.GRAPH_NODE, new object[] { "id", oid, });

                OpenTag(OpenKskEnvironment.GRAPH_DATA, 
                    new object[] { "key", "type", });
                TagBody(env.getKskType(lut[oid].GetType()));
                CloseTag(OpenKskEnvironment.GRAPH_DATA);

                CloseTag(OpenKskEnvironment.GRAPH_NODE);
            }

            foreach (int oid in tmp)
            {
                // Each holder's change ids are sorted too, so edges run in order of source and
                // then target.
                int[] ctmp = (int[])children[oid].ToArray(typeof(int));
                Array.Sort(ctmp);

                foreach (int cid in ctmp)
                {
                    OpenTag(OpenKskEnvironment.GRAPH_EDGE,
                            new object[] { "source", oid, "target", cid, });
                    CloseTag(OpenKskEnvironment.GRAPH_EDGE);
                }
            }

            CloseTag(OpenKskEnvironment.GRAPH);
        }

        /// <summary>
        /// Passes an empty attribute list.
        /// </summary>
        public void OpenTag(string tagName)
        {
            this.OpenTag(tagName, new string[] {});
        }

        public void OpenTag(string tagName, object[] attributes)
        {
            XmlUtilities.OpenTag(writer, tagName, attributes);
        }

        public void CloseTag(string tagName)
        {
            XmlUtilities.CloseTag(writer, tagName);
        }

        /// <summary>
        /// Writes raw text with no escaping, unlike Item(string, object).
        /// </summary>
        public void TagBody(string body)
        {
            writer.Write(body);
        }

        /// <summary>
        /// A null body writes nothing, not even an empty tag. Any other body is written using its
        /// invariant-culture ToString form, with XML's special characters escaped.
        /// </summary>
        public void Item(string tagName, object body)
        {
            if (body == null) return;
            this.OpenTag(tagName);
            writer.Write(SecurityElement.Escape(String.Format(CultureInfo.InvariantCulture, "{0}", body)));
            this.CloseTag(tagName);
        }
		/// <summary>
		/// Colors, rectangles and points are structures and cannot be null, so these overloads
		/// write a tag on every call.
		/// </summary>
		public void Item(string tagName, Color color)
		{
			this.OpenTag(tagName);
            OpenKskEnvironment.Format(color, writer);
			this.CloseTag(tagName);
		}
		public void Item(string tagName, byte[] body)
		{
            if (body == null) return;
            this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
            this.CloseTag(tagName);
		}
		public void Item(string tagName, RectangleF body)
		{
			this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
			this.CloseTag(tagName);
		}
		public void Item(string tagName, PMatrix body)
		{
			if (body == null) return;
            this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
			this.CloseTag(tagName);
		}
		public void Item(string tagName, PointF body)
        {
			this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
			this.CloseTag(tagName);
        }
		/// <summary>
		/// The array must not be null; unlike the other array overloads it is not skipped.
		/// </summary>
		public void Item(string tagName, PointF[] body)
        {
			this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
			this.CloseTag(tagName);
        }

        /// <summary>
        /// Null arrays are skipped, as in the object overload; an empty array writes an empty
        /// element, which UnFormatFloats reads back as a single 0.
        /// </summary>
        public void Item(string tagName, float[] body)
        {
            if (body == null) return;
            this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
            this.CloseTag(tagName);
        }
        public void Item(string tagName, int[] body)
        {
            if (body == null) return;
            this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
            this.CloseTag(tagName);
        }
        public void Item(string tagName, double[] body)
        {
            if (body == null) return;
            this.OpenTag(tagName);
            OpenKskEnvironment.Format(body, writer);
            this.CloseTag(tagName);
        }
    }
}
