/*
 * Reads an OpenKsk XML document into a KModel by walking it one element at a time with a depth
 * counter, without building a tree. Callers drive the walk themselves: StepIn raises the depth
 * they want, StartLevel captures that depth as a token, Next moves to the next element at that
 * depth, and StepOut lowers the depth again. An element found at a shallower depth is held back so
 * that the enclosing loop receives it. Data items and model objects are created on first request
 * by id and cached in tables, so a reference read before its definition reaches the same instance.
 * After every section is read, PostImport calls FinishImport on each cached importable.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Microsoft.Ink;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Operations;
using ALDEREN.KSketch.Util;
using UMD.HCIL.PiccoloX.Util;

namespace ALDEREN.KSketch.OpenKsk
{
	public class OpenKskImporter
	{
		private XmlReader xmlReader;

		/// <summary>
		/// Depth of the element the reader is on, with the root at 1. It rises on each start tag
		/// and falls on each end tag; for an empty element or an element consumed by ReadBody it
		/// falls through readOnPass instead.
		/// </summary>
		private int currentLevel = 0;
		/// <summary>
		/// Depth at which Advance stops. StepIn and StepOut change it by one, and StartLevel hands
		/// out its current value as a loop token.
		/// </summary>
		private int targetLevel = 0;
		/// <summary>
		/// Set by ReadBody. ReadString consumes the element's text and leaves the reader on its end
		/// tag, so the next Advance must drop one level itself.
		/// Advance sets it too for an empty element, which has no end tag.
		/// </summary>
		private bool readOnPass = false;
		/// <summary>
		/// True while an element has been read but not yet accepted by a loop. While it is set,
		/// Next reads nothing further, which is how the element that ended an inner loop is passed
		/// on to the outer one.
		/// </summary>
		private bool advanced = false;

		private OpenKskEnvironment env;

        private KModel model;

		/// <summary>
		/// Caches keyed by the integer id from the file; a value created on first request stays in
		/// its table for the rest of the import.
		/// </summary>
		private Hashtable idataBag = new Hashtable();
		private Hashtable sidataBag = new Hashtable();
		private Hashtable sdataBag = new Hashtable();
		private Hashtable tdataBag = new Hashtable();
		private Hashtable inkAttributesBag = new Hashtable();
		/// <summary>
		/// Objects made by GetObject that the model did not already hold; CommitObjectBag adds them
		/// to the model, and Finish later visits them.
		/// </summary>
		private Hashtable objectBag = new Hashtable();
        private Hashtable imageHolderBag = new Hashtable();

		public OpenKskImporter(OpenKskEnvironment _env, TextReader _reader, KModel _model)
		{
			// All three arguments are required, and a null one throws ArgumentException with no
			// message.
			if ( _env == null )
			{
				throw new ArgumentException();
			}

			if ( _reader == null )
			{
				throw new ArgumentException();
			}

			if ( _model == null )
			{
				throw new ArgumentException();
			}

			env = _env;
			// With XmlResolver set to null, the reader does not load external resources such as a
			// referenced DTD.
			xmlReader = new XmlTextReader(_reader) { XmlResolver = null };
			model = _model;
		}

        /// <summary>
        /// Reads at most once between hand-offs. While an element is pending, further calls return
        /// false and leave the reader where it is, until Next accepts the element and clears the
        /// flag.
        /// </summary>
        public bool AttemptAdvance()
        {
            if (advanced)
            {
                return false;
            }

            bool advance = Advance();

            advanced = true;

            return advance;
        }

		/// <summary>
		/// Reads forward to the next start tag at targetLevel and returns true. It returns false
		/// when a shallower start tag appears, leaving the reader on it, or when the document ends.
		/// Deeper elements are passed over, so children the caller does not step into are skipped.
		/// Example with targetLevel 3: a level-4 child is skipped, the next level-3 item returns
		/// true, and the next level-2 section returns false.
		/// </summary>
		public bool Advance()
		{
			// Drops the level of an element left by ReadBody, or of an empty element, because
			// neither produces an end tag for this loop to count.
			if ( readOnPass )
			{
				readOnPass = false;
                if (KLogger.PRINT_DEBUGGING_INFO) { System.Console.Out.WriteLine(String.Format("{2} :: {0} {1}", xmlReader.Name, "PROXY CLOSE", currentLevel)); }
				currentLevel--;
			}

			while ( xmlReader.Read() )
			{
                if (KLogger.PRINT_DEBUGGING_INFO) { System.Console.Out.WriteLine(String.Format("{2} :: {0} {1}", xmlReader.Name, xmlReader.NodeType, currentLevel)); }
				if ( XmlNodeType.Element == xmlReader.NodeType )
				{
					currentLevel += 1;
				}
				else if ( XmlNodeType.EndElement == xmlReader.NodeType )
				{
					currentLevel -= 1;
				}

				if ( ( XmlNodeType.Element == xmlReader.NodeType ) )
				{
					// An empty element skipped as deeper drops its level at once, below.
					readOnPass = xmlReader.IsEmptyElement;

					// A shallower start tag means the enclosing element has closed; the reader
					// stays on that tag for an outer loop.
					if ( currentLevel < targetLevel )
					{
						return false;
					}

					if ( targetLevel == currentLevel )
					{
						return true;
					}

					if ( readOnPass )
					{
						readOnPass = false;
						currentLevel -= 1;
					}
				}
			}

			// At the end of input currentLevel is back to 0, which is below every token, so each
			// open loop ends.
			return false;
		}

		/// <summary>
		/// Call this after StepIn so that the token names the child depth the loop should walk.
		/// </summary>
		public Object StartLevel()
		{
			return targetLevel;
		}

		/// <summary>
		/// Returns true when the pending element is at the token's depth or deeper, and then clears
		/// advanced so the next call reads on. On false the element stays pending, so after StepOut
		/// the outer loop's Next gets it without another read.
		/// </summary>
		public bool Next(Object levelToken)
		{
            AttemptAdvance();

			if ((int)levelToken <= this.currentLevel)
			{
                advanced = false;
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Each StepIn must be paired with a StepOut around a nested read; otherwise every later
		/// loop stops at a depth off by one.
		/// </summary>
		public void StepIn()
		{
			targetLevel += 1;
		}

		public void StepOut()
		{
			targetLevel -= 1;
		}

		public string Name { get { return xmlReader.Name; } }

		/// <summary>
		/// Returns the text content of the element Next has just returned, through
		/// XmlReader.ReadString.
		/// </summary>
		public String ReadBody()
		{
			String body = xmlReader.ReadString();
			this.readOnPass = true;
			return body;
		}

		public string GetAttribute(string name)
		{
			return xmlReader.GetAttribute(name);
		}

        /// <summary>
        /// Looks up the interactor data for id, creating and storing a default on first request.
        /// Every reference to the same id, in any section order, therefore shares one instance.
        /// </summary>
        public KInteractorData GetInteractorData(int id)
        {
            object obj = idataBag[id];
            
			if ( obj == null )
			{
                idataBag[id] = obj = KInteractorData.CreateDefaultInteractorData();
			}

			return (KInteractorData) obj;
        }

        /// <summary>
        /// Same lazy lookup for shared interactor data, returned untyped;
        /// ImportSharedInteractorData casts it to OpenKskImportable.
        /// </summary>
        public object GetSharedInteractorData(int id)
        {
            object obj = sidataBag[id];
            
            if (obj == null)
			{
                sidataBag[id] = obj = KInteractorData.CreateDefaultSharedInteractorData();
			}

            return obj;
        }

		/// <summary>
		/// Same lazy lookup, for stroke data.
		/// </summary>
		public KStrokeData GetStrokeData(int id)
		{
			KStrokeData obj = (KStrokeData)sdataBag[id];

			if ( obj == null )
			{
				sdataBag[id] = obj = KStrokeData.CreateDefaultStrokeData();
			}

			return obj;
		}

		/// <summary>
		/// Same lazy lookup, for tablet properties.
		/// </summary>
		public PTabletProperties GetTabletProperties(int id)
		{
			PTabletProperties obj = (PTabletProperties)tdataBag[id];

			if ( obj == null )
			{
				tdataBag[id] = obj = PTabletProperties.CreateDefaultTabletProperties();
			}

			return obj;
		}

		/// <summary>
		/// Same lazy lookup, for ink attributes.
		/// </summary>
		public PInkAttributes GetInkAttributes(int id)
		{
			PInkAttributes obj = ( PInkAttributes ) inkAttributesBag[id];

			if ( obj == null )
			{
				inkAttributesBag[id] = obj = PInkAttributes.CreateDefaultInkAttributes();
			}

			return obj;
		}

		/// <summary>
		/// Same lazy lookup, for image holders.
		/// </summary>
		public KImageHolder GetImageHolder(int id)
		{
			KImageHolder obj = (KImageHolder)imageHolderBag[id];

			if ( obj == null )
			{
				imageHolderBag[id] = obj = KImageHolder.CreateDefaultImageHolder();
			}

			return obj;
		}

		/// <summary>
		/// Checks the model first and then objectBag. If neither holds id, it creates the object
		/// through a constructor taking the int id and keeps it in objectBag. The runtime type must
		/// equal the requested type exactly, so a subclass declared under the same id throws.
		/// </summary>
		private KObject GetObject(int id, Type type)
		{
            KObject modelObj = model.IDToKObject(id);
			object bagObj = objectBag[id];
            object obj = (modelObj == null ? (KObject)( bagObj ) : modelObj);

			if ( obj == null )
			{
				obj = (KObject) Activator.CreateInstance(type, id);
				objectBag[id] = obj;
			}

			if ( obj.GetType() != type )
			{
				throw new ArgumentException("Mismatched information. Type switch between two declarations of the same object?");
			}

			return (KObject) obj;
		}

		/// <summary>
		/// Adds every bagged object to the model so that edges can find it through IDToKObject; the
		/// objects also stay in the bag for Finish.
		/// </summary>
		private void CommitObjectBag()
		{
            foreach (KObject obj in objectBag.Values)
			{
                this.model.AddObject(obj);
			}
		}

        /// <summary>
        /// Expects one root element whose children are named sections, each imported one level
        /// deeper; an unknown section name throws. In the shown code, objects reach the model only
        /// when a connectivity section commits them.
        /// </summary>
        public KModel ImportOpenKsk()
		{
			StepIn();
			object kskDoc = StartLevel();
			// Fails when the input contains no element at all.
			if ( !Next(kskDoc) )
			{
				throw new ArgumentException("Malformed input?");
			}
			string version = GetAttribute("version");

			StepIn();
			object kskDocChildren = StartLevel();
			while ( Next(kskDocChildren) )
			{
				string name = Name;

				if ( OpenKskEnvironment.SECTION_CONNECTIVITY == name )
				{
					StepIn();
					ImportConnectivity();
					StepOut();
				}
				else if ( OpenKskEnvironment.SECTION_INTERACTOR_DATA == name )
				{
					StepIn();
					ImportInteractorData();
					StepOut();
				}
				else if ( OpenKskEnvironment.SECTION_MODEL_SETTINGS == name )
				{
					StepIn();
					ImportModelSettings();
					StepOut();
				}
				else if ( OpenKskEnvironment.SECTION_OBJECTS == name )
				{
					StepIn();
					ImportObjects();
					StepOut();
				}
				else if ( OpenKskEnvironment.SECTION_SHARED_INTERACTOR_DATA == name )
				{
					StepIn();
					ImportSharedInteractorData();
					StepOut();
				}
                else if (OpenKskEnvironment.SECTION_STROKE_DATA == name)
				{
					StepIn();
					ImportStrokeData();
					StepOut();
				}
                else if (OpenKskEnvironment.SECTION_INK_ATTRIBUTES == name)
				{
					StepIn();
					ImportInkAttributes();
					StepOut();
				}
                else if (OpenKskEnvironment.SECTION_TABLET_PROPERTIES == name)
				{
					StepIn();
					ImportTabletProperties();
					StepOut();
				}
                else if (OpenKskEnvironment.SECTION_IMAGE_HOLDER == name)
				{
					StepIn();
					ImportImageHolders();
					StepOut();
				} else {
					throw new ArgumentException("Unknown file section: " + name);
				}
			}
			StepOut();
			StepOut();

			PostImport();

			return model;
		}

		/// <summary>
		/// Calls FinishImport on the caches in a fixed order, interactor data first and image
		/// holders last; the order within one Hashtable is not defined.
		/// </summary>
		private void PostImport()
		{
			Finish(idataBag);
            Finish(sidataBag);
			Finish(sdataBag);
			Finish(tdataBag);
			Finish(inkAttributesBag);
			Finish(objectBag);
			Finish(imageHolderBag);
		}

		private void Finish(Hashtable h)
		{
			IDictionaryEnumerator itor = h.GetEnumerator();

			while ( itor.MoveNext() )
			{
				// Values that do not implement OpenKskImportable are skipped.
				if ( itor.Value is OpenKskImportable )
				{
					( (OpenKskImportable) itor.Value ).FinishImport(this);
				}
			}
		}

		/// <summary>
		/// Reads a GraphML graph made of node elements and then edge elements. Each node gives an
		/// id and, in a data child keyed "type", a type name that the environment resolves. Each
		/// edge links a source to a target. A node that follows any edge throws.
		/// </summary>
		public void ImportConnectivity()
		{
			object graph = StartLevel();
			Next(graph);
			if ( "graph" != Name )
			{
				throw new ArgumentException("Malformed or unexpected GraphML syntax.");
			}

			StepIn();
			{
				bool finishedDeclArea = false;

				object graphChildren = StartLevel();

				while ( Next(graphChildren) )
				{
					string name = Name;

					if ( "node" == name )
					{
						if ( finishedDeclArea )
						{
							throw new ArgumentException("Nodes must be declared before edges.");
						}

						// int.Parse throws if the id attribute is missing or is not an integer.
						int nodeId = int.Parse(GetAttribute("id"));

						Type nodeType = null;

						StepIn();
						{
							object nodeChildren = StartLevel();
							while ( Next(nodeChildren) )
							{
                                if ("data" == Name && "type" == GetAttribute("key"))
								{
                                    nodeType = env.getType(ReadBody());
								}
							}
						}
						StepOut();

                        if (nodeType == null)
						{
							throw new ArgumentException("Node missing type information.");
						}

						// Only registers an object of that type under its id; its content comes
						// from the objects section.
						GetObject(nodeId, nodeType);
					}
					else if ( "edge" == name )
					{
						// The first edge ends the node area and commits every declared object,
						// because edges look objects up in the model.
						if ( !finishedDeclArea )
						{
							finishedDeclArea = true;
							CommitObjectBag();
						}

						// The GraphML source is the object depended on, and the GraphML target is
						// the dependent, which must be a KChange or the cast below throws.
						int targetId = int.Parse(GetAttribute("source"));
						int dependentId = int.Parse(GetAttribute("target"));

						KObject target = model.IDToKObject(targetId);
						KObject dependent = model.IDToKObject(dependentId);
                        if (target == null || dependent == null)
						{
							throw new ArgumentException("Malformed input file.");
						}

                        KChange change = (KChange)dependent;

                        // Adds this source to the change's dependencies and keeps its centre,
                        // interactor data and starting matrix, so each incoming edge adds a target.
                        this.model.ModifyChange(change, new KObject[] { target }, new KObject[] { }, change.Center, change.InteractorData, change.StartingMatrix);
					}
				}

				// With no edges, the declared objects are committed here instead.
				if ( !finishedDeclArea )
				{
					// Commits the declared objects here instead when the graph has no edges.
					CommitObjectBag();
				}
			}
			StepOut();
		}
		
		public void ImportModelSettings()
		{
			model.OpenKskImport(this);
		}
		
		/// <summary>
		/// Each kobject element gives an id and a type name. GetObject returns the instance that
		/// connectivity registered, or creates one, and the object then reads its own children one
		/// level deeper. Tags with other names are skipped.
		/// </summary>
		public void ImportObjects()
		{
            object objectHolder = StartLevel();

            while (Next(objectHolder))
			{
                string tag = Name;

                if (tag == "kobject")
				{
                    int id = int.Parse(GetAttribute("id"));
                    Type type = env.getType(GetAttribute("type"));

                    KObject obj = GetObject(id, type);

					StepIn();
                        obj.OpenKskImport(this);
					StepOut();
				}
			}
		}

		/// <summary>
		/// Fills the cached instance for each id in place, so references made earlier see the
		/// imported values.
		/// </summary>
		public void ImportInteractorData()
		{
			object interactorDataHolder = StartLevel();

			while ( Next(interactorDataHolder) )
			{
				string tag = Name;

				if ( OpenKskEnvironment.INTERACTOR_DATA == tag )
				{
					int id = int.Parse(GetAttribute("id"));

					StepIn();
						KInteractorData idata = this.GetInteractorData(id);
						idata.OpenKskImport(this);
					StepOut();
				}
			}
		}

		public void ImportSharedInteractorData()
		{
            object holder = StartLevel();

            while (Next(holder))
            {
				string tag = Name;

                if (OpenKskEnvironment.SHARED_INTERACTOR_DATA == tag)
				{
					int id = int.Parse(GetAttribute("id"));

					StepIn();
						// The cast throws if the default shared data does not implement
						// OpenKskImportable.
						Object obj = this.GetSharedInteractorData(id);
						( (OpenKskImportable) obj ).OpenKskImport(this);
					StepOut();
				}
			}
		}
		
		public void ImportStrokeData()
		{
			object strokeDataHolder = StartLevel();

			while ( Next(strokeDataHolder) )
			{
				string tag = Name;

				if (OpenKskEnvironment.STROKE_DATA == tag)
				{
					int id = int.Parse(GetAttribute("id"));

					KStrokeData strokeData = this.GetStrokeData(id);

					StepIn();
						strokeData.OpenKskImport(this);
					StepOut();
				}
			}
		}

		/// <summary>
		/// Ink attributes, tablet properties and image holders are read through a wrapper from
		/// env.CreateImportable, which writes into the cached instance.
		/// </summary>
		public void ImportInkAttributes()
		{
			object inkAttributesHolder = StartLevel();

			while ( Next(inkAttributesHolder) )
			{
				string tag = Name;

                if (OpenKskEnvironment.INK_ATTRIBUTES == tag)
				{
					int id = int.Parse(GetAttribute("id"));

					PInkAttributes inkAttributes = this.GetInkAttributes(id);

					StepIn();
						env.CreateImportable(inkAttributes).OpenKskImport(this);
					StepOut();
				}
			}
		}

		public void ImportTabletProperties()
		{
			object tabletPropertiesHolder = StartLevel();

			while ( Next(tabletPropertiesHolder) )
			{
				string tag = Name;

                if (OpenKskEnvironment.TABLET_PROPERTIES == tag)
				{
					int id = int.Parse(GetAttribute("id"));

					StepIn();
						PTabletProperties tabletProperties = this.GetTabletProperties(id);
						env.CreateImportable(tabletProperties).OpenKskImport(this);
					StepOut();
				}
			}
		}

		public void ImportImageHolders()
		{
			object imageHoldersHolder = StartLevel();

			while ( Next(imageHoldersHolder) )
			{
				string tag = Name;

                if (OpenKskEnvironment.IMAGE_HOLDER == tag)
				{
					int id = int.Parse(GetAttribute("id"));

					StepIn();
						KImageHolder holder = this.GetImageHolder(id);
						env.CreateImportable(holder).OpenKskImport(this);
					StepOut();
				}
			}
		}
	}
}
