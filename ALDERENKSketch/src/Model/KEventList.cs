using System;
using System.Collections;
using System.Text;

namespace ALDEREN.KSketch.Model {
	/// <summary>
	/// Summary description for KEventList.
	/// </summary>
	public class KEventList : IDictionary {
		/// <summary>
		/// Every event is keyed by its time, so the list stays sorted by time and holds at most one
		/// event per time.
		/// </summary>
		int refTime;
		SortedList list;

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="_refTime"></param>
		public KEventList(int _refTime) {
			refTime=_refTime;
			list=new SortedList();
		}

		public KEventList(KEventList copy) {
			refTime=copy.refTime;
			// The copy shares the KEvent objects with the source, so changes to an event's Objects
			// show in both lists.
			list=new SortedList(copy.list);
		}

		public int ReferenceTime {
			get {
				return refTime;
			}
		}

		/// <summary>
		/// add an object into the event list at the given time
		/// </summary>
		/// <param name="time"></param>
		/// <param name="obj"></param>
		public void AddObj(int time,KObject obj) {
			// A time of int.MaxValue is never stored; objects ending there add no event for that
			// end.
			if(time>=int.MaxValue)
				return;
			KEvent e=(KEvent)list[time];
			if(e==null) {
				// A time seen for the first time gets a new empty event, so a null obj still
				// leaves an event at that time.
				list[time]=e=new KEvent(time);
			}
			if(obj!=null)
				e.Objects.Add(obj);
		}

		public void AddRange(int time,ICollection objs) {
			if(time>=int.MaxValue)
				return;
			KEvent e=(KEvent)list[time];
			if(e==null) {
				list[time]=e=new KEvent(time);
			}
			// A null collection still creates the event but adds no objects.
			if(objs!=null)
				e.Objects.AddRange(objs);
		}

		/// <summary>
		/// add a object's endpoints into the event list
		/// </summary>
		/// <param name="obj"></param>
		public void AddObj(KObject obj) {
			AddObj(obj.StartTime,obj);
			// An object whose start and end times are equal is added once, not twice to the same
			// event.
			if(obj.StartTime!=obj.EndTime) {
				AddObj(obj.EndTime,obj);
			}

		}

		/// <summary>
		/// retrieve an event by the event's time
		/// </summary>
		public KEvent this[int time] {
			get { 
				// Returns null when no event exists at that time.
				return (KEvent) this.list[time];
			}
		}

		/// <summary>
		/// retrieve an event by an index
		/// </summary>
		/// <param name="idx"></param>
		/// <returns></returns>
		public KEvent GetByIndex(int idx) {
			return (KEvent)list.GetByIndex(idx);
		}

		/// <summary>
		/// retrieve an event time by an index
		/// </summary>
		/// <param name="idx"></param>
		/// <returns></returns>
		public int GetTime(int idx) {
			return (int)list.GetKey(idx);
		}

		public IList GetTimeList() {
			return list.GetKeyList();
		}

		public IList GetEventList() {
			return list.GetValueList();
		}

		public IDictionaryEnumerator GetEnumerator() {
			return list.GetEnumerator();
		}

		public override string ToString() {
			StringBuilder str=new StringBuilder();
			str.Append("KEventList:");
			IDictionaryEnumerator e=list.GetEnumerator();
			while(e.MoveNext()) {
				int t=(int)e.Key;
				KEvent k=(KEvent)e.Value;
				str.AppendFormat(" <{0}|",t);
				foreach(KObject obj in k.Objects) {
					str.Append(' ');
					str.Append(obj.ID);
				}
				str.Append('>');
				// An asterisk marks an event after which the objects are not visible.
				if(!k.VisibleAfter)
					str.Append('*');
			}
			return str.ToString();
		}

		#region IDictionary Members

		public bool IsReadOnly {
			get {
				return list.IsReadOnly;
			}
		}

		object System.Collections.IDictionary.this[object key] {
			get {
				return list[key];
			}
			set {
				list[key]=value;
			}
		}

		public void Remove(object key) {
			list.Remove(key);
		}

		public bool Contains(object key) {
			return list.Contains(key);
		}

		public void Clear() {
			list.Clear();
		}

		public ICollection Values {
			get {
				return list.Values;
			}
		}

		void IDictionary.Add(object key,object value) {
			list.Add(key,value);
		}

		public ICollection Keys {
			get {
				return list.Keys;
			}
		}

		#endregion

		#region ICollection Members

		public bool IsFixedSize {
			get {
				return list.IsFixedSize;
			}
		}

		public bool IsSynchronized {
			get {
				return list.IsSynchronized;
			}
		}

		public int Count {
			get {
				return list.Count;
			}
		}

		public void CopyTo(Array array,int index) {
			list.CopyTo(array,index);
		}

		public object SyncRoot {
			get {
				return list.SyncRoot;
			}
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator() {
			return list.GetEnumerator();
		}

		#endregion
	}
}
