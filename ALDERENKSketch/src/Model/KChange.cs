using System;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;

using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.OpenKsk;
using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	/// Represents a change, but changes are also KObjects so there is
	/// not a really cool law-of-demeter method chain for getting a KChange
	/// from an object that was called.
	/// </summary>
	[Serializable]
	public class KChange : KObject
	{
		private ArrayList targets;

		private System.Drawing.PointF center;

		private PMatrix startingMatrix;

		private KInteractorData interactorData;
		
		/// <summary>
		/// A plain KChange reports Blank as true no matter what this field holds; the flag matters
		/// only for subclasses.
		/// </summary>
		private bool blank = false; // Used in construction of double changes
		
		/// <summary>
		/// Creates a blank change that effectively does nothing.  Used when you need a grouping.
		/// </summary>
		public static KChange createBlank(int id, int time, PointF center, IList targets, KInteractorData interactorData, string tag)
		{
			return createBlank(id, time, time, center, targets, interactorData, tag);
		}

		/// <summary>
		/// Creates a blank change that effectively does nothing.  Used when you need a grouping.
		/// </summary>
		public static KChange createBlank(int id, int time, PointF center, IList targets, KInteractorData interactorData, PMatrix startingMatrix, string tag)
		{
			return createBlank(id, time, time, center, targets, interactorData, startingMatrix, tag);
		}
		
		/// <summary>
		/// Creates a blank change that effectively does nothing.  Used when you need a grouping.
		/// </summary>
		public static KChange createBlank(int id, int startTime, int endTime, PointF center, IList targets, KInteractorData interactorData, string tag)
		{
			// start and end can be equal here, which gives a zero-length span that GetActive never
			// treats as active but Overlaps can still match.
			KChange rtn = new KChange(id, startTime, endTime, center, targets, interactorData);
			rtn.Blank = true;
			rtn.Tag = tag;
			return rtn;
		}

		/// <summary>
		/// Creates a blank change that effectively does nothing.  Used when you need a grouping.
		/// </summary>
		public static KChange createBlank(int id, int startTime, int endTime, PointF center, IList targets, KInteractorData interactorData, PMatrix startingMatrix, string tag)
		{
			KChange rtn = new KChange(id, startTime, endTime, center, targets, interactorData, startingMatrix);
			rtn.Blank = true;
			rtn.Tag = tag;
			return rtn;
		}
		
		/// <summary>
		/// This starts at 0, not at int.MinValue as KObject does, so it is inactive at negative
		/// times.
		/// </summary>
		public KChange(int _id) : this(_id, 0, int.MaxValue, new object[0])
		{
		}

		public KChange(int _id, int startTime, int endTime, IList targets) : this(_id, startTime, endTime, PointF.Empty, targets, null, null)
		{
		}
		
		public KChange(int _id, int startTime, int endTime, PointF center, IList targets, KInteractorData interactorData) : this(_id, startTime, endTime, center, targets, interactorData, null)
		{
		}

		public KChange(int _id, int startTime, int endTime, PointF center, IList targets, KInteractorData interactorData,
						PMatrix _startingMatrix) : base(_id, startTime, endTime)
		{
			this.center = center;
			this.interactorData = interactorData;
			this.startingMatrix = _startingMatrix;
			
			if(targets != null)
			{
				// The targets are copied, so later changes to the caller's list do not reach this
				// change, and the change's own list does not alter the caller's.
				this.targets = new ArrayList(targets.Count);
				this.targets.AddRange(targets);
			}
			else
			{
				this.targets = new ArrayList(1);
			}
		}
		
		/// <summary>
		/// Returns <tt>true</tt> if any target of this change is "last".
		/// 
		/// <p>
		/// Note: this can be computationally expensive and is currently unused.
		/// </summary>
		/// <seealso cref="ALDEREN.KSketch.Model.KObject.Last"/>
		public override bool Last
		{
			get
			{
				foreach(KObject target in Targets)
					if(__IsLast(target))
						return true;
				return false;
			}
		}
		
		private bool __IsLast(KObject target)
		{
			int index = target.Changes.IndexOf(this);
			// Uses <= so that when this change is missing (IndexOf returns -1), the result is
			// false unless the target has no changes at all.
			return (target.Changes.Count - 1) <= index;
		}
		
		public bool Blank
		{
			get
			{
				// Blank is decided by the runtime type, so every subclass is non-blank unless it
				// is marked blank.
				return blank || GetType() == typeof(KChange);
			}
			set
			{
				blank = value;
			}
		}

		public virtual ArrayList Targets
		{
			get
			{
				return targets;
			}
		}
		
		/// <summary>
		/// The center of this change.
		/// </summary>
		public virtual System.Drawing.PointF Center
		{
			get
			{
				return center;
			}
			set
			{
				center = value;
				ClearMatrixCache();
			}
		}
		
		/// <summary>
		/// The interactor data that created this change.
		/// </summary>
		public virtual KInteractorData InteractorData
		{
			get
			{
				return interactorData;
			}
			set
			{
				// The model's table of interactor data is keyed by this change, so the entry must
				// be taken out before the value changes and put back after, or the table is left
				// with a stale entry.
				if (Model != null)
				{
					Model.IDataTableRemove(this);
				}
				interactorData = value;
				if (Model != null)
				{
					Model.IDataTableAdd(this);
				}
				ClearMatrixCache();
			}
		}
		
		/// <summary>
		/// Finds the MetaChange at the top of the targets chain that has this as a 
		/// member of its targets chain.  Returns this by default.  If this change is
		/// not part of a metachange at the time specified, returns null.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual KChange GetMetaChangeRoot(int time)
		{
			return this;
		}
		
		/// <summary>
		/// Finds the MetaChange at the top of the targets chain that has this as a 
		/// member of its targets chain.  Returns null if this is not part of a metachange.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual KChange GetMetaChangeRootOrNull(int time)
		{
			return this;
		}
		
		public virtual IList MetaChangeRoots
		{
			get
			{
				return new KObject[] { this };
			}
		}
		
		public virtual IList PreMetaChangeRoots
		{
			get
			{
				return new KObject[0];
			}
		}
		
		/// <summary>
		/// Preliminary implementation of starting matrix.  Currently, cannot be round-trip serialized.
		/// <p>
		/// Returns <tt>null</tt> when no starting matrix has been specified, and a <b>COPY</b> of the
		/// starting matrix when non-<tt>null</tt>.
		/// </summary>
		public virtual PMatrix StartingMatrix
		{
			get
			{
				// Both the getter and the setter copy the matrix, so callers can never change the
				// stored matrix through a reference.
				return null == startingMatrix ? null : (PMatrix) startingMatrix.Clone();
			}
			set
			{
				startingMatrix = null == value ? null : (PMatrix)value.Clone();
				ClearMatrixCache();
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <seealso cref="ALDEREN.KSketch.Model.KObject.GetMatrix(int, Hashtable)"/>
		public override PMatrix GetMatrix(int time, Hashtable overrides)
		{
			if(overrides != null && overrides.Contains(this))
			{
				// get override instead
				return ((KObject)overrides[this]).GetMatrix(time, overrides);
			}
			else if(overrides == null && Model != null)
			{
				// proper caching
				if(IsMatrixCacheStale(time))
				{
					// Same caching rule as in the base class; the level matrix of this change is
					// also included, which the base GetChangeMatrix path leaves out.
					UpdateMatrixCache(GetMatrixImpl(time, null), time);
				}
				return MatrixCache;
			}
			else // disregard caching
			{
				return GetMatrixImpl(time, overrides);
			}			
		}
		
		private PMatrix GetMatrixImpl(int time, Hashtable overrides)
		{
			// The parent chain comes first and this change's level matrix is multiplied in after
			// it. Swapping the order changes the result, since matrix products do not commute.
			PMatrix ret = GetChangeMatrix(time, overrides);
			ret.Multiply(GetLevelMatrix(time));
			return ret;
		}
		
		public virtual PMatrix GetLevelMatrix(int time)
		{
			// Translates by -center, applies the modification, and translates back, so a rotation
			// or scale turns around Center and not around the origin; for example, scaling by 2
			// about (10,10) leaves (10,10) where it is. The starting matrix is then added last.
			Matrix ret = new Matrix(1, 0, 0, 1, -Center.X, -Center.Y);
			ret.Multiply(GetModMatrix(time).MatrixReference, MatrixOrder.Append);	
			ret.Translate(Center.X, Center.Y, MatrixOrder.Append);

			PMatrix startmat = StartingMatrix;
			if (null != startmat)
			{
				ret.Multiply(startmat.MatrixReference, MatrixOrder.Append);
			}

			return new PMatrix(ret);
		}
		
		/// <summary>
		/// Gets the change matrix relative to the specified change.
		/// </summary>
		/// <param name="time">Time to get matrix at.</param>
		/// <param name="change">Change to be relative to.</param>
		/// <returns>Matrix of how this graphic is affected by all changes after a specified change until the specified time.</returns>
		public override PMatrix GetChangeRelativeMatrix(int time, KChange rChange)
		{
			PMatrix ret = null;
			KChange change = GetChange(time);
			if(change != null && change != rChange)
			{
				ret = change.GetChangeRelativeMatrix(time, rChange);
			}
			else
			{
				ret = new PMatrix();
			}
			// When this change is itself rChange, the result holds only identity, so the reference
			// change adds nothing.
			if(this != rChange)
			{
				ret.Multiply(GetLevelMatrix(time));
			}
			return ret;
		}
		
		
		/// <summary>
		/// Returns a matrix that results from the modification of a change.  Meant to be
		/// overriden.  Default implementation returns identity matrix.
		/// </summary>
		/// <param name="time">Time</param>
		/// <returns>Identity matrix</returns>
		public virtual PMatrix GetModMatrix(int time)
		{
			return new PMatrix();
		}
		
		/// <summary>
		/// The object's own start and end are not checked here; visibility comes only from the
		/// parent chain.
		/// </summary>
		public override bool GetVisible(int time)
		{
			// This is a little bit of a cheat on definition
			KChange change = Changes.GetByTime(time);
			if (null != change)
			{
				return change.GetVisible(time);
			}
			else
			{
				return true;
			}
		}
		
		public virtual bool GetAnyAffectedVisible(int time)
		{
			IList allAffected = AffectedGraphics;
			bool visible = false;
			
			for (int i = 0; i < allAffected.Count; i++)
			{
				// Only KGraphic entries are tested; the loop stops at the first one that is
				// visible.
				if (allAffected[i] is KGraphic)
					visible |= ((KGraphic)allAffected[i]).GetVisible(time);
					
				if (visible)
					break;
			}
			return visible;
			
		}
		
		/// <summary>
		/// Gets the metatargets of this change.  Uses <tt>GetMetaTargets(time)</tt> as
		/// a reference.
		/// </summary>
		/// <seealso cref="KChange.GetMetaTargets(time)"/>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual IList GetMetaTargets(int time)
		{
			ArrayList ret = new ArrayList(targets.Count);
			foreach(KObject o in MetaTargets)
			{
				KChange oc = o.GetChange(time);
				// A target is kept only if the change it has at this time leads up to this change
				// as its meta-change root.
				if(oc != null && oc.GetMetaChangeRoot(time) == this)
				{
					ret.Add(o);
				}
			}
			ret.TrimToSize();
			return ret;
		}
		
		/// <summary>
		/// Figures out which groups are at the top and removes redundant
		/// targets from the list.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public virtual IList GetTargets(int time)
		{
			ArrayList ret = new ArrayList(targets.Count);
			foreach(KObject target in MetaTargets) // Loop through all targets
			{
				KObject mod = target;			// Store for adding in case all checks fail
				KChange change = mod.GetChange(time);	
				if (change != null && change.GetMetaChangeRoot(time) == this)	// If target has change at time
				{					
					// Climbs from the target's active change until it reaches this change, keeping
					// the element just below it. This assumes that this change is on that chain;
					// if it is not, the climb goes on until GetChange returns null and the loop
					// then fails.
					while(this != change)	// While the above change is not
					{						// the metachange's child, recurse
						mod = change;
						change = change.GetChange(time);
					}
					// Found targets child, so add the middle element that we
					// came down the tree with.
					ret.Add(mod);
				}
			}
			ret.TrimToSize();
			return ret;
		}
		
		/// <summary>
		/// Equivalent to UIElement#affected(). 
		/// </summary>
		/// <param name="time"></param>
		/// <returns>All <tt>KGraphic</tt>s affected by this <tt>KChange</tt> at the given time.</returns>
		public virtual IList GetAffectedGraphics(int time)
		{
			ArrayList temp = new ArrayList(4);
			GetAffectedGraphicsProcess(time, temp);
			temp.TrimToSize();
			return temp;
		}
		
		private void GetAffectedGraphicsProcess(int time, IList affectedGraphics)
		{
			IList targetList = GetMetaTargets(time);
			for (int i = 0; i < targetList.Count; i++)
			{
				KObject target = (KObject) targetList[i];
				
				if (target is KGraphic)
				{
					affectedGraphics.Add(target);
				}
				else if (target is KChange)
				{
					((KChange)target).GetAffectedGraphicsProcess(time, affectedGraphics);
				}
			}
		}
		
		/// <summary>
		/// Traverses the change tree and retrieves a list of all *immediate* element that are 
		/// believed to be affected by this change.  This includes all head <tt>KGraphic</tt>s,
		/// all directly affected <tt>KChange</tt>s, and all directly affected <tt>KMetaChange</tt>s.
		/// </summary>
		/// <remarks>Most implementers will want to use <tt>KChange#AffectedGraphics</tt>.</remarks>
		/// <returns>List of immediately affected elements</returns>
		public virtual KObject[] MetaTargets
		{
			get
			{
				KObjectSet visited = new KObjectSet();
				KObjectSet metatargets = new KObjectSet();
				
				MetaTargetsProcess(this, visited, metatargets, false);
				
				return (KObject[]) metatargets.ToArray(typeof(KObject));
			}
		}
		
		/// <summary>
		/// This method is <EM>identical</EM> to the <tt>MetaTargets</tt> property EXCEPT
		/// that it ALSO adds the <tt>KMetaChange</tt>s which are targets of this <tt>KChange</tt>.
		/// This can be *very* slow to compute and should be avoided unless absolutely necessary.
		/// </summary>
		/// <seealso cref="KChange#MetaTargets"/>
		public virtual KObject[] AllMetaTargets
		{
			get
			{
				KObjectSet visited = new KObjectSet();
				KObjectSet metatargets = new KObjectSet();
				
				MetaTargetsProcess(this, visited, metatargets, true);
				
				return (KObject[]) metatargets.ToArray(typeof(KObject));
			}
		}
		
		/// <summary>
		/// This modification count belongs to the KModel, which should
		/// be modified every time an object is inserted or removed.
		/// </summary>
		long affectedCacheModCount = -1;
		/// <summary>
		/// Cache of output of <tt>AffectedProcess()</tt>
		/// </summary>
		ArrayList affectedCache = new ArrayList(4);
		
		/// <summary>
		/// The current list of all *end* <tt>KObject</tt>s affected by this
		/// change, INCLUDING CHANGES and METACHANGES.
		/// </summary>
		/// <remarks>
		/// Most implementers will want <tt>AffectedGraphics</tt> instead.
		/// </remarks>
		public virtual IList Affected
		{
			get
			{
				// The cache is reused only while the model's mod count is unchanged. With no
				// model, it is rebuilt on every call.
				if(Model == null || affectedCacheModCount != Model.ModCount)
				{
					affectedCache.Clear();
					AffectedProcess(this, affectedCache, true, false);
					
					affectedCacheModCount = Model == null ? -1 : Model.ModCount;
				}
				// The cached list itself is returned, so callers must not change it, and a later
				// rebuild clears it under them.
				return affectedCache;
			}
		}

		long affectedGraphicsCacheModCount = -1;
		ArrayList affectedGraphicsCache = new ArrayList(4);

		/// <summary>
		/// The current list of all *end* <tt>KGraphic</tt>s affected by this change, i.e.
		/// INCLUDE only <tt>KGraphic</tt>s, not any <tt>KChange</tt>s like the <tt>Affected</tt> 
		/// property.  This should be the most efficient method for finding 
		/// <tt>KGraphics</tt>s affected by this change (assuming caching is ENABLED).
		/// </summary>
		public virtual IList AffectedGraphics
		{
			get
			{
				if(Model == null || affectedGraphicsCacheModCount != Model.ModCount)
				{
					affectedGraphicsCache.Clear();
					AffectedProcess(this, affectedGraphicsCache, false, false);
			
					affectedGraphicsCacheModCount = Model == null ? -1 : Model.ModCount;
				}
				return affectedGraphicsCache;
			}
		}
		
		long allAffectedCacheModCount = -1;
		ArrayList allAffectedCache = new ArrayList(4);
		
		/// <summary>
		/// The current list of all *end* <tt>KObject</tt>s and their intermediates, this <tt>KChange</tt>
		/// affects, INCLUDING METACHANGES.
		/// </summary>
		public virtual IList AllAffected
		{
			get
			{
				if(Model == null || allAffectedCacheModCount != Model.ModCount)
				{
					allAffectedCache.Clear();
					AffectedProcess(this, allAffectedCache, true, true);
			
					allAffectedCacheModCount = Model == null ? -1 : Model.ModCount;
				}
				return allAffectedCache;
			}
		}
		
		/// <summary>
		/// Internally clones the interactor data.
		/// </summary>
		public void InternallyCloneInteractorData()
		{
			// Throws if InteractorData is null; the setter then also updates the model's table.
			KInteractorData clone = (KInteractorData)InteractorData.Clone();
			InteractorData = clone;
		}

		/// <summary>
		/// This method takes a list of <tt>KObjects</tt>, and will return all the <tt>KChange</tt>s
		/// that selects all these <tt>KObjects</tt>.  Static utility method.
		/// </summary>
		/// <param name="objs"><tt>KObject</tt>s to select.</param>
		/// <param name="time">Time to search.</param>
		/// <returns>List of matching changes</returns>
		public static KChange GetMatchingChange(IList objs, int time)
		{
			if(objs == null) return null;
			KChange ret = null;
			KObjectSet visited = new KObjectSet();
			
			KObjectSet objcomp = new KObjectSet();
			objcomp.AddRange(objs);
				
			foreach(KObject o in objs)
			{	
				KChange mod = null;
				
				// If any object has no change at this time, there is no change that can match them
				// all.
				KChange found = o.Changes.GetByTime(time);
				if(found == null)
					return null;

				if(!visited.Contains(found))
				{					
					// SameAs compares sets, so the order of the targets and any duplicates do not
					// matter.
					if(!(found is KMetaChange) && objcomp.SameAs(found.Targets))
					{
						mod = found;
						visited.Add(found);
					}
					else if(found.GetMetaChangeRoot(time) != null && objcomp.SameAs(found.GetMetaChangeRoot(time).MetaTargets))
					{
						if(found is KMetaChange)
						{
							mod = found.GetMetaChangeRoot(time);
							if(mod == null)
								return null;
							visited.Add(mod);
						}
						else
						{
							mod = found;
						}
						
						visited.Add(found);
					}
					else
					{
						return null;
					}
					
					// Every object must resolve to the same change; two different changes for one
					// selection means the tree is in an illegal state, and the method throws.
					if(ret == null)
						ret = mod;
					else if(ret != mod)
					{
						throw new GetMatchingChangeException("Found a change that has the same target list as another change and exists at the same time, indicating that the change tree has an illegal state.");
					}
				}
			}
				
			return ret;
		}

		/// <summary>
		/// Gets the same change for all objects selected at a specific time.
		/// </summary>
		/// <param name="objs"></param>
		/// <returns></returns>
		public static KChange GetCommonChange(IList objs, int time)
		{
			if(objs == null) return null;
			ArrayList curCom = null;
			for(int i=0; i < objs.Count; i++)
			{
				KObject o = (KObject)objs[i];
				ArrayList changeTree = o.GetChangeList(time);
				// After reversing, each list runs from the top change down to the object, so the
				// common part is a shared prefix. The last element of that prefix is the deepest
				// change they share.
				changeTree.Reverse();
				
				if(curCom == null)
					curCom = changeTree;
				else if(changeTree.Count > 0 && curCom.Count > 0)
				{
					int j = 0;
					for(;j < changeTree.Count && j < curCom.Count; j++)
					{
						if(changeTree[j] != curCom[j])
							break;
					}
					
					// No common members
					if(j == -1)
					{
						return null;
					}
					
					// One set is larger, so curCom should be shortened
					if(j != curCom.Count)
					{
						// Cuts curCom down to the shared prefix; when j is 0, nothing is shared,
						// and the list becomes empty and later yields null.
						curCom.RemoveRange(j, curCom.Count - j);
					}
				}
				else // No common changes
				{
					return null;
				}
			}
			if(null == curCom || curCom.Count == 0) // No common changes
				return null;
			// A single graphic ends its own list, so its deepest change is the element before it.
			int last = curCom.Count-1;
			if(!(curCom[last] is KChange)) last--;
			return last < 0 ? null : (KChange)curCom[last];
		}

		/// <summary>
		/// Helper method for TargetsProcess.
		/// </summary>
		/// <param name="change"></param>
		/// <param name="visited"></param>
		/// <param name="metatargets"></param>
		/// <param name="includeMeta"></param>
		private static void MetaTargetsProcess(KChange change, 
			KObjectSet visited, KObjectSet metatargets, bool includeMeta)
		{
			// Marking the change as visited before going through its targets stops cycles among
			// meta-changes from recursing forever.
			visited.Add(change);

			foreach(KObject o in change.Targets)
			{
				if(o is KMetaChange)
				{
					if(!visited.Contains(o))
					{
						if(includeMeta)
							metatargets.Add(o);
						MetaTargetsProcess((KChange)o, visited, metatargets, includeMeta);
					}
				}
				else
				{
					// Plain targets are added without any visited check; the set decides whether
					// duplicates are kept.
					metatargets.Add(o);
				}
			}
		}

		/// <summary>
		/// Helper method for getting affected.
		/// </summary>
		/// <param name="c"></param>
		/// <param name="list"></param>
		/// <param name="includeChanges"></param>
		/// <param name="includeMeta"></param>
		private static void AffectedProcess(KChange c, ArrayList list, bool includeChanges, bool includeMeta)
		{
			// Unlike MetaTargetsProcess, this keeps no visited set, so a target reached by two
			// paths is added twice, and a cycle among changes would recurse without end.
			for(int i=0; i < c.Targets.Count; i++)
			{
				if(c.Targets[i] is KMetaChange)
				{
					if(includeMeta)
						list.Add(c.Targets[i]);
				}
				else if(c.Targets[i] is KChange)
				{
					if(includeChanges)
						list.Add(c.Targets[i]);
				}
				else
				{
					list.Add(c.Targets[i]);
				}
				
				if(c.Targets[i] is KChange)
				{
					AffectedProcess((KChange)c.Targets[i], list, includeChanges, includeMeta);
				}
			}
		}
		
		/// <summary>
		/// Returns a Comma-separated list of Target IDs, which is 
		/// usually the most interesting parameter.
		/// </summary>
		public override string ParamString
		{
			get
			{
				StringBuilder tripBuffer;

				//Piccolo Java implementation did not print out blanks
				//so we must check for ones that aren't being used
				if (Blank)
					tripBuffer = new StringBuilder("[blank]");
				else
					tripBuffer = new StringBuilder();
				
				//Write ID list for targets
				int i;
				KObject target;
				for(i=0; i < targets.Count; i++)
				{
					target = (KObject) targets[i];
					tripBuffer.Append(target.ID);
					if(i != targets.Count - 1) tripBuffer.Append(",");
				}
				
				string startMat = "M[null]";
				if (null != startingMatrix)
				{
					startMat = startingMatrix.ToString();
				}
				
				return base.ParamString + " Cntr(" + center.X + "," + center.Y + ") Trgt{" + tripBuffer.ToString() + "} <" 
					+ interactorData + "> Start" + startMat;
			}
		}
		
		/// <summary>
		/// For use with the serializable interface.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected KChange(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			targets = (ArrayList)info.GetValue("targets", typeof(ArrayList));
			center = (PointF)info.GetValue("center", typeof(PointF));
			startingMatrix = (PMatrix)info.GetValue("startingMatrix", typeof(PMatrix));
			interactorData = (KInteractorData)info.GetValue("interactorData", typeof(KInteractorData));
			
			// May not exist in old Serializable files.
			try
			{
				blank = info.GetBoolean("blank");
			}
			catch(SerializationException)
			{
				blank = false;
			}
		}
		
		/// <summary>
		/// For use with the serializable interface.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("targets", targets);
			info.AddValue("center", center);
			info.AddValue("startingMatrix", startingMatrix);
			info.AddValue("interactorData", interactorData);
			info.AddValue("blank", blank);
		}

		//
		// CLONING INTERFACE
		//
		
		/// <summary>
		/// Creates the actual clone instance of this KChange.  Uses static superclass
		/// clone field.
		/// </summary>
		/// <param name="cloneId">Clone's id</param>
		/// <returns></returns>
		protected virtual KChange CloneCreate(int cloneId)
		{
			// The targets are passed in here but removed by CloneCopyFields, so the clone starts
			// with no targets.
			return new KChange(cloneId, StartTime, EndTime, Center, Targets, InteractorData);
		}
		
		/// <summary>
		/// Copy instance fields from this KChange to the clone.
		/// <p>
		/// Should never be called by client code.
		/// </summary>
		/// <param name="clone">Change to copy to.</param>
		protected virtual void CloneCopyFields(KChange clone)
		{
			// The clone's changes and targets are cleared, so the caller has to rebuild the links
			// in the tree.
			clone.Changes.Clear();
			clone.Targets.Clear();
			clone.Blank = Blank;
			clone.Center = Center;
			// The StartingMatrix property already copies the matrix on both get and set.
			clone.StartingMatrix = StartingMatrix;
			
			// Not a clone because it's immutable and a clone is wasteful.
			clone.InteractorData = InteractorData;
			clone.Tag = Tag;
		}
		
		/// <summary>
		/// Default clone implementation uses <tt>CloneCreate(int)</tt>
		/// to create and clone.
		/// </summary>
		/// <param name="cloneId">Clone ID</param>
		/// <returns>Clone</returns>
		protected override object Clone(int cloneId)
		{
			KChange ret = CloneCreate(cloneId);
			CloneCopyFields(ret);
			return ret;
		}
		
		//
		// OPENKSK INTERFACE
		//
		
		public override void OpenKskExport(OpenKskExporter exporter)
		{
			// Own fields
			exporter.Item("center", center);
			exporter.Item("starting_matrix", startingMatrix);
			exporter.Item("idata_id", exporter.EnqueueInteractorData(interactorData));
			
			// Call super
			Type clazz = typeof(KChange).BaseType;
			exporter.OpenBase(clazz);
			base.OpenKskExport(exporter);
			exporter.CloseBase(clazz);
		}
		
		public override void OpenKskImport(OpenKskImporter importer)
		{
			object lev = importer.StartLevel();
			while(importer.Next(lev))
			{ // Loop through sub-levels at "kobject" tags.
				string tag = importer.Name;
				if("kobject" == tag)
				{
					// Import our base.
					importer.StepIn();
					base.OpenKskImport(importer);
					importer.StepOut();
				}
				else if("center" == tag) Center = OpenKskEnvironment.UnFormatPoint(importer.ReadBody());
				else if("starting_matrix" == tag) StartingMatrix = OpenKskEnvironment.UnFormatMatrix(importer.ReadBody());
				else if("idata_id" == tag) InteractorData = importer.GetInteractorData(OpenKskEnvironment.UnFormatInt(importer.ReadBody()));
				else throw new ArgumentException();
			}
		}
	}	
}
