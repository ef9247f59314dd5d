using System;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;

using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	/// An <tt>KObject</tt> is a piece of user content.  
	/// 
	/// <p>
	/// An <tt>KChange</tt> is a transformation that can be applied to other <tt>KObject</tt>s over
	/// time.  The root change is the <tt>KModel</tt> itself, which lasts the entirety of a model's 
	/// session.  Most <tt>KChange</tt>s are created by manipulation of the <tt>KGraphic</tt>s mediated 
	/// by a <tt>KModelInteractor</tt>.  However, any number of other <tt>KChange</tt>s can be applied 
	/// to <tt>KGraphic</tt>s at any time.
	///  
	/// <p>
	/// <tt>KModelInteractor</tt>s are responsible for generating <tt>KChange</tt>s as the result of 
	/// user manipulation of graphics.  A <tt>KModelInteractor</tt> consists of a <tt>KModelRecogniser</tt>, 
	/// a <tt>KStateEngine</tt>, and a <tt>KModelPlayer</tt>.  The <tt>KModelRecogniser</tt>'s responsibility 
	/// is to turn a stream of input e.g. raw touch coordinates into several <tt>KModelRecognizerResult</tt>s.
	/// The <tt>KStateEngine</tt> then turns these <tt>KModelRecognizerResult</tt>s into <tt>KStateTransitions</tt>
	/// that can be mapped through event listeners into <tt>KChange</tt>s.  Finally, the <tt>KModelPlayer</tt> 
	/// decides how these <tt>KChange</tt>s should be resolved into <tt>KGraphic</tt> states that should be 
	/// drawn to the screen.  
	/// 
	/// <p>
	/// Note that the <tt>KModelRecogniser</tt> will play a back a "noisy" version of the change it recognizes 
	/// into the <tt>KModel</tt>, so the actual change may defer depending on <tt>KModelPlayer</tt> implementation.  
	/// 
	/// <p>
	/// Note that only graphical changes are currently supported.  To support DHTML, KChanges will need to be changed
	/// significantly. 
	/// 
	/// <p>
	/// Do not override <tt>Equals()</tt> or <tt>GetHashCode()</tt>.
	/// </summary>
	[Serializable]
	public class KObject : ISerializable, KCloneable, ICloneable, OpenKskExportable, OpenKskImportable
	{
		/// <summary>
		/// Excluded from binary serialization; it is written and read only when SERIALIZE_TAG is
		/// set, so by default a deserialized object has a null Tag.
		/// </summary>
		[NonSerialized]
		public string Tag;
		
		/// <summary>
		/// Class static.  KObject's use this to generate their IDs.
		/// </summary>
		public static int serializationFixLastID = 0;
		/// <summary>
		/// Must hold the same value when writing and reading; a file written with the tag and read
		/// without it loses the tag, and the reverse makes GetString fail for the missing "tag"
		/// entry.
		/// </summary>
		static bool SERIALIZE_TAG = false;
		
		private class EndTimeComparer : IComparer
		{
			public EndTimeComparer() : base() {}
			/// <summary>
			/// Orders by end time, then by start time, so objects ending together sort with the
			/// earliest start first.
			/// </summary>
			public int Compare(object a, object b)
			{
				KObject A = (KObject)a;
				KObject B = (KObject)b;
				int ret = A.EndTime.CompareTo(B.EndTime);
				if (ret == 0)
					ret = A.StartTime.CompareTo(B.StartTime);
				return ret;
			}
		}
		
		private class TimeComparer : IComparer
		{
			public TimeComparer() : base() {}
			/// <summary>
			/// Orders by start time, then by end time; objects with equal spans compare as equal,
			/// so the order between them is left to the sort.
			/// </summary>
			public int Compare(object a, object b)
			{
				KObject A = (KObject) a;
				KObject B = (KObject) b;
				int ret = A.StartTime.CompareTo(B.StartTime);
				if(ret == 0) ret = A.EndTime.CompareTo(B.EndTime);
				return ret;
			}
		}
		
		private class IdComparer : IComparer
		{
			public IdComparer() : base() { }
			public int Compare(object a, object b)
			{
				KObject A = (KObject) a;
				KObject B = (KObject) b;
				// Subtraction can overflow when the IDs have opposite signs and are far apart, for
				// example int.MaxValue minus -1, which gives a wrong sign; it only holds for IDs
				// of moderate size.
				return A.ID - B.ID;
			}
		}
		
		public static IComparer TIME_COMPARER = new TimeComparer();
		public static IComparer ENDTIME_COMPARER = new EndTimeComparer();
		public static IComparer ID_COMPARER = new IdComparer();
		
		/// <summary>
		/// An exception that is thrown when a KObject's hash code is requested before it has been
		/// added to a model.
		/// </summary>
		public class HashCodeException : Exception
		{
			public HashCodeException() : base("KObject.GetHashCode() cannot return a valid value until it has been added to a KModel.") {}
		}
		
		
		/// <summary>
		/// By default, an object has a startTime of int.MinValue and an endTime of int.MaxValue.
		/// This constructor allows those invariants to be changed.
		/// </summary>
		/// <param name="_id"></param>
		public KObject(int _id) : this(_id, int.MinValue, int.MaxValue)
		{
		}
		
		/// <summary>
		/// This constructor allows a client to increment id on their own without using an KModel.
		/// </summary>
		/// <param name="_id"></param>
		/// <param name="startTime">Start time to exists</param>
		/// <param name="endTime">End time exists</param>
		public KObject(int _id, int startTime, int endTime) : this(_id, startTime, endTime, new KChangeList())
		{
		}
		
		public KObject(int _id, int startTime, int endTime, KChangeList changes) : this(_id, startTime, endTime, changes, null)	
		{
		}
			
		/// <summary>
		/// Constructor for changes in a model.
		/// </summary>
		/// <param name="_id"></param>
		/// <param name="startTime"></param>
		/// <param name="endTime"></param>
		/// <param name="changes"></param>
		/// <param name="model"></param>
		public KObject(int _id, int startTime, int endTime, KChangeList changes, KModel model)
		{
			// The model stays null unless one is passed in here or set later, and GetMatrix and
			// Clone both behave differently when it is null.
			this.id = _id;
			this.model = model;
			
			this.startTime = startTime;
			this.endTime = endTime;
			this.changes = changes;
		}
		
		
		/// <summary>
		/// This is semi-hacky, but needed to keep this during cloning.  Leave at default.
		/// </summary>
		[NonSerialized]
		PMatrix matrixCache = new PMatrix();
		
		[NonSerialized]
		int matrixCacheTime = -1;
		
		/// <summary>
		/// The modcount of the <tt>KModel</tt> the last time 
		/// <tt>UpdateMatrixCache()</tt> was called.
		/// </summary>
		[NonSerialized]
		long matrixCacheModCount = -1;
		
		/// <summary>
		/// The modcount of <tt>changes</tt> the last time 
		/// <tt>UpdateMatrixCache()</tt> was called.
		/// </summary>
		[NonSerialized]
		int matrixCacheChangeModCount = -1;
		
		/// <summary>
		/// This clears the calculated modcounts for the matrix cache.
		/// </summary>
		protected virtual void ClearMatrixCache()
		{
			// Setting every stamp to -1 means no real time or mod count can match it, so the next
			// check sees the cache as stale.
			matrixCacheModCount = -1;
			matrixCacheTime = -1;
			matrixCacheChangeModCount = -1;
		}
		
		/// <summary>
		/// This method returns whether cache is stale.  Currently the cache is
		/// always treated as stale.
		/// </summary>
		/// <returns>Whether the matrix cache is stale.</returns>
		protected bool IsMatrixCacheStale(int time)
		{
			// Because this always returns true, GetMatrix recomputes on every call, and the mod
			// count and time stamps are written but never read.
			return
				true;
		}
			
		/// <summary>
		/// Subclasses may call this method instead of writing the field directly
		/// if they wish.
		/// </summary>
		/// <param name="_matrixCache"><tt>MatrixCache</tt></param>
		/// <param name="time">Time of the cache</param>
		protected void UpdateMatrixCache(PMatrix _matrixCache, int time)
		{
			matrixCache = _matrixCache;
			matrixCacheTime = time;
			// Model must not be null here; the only callers reach this after checking that Model
			// != null.
			matrixCacheModCount = Model.ModCount;
			matrixCacheChangeModCount = Changes.ModCount;
		}
		
		/// <summary>
		/// <tt>NEVER</tt> access the cache directly, always use <tt>GetMatrix()</tt> 
		/// instead.  Useful for writing whatever state you like to cache yourself.
		/// </summary>
		protected PMatrix MatrixCache
		{
			get
			{
				return matrixCache;
			}
		}
		
		
		/// <summary>
		/// Equivalent to GetMatrix(time, null)
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public PMatrix GetMatrix(int time)
		{
			return GetMatrix(time, null);
		}
		
		/// <summary>
		/// Returns the matrix that transforms this object from its unchanged (initial) graphical state to how it looks at
		/// a given time.  Default implementation will return an identity matrix, so subclasses should provide their
		/// own functionality.  The hashtable parameter allows changes to be evaluated as if they were done at a different
		/// time or doing something else.  An object in the hashtable maps to what it should be changed to before 
		/// getting the matrix.
		/// </summary>
		/// <param name="time">Time to get the matrix at</param>
		/// <param name="overrides">Things to act like they are changed to.  Can be null.</param>
		/// <returns>A matrix of how this graphic is transformed at a time, or an identity matrix if this does not apply</returns>
		public virtual PMatrix GetMatrix(int time, Hashtable overrides)
		{
			// An override stands in for this object completely; the replacement's own matrix is
			// returned, passing the same table down so deeper lookups use it as well.
			if(overrides != null && overrides.Contains(this))
			{
				return ((KObject)overrides[this]).GetMatrix(time, overrides);
			}
			else if(overrides == null && Model != null)
			{
				if(IsMatrixCacheStale(time))
				{
					UpdateMatrixCache(GetChangeMatrix(time, null), time);
				}
				// The cached instance itself is returned and not a copy, so a caller that
				// multiplies into it changes the cache.
				return MatrixCache;
			}
			else
				return GetChangeMatrix(time, overrides);
		}

		/// <summary>
		/// Calls GetChangeMatrix(time, null)
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>		
		public PMatrix GetChangeMatrix(int time)
		{
			return GetChangeMatrix(time, null);
		}
		
		/// <summary>
		/// Returns the matrix contributed by all changes that affect this graphic, determined by querying sub-changes
		/// at the specified time.  An object in the hashtable maps to what it should be changed to before getting the matrix.
		/// </summary>
		/// <param name="time">Time to get the matrix at</param>
		/// <param name="overrides">Things to act like they are changed to.  Can be null.</param>
		/// <returns>A matrix of how this graphic is affected by all changes at a time, or an identity matrix if this does not apply.</returns>
		public virtual PMatrix GetChangeMatrix(int time, Hashtable overrides)
		{
			// Only the one change active at this time counts; that change folds in its own
			// parents, so the whole chain is applied through recursion.
			KChange change = GetChange(time);
			if(change != null)
			{
				return change.GetMatrix(time, overrides);
			}
			else
			{
				// A fresh identity matrix is returned each time, so the caller may change it
				// freely.
				return new PMatrix();
			}
		}
		
		/// <summary>
		/// Gets the change matrix relative to the specified change.
		/// </summary>
		/// <param name="time">Time to get matrix at.</param>
		/// <param name="rChange">Change to be relative to.</param>
		/// <returns>Matrix of how this graphic is affected by all changes after a specified change until the specified time.</returns>
		public virtual PMatrix GetChangeRelativeMatrix(int time, KChange rChange)
		{
			//Search for matrices until we find the change we want then stop.
			KChange change = changes.GetByTime(time);
			// The walk stops at rChange without applying it, so only the changes above rChange
			// make up the result; if rChange is not in the chain, the full chain is used.
			if(change != null && change != rChange)
			{
				return change.GetChangeRelativeMatrix(time, rChange);
			}
			else
			{
				return new PMatrix();
			}
		}
		
		/// <summary>
		/// Iteratively traverses change tree to find a KChange that is contained in the
		/// list.  (e.g. find a KChange that is an object in the list)
		/// </summary>
		/// <param name="time"></param>
		/// <param name="matchSet"></param>
		/// <returns></returns>
		public virtual KChange SearchChanges(int time, KObjectSet matchSet)
		{
			// The walk is by time, so a match that is not active at this time is never found.
			KChange cur = changes.GetByTime(time);
			if(cur == null)
				return null;
			else if(matchSet.Contains(cur))
				return cur;
			else
				return cur.SearchChanges(time, matchSet);
		}
		
		/// <summary>
		/// Iteratively traverses change tree to find a KChange that is contained in the
		/// list.  (e.g. find a KChange that is an object in the list) REGARDLESS of time.
		/// </summary>
		/// <param name="matchSet"></param>
		/// <returns></returns>
		public virtual KChange SearchAllChanges(KObjectSet matchSet)
		{
			return SearchAllChangesProcess(matchSet, new KObjectSet());
		}
		
		/// <summary>
		/// Do not call directly!  Helper method for <tt>SearchAllChanges(KObjectSet)</tt>.
		/// </summary>
		/// <param name="matchSet"></param>
		/// <returns></returns>
		public KChange SearchAllChangesProcess(KObjectSet matchSet, KObjectSet searchedSet)
		{
			KChange ret = null;
			// Returns the first match in depth-first order; a change already in matchSet is
			// returned before its own changes are examined.
			foreach(KChange c in changes)
			{
				if(matchSet.Contains(c))
					return c;
				
				// searchedSet keeps a change that can be reached by more than one path from being
				// searched twice, and stops the walk from looping forever on a cycle.
				if(!searchedSet.Contains(c))
				{
					searchedSet.Add(c);
					
					ret = c.SearchAllChangesProcess(matchSet, searchedSet);
					if(ret != null)
					{
						return ret;
					}
				}
			}
			
			return null;
		}
				
		/// <summary>
		/// If this object has an object that belongs to it as a change at the specified time, return that KChange.  
		/// Otherwise, return null.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public KChange GetChange(int time)
		{
			return Changes.GetByTime(time);
		}
		
		/// <summary>
		/// Returns the topmost change which effects this object at a time.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public KChange GetTopChange(int time)
		{
			KChange c = Changes.GetByTime(time);
			// A change with no change above it is itself the top, while a plain object with no
			// change has no top and returns null.
			if(c == null && this is KChange) return (KChange)this;
			else if (c == null) return null;
			return c.GetTopChange(time);
		}
		
		/// <summary>
		/// Returns an arraylist that has all the changes affecting this objects targets in order.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual ArrayList GetChangeList(int time)
		{
			ArrayList ret = new ArrayList();
			// The list begins with this object itself and then follows the change chain upward,
			// for example [graphic, change, parent change]; it is never empty.
			for(KObject t = this;
				t != null;
				t = t.GetChange(time))
			{
				ret.Add(t);
			}
			return ret;
		}
		
		/// <summary>
		/// Determins the visibility of this object.
		/// </summary>
		/// <param name="time"></param>
		public virtual bool GetVisible(int time)
		{
			if (GetActive(time))
			{
				KChange change = changes.GetByTime(time);
				if (change != null)
				{
					return change.GetVisible(time);
				}
				else
				{
					return true;
				}
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Default implementation uses changes to figure out view for specified time.
		/// </summary>
		/// <param name="time"></param>
		/// <returns>View status</returns>
		public virtual int GetView(int time)
		{
			// 0 stands for visible and 1 for hidden, which fits NumViews being 1 in the base
			// class.
			return GetVisible(time) ? 0 : 1;
		}
		
		/// <summary>
		/// Returns the interval during which this object exists.
		/// </summary>
		/// <returns></returns>
		public virtual KInterval GetInterval()
		{
			return new KInterval(StartTime, EndTime);
		}
		
		/// <summary>
		/// Returns whether the object is active at a specified time.  An object is active if the specified time falls
		/// within the startTime and endTime for this object.  E.g.  startTime &lt;= time &lt; endTime.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual bool GetActive(int time)
		{
			// The interval is half-open: with start 0 and end 10, time 10 is already inactive.
			return (time >= startTime) && (time < endTime);
		}
		
		/// <summary>
		/// Determines whether the specified change overlaps with this KObject in time.  
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		[Obsolete("Use #Overlaps(KInterval) instead")]
		public virtual bool Overlaps(KChange change)
		{
			return Overlaps(new KInterval(change.StartTime,change.EndTime));
		}
		
		public virtual bool Overlaps(KInterval interval)
		{
			// The equal-start clause makes two zero-length spans at the same time count as
			// overlapping, which the strict comparisons alone would reject; for example [5,5) and
			// [5,5).
			return (startTime < interval.End && interval.Start < endTime) ||
				(startTime == interval.Start);
		}
		
		/// <summary>
		/// Returns whether this object is affected by another change at a time.
		/// </summary>
		/// <param name="c"></param>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual bool IsAffectedBy(KChange c, int time)
		{
			KChange change = changes.GetByTime(time);
			// Reference equality is used, so the object counts as affected only by that same
			// change instance at this time, directly or through an ancestor.
			if(change == c) return true;
			else if(change != null) return change.IsAffectedBy(c, time);
			else return false;
		}
		
		/// <summary>
		/// Used by implementing classes to store the interval during which the object should be changed.
		/// </summary>
		private int startTime;
	
		/// <summary>
		/// Used by implementing classes to store the interval during
		/// which the object should be changed.
		/// </summary>
		private int endTime;

		/// <summary>
		/// The id of this KObject.
		/// </summary>
		private int id;

		/// <summary>
		/// Contains a list of this objects changes.
		/// </summary>
		private KChangeList changes;
		
		private KModel model;
		
		/// <summary>
		/// ID of the object.  Set by KModel#InsertXXX().
		/// </summary>
		public virtual int ID
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}
		
		public virtual KModel Model
		{
			get
			{
				return model;
			}
			set
			{
				model = value;
			}
		}
		
		/// <summary>
		/// The time this KObject should become active.
		/// </summary>
		public virtual int StartTime
		{
			get
			{
				return startTime;
			}
			set
			{
				startTime = value;
			}
		}
		
		/// <summary>
		/// The time after which this KObject should no longer be active.
		/// </summary>
		public virtual int EndTime
		{
			get
			{
				return endTime;
			}
			set
			{
				endTime = value;
			}
		}
		
		public virtual KChangeList Changes
		{
			get
			{
				return changes;
			}
		}
		
		/// <summary>
		/// The number of views this object has.
		/// </summary>
		public virtual int NumViews
		{
			get
			{
				return 1;
			}
		}
		
		/// <summary>
		/// Returns true if this time is the last change for all head KGraphic targets.
		/// This method is likly overriden when the true staue can be dermined quicker.
		/// </summary>
		/// <returns>true if the change is empty</returns>
		public virtual bool Last
		{
			get { return true; }
		}

		/// <summary>
		/// Returns a shortened description containing the values of the change, but not the full
		/// classname.  Otherwise, <tt>ToString()</tt> produces the same format of output as debugging
		/// a Java object.  Subclasses of <tt>KObject</tt> should override <tt>ParamString</tt>
		/// and call the superclass method to allow for easier changes to the superclass <tt>String</tt>
		/// representation.
		/// </summary>
		public virtual string ParamString
		{
			get
			{
				//Write ID list for targets
				StringBuilder tripBuffer = new StringBuilder();
				// Lists the IDs of the changes applied to this object, not of its targets.
				for(int i=0; i < changes.Count; i++)
				{
					tripBuffer.Append(changes[i].ID);
					if(i != changes.Count - 1) tripBuffer.Append(",");
				}

				return string.Format(
					"{0}:{4} <{1}->{2}> Chng[{3}] Tag:\"{5}\"",
					this.GetType().Name,
					startTime == int.MinValue ? "min" : startTime.ToString(),
					endTime == int.MaxValue ? "max" : endTime.ToString(),
					tripBuffer,
					this.ID,
					Tag
				);

			}
		}
		
		/// <summary>
		/// In the base class, will output the ParamString property.
		/// </summary>
		/// <returns>ParamString</returns>
		public override string ToString()
		{
			return ParamString;
		}

		/// <summary>
		/// For use with the serializable interface.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public KObject(SerializationInfo info, StreamingContext context)
		{
			startTime = info.GetInt32("startTime");
			endTime = info.GetInt32("endTime");
			changes = (KChangeList) info.GetValue("changes", typeof(KChangeList));
			// The model reference is serialized along with the object, so writing one object also
			// writes the whole model it can reach.
			model = (KModel) info.GetValue("model", typeof(KModel));
			if(SERIALIZE_TAG)
				Tag = info.GetString("tag");
			
			// Data written without an "id" gets a fresh ID from the static counter. The counter is
			// shared by the whole process and is never reset here, so the IDs depend on how much
			// has been loaded before.
			try
			{
				id = info.GetInt32("id");
			}
			catch(SerializationException)
			{
				id = ++serializationFixLastID;
			}
		}
		
		/// <summary>
		/// For use with the serializable interface.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", id);
			info.AddValue("startTime", startTime);
			info.AddValue("endTime", endTime);
			info.AddValue("changes", changes);
			info.AddValue("model", model);
			if(SERIALIZE_TAG)
				info.AddValue("tag", Tag);
		}
		
		
		/// <summary>
		/// Possible arguement for <tt>KCloneable.Clone()</tt>.  If it were up
		/// to me, this would be a default parameter, which C# doesn't support.
		/// </summary>
		public KIdGenerator GetDefaultIdGenerator()
		{
			return Model;
		}
		
		/// <summary>
		/// Equivalent to <tt>Clone(GetDefaultIDGenerator())</tt>.
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// This check runs only on the parameterless Clone path; calling Clone(idgen) directly
			// skips it.
			CloneCheck();
			return Clone(GetDefaultIdGenerator());
		}
		
		/// <summary>
		/// Virtual.  Subclasses should override.  Currently, most subclasses require
		/// their top lass to be inserted into a model already, so we don't need the
		/// KIdGenerator.
		/// </summary>
		/// <param name="idgen"><tt>null</tt></param>
		/// <returns>Clone of this object</returns>
		public virtual object Clone(KIdGenerator idgen)
		{
			return Clone(CloneId(idgen));
		}
		
		/// <summary>
		/// Clones this <tt>KObject</tt> using the specified clone id.
		/// </summary>
		/// <param name="cloneId">Clone's id</param>
		/// <returns>Clone of this object</returns>
		protected virtual object Clone(int cloneId)
		{
			// The clone starts with an empty change list and no model or tag.
			return new KObject(cloneId, startTime, endTime);
		}

		/// <summary>
		/// Convenience method in simplification of clone scheme.
		/// </summary>
		/// <param name="idgen">ID Generator</param>
		/// <returns>If generator is null, ID otherwise next generated :-)</returns>
		protected int CloneId(KIdGenerator idgen)
		{
			// With no generator, the clone keeps this object's ID, so two objects share an ID
			// until one of them is given a new one.
			return null == idgen ? ID : idgen.GenerateUniqueID();
		}

		/// <summary>
		/// Convenience method since cloning shouldn't be allowed without having
		/// been inserted into K-Model.
		/// </summary>
		/// <exception cref="InvalidOperationException">If Model is not set.</exception>
		protected void CloneCheck()
		{
			if (Model == null)
			{
				throw new InvalidOperationException("CURRENT HACK -- can only clone objects that have been inserted into a model.");
			}
		}
		
		//
		// OPENKSK INTERFACES
		//
		
		/// <summary>
		/// Exports this (normally not called directly).  Neglects to output runtime
		/// data for serialization.
		/// </summary>
		public virtual void OpenKskExport(OpenKskExporter exporter)
		{
			exporter.Item("start_time", StartTime);
			exporter.Item("end_time", EndTime);
		}
		
		/// <summary>
		/// Imports this (normally not called directly).  Should only initialize fields
		/// which HAVE NOT already been initialized.
		/// </summary>
		public virtual void OpenKskImport(OpenKskImporter importer)
		{
			object lev = importer.StartLevel();
			while(importer.Next(lev))
			{ // Loop through sub-levels at "kobject" tags.
				string tag = importer.Name;
				// Tag names are compared with ==, which for strings compares the text, not the
				// reference. Any unknown tag makes the import throw.
				if("start_time" == tag)	StartTime = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
				else if("end_time" == tag) EndTime = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
				else throw new ArgumentException();
			}
		}
		
		/// <summary>
		/// This method is called after all importing has been done.
		/// </summary>
		/// <param name="importer"></param>
		public void FinishImport(OpenKskImporter importer)
		{
			// Do nothing
		}
	}
}
