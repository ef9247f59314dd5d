using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	/// The animation document: its graphics and the changes applied to them, the playback
	/// settings, the index from interactor data to the changes sharing it (a "stripe") and the log
	/// of the editing session. Every edit goes through the methods here, which keep the links
	/// between changes and targets two-way, bump ModCount and raise the event that keeps views in
	/// step.
	/// </summary>
	[Serializable]
	public class KModel : KIdGenerator
	{
		private ArrayList graphicalObjects = new ArrayList();
		private ArrayList changeObjects = new ArrayList();
		/// <summary>
		/// ID to object, for every object in the model.
		/// </summary>
		private Hashtable idTable = new Hashtable();
		/// <summary>
		/// KInteractorData to the ArrayList of the model's changes that use it.
		/// </summary>
		private Hashtable idataTable = new Hashtable();
		private ArrayList sessionEvents = new ArrayList();
		private int nextId = 1;
		private long modCount = 0;

		private int startTime = 0;
		private int endTime = 0;
		private float speed = 1f;
		private bool playLoop = false;
		private bool recDraw = false;
		private bool showMotionPaths = false;

		private bool showSlider;
		private bool experimental;
		private bool extendedOffscreen;
		private bool moveMorphsThroughTraj;
		private float zoomLevel;

		[field: NonSerialized] public event KObjectDelegate KObjectAdded;
		[field: NonSerialized] public event KObjectDelegate KObjectRemoved;
		[field: NonSerialized] public event KObjectModifiedDelegate KObjectModified;
		[field: NonSerialized] public event KChangeModifiedDelegate KChangeModified;
		[field: NonSerialized] public event KPathTransformDelegate KPathTransformModified;
		[field: NonSerialized] public event KInteractorDataModifiedDelegate KInteractorDataModified;
		[field: NonSerialized] public event KBoolDelegate ShowMotionPathsChanged;
		[field: NonSerialized] public event KFloatDelegate SpeedChanged;
		[field: NonSerialized] public event KBoolDelegate PlayLoopChanged;
		[field: NonSerialized] public event KBoolDelegate RecDrawChanged;
		[field: NonSerialized] public event KIntDelegate EndTimeModified;

		public KModel(bool showSlider, bool experimental, bool extendedOffscreen, bool moveMorphsThroughTraj, float zoomLevel)
		{
			this.showSlider = showSlider;
			this.experimental = experimental;
			this.extendedOffscreen = extendedOffscreen;
			this.moveMorphsThroughTraj = moveMorphsThroughTraj;
			this.zoomLevel = zoomLevel;
		}

		#region Contents
		public IList GraphicalObjects
		{
			get { return graphicalObjects; }
		}

		public IList ChangeObjects
		{
			get { return changeObjects; }
		}

		public int GenerateUniqueID()
		{
			return nextId++;
		}

		public KObject IDToKObject(int id)
		{
			return (KObject)idTable[id];
		}

		/// <summary>
		/// Adds the object under its own ID and links a change into the change lists of its
		/// targets. Fails when the ID is already taken.
		/// </summary>
		public bool AddObject(KObject obj)
		{
			if (idTable.Contains(obj.ID))
			{
				return false;
			}
			idTable[obj.ID] = obj;
			// Later generated IDs stay clear of IDs given elsewhere, e.g. by a file.
			nextId = Math.Max(nextId, obj.ID + 1);
			obj.Model = this;
			if (obj is KChange)
			{
				KChange change = (KChange)obj;
				changeObjects.Add(change);
				foreach (KObject target in change.Targets)
				{
					target.Changes.Add(change);
				}
				IDataTableAdd(change);
			}
			else
			{
				graphicalObjects.Add(obj);
			}
			IncrementModCount();
			if (KObjectAdded != null)
				KObjectAdded(obj);
			return true;
		}

		/// <summary>
		/// Removes the object and unlinks a change from the change lists of its targets. The
		/// change keeps its own targets, so adding it back restores the links.
		/// </summary>
		public bool RemoveObject(KObject obj)
		{
			// The lists decide membership, as ModelCleanup may add to them directly.
			IList list = obj is KChange ? changeObjects : graphicalObjects;
			if (!list.Contains(obj))
			{
				return false;
			}
			list.Remove(obj);
			if (idTable[obj.ID] == obj)
			{
				idTable.Remove(obj.ID);
			}
			if (obj is KChange)
			{
				KChange change = (KChange)obj;
				IDataTableRemove(change);
				foreach (KObject target in change.Targets)
				{
					target.Changes.Remove(change);
				}
			}
			IncrementModCount();
			if (KObjectRemoved != null)
				KObjectRemoved(obj);
			return true;
		}

		/// <summary>
		/// Links the added targets to the change and unlinks the removed ones (null lists count as
		/// empty), then sets the change's center, interactor data and starting matrix.
		/// </summary>
		public void ModifyChange(KChange c, IList targetsAdded, IList targetsRemoved, PointF center, KInteractorData idata, PMatrix startingMatrix)
		{
			KObject[] added = ToArray(targetsAdded);
			KObject[] removed = ToArray(targetsRemoved);
			foreach (KObject target in removed)
			{
				c.Targets.Remove(target);
				target.Changes.Remove(c);
			}
			foreach (KObject target in added)
			{
				c.Targets.Add(target);
				target.Changes.Add(c);
			}
			bool centerModified = c.Center != center;
			bool idataModified = c.InteractorData != idata;
			c.Center = center;
			if (idataModified)
				c.InteractorData = idata;
			c.StartingMatrix = startingMatrix;
			IncrementModCount();
			if (KChangeModified != null)
				KChangeModified(c, added, removed, centerModified, idataModified);
		}

		private static KObject[] ToArray(IList list)
		{
			KObject[] ret = new KObject[list == null ? 0 : list.Count];
			if (list != null)
				list.CopyTo(ret, 0);
			return ret;
		}

		/// <summary>
		/// Retimes an object. A change is taken out of its targets' time-sorted change lists
		/// while its times change and put back after.
		/// </summary>
		public void ModifyObject(KObject obj, int newStartTime, int newEndTime)
		{
			bool startModified = obj.StartTime != newStartTime;
			bool endModified = obj.EndTime != newEndTime;
			KChange change = obj as KChange;
			if (change != null)
			{
				foreach (KObject target in change.Targets)
					target.Changes.Remove(change);
			}
			obj.StartTime = newStartTime;
			obj.EndTime = newEndTime;
			if (change != null)
			{
				foreach (KObject target in change.Targets)
					target.Changes.Add(change);
			}
			IncrementModCount();
			if (KObjectModified != null)
				KObjectModified(obj, startModified, endModified);
		}

		public void ModifyPathTransform(KPathTransform pt, KStrokeData path)
		{
			pt.StrokeData = path;
			IncrementModCount();
			if (KPathTransformModified != null)
				KPathTransformModified(pt);
		}

		public void ModifyPathTransRot(KPathTransRot ptr, PointF[] translations, double[] rotations)
		{
			ptr.Translations = translations;
			ptr.Rotations = rotations;
			IncrementModCount();
			if (KPathTransformModified != null)
				KPathTransformModified(ptr);
		}

		public void ModifyInteractorData(KInteractorData idata, KInteractorType type, PointF center, float rotation)
		{
			bool typeModified = idata.Type != type;
			bool centerModified = idata.Center != center;
			bool rotationModified = idata.Rotation != rotation;
			idata.Type = type;
			idata.Center = center;
			idata.Rotation = rotation;
			IncrementModCount();
			if (KInteractorDataModified != null)
				KInteractorDataModified(idata, typeModified, centerModified, rotationModified);
		}

		/// <summary>
		/// Maps objects, e.g. of another copy of this model, to this model's objects with the
		/// same IDs. Objects with no counterpart are left out.
		/// </summary>
		public ICollection Freshen(ICollection objs)
		{
			ArrayList ret = new ArrayList(objs.Count);
			foreach (KObject obj in objs)
			{
				KObject fresh = IDToKObject(obj.ID);
				if (fresh != null)
					ret.Add(fresh);
			}
			return ret;
		}

		/// <summary>
		/// A deep copy, made by serializing the whole model in memory. Event subscribers are not
		/// copied.
		/// </summary>
		public KModel Copy()
		{
			BinaryFormatter formatter = new BinaryFormatter();
			using (MemoryStream stream = new MemoryStream())
			{
				formatter.Serialize(stream, this);
				stream.Position = 0;
				return (KModel)formatter.Deserialize(stream);
			}
		}
		#endregion

		#region Time and playback settings
		public int StartTime
		{
			get { return startTime; }
		}

		public int EndTime
		{
			get { return endTime; }
			set
			{
				if (endTime != value)
				{
					endTime = value;
					IncrementModCount();
					if (EndTimeModified != null)
						EndTimeModified(endTime);
				}
			}
		}

		public KInterval GetInterval()
		{
			return new KInterval(startTime, endTime);
		}

		public float Speed
		{
			get { return speed; }
			set
			{
				if (speed != value)
				{
					speed = value;
					if (SpeedChanged != null)
						SpeedChanged(speed);
				}
			}
		}

		public bool PlayLoop
		{
			get { return playLoop; }
			set
			{
				if (playLoop != value)
				{
					playLoop = value;
					if (PlayLoopChanged != null)
						PlayLoopChanged(playLoop);
				}
			}
		}

		public bool RecDraw
		{
			get { return recDraw; }
			set
			{
				if (recDraw != value)
				{
					recDraw = value;
					if (RecDrawChanged != null)
						RecDrawChanged(recDraw);
				}
			}
		}

		public bool ShowMotionPaths
		{
			get { return showMotionPaths; }
			set
			{
				if (showMotionPaths != value)
				{
					showMotionPaths = value;
					if (ShowMotionPathsChanged != null)
						ShowMotionPathsChanged(showMotionPaths);
				}
			}
		}
		#endregion

		#region Cache invalidation
		/// <summary>
		/// Bumped on every edit; objects compare it with the value their caches were built at.
		/// </summary>
		public long ModCount
		{
			get { return modCount; }
		}

		public void IncrementModCount()
		{
			modCount++;
		}
		#endregion

		#region Stripes
		/// <summary>
		/// Indexes a change of this model under its interactor data.
		/// </summary>
		public void IDataTableAdd(KChange c)
		{
			if (c.InteractorData == null || idTable[c.ID] != c)
			{
				return;
			}
			ArrayList stripe = (ArrayList)idataTable[c.InteractorData];
			if (stripe == null)
			{
				idataTable[c.InteractorData] = stripe = new ArrayList(1);
			}
			if (!stripe.Contains(c))
			{
				stripe.Add(c);
			}
		}

		public void IDataTableRemove(KChange c)
		{
			if (c.InteractorData == null)
			{
				return;
			}
			ArrayList stripe = (ArrayList)idataTable[c.InteractorData];
			if (stripe != null)
			{
				stripe.Remove(c);
				if (stripe.Count == 0)
					idataTable.Remove(c.InteractorData);
			}
		}

		/// <summary>
		/// The changes sharing the interactor data, in time order.
		/// </summary>
		public KChange[] GetStripe(KInteractorData key)
		{
			ArrayList stripe = (ArrayList)idataTable[key];
			if (stripe == null)
			{
				return new KChange[0];
			}
			KChange[] ret = (KChange[])stripe.ToArray(typeof(KChange));
			Array.Sort(ret, KObject.TIME_COMPARER);
			return ret;
		}

		/// <summary>
		/// The changes of the stripe that affect any of the given graphics, in time order.
		/// </summary>
		public IList GetStripe(KInteractorData key, KObjectSet affectedGraphics)
		{
			ArrayList ret = new ArrayList();
			foreach (KChange c in GetStripe(key))
			{
				if (affectedGraphics.Overlaps(c.AffectedGraphics))
					ret.Add(c);
			}
			return ret;
		}

		/// <summary>
		/// All changes of the stripes of the given keys; a key that is a change (one without
		/// interactor data stands for itself) is included as it is.
		/// </summary>
		public ICollection GetAllStripes(KObjectSet stripeKeys)
		{
			ArrayList ret = new ArrayList();
			foreach (object key in stripeKeys)
			{
				if (key is KInteractorData)
					ret.AddRange(GetStripe((KInteractorData)key));
				else
					ret.Add(key);
			}
			return ret;
		}
		#endregion

		#region Session log
		public void AddSessionEvent(KLEntry e)
		{
			sessionEvents.Add(e);
		}

		public bool HasSessionData
		{
			get { return sessionEvents.Count > 0; }
		}

		public int NumSessionEvents
		{
			get { return sessionEvents.Count; }
		}

		public KLEntry GetSessionEvent(int index)
		{
			return (KLEntry)sessionEvents[index];
		}
		#endregion

		#region Selection
		/// <summary>
		/// A selection made at selectionTime can be shown at currentTime while all its graphics
		/// are visible at both times.
		/// </summary>
		public static bool SelectionValid(KSelection sel, int selectionTime, int currentTime)
		{
			foreach (KGraphic graphic in sel.Graphics)
			{
				if (!graphic.GetVisible(selectionTime) || !graphic.GetVisible(currentTime))
					return false;
			}
			return true;
		}
		#endregion

		#region OpenKsk
		/// <summary>
		/// Writes the model settings; the objects themselves go through the exporter's sections.
		/// </summary>
		public void OpenKskExport(OpenKskExporter exporter)
		{
			exporter.Item("start_time", startTime);
			exporter.Item("end_time", endTime);
			exporter.Item("speed", new float[] { speed });
			exporter.Item("play_loop", playLoop);
			exporter.Item("rec_draw", recDraw);
			exporter.Item("show_motion_paths", showMotionPaths);
		}

		public void OpenKskImport(OpenKskImporter importer)
		{
			object lev = importer.StartLevel();
			while (importer.Next(lev))
			{
				string tag = importer.Name;
				if ("start_time" == tag) startTime = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
				else if ("end_time" == tag) EndTime = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
				else if ("speed" == tag) Speed = OpenKskEnvironment.UnFormatFloats(importer.ReadBody())[0];
				else if ("play_loop" == tag) PlayLoop = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				else if ("rec_draw" == tag) RecDraw = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				else if ("show_motion_paths" == tag) ShowMotionPaths = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				else throw new ArgumentException();
			}
		}
		#endregion

		#region Debugging
		/// <summary>
		/// Checks that every change and its targets are linked both ways and belong to this
		/// model, that no object's change list has overlapping changes, and that the stripe index
		/// matches the changes. Each broken rule is written to the console.
		/// </summary>
		public bool InvariantsObserved()
		{
			bool ok = true;
			ArrayList all = new ArrayList(graphicalObjects);
			all.AddRange(changeObjects);
			foreach (KObject obj in all)
			{
				if (obj.Model != this || idTable[obj.ID] != obj)
				{
					ok = Fail("not indexed in this model: " + obj);
				}
				if (!obj.Changes.CheckInvariants())
				{
					ok = Fail("overlapping changes on " + obj);
				}
				foreach (KChange c in obj.Changes)
				{
					if (!c.Targets.Contains(obj))
						ok = Fail(c + " is in the changes of " + obj + " but does not target it");
				}
			}
			foreach (KChange c in changeObjects)
			{
				foreach (KObject target in c.Targets)
				{
					if (idTable[target.ID] != target)
						ok = Fail(c + " targets " + target + ", which is not in the model");
					if (!target.Changes.Contains(c))
						ok = Fail(c + " targets " + target + " but is not in its changes");
				}
				if (c.InteractorData != null && Array.IndexOf(GetStripe(c.InteractorData), c) < 0)
				{
					ok = Fail(c + " is missing from its stripe");
				}
			}
			return ok;
		}

		private static bool Fail(string message)
		{
			Console.Out.WriteLine("[INVARIANT] " + message);
			return false;
		}

		/// <summary>
		/// Writes every object with the IDs of its changes, and every stripe.
		/// </summary>
		public void PrintIndex(TextWriter writer)
		{
			writer.WriteLine(ToString());
			foreach (KObject obj in graphicalObjects)
				writer.WriteLine("  " + obj.ParamString);
			foreach (KObject obj in changeObjects)
				writer.WriteLine("  " + obj.ParamString);
			foreach (DictionaryEntry entry in idataTable)
				writer.WriteLine("  Stripe " + entry.Key + ": " + KUtilities.IdString(GetStripe((KInteractorData)entry.Key)));
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("Graphics: {0}\t", graphicalObjects.Count);
			builder.AppendFormat("Changes: {0}\t", changeObjects.Count);
			builder.AppendFormat("Time: {0}\t", GetInterval());
			builder.AppendFormat("Speed: {0}\t", speed);
			builder.AppendFormat("PlayLoop: {0}\t", playLoop);
			builder.AppendFormat("RecDraw: {0}\t", recDraw);
			builder.AppendFormat("ShowMotionPaths: {0}\t", showMotionPaths);
			builder.AppendFormat("ModCount: {0}\t", modCount);
			return builder.ToString();
		}
		#endregion
	}
}
